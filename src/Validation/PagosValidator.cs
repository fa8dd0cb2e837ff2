/*
 * Checks an XML invoice document in the CFDI 4.0 namespace against a fixed set of rules and
 * collects every violation as an HTML fragment. The constructor rejects bad input by throwing,
 * parses the issue date into two database-backed catalogs, and builds an XPath namespace manager.
 * Validate then clears the shared report string, runs the element checks in a fixed order, and
 * calls ValidateComplemento. Each check appends to the report rather than stopping, so one call
 * lists all failures, and an empty report means success.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using MySql.Data.MySqlClient;

namespace Validation
{
	internal sealed partial class PagosValidator
	{
		private XmlDocument document;
		private XDocument linqDocument;
		private string cfdiVersion;
		private XmlNamespaceManager namespaceManager;
		private TaxCatalog taxCatalog;
		private CatalogRepository catalogRepository;
		/// <summary>
		/// Defaults to away-from-zero, but the constructor always replaces it with the caller's
		/// mode.
		/// </summary>
		private MidpointRounding roundingMode = MidpointRounding.AwayFromZero;

		public PagosValidator(XmlDocument _doc, string connectionString, MidpointRounding modoRedondeo)
		{
			roundingMode = modoRedondeo;
			// The thread culture is set before the Convert.ToDateTime calls below, so date parsing
			// follows this culture and not the machine default; the setting stays on the calling
			// thread after construction.
			Thread.CurrentThread.CurrentCulture = new CultureInfo(StringTable.GetString2(16), false);
			report = "";
			// Construction fails if the document is null, its XML is empty, or the connection
			// string is null or empty.
			if (!(_doc == null || _doc.InnerXml.Length == 0 || string.IsNullOrEmpty(connectionString)))
			{
				// The root must carry this attribute with exactly the expected value, otherwise
				// construction throws.
				if (_doc.DocumentElement.HasAttribute(StringTable.GetString2(32464)) && _doc.DocumentElement.Attributes[StringTable.GetString2(32464)].Value.Equals(StringTable.GetString2(7609)))
				{
					cfdiVersion = StringTable.GetString2(7609);
				}
				else
				{
					throw new Exception(@"El rfc del emisor dnstq ydr del xml no es el mismo.");
				}
				// Both catalogs receive the same date, read from a root attribute; a missing
				// attribute or an unparsable value throws here.
				taxCatalog = new TaxCatalog(connectionString, Convert.ToDateTime(_doc.DocumentElement.Attributes[StringTable.GetString2(1619)].Value));
				catalogRepository = new CatalogRepository(connectionString, Convert.ToDateTime(_doc.DocumentElement.Attributes[StringTable.GetString2(1619)].Value));
				// The document is assigned before RegisterNamespaces, which reads
				// document.NameTable and would fail on a null document.
				document = _doc;
				// A LINQ copy of the same tree is loaded through an XmlNodeReader.
				linqDocument = XDocument.Load(new XmlNodeReader(document));
				RegisterNamespaces();
				return;
			}
			else
			{
				throw new Exception(@"No pasó la validación de parámetros de entrada.");
			}
		}

		#region "VALIDACIÓN CODIGO"

		internal static readonly string NewLine = Environment.NewLine;

		/// <summary>
		/// Each entry is an HTML paragraph with a bold title, followed by a line break; entries are
		/// concatenated into report in the order the checks run.
		/// </summary>
		private string FormatEntry(string titulo, string strError)
		{
			return string.Format(@"<p><b>{0}:</b>{1}</p>{2}", titulo, strError, NewLine);

		}

		/// <summary>
		/// A negative decimal count throws before rounding. For example, 2.345 to 2 places gives
		/// 2.35 with AwayFromZero and 2.34 with ToEven.
		/// </summary>
		private static decimal RoundDecimal(decimal value, int decimales, MidpointRounding modoAU)
		{
			if (decimales < 0)
			{
				throw new ArgumentOutOfRangeException("decimals");
			}

			return Math.Round(value, decimales, modoAU);
		}

		private void RegisterNamespaces()
		{
			// The manager shares the document's name table; the prefixes added here are the ones
			// the XPath queries in the checks resolve.
			namespaceManager = new XmlNamespaceManager(document.NameTable);
			namespaceManager.AddNamespace(@"cfdi", @"http://www.sat.gob.mx/cfd/4");
			namespaceManager.AddNamespace(@"xsi", @"http://www.w3.org/2001/XMLSchema-instance");
			namespaceManager.AddNamespace(StringTable.GetString2(16416), StringTable.GetString2(16429));
		}
		private string report = "";

		/// <summary>
		/// Success is judged only by the report being empty after all checks and
		/// ValidateComplemento; the same text is returned through errorMessage.
		/// </summary>
		public bool Validate(ref string errorMessage)
		{
			// Clearing first means a second call does not carry over entries from an earlier run.
			report = "";

			RunChecks();

			ValidateComplemento();

			errorMessage = report;
			return report == "";
		}

		private void RunChecks()
		{
			CheckRootAttributes();
			CheckInformacionGlobal();
			CheckCfdiRelacionados();
			CheckEmisor();
			CheckReceptor();
			CheckConcepto();
			CheckImpuestos();
		}

		private void CheckRootAttributes()
		{
			// Version must be present and exactly "4.0"; any other string, such as "3.3", adds an
			// entry.
			string version = document.DocumentElement.Attributes[@"Version"].Value;
			if (!version.Equals(@"4.0"))
			{
				report += FormatEntry(@"Error de version del xml", string.Format(@"La version del xml no es la correcta, se recibio: {0}, se esperaba: 4.0", version));
			}
			// A missing Folio is treated as "0" and passes; only an explicit non-zero value such
			// as "15" is reported.
			string folio = document.DocumentElement.HasAttribute(@"Folio") ? document.DocumentElement.Attributes[@"Folio"].Value : "0";
			if (!folio.Equals("0"))
			{
				report += FormatEntry(@"Error en el folio del xml", string.Format(@"El folio del xml no es 0, se recibió {0}", folio));
			}
			// Attributes read through the indexer with .Value must exist, since a missing one
			// yields null and the read throws instead of adding an entry.
			if (document.DocumentElement.Attributes[StringTable.GetString2(111825)].Value != StringTable.GetString2(198564))
			{
				report += FormatEntry(StringTable.GetString2(500385), string.Format(StringTable.GetString2(499442), document.DocumentElement.Attributes[StringTable.GetString2(111825)].Value));
			}
			if (!document.DocumentElement.Attributes[StringTable.GetString2(96920)].Value.Equals(StringTable.GetString2(165449)))
			{
				report += FormatEntry(StringTable.GetString2(500402), string.Format(StringTable.GetString2(499558), document.DocumentElement.Attributes[StringTable.GetString2(96920)].Value));
			}
			// These checks require the attributes to be absent; presence alone is reported, so the
			// message gets an empty argument.
			if (document.DocumentElement.HasAttribute(StringTable.GetString2(111744)))
			{
				report += FormatEntry(StringTable.GetString2(500419), string.Format(StringTable.GetString2(499664), ""));
			}
			if (document.DocumentElement.HasAttribute(StringTable.GetString2(111861)))
			{
				report += FormatEntry(StringTable.GetString2(500436), string.Format(StringTable.GetString2(499778), ""));
			}
			if (document.DocumentElement.HasAttribute(StringTable.GetString2(111790)))
			{
				report += FormatEntry(StringTable.GetString2(500453), string.Format(StringTable.GetString2(499894), ""));
			}
			if (document.DocumentElement.HasAttribute(StringTable.GetString2(111842)))
			{
				report += FormatEntry(StringTable.GetString2(500470), string.Format(StringTable.GetString2(499096), ""));
			}
			if (document.DocumentElement.HasAttribute(StringTable.GetString2(75597)))
			{
				report += FormatEntry(StringTable.GetString2(500487), string.Format(StringTable.GetString2(500037), ""));
			}
			if (document.DocumentElement.Attributes[StringTable.GetString2(106884)].Value != StringTable.GetString2(198564))
			{
				report += FormatEntry(StringTable.GetString2(500504), string.Format(StringTable.GetString2(500153), document.DocumentElement.Attributes[StringTable.GetString2(106884)].Value));
			}
		}

		private void CheckInformacionGlobal()
		{
			// The node must not exist at all; finding one adds an entry.
			System.Xml.XmlNode nodo = document.DocumentElement.SelectSingleNode(StringTable.GetString2(326466), namespaceManager);
			if (nodo != null)
			{
				report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(500538), new object[0]));
			}
		}

		private void CheckCfdiRelacionados()
		{
			// Every matching node is checked, and each one with a wrong value adds its own entry;
			// no matches means nothing to report.
			XmlNodeList nodos = document.DocumentElement.SelectNodes(StringTable.GetString2(166184), namespaceManager);
			if (nodos != null && nodos.Count > 0)
			{
				foreach (XmlNode nodo in nodos)
				{
					if (!nodo.Attributes[StringTable.GetString2(112511)].Value.Equals(StringTable.GetString2(100664)))
					{
						report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(497392), nodo.Attributes[StringTable.GetString2(112511)].Value));
					}
				}
			}
		}

		private void CheckEmisor()
		{
			// The node is used without a null check, so the document must contain it; the check
			// fails only when the attribute is present.
			XmlNode nodo = document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), namespaceManager);
			if (nodo.Attributes[StringTable.GetString2(113183)] != null)
			{
				report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(500665), nodo.Attributes[StringTable.GetString2(113183)].Value));
			}
		}

		private void CheckReceptor()
		{
			// The node and this attribute must both exist; the check compares the value with a
			// single expected string.
			XmlNode nodo = document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), namespaceManager);
			if (!nodo.Attributes[StringTable.GetString2(112436)].Value.Equals(StringTable.GetString2(331033)))
			{
				report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(500819), nodo.Attributes[StringTable.GetString2(112436)].Value));
			}
		}

		private void CheckConcepto()
		{
			XmlNodeList conceptos = document.DocumentElement.SelectNodes(StringTable.GetString2(280798), namespaceManager);
			// Exactly one match is required. With zero or two or more, one entry is added and the
			// method returns, so none of the attribute checks below run.
			if (conceptos == null || conceptos.Count == 0 || conceptos.Count > 1)
			{
				report += FormatEntry(StringTable.GetString2(500961), string.Format(StringTable.GetString2(497689), ""));
				return;
			}
			XmlNode concepto = conceptos[0];
			if (concepto.HasChildNodes)
			{
				// Every child element of the single node must have one specific name; each other
				// child adds its own entry.
				foreach (XmlNode nodo in concepto.ChildNodes)
				{
					if (nodo.Name != StringTable.GetString2(335189))
					{
						report += FormatEntry(StringTable.GetString2(500978), string.Format(StringTable.GetString2(500995), nodo.Name));
					}
				}
			}
			// From here the checks mix two kinds: attributes that must equal a fixed value, which
			// must be present, and attributes that must be absent.
			if (!concepto.Attributes[StringTable.GetString2(112184)].Value.Equals(StringTable.GetString2(498131)))
			{
				report += FormatEntry(StringTable.GetString2(501181), string.Format(StringTable.GetString2(498161), concepto.Attributes[StringTable.GetString2(112184)].Value));
			}
			if (concepto.Attributes[StringTable.GetString2(111150)] != null)
			{
				report += FormatEntry(StringTable.GetString2(501198), string.Format(StringTable.GetString2(498291), ""));
			}
			if (!concepto.Attributes[StringTable.GetString2(112211)].Value.Equals(StringTable.GetString2(198191)))
			{
				report += FormatEntry(StringTable.GetString2(501215), string.Format(StringTable.GetString2(498419), concepto.Attributes[StringTable.GetString2(112211)].Value));
			}
			if (!concepto.Attributes[StringTable.GetString2(112228)].Value.Equals(StringTable.GetString2(462784)))
			{
				report += FormatEntry(StringTable.GetString2(501232), string.Format(StringTable.GetString2(498525), concepto.Attributes[StringTable.GetString2(112228)].Value));
			}
			if (concepto.Attributes[StringTable.GetString2(97202)] != null)
			{
				report += FormatEntry(StringTable.GetString2(501249), string.Format(StringTable.GetString2(498641), ""));
			}
			if (!concepto.Attributes[StringTable.GetString2(72917)].Value.Equals(StringTable.GetString2(498736)))
			{
				report += FormatEntry(StringTable.GetString2(501266), string.Format(StringTable.GetString2(498758), concepto.Attributes[StringTable.GetString2(72917)].Value));
			}
			if (!concepto.Attributes[StringTable.GetString2(112251)].Value.Equals(StringTable.GetString2(198564)))
			{
				report += FormatEntry(StringTable.GetString2(501283), string.Format(StringTable.GetString2(498876), concepto.Attributes[StringTable.GetString2(112251)].Value));
			}
			if (!concepto.Attributes[StringTable.GetString2(112152)].Value.Equals(StringTable.GetString2(198564)))
			{
				report += FormatEntry(StringTable.GetString2(501300), string.Format(StringTable.GetString2(498992), concepto.Attributes[StringTable.GetString2(112152)].Value));
			}
			if (concepto.Attributes[StringTable.GetString2(111842)] != null)
			{
				report += FormatEntry(StringTable.GetString2(501317), string.Format(StringTable.GetString2(499096), ""));
			}
			if (!concepto.Attributes[StringTable.GetString2(112845)].Value.Equals(StringTable.GetString2(62336)))
			{
				report += FormatEntry(StringTable.GetString2(501334), string.Format(StringTable.GetString2(501351), concepto.Attributes[StringTable.GetString2(112845)].Value));
			}
		}

		private void CheckImpuestos()
		{
			// Any match for this path is reported as an error, so the document passes only when
			// the node is missing.
			XmlNode nodo = document.DocumentElement.SelectSingleNode(StringTable.GetString2(283490), namespaceManager);
			if (nodo != null)
			{
				report += FormatEntry(StringTable.GetString2(501448), string.Format(StringTable.GetString2(497563), new object[0]));
			}
		}

		#endregion
	}
}
