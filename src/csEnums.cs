namespace MiteRia
{
    /// <summary>
    /// tipoTimbrado values map to the Production, Development and Local environments in CFDI40.
    /// </summary>
    public static class csEnums
    {
        /// <summary>
        /// Servicio de timbrado: productivo, pruebas, o pruebas internas (el servicio local).
        /// </summary>
        public enum tipoTimbrado { Productivo, Pruebas, PruebasInternas }
    }
}
