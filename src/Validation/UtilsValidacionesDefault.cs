/*
 * Message formats for the Pagos complement validations, meant for string.Format. Each format takes
 * only {0}, except ValorPorDebajoDe, which also takes {1}.
 */
namespace Validation
{
    /// <summary>
    /// Mensajes de las validaciones del complemento de Pagos (formatos para string.Format).
    /// </summary>
    internal static class UtilsValidacionesDefault
    {
        /// <summary>
        /// {0} carries extra detail and sits just before the closing period, as it does in the next
        /// three formats.
        /// </summary>
        public const string Pagos20BaseNulo = "El nodo 'Complemento.Pagos20' no existe. {0}.";
        public const string PagosSinPago = "El nodo 'Pagos20.Pago' no existe. {0}.";
        public const string PagosSinPagoParaDoctoRelacionado = "No existe un nodo 'Pagos20.Pago' al cual agregar el documento relacionado. {0}.";
        public const string PagosSinNodoDoctoRelacionadoParaRetencionDR = "El nodo 'Pagos20.Pago.DoctoRelacionado' no existe para agregarle sus impuestos. {0}.";
        /// <summary>
        /// {0} holds the rejected value; this format and the next end with the (PAGOS20) tag, as
        /// ValorNoEncontradoEnTabla does.
        /// </summary>
        public const string PagosDecimal = "El valor {0} no es un decimal válido para el Complemento Pagos. (PAGOS20)";
        public const string PagosValorPorDebajoDelMinimo = "El valor {0} está por debajo del mínimo permitido en el Complemento Pagos. (PAGOS20)";
        public const string CadenaIncompleta = "El valor '{0}' es inválido. Debe contener al menos un carácter.";
        public const string ValorNoEncontradoEnTabla = "El valor {0} del Complemento Pagos no existe en el catalogo. (PAGOS20)";
        public const string ObjetoNoDefinido = "El valor requerido en '{0}' no está definido.";
        /// <summary>
        /// {0} names the field, and {1} adds trailing detail after the sentence.
        /// </summary>
        public const string ValorPorDebajoDe = "El valor de '{0}' es inválido. No puede ser negativo. {1}";
    }
}
