namespace MiteRia.Utils
{
    /// <summary>
    /// Estructura para almacenar los NS y XSD de un archivo XML
    /// </summary>
    public sealed class namespaces
    {
        /// <summary>
        /// All three stay null until set, and nothing here validates them.
        /// </summary>
        private string prefijo = null, urlNS = null, schemaLocation = null;

        /// <summary>
        /// Constructor del NS
        /// </summary>
        public namespaces()
        {
            // Changes the culture of the whole calling thread, not just this object, so later
            // number and date formatting on that thread follows it. Passing false ignores the
            // user's overrides of that culture. The three-argument constructor leaves the culture
            // untouched.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(global::Validation.StringTable.GetString2(16), false);
        }

        /// <summary>
        /// Constructor del NS con sus parametros
        /// </summary>
        /// <param name="prefijo">Prefijo del NS</param>
        /// <param name="urlNS">URL del NS</param>
        /// <param name="schemaLoc">Esquema de definicion del NS - XSD</param>
        public namespaces(string prefijo, string urlNS, string schemaLoc)
        {
            this.Prefijo = prefijo;
            this.UrlNS = urlNS;
            this.schemaLocation = schemaLoc;
        }

        /// <summary>
        /// Esquema de definicion del NS - XSD
        /// </summary>
        public string SchemaLocation
        {
            get { return schemaLocation; }
            set { schemaLocation = value; }
        }

        /// <summary>
        /// URL del NS
        /// </summary>
        public string UrlNS
        {
            get { return urlNS; }
            set { urlNS = value; }
        }

        /// <summary>
        /// Prefijo del NS
        /// </summary>
        public string Prefijo
        {
            get { return prefijo; }
            set { prefijo = value; }
        }
    }
}
