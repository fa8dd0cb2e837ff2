namespace MiteRia.Utils
{
    /// <summary>
    /// Constantes de los documentos XML que se generan.
    /// </summary>
    internal static class Constantes
    {
        /// <summary>
        /// Prefix bound to the XML Schema instance namespace when writing attributes such as
        /// schemaLocation.
        /// </summary>
        public const string wXsi = "xsi";
        public const string wSchemaInstance = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Namespace del atributo xsi:schemaLocation.
        /// </summary>
        public const string wSchemaLocation = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Values written to the XML declaration of every generated document.
        /// </summary>
        public const string XmlVersion = "1.0";
        public const string XmlEncoding = "UTF-8";
    }
}
