namespace Validation
{
    /// <summary>
    /// Nombres de los catálogos y servicios del SAT a los que se refieren las validaciones.
    /// </summary>
    internal static class TablasRef
    {
        /// <summary>
        /// Catálogos del complemento de Pagos.
        /// </summary>
        internal static class Pagos
        {
            public const string c_Impuesto = "c_Impuesto";
            public const string c_TipoFactor = "c_TipoFactor";
        }

        /// <summary>
        /// Namespaces de los complementos del SAT.
        /// </summary>
        internal static class ServiciosSAT
        {
            public const string Donativos = "http://www.sat.gob.mx/donat";
        }
    }
}
