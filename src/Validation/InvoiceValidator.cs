/*
 * Sets up the validator's state from an XmlDocument and drives one validation pass. The
 * constructor checks its inputs, opens the catalog checker dated from a root attribute, builds an
 * XDocument copy and registers the XPath namespaces. Validate clears the report and has ReadHeader
 * derive the mode, currency and flags that the partial-class checks read. It then runs those
 * checks in a fixed order and returns the accumulated report, where empty text means success.
 */
namespace Validation {
    using System;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;
    using System.Xml.XPath;
    using System.ServiceModel;
    using MySql.Data;
    using MySql.Data.MySqlClient;
    using System.Xml.Linq;
    
    
    
    internal sealed partial class InvoiceValidator {
        
        private System.Xml.XmlDocument document;
        
        private System.Xml.XmlNamespaceManager namespaceManager;
        
        private InvoiceValidator.ReportKind mode;
        
        private short currencyDecimals;
        
        /// <summary>
        /// Accumulates the labelled messages from every check; Validate clears it at the start of
        /// each pass.
        /// </summary>
        private string report = "";
        
        private CatalogRepository checker;
        
        private string currency = "";
        
        private System.Xml.Linq.XDocument linqDocument;
        
        /// <summary>
        /// Holds the last XPath evaluation made by ReadHeader.
        /// </summary>
        private object xpathResult;
        
        private bool hasComercioExterior;
        
        private bool hasIvaFronterizo;
        
        private System.DateTime documentDate;
        
        private bool hasPagos;
        
        /// <summary>
        /// AwayFromZero unless the constructor receives a different rounding mode.
        /// </summary>
        private System.MidpointRounding midpointRounding = System.MidpointRounding.AwayFromZero;
        
        private static System.Func<System.Xml.Linq.XElement, decimal> amountSelector;
        
        private static System.Func<System.Xml.Linq.XElement, decimal> baseSelector;
        
        public InvoiceValidator(System.Xml.XmlDocument xmlDocument, string connectionString, System.MidpointRounding rounding) {
            this.midpointRounding = rounding;
            // The culture is set before any parsing, so the Convert.ToDateTime and
            // Convert.ToDecimal calls on this thread use it. The setting stays on the calling
            // thread after construction.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(StringTable.GetString2(16), false);
            this.report = "";
            if ((((xmlDocument == null) 
                        || (xmlDocument.InnerXml.Length == 0)) 
                        || (string.IsNullOrEmpty(connectionString) == true))) {
                throw new System.Exception(StringTable.GetString2(319871));
            }
            if ((xmlDocument.DocumentElement.HasAttribute(StringTable.GetString2(32464)) == false)) {
                throw new System.Exception(StringTable.GetString2(319976));
            }
            // The root attribute must equal one exact table value; otherwise the exception message
            // includes the value that was found.
            if ((xmlDocument.DocumentElement.Attributes[StringTable.GetString2(32464)].Value != StringTable.GetString2(7609))) {
                throw new System.Exception((StringTable.GetString2(339106) 
                                + (xmlDocument.DocumentElement.Attributes[StringTable.GetString2(32464)].Value + StringTable.GetString2(232954))));
            }
            // The checker is created per validator and is dated from a root attribute, which is
            // parsed with the culture set above.
            this.checker = new CatalogRepository(connectionString, System.Convert.ToDateTime(xmlDocument.DocumentElement.Attributes[StringTable.GetString2(1619)].Value));
            this.document = xmlDocument;
            // A separate tree built from the document at this moment. XPath run on linqDocument
            // does not see later changes to document.
            this.linqDocument = System.Xml.Linq.XDocument.Load(new System.Xml.XmlNodeReader(this.document));
            // Runs last, but before any select call, since every XPath in the checks uses these
            // prefixes.
            this.RegisterNamespaces();
        }
        internal static readonly string LineBreak = Environment.NewLine;
        
