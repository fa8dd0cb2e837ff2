namespace Validation {
	internal sealed partial class AttributeTextFormatter {
		private AttributeTextFormatter.ValidationMode format;
		private System.Xml.XmlDocument document;
		private System.Xml.Linq.XDocument parsedDocument;
		private System.Xml.XmlNamespaceManager namespaces;
		private TaxCatalog caseSensitiveComparer;
		private CatalogRepository caseInsensitiveComparer;
		private string documentName;
		private bool hasSectionNode;
		private bool hasHeader;
		private bool hasFooter;
		private bool hasFilterNode;
		private bool foundMatch;
		private static System.Func<System.Xml.Linq.XElement,bool> isTotalRow;
		private static System.Func<System.Xml.Linq.XElement,decimal> amountSelector;
		private static System.Func<System.Xml.Linq.XElement,decimal> amountSelector2;
		private string errors = "";
		private System.MidpointRounding rounding = System.MidpointRounding.AwayFromZero;
		public AttributeTextFormatter( System.Xml.XmlDocument xmlDocument, string connectionString, System.MidpointRounding midpointRounding ) {
			documentName = "";
			this.rounding = midpointRounding;
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo( StringTable.GetString2( 16 ), false );
			this.errors = "";
			if ( null == xmlDocument || 0 == xmlDocument.InnerXml.Length || string.IsNullOrEmpty( connectionString ) ) {
				throw new System.Exception( StringTable.GetString2( 232168 ) );
			}
			if ( !xmlDocument.DocumentElement.HasAttribute( StringTable.GetString2( 32464 ) ) ) {
				this.format = AttributeTextFormatter.ValidationMode.Ignore;
				throw new System.Exception( StringTable.GetString2( 232275 ) );
			}
			string version = xmlDocument.DocumentElement.Attributes[ StringTable.GetString2( 32464 ) ].Value;
			if ( version == StringTable.GetString2( 7602 ) ) {
				this.format = AttributeTextFormatter.ValidationMode.Warn;
			} else if ( version == StringTable.GetString2( 7609 ) ) {
				this.format = AttributeTextFormatter.ValidationMode.Fail;
			} else {
				this.format = AttributeTextFormatter.ValidationMode.Ignore;
				throw new System.Exception( StringTable.GetString2( 232275 ) );
			}
			this.caseSensitiveComparer = new TaxCatalog( connectionString, System.Convert.ToDateTime( xmlDocument.DocumentElement.Attributes[ StringTable.GetString2( 1619 ) ].Value ) );
			this.caseInsensitiveComparer = new CatalogRepository( connectionString, System.Convert.ToDateTime( xmlDocument.DocumentElement.Attributes[ StringTable.GetString2( 1619 ) ].Value ) );
			this.document = xmlDocument;
			this.parsedDocument = System.Xml.Linq.XDocument.Load( new System.Xml.XmlNodeReader(
				this.document ) );
			this.RegisterNamespaces();
		}
		internal static readonly string LineBreak = System.Environment.NewLine;
		private void RegisterNamespaces() {
			this.namespaces = new System.Xml.XmlNamespaceManager(
				this.document.NameTable );
			switch ( this.format ) {
			case AttributeTextFormatter.ValidationMode.Warn:
				this.namespaces.AddNamespace( StringTable
				.GetString2( 13549 ), StringTable.GetString2( 13558 )
				 );
				break;
			case AttributeTextFormatter.ValidationMode.Fail:
				this.namespaces.AddNamespace( StringTable
				.GetString2( 13549 ), StringTable.GetString2( 16179 )
				 );
				break;
			default:
				throw new System.InvalidOperationException();
			}
			this.namespaces.AddNamespace( StringTable
			.GetString2( 106934 ), StringTable.GetString2( 107390 )
			 );
			this.namespaces.AddNamespace( StringTable
			.GetString2( 14437 ), StringTable.GetString2( 14462 )
			 );
			this.namespaces.AddNamespace( StringTable
			.GetString2( 164383 ), StringTable.GetString2( 164400 )
			 );
		}
		public bool ExtractText( ref string messages ) {
			this.errors = "";
			this.ReadRootFlags();
			this.ValidateDocument2();
			this.RunAllSteps();
			messages = this.errors;
			return string.IsNullOrEmpty( this.errors.Trim() );
		}
		private void RunAllSteps() {
			this.RunFirstCheck();
			this.RunSecondCheck();
			this.ValidateTotals();
			this.RenderDocument();
		}
		private void RunFirstCheck() {
			throw new System.NotImplementedException( "Jobs: Carta Porte CFDI (AttributeTextFormatter), Carta Porte 1.0 transport figures and Donatarias 1.1 (Complemento)" );
		}
		private void RunSecondCheck() {
			throw new System.NotImplementedException( "Jobs: Carta Porte CFDI (AttributeTextFormatter), Carta Porte 1.0 transport figures and Donatarias 1.1 (Complemento)" );
		}
	}
}
