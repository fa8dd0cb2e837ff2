/*
 * Validates an XML tax document that carries a transport complement against catalog rules,
 * collecting coded Spanish messages instead of stopping at the first failure. The constructor
 * picks a validation mode from a root attribute, opens two catalog sources dated by another root
 * attribute, and registers the XPath namespace prefixes for that mode. Validate then clears the
 * message buffer and runs the checks in a fixed order. Every check appends to the shared errors
 * string through FormatMessage, and the result is true only when nothing was appended.
 */
namespace Validation {
	internal sealed partial class CartaPorteValidator {
		private CartaPorteValidator.ValidationMode format;
		private System.Xml.XmlDocument document;
		private System.Xml.Linq.XDocument parsedDocument;
		private System.Xml.XmlNamespaceManager namespaces;
		private TaxCatalog taxCatalog;
		private CatalogRepository catalogRepository;
		private string tipoDeComprobante;
		private bool hasAutotransporte;
		private bool hasFerroviario;
		private bool hasMaritimo;
		private bool hasAereo;
		private bool hasIntermodalClave;
		/// <summary>
		/// Static and lazily created in CheckUbicaciones, so one delegate instance is shared by all
		/// validators.
		/// </summary>
		private static System.Func<System.Xml.Linq.XElement,bool> destinoFilter;
		private static System.Func<System.Xml.Linq.XElement,decimal> distanceSelector;
		private static System.Func<System.Xml.Linq.XElement,decimal> weightSelector;
		/// <summary>
		/// Accumulates every formatted message across all checks; Validate resets it so repeated
		/// calls do not pile up output.
		/// </summary>
		private string errors = "";
		private System.MidpointRounding rounding = System.MidpointRounding.AwayFromZero;
		public CartaPorteValidator( System.Xml.XmlDocument xmlDocument, string connectionString, System.MidpointRounding midpointRounding ) {
			tipoDeComprobante = "";
			this.rounding = midpointRounding;
			// Sets the culture for the whole calling thread, and it stays set after construction.
			// Later Convert.ToDateTime and Convert.ToDecimal calls parse with this culture.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo( StringTable.GetString2( 16 ), false );
			this.errors = "";
			if ( null == xmlDocument || 0 == xmlDocument.InnerXml.Length || string.IsNullOrEmpty( connectionString ) ) {
				throw new System.Exception( StringTable.GetString2( 232168 ) );
			}
			// Without the mode attribute the mode is set to Ignore and construction fails, so no
			// instance ever reaches RegisterNamespaces in Ignore mode.
			if ( !xmlDocument.DocumentElement.HasAttribute( StringTable.GetString2( 32464 ) ) ) {
				this.format = CartaPorteValidator.ValidationMode.Ignore;
				throw new System.Exception( StringTable.GetString2( 232275 ) );
			}
			string version = xmlDocument.DocumentElement.Attributes[ StringTable.GetString2( 32464 ) ].Value;
			if ( version == StringTable.GetString2( 7602 ) ) {
				this.format = CartaPorteValidator.ValidationMode.Warn;
			} else if ( version == StringTable.GetString2( 7609 ) ) {
				this.format = CartaPorteValidator.ValidationMode.Fail;
			} else {
				this.format = CartaPorteValidator.ValidationMode.Ignore;
				throw new System.Exception( StringTable.GetString2( 232275 ) );
			}
			// Both catalogs use the same root date attribute. If that attribute is absent,
			// indexing returns null and reading Value throws.
			this.taxCatalog = new TaxCatalog( connectionString, System.Convert.ToDateTime( xmlDocument.DocumentElement.Attributes[ StringTable.GetString2( 1619 ) ].Value ) );
			this.catalogRepository = new CatalogRepository( connectionString, System.Convert.ToDateTime( xmlDocument.DocumentElement.Attributes[ StringTable.GetString2( 1619 ) ].Value ) );
			this.document = xmlDocument;
			// Loads a separate LINQ tree from the DOM. Later edits to document are not reflected
			// in parsedDocument.
			this.parsedDocument = System.Xml.Linq.XDocument.Load( new System.Xml.XmlNodeReader(
				this.document ) );
			this.RegisterNamespaces();
		}
		internal static readonly string LineBreak = System.Environment.NewLine;
		private void RegisterNamespaces() {
			this.namespaces = new System.Xml.XmlNamespaceManager(
				this.document.NameTable );
			// The same prefix is bound to a different URI per mode, so one set of XPath
			// expressions serves both document variants.
			switch ( this.format ) {
			case CartaPorteValidator.ValidationMode.Warn:
				this.namespaces.AddNamespace( StringTable
				.GetString2( 13549 ), StringTable.GetString2( 13558 )
				 );
				break;
			case CartaPorteValidator.ValidationMode.Fail:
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
		public bool Validate( ref string messages ) {
			this.errors = "";
			this.ReadRootFlags();
			this.ValidateDocument2();
			this.RunAllSteps();
			messages = this.errors;
			// Whitespace-only output counts as success.
			return string.IsNullOrEmpty( this.errors.Trim() );
		}
		private void RunAllSteps() {
			this.CheckTranspInternac();
			this.CheckUbicaciones();
			this.ValidateTotals();
			this.ValidateFiguraTransporte();
		}
		private void CheckTranspInternac() {
			System.Xml.XmlNode cartaPorte = this.document.DocumentElement.SelectSingleNode( StringTable.GetString2( 232389 ), this.namespaces );
			// Only the exact value "Sí" marks transport as international. Any other value, or no
			// attribute, counts as domestic.
			bool internacional = cartaPorte.Attributes[ "TranspInternac" ] != null && cartaPorte.Attributes[ "TranspInternac" ].Value == "Sí";
			// Each of these attributes must be present exactly when transport is international.
			// For example, TranspInternac="No" together with PaisOrigenDestino yields CP130 for
			// that one attribute.
			foreach ( string name in new string[] { "EntradaSalidaMerc", "PaisOrigenDestino", "ViaEntradaSalida" } ) {
				if ( internacional && cartaPorte.Attributes[ name ] == null ) {
					this.errors += this.FormatMessage( "CP129", string.Format( "El atributo CartaPorte.{0} debe registrarse, ya que el atributo TranspInternac tiene el valor Sí.", name ) );
				} else if ( !internacional && cartaPorte.Attributes[ name ] != null ) {
					this.errors += this.FormatMessage( "CP130", string.Format( "El atributo CartaPorte.{0} ({1}) no debe registrarse, ya que el atributo TranspInternac no tiene el valor Sí.", name, cartaPorte.Attributes[ name ].Value ) );
				}
			}
		}
		private void CheckUbicaciones() {
			System.Xml.XmlNode cartaPorte = this.document.DocumentElement.SelectSingleNode( StringTable.GetString2( 232389 ), this.namespaces );
			// Relies on the cartaporte20 prefix being registered in RegisterNamespaces. If the
			// Ubicaciones node is missing, SelectNodes below is called on null.
			System.Xml.XmlNode ubicaciones = cartaPorte.SelectSingleNode( "./cartaporte20:Ubicaciones", this.namespaces );
			int origenes = 0;
			int destinos = 0;
			foreach ( System.Xml.XmlNode ubicacion in ubicaciones.SelectNodes( "./cartaporte20:Ubicacion", this.namespaces ) ) {
				string tipo = ubicacion.Attributes[ StringTable.GetString2( 247205 ) ].Value;
				if ( tipo == StringTable.GetString2( 247232 ) ) {
					destinos++;
				} else if ( tipo == "Origen" ) {
					origenes++;
				}
				System.Xml.XmlAttribute numRegIdTrib = ubicacion.Attributes[ "NumRegIdTrib" ];
				System.Xml.XmlAttribute residencia = ubicacion.Attributes[ "ResidenciaFiscal" ];
				// Inequality of the two presence tests flags the case where one attribute is
				// present and the other is missing. Both present or both absent passes.
				if ( ( numRegIdTrib != null ) != ( residencia != null ) ) {
					this.errors += this.FormatMessage( "CP132", string.Format( "Los atributos Ubicacion.NumRegIdTrib ({0}) y Ubicacion.ResidenciaFiscal ({1}) deben registrarse juntos, cuando el remitente o destinatario reside en el extranjero.", numRegIdTrib != null ? numRegIdTrib.Value : "", residencia != null ? residencia.Value : "" ) );
				}
				System.Xml.XmlNode domicilio = ubicacion.SelectSingleNode( "./cartaporte20:Domicilio", this.namespaces );
				if ( domicilio != null ) {
					this.ValidateDomicilio( domicilio );
				}
			}
			// A single CP131 message reports both counts, even when only one of them is zero.
			if ( origenes == 0 || destinos == 0 ) {
				this.errors += this.FormatMessage( "CP131", string.Format( "El nodo Ubicaciones debe contener al menos un nodo Ubicacion con TipoUbicacion Origen y uno con TipoUbicacion Destino; se registraron {0} de origen y {1} de destino.", origenes, destinos ) );
			}
			// The distance total is checked only when TotalDistRec is present.
			if ( cartaPorte.Attributes[ "TotalDistRec" ] != null ) {
				if ( destinoFilter == null ) {
					destinoFilter = new System.Func<System.Xml.Linq.XElement,bool>( IsDestinoConDistancia );
				}
				if ( distanceSelector == null ) {
					distanceSelector = new System.Func<System.Xml.Linq.XElement,decimal>( ParseDistancia );
				}
				// Reads the Ubicacion children through an XElement view of the same node, using
				// the namespace URI that is also registered under a prefix in RegisterNamespaces.
				System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> destinosConDistancia = System.Linq.Enumerable.Where( XElementConverter.ToXElement( ubicaciones ).Elements( System.Xml.Linq.XName.Get( "Ubicacion", StringTable.GetString2( 14462 ) ) ), destinoFilter );
				decimal suma = System.Linq.Enumerable.Sum( System.Linq.Enumerable.Select( destinosConDistancia, distanceSelector ) );
				// Exact decimal equality with no rounding. For example, TotalDistRec "150.50"
				// against distances 100 and 50.5 passes, because decimal comparison ignores
				// trailing zeros, but 150.49 would fail.
				if ( System.Convert.ToDecimal( cartaPorte.Attributes[ "TotalDistRec" ].Value ) != suma ) {
					this.errors += this.FormatMessage( "CP133", string.Format( "El valor del atributo CartaPorte.TotalDistRec ({0}) no es igual a la suma de los valores del atributo DistanciaRecorrida de los nodos Ubicacion de tipo Destino ({1}).", cartaPorte.Attributes[ "TotalDistRec" ].Value, suma ) );
				}
			}
		}
	}
}