        private void RegisterNamespaces() {
            this.namespaceManager = new System.Xml.XmlNamespaceManager(this.document.NameTable);
            this.namespaceManager.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(16179));
            this.namespaceManager.AddNamespace(StringTable.GetString2(56783), StringTable.GetString2(56800));
            this.namespaceManager.AddNamespace(StringTable.GetString2(14147), StringTable.GetString2(14164));
            this.namespaceManager.AddNamespace(StringTable.GetString2(14055), StringTable.GetString2(14066));
            this.namespaceManager.AddNamespace(StringTable.GetString2(16416), StringTable.GetString2(16429));
            this.namespaceManager.AddNamespace("aerolineas", "http://www.sat.gob.mx/aerolineas");
            this.namespaceManager.AddNamespace("donat", "http://www.sat.gob.mx/donat");
            this.namespaceManager.AddNamespace("iedu", "http://www.sat.gob.mx/iedu");
            this.namespaceManager.AddNamespace("obrasarte", "http://www.sat.gob.mx/arteantiguedades");
        }
        
        /// <summary>
        /// Returns true when no check added a message. The message text comes back through result
        /// either way. Repeated calls are possible because the report is cleared and ReadHeader
        /// runs again.
        /// </summary>
        public bool Validate(ref string result) {
            this.report = "";
            // Must come first: mode, currency, currencyDecimals and the flags it sets are read by
            // the later checks.
            this.ReadHeader();
            this.ValidateComprobante();
            if ((this.mode 
                        != InvoiceValidator.ReportKind.Option4)) {
                this.ValidateInformacionGlobal();
            }
            this.ValidateCfdiRelacionados();
            this.ValidateEmisor();
            this.ValidateReceptor();
            this.ValidateConceptos();
            this.ValidateImpuestos();
            result = this.report;
            return (this.report == "");
        }
        
        private void ReadHeader() {
            // Any value outside the five listed throws NotSupportedException before any check
            // runs, so Validate passes the exception on instead of reporting.
            string tipoDeComprobante = this.document.DocumentElement.Attributes[StringTable.GetString2(15664)].Value.ToString();
            if ((tipoDeComprobante == StringTable.GetString2(165167))) {
                this.mode = InvoiceValidator.ReportKind.Option1;
            }
            else if ((tipoDeComprobante == StringTable.GetString2(295293))) {
                this.mode = InvoiceValidator.ReportKind.Option2;
            }
            else if ((tipoDeComprobante == StringTable.GetString2(22118))) {
                this.mode = InvoiceValidator.ReportKind.Option3;
            }
            else if ((tipoDeComprobante == StringTable.GetString2(283487))) {
                this.mode = InvoiceValidator.ReportKind.Option5;
            }
            else if ((tipoDeComprobante == StringTable.GetString2(15699))) {
                this.mode = InvoiceValidator.ReportKind.Option4;
            }
            else {
                throw new System.NotSupportedException();
            }
            this.currency = this.document.DocumentElement.Attributes[StringTable.GetString2(96920)].Value.ToString();
            // currencyDecimals is what the decimal-precision messages show next to the currency.
            this.currencyDecimals = this.checker.GetCurrencyDecimals(this.currency);
            this.hasComercioExterior = (this.document.DocumentElement.SelectNodes(StringTable.GetString2(14531), this.namespaceManager).Count > 0);
            this.hasPagos = (this.document.DocumentElement.SelectNodes(StringTable.GetString2(320193), this.namespaceManager).Count > 0);
            // The XPath result is converted to a short, and any positive value sets the flag.
            this.xpathResult = this.linqDocument.XPathEvaluate(StringTable.GetString2(308796), this.namespaceManager);
            this.hasIvaFronterizo = ((xpathResult != null) 
                        && ((System.Convert.ToInt16(xpathResult) > 0) == true));
            // XmlConvert reads the date independently of the thread culture set in the
            // constructor.
            this.documentDate = System.Xml.XmlConvert.ToDateTime(this.document.DocumentElement.Attributes[StringTable.GetString2(1619)].Value);
        }
    }
}
