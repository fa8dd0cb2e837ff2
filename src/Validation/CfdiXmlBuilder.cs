/*
 * Turns an in-memory invoice model, plus a side object holding extra 4.0-only data, into an XML
 * document in the cfd/4 namespace. BuildXmlDocument is the entry point: it asks
 * GenerateComprobante for the root element, wraps it in a UTF-8 declared document and converts it
 * to an XmlDocument, turning any exception into an error message and a null result.
 * GenerateComprobante writes the root attributes, then appends child sections in a fixed order,
 * each built by a Generate* helper that returns null when its input is null so the section is left
 * out. Every attribute goes through asignaValorConcepto, which skips null values, and decimals are
 * formatted with the invariant culture. Data the model lacks, such as ObjetoImp, third-party
 * accounts, property-tax accounts and transfer bases, is matched to items by their zero-based
 * position in the source arrays.
 */
namespace Validation
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Xml;
	using System.Xml.Schema;
	using MiteRia.Version3_3;
	using MiteRia.Version4_0;
	using System.Xml.Linq;
	using MiteRia.Utils;
	using System.Globalization;


	/// <summary>
	/// CfdiXmlBuilder
	/// </summary>
	internal sealed partial class CfdiXmlBuilder
	{

		/// <summary>
		/// Namespace URI of the root and of every element built here. The XNamespace form below is
		/// combined with element names, and the string form is the value given to the xmlns:cfdi
		/// declaration.
		/// </summary>
		private static string nsCfdi40 = "http://www.sat.gob.mx/cfd/4";
        private static string nsCfdiExport = "http://www.sat.gob.mx/ComercioExterior20";
        private static XNamespace xmlnsNsCfdi40 = nsCfdi40;
        private static XNamespace xmlnsNsCfdiExport = nsCfdiExport;

        /// <summary>
        /// Genera comprobante
        /// </summary>
        /// <param name="comprobante"></param>
        /// <param name="informacionExtra"></param>
        /// <param name="error"></param>
        /// <param name="lsNameSpaces"></param>
        /// <returns></returns>
        public static XmlDocument BuildXmlDocument(Comprobante comprobante, InformacionCfdi40 informacionExtra, ref string error, List<namespaces> lsNameSpaces)
		{
			// Builds the tree in LINQ to XML first and then copies it into an XmlDocument, the
			// type returned to callers. On failure, error receives the exception message and the
			// return is null; otherwise error is left as passed.
			XmlDocument document = new XmlDocument();
			XElement xComprobante = null;
			// The declaration asks for version 1.0 and UTF-8 and leaves standalone unset, so the
			// declaration rebuilt below has no standalone attribute.
			XDocument document2 = new XDocument(
				new XDeclaration("1.0", "UTF-8", null)
			);

			// Any exception thrown while building or loading lands in the catch below, for example
			// one from a repeated namespace prefix or from complement XML that is not well-formed.
			try {
                xComprobante = GenerateComprobante(comprobante, lsNameSpaces, informacionExtra);
                // A null root yields a null document and leaves error as passed.
                if (xComprobante != null) {
                    document2.Add(xComprobante);
                    // Loading through a reader copies the element tree into the XmlDocument. The
                    // declaration is then recreated from document2's values and inserted ahead of
                    // the root, so the XmlDocument starts with it.
                    using (XmlReader read = document2.CreateReader()) {
                        document.Load(read);
                        if (document2.Declaration != null)
                        {
                            XmlDeclaration newChild = document.CreateXmlDeclaration(document2.Declaration.Version, document2.Declaration.Encoding, document2.Declaration.Standalone);
                            XmlNode xnode = document.InsertBefore(newChild, document.FirstChild);
                        }
                    }
				    return document;
                }
				return null;
            }
			catch (Exception ex) {
				// Only the message is kept. The exception type and stack are dropped, and callers
				// see just the null return.
				error = ex.Message;
				return null;
			}

		}

        
        /// <summary>
        /// Creates the cfdi:Comprobante root and fills it in this order: namespace declarations,
        /// schemaLocation, the header attributes, then InformacionGlobal, CfdiRelacionados, Emisor,
        /// Receptor, Conceptos, Impuestos, Complemento and Addenda. Children appear in the output
        /// in the order they are added, so moving a block moves that section in the XML.
        /// </summary>
        private static XElement GenerateComprobante(Comprobante comprobante, List<namespaces> lsNamespaces, InformacionCfdi40 informacionCfdi40)
        {            
            
            // The cfdi and xsi prefixes are declared on the root. This makes every cfdi-namespaced
            // child serialize with the cfdi: prefix and lets xsi:schemaLocation be written.
            XElement xComprobante = new XElement(xmlnsNsCfdi40 + "Comprobante", new object[2] {
                new XAttribute(XNamespace.Xmlns + "cfdi", nsCfdi40),
                new XAttribute(XNamespace.Xmlns + "xsi", XmlSchema.InstanceNamespace)
            });

            // The HashSet first drops entries that compare equal under the namespaces type's own
            // equality. An XElement cannot hold two attributes with the same name, so a prefix
            // that still repeats, or that is cfdi or xsi, makes Add throw and the build fail
            // through BuildXmlDocument's catch. HashSet enumeration order is not guaranteed, so
            // the order of these declarations is not fixed.
            HashSet<namespaces> lsNamepacecs = new HashSet<namespaces>(lsNamespaces);
            foreach (namespaces a in lsNamepacecs) {
                xComprobante.Add(new XAttribute(XNamespace.Xmlns + a.Prefijo, a.UrlNS));
            }            

            // schemaLocation must not be null, since Replace is called on it. Only the exact 3.3
            // namespace-and-xsd pair is rewritten to the 4.0 pair. Other pairs in the string, such
            // as those of complements, pass through unchanged, and a string without the 3.3 pair
            // is written as it is.
            string schemaLocation = comprobante.schemaLocation;
            schemaLocation = schemaLocation.Replace("http://www.sat.gob.mx/cfd/3 http://www.sat.gob.mx/sitio_internet/cfd/3/cfdv33.xsd", "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd");                
            xComprobante.Add(new XAttribute((XNamespace)XmlSchema.InstanceNamespace + "schemaLocation", schemaLocation));


            //COMPROBANTE
            asignaValorConcepto(ref xComprobante, "Version", "4.0");
            // Version is always written as 4.0, whatever the source model holds. Serie, Folio and
            // the other string attributes are written only when non-null; an empty string still
            // produces an empty attribute.
            asignaValorConcepto(ref xComprobante, "Serie", comprobante.Serie);
            asignaValorConcepto(ref xComprobante, "Folio", comprobante.Folio);

            string strcadFecha = "Fecha";
            // The s format gives year-month-day, a T and hours:minutes:seconds, with no fraction
            // and no offset.
            asignaValorConcepto(ref xComprobante, strcadFecha, comprobante.Fecha.ToString("s"));
            asignaValorConcepto(ref xComprobante, "Sello", comprobante.Sello);
            // Optional values follow the Specified pattern: each is written only when its flag is
            // true, so a value whose flag is false is left out even if it is non-default.
            if (comprobante.FormaPagoSpecified)
                asignaValorConcepto(ref xComprobante, "FormaPago", comprobante.FormaPago);
            asignaValorConcepto(ref xComprobante, "NoCertificado", comprobante.NoCertificado);
            asignaValorConcepto(ref xComprobante, "Certificado", comprobante.Certificado);
            asignaValorConcepto(ref xComprobante, "CondicionesDePago", comprobante.CondicionesDePago);

            string strcadSubTotal = "SubTotal";
            // Decimals use the invariant culture so the separator is always a dot; under a culture
            // such as de-DE, 1234.50 would otherwise become 1234,50. A decimal keeps its scale, so
            // 1234.50 is written as 1234.50, not 1234.5.
            asignaValorConcepto(ref xComprobante, strcadSubTotal, comprobante.SubTotal.ToString(CultureInfo.InvariantCulture));
            if (comprobante.DescuentoSpecified)
            {
                string strcadDescuento = "Descuento";
                asignaValorConcepto(ref xComprobante, strcadDescuento, comprobante.Descuento.ToString(CultureInfo.InvariantCulture));
            }            
            asignaValorConcepto(ref xComprobante, "Moneda", comprobante.Moneda);
            if (comprobante.TipoCambioSpecified)
            {
                string strcadTipoCambio = "TipoCambio";
                asignaValorConcepto(ref xComprobante, strcadTipoCambio, comprobante.TipoCambio.ToString(CultureInfo.InvariantCulture));
            }            

            string strcadTotal = "Total";
            asignaValorConcepto(ref xComprobante, strcadTotal, comprobante.Total.ToString(CultureInfo.InvariantCulture));
            asignaValorConcepto(ref xComprobante, "TipoDeComprobante", comprobante.TipoDeComprobante);
            // Exportacion has no place in the source model and comes from the extra 4.0 data
            // instead.
            asignaValorConcepto(ref xComprobante, "Exportacion", informacionCfdi40.Exportacion);
            if (comprobante.MetodoPagoSpecified)
            {                
                asignaValorConcepto(ref xComprobante, "MetodoPago", comprobante.MetodoPago);
            }
            
            asignaValorConcepto(ref xComprobante, "LugarExpedicion", comprobante.LugarExpedicion);
            asignaValorConcepto(ref xComprobante, "Confirmacion", comprobante.Confirmacion);
            
            //INFORMACION GLOBAL
            XElement infoGlobal = GenerateInformacionGlobal(informacionCfdi40);
            // InformacionGlobal is added only when GenerateInformacionGlobal finds a year.
            if(infoGlobal != null)
            {
                xComprobante.Add(infoGlobal);
            }
            
            //CFDI I RELACIONADOS
            if (informacionCfdi40.lsCfdisRelacionados != null) {
                // Each related-CFDI group becomes its own CfdiRelacionados element, kept in list
                // order. A null list adds none.
                foreach (Cfdi40_CfdisRelacionados cfdiRelacionado in informacionCfdi40.lsCfdisRelacionados) {
                    XElement cfdisRelacionado = GenerateCfdiRelacionado(cfdiRelacionado);
                    if (cfdisRelacionado != null) {
                        xComprobante.Add(cfdisRelacionado);
                    }    
                }
            }

            //EMISOR
            XElement emisor = GenerateEmisor(comprobante.Emisor, informacionCfdi40);
            // Emisor and Receptor mix fields from the model with fields that exist only in the
            // extra data.
            if (emisor != null) {
                xComprobante.Add(emisor);
            }
            
            //RECEPTOR
            XElement receptor = GenerateReceptor(comprobante.Receptor, informacionCfdi40);
            if (receptor != null) {
                xComprobante.Add(receptor);
            }

            //CONCEPTOS
            if (comprobante.Conceptos != null)
            {
                // The Conceptos wrapper is added whenever the array exists, even if every entry is
                // null and the wrapper ends up empty.
                XElement conceptos = new XElement(xmlnsNsCfdi40 + "Conceptos");                

                Cfdi40_Concepto_ACuentaTerceros Cfdi40_ConceptoACuentaTercero = null;
                Cfdi40_Concepto_CuentasPredial Cfdi40_ConceptoPredial = null;

                // idConcepto is the position in comprobante.Conceptos and is raised for every
                // entry, null ones included, so the extra data keyed by index stays aligned with
                // array positions. With entries A, null, B, item B is matched against index 2.
                int idConcepto = 0;
                foreach (ComprobanteConcepto concepto in comprobante.Conceptos)
                {
                    // Find returns the first record for the index or null. At most one third-party
                    // record and one property-tax record is used per item, and later records with
                    // the same index are ignored.
                    Cfdi40_ConceptoACuentaTercero = informacionCfdi40.lsConceptosACuentaTerceros.Find(concepto1 => concepto1.indexConcepto == idConcepto);

                    Cfdi40_ConceptoPredial = informacionCfdi40.lsConceptosPredial.Find(concepto2 => concepto2.indexConcepto == idConcepto);

                    string conceptoObjetoImpuesto;
                    // An item with no ObjetoImp entry gets null, and asignaValorConcepto then
                    // omits the attribute.
                    if (!informacionCfdi40.dictConceptosObjetoImp.TryGetValue(idConcepto, out conceptoObjetoImpuesto))
                    {
                        conceptoObjetoImpuesto = null;
                    }

                    XElement concepto_craft = GenerateConcepto(concepto, conceptoObjetoImpuesto, Cfdi40_ConceptoACuentaTercero, Cfdi40_ConceptoPredial);
                    if (concepto_craft != null) {
                        conceptos.Add(concepto_craft);
                    }

                    idConcepto++;
                }

                //ASIGNAR COMPENTO
                xComprobante.Add(conceptos);

            }

            //IMPUESTOS
            XElement impuestos_craft = GenerateImpuestosTodos(comprobante.Impuestos, informacionCfdi40.dicImpTraslBase);
            // Taxes at the comprobante level use dicImpTraslBase to supply each transfer's Base,
            // keyed by transfer position.
            if (impuestos_craft != null) {
                xComprobante.Add(impuestos_craft);
            }

            // ---------- COMPLEMENTOS -
            if (comprobante.Complemento != null)
            {
                // Each entry of the Complemento array becomes a separate cfdi:Complemento element,
                // in array order.
                ComprobanteComplemento[] array2 = comprobante.Complemento;
                foreach (ComprobanteComplemento comprobanteComplemento_craft2 in array2)
                {
                    XElement comprobanteComplemento_craft3 = GenerateComprobanteComplemento(comprobanteComplemento_craft2);
                    if (comprobanteComplemento_craft3 != null)
                    {
                        xComprobante.Add(comprobanteComplemento_craft3);
                    }
                }
            }

            // ---------- ADDENDA -
            XElement xAddenda = GenerateComprobanteAdenda(comprobante.Addenda);
            // Addenda is the last child of the root.
            if (xAddenda != null) {
                xComprobante.Add(xAddenda);
            }            

            return xComprobante;
        }

        /// <summary>
        /// Returns null, so the section is left out, when INFOGLOBAL_Año has no value. Periodicidad
        /// and Meses are each checked only for null, so a year alone gives an element with just
        /// Año.
        /// </summary>
        private static XElement GenerateInformacionGlobal(InformacionCfdi40 informacionCfdi40)
        {
            if(informacionCfdi40.INFOGLOBAL_Año == null) { return null; }
            XElement infoGlobal_craft = new XElement(xmlnsNsCfdi40 + "InformacionGlobal");
            asignaValorConcepto(ref infoGlobal_craft, "Periodicidad", informacionCfdi40.INFOGLOBAL_Periodicidad);
            asignaValorConcepto(ref infoGlobal_craft, "Meses", informacionCfdi40.INFOGLOBAL_Meses);
            // Año is nullable; the check above guarantees that Value holds a number here.
            asignaValorConcepto(ref infoGlobal_craft, "Año", informacionCfdi40.INFOGLOBAL_Año.Value.ToString(CultureInfo.InvariantCulture));
            return infoGlobal_craft;
        }

        /// <summary>
        /// Copies each XmlElement of the addenda into LINQ to XML by serializing it with OuterXml
        /// and parsing the text back, which carries its namespace declarations along. Null entries
        /// are skipped. An addenda with no elements still yields an empty Addenda element.
        /// </summary>
        private static XElement GenerateComprobanteAdenda(ComprobanteAddenda addenda)
        {
            if (addenda == null) { return null; }

            XElement xAddenda = new XElement(xmlnsNsCfdi40 + "Addenda");            
            if (addenda.Any != null) {
                XmlElement[] any = addenda.Any;
                foreach (XmlElement any2 in any) {
                    if (any2 != null) {
                        // XElement.Parse throws on text that is not well-formed, which ends the
                        // whole build in BuildXmlDocument's catch.
                        xAddenda.Add(XElement.Parse(any2.OuterXml));
                    }
                        
                }
            }
            return xAddenda;
        }

        /// <summary>
        /// Uses the same copy-by-reparse approach as the addenda. It produces one cfdi:Complemento
        /// holding the entry's elements, or null for a null entry.
        /// </summary>
        private static XElement GenerateComprobanteComplemento(ComprobanteComplemento comprobanteComplemento_craft)
		{
			if (comprobanteComplemento_craft == null) { return null; }

            XElement comprobanteComplemento = new XElement(xmlnsNsCfdi40 + "Complemento");
			if (comprobanteComplemento_craft.Any != null) {
				XmlElement[] any = comprobanteComplemento_craft.Any;
				foreach (XmlElement any2 in any) {
					if (any2 != null) {
						comprobanteComplemento.Add(XElement.Parse(any2.OuterXml));
					}
				}
			}
			return comprobanteComplemento;
		}

        /// <summary>
        /// Builds the document-level tax summary: the two totals when flagged, then Retenciones,
        /// then Traslados. Each wrapper is added whenever its array exists, even if the array is
        /// empty. Returns null when the model has no taxes.
        /// </summary>
        private static XElement GenerateImpuestosTodos(ComprobanteImpuestos impuestos_craft, Dictionary<int, decimal> dictImpTraslBase)
        {
            if (impuestos_craft == null) { return null; }

            XElement xImpuestos = new XElement(xmlnsNsCfdi40 + "Impuestos");
            if (impuestos_craft.TotalImpuestosRetenidosSpecified)
            {
                string strTotalImpuestosRetenidos = "TotalImpuestosRetenidos";
                asignaValorConcepto(ref xImpuestos, strTotalImpuestosRetenidos, impuestos_craft.TotalImpuestosRetenidos.ToString(CultureInfo.InvariantCulture));
            }

            if (impuestos_craft.TotalImpuestosTrasladadosSpecified)
            {
                string strTotalImpuestosTrasladados = "TotalImpuestosTrasladados";
                asignaValorConcepto(ref xImpuestos, strTotalImpuestosTrasladados, impuestos_craft.TotalImpuestosTrasladados.ToString(CultureInfo.InvariantCulture));
            }

            if (impuestos_craft.Retenciones != null)
            {
                XElement comprobanteComplemento_craft = new XElement(xmlnsNsCfdi40 + "Retenciones");
                ComprobanteImpuestosRetencion[] retenciones_craft = impuestos_craft.Retenciones;
                foreach (ComprobanteImpuestosRetencion retenciones_craft3 in retenciones_craft)
                {
                    XElement comprobanteComplemento2_craft = GenerateImpuestosRetencion(retenciones_craft3);
                    if (comprobanteComplemento2_craft != null)
                    {
                        comprobanteComplemento_craft.Add(comprobanteComplemento2_craft);
                    }
                }
                xImpuestos.Add(comprobanteComplemento_craft);
            }

            
            if (impuestos_craft.Traslados != null)
            {
                XElement comprobanteComplemento_craft = new XElement(xmlnsNsCfdi40 + "Traslados");                

                // idImpuesto counts every transfer position, null entries included. Key 0 in
                // dictImpTraslBase is the first array slot, key 1 the second, and so on. A slot
                // with no key gets no Base attribute.
                int idImpuesto = 0;
                ComprobanteImpuestosTraslado[] traslados_craft = impuestos_craft.Traslados;
                foreach (ComprobanteImpuestosTraslado comprobanteImpuestosTraslado in traslados_craft)
                {
                    decimal? importeBase = null;
                    if (dictImpTraslBase.TryGetValue(idImpuesto, out decimal baseImpuesto))
                    {
                        importeBase = baseImpuesto;
                    }

                    XElement comprobanteComplemento2_craft = GenerateImpuestosTraslado(comprobanteImpuestosTraslado, importeBase);
                    if (comprobanteComplemento2_craft != null)
                    {
                        comprobanteComplemento_craft.Add(comprobanteComplemento2_craft);
                    }

                    idImpuesto++;
                }
                xImpuestos.Add(comprobanteComplemento_craft);
            }

            return xImpuestos;
        }

        /// <summary>
        /// Writes a document-level transfer, whose Base comes from the caller and not from the
        /// model. When TipoFactor is Exento, TasaOCuota and Importe are left out; for any other
        /// factor they are written as the model holds them, zeros included.
        /// </summary>
        private static XElement GenerateImpuestosTraslado(ComprobanteImpuestosTraslado comprobanteImpuestosTraslado, decimal? importeBase)
        {
            if (comprobanteImpuestosTraslado == null) { return null; }

            XElement comprobanteImportTraslado = new XElement(xmlnsNsCfdi40 + "Traslado");
            
            asignaValorConcepto(ref comprobanteImportTraslado, "Base", importeBase?.ToString(CultureInfo.InvariantCulture));            
            asignaValorConcepto(ref comprobanteImportTraslado, "Impuesto", comprobanteImpuestosTraslado.Impuesto);
            asignaValorConcepto(ref comprobanteImportTraslado, "TipoFactor", comprobanteImpuestosTraslado.TipoFactor);
            // The comparison is an exact, case-sensitive string match.
            if (comprobanteImpuestosTraslado.TipoFactor != "Exento")
            {
                asignaValorConcepto(ref comprobanteImportTraslado, "TasaOCuota", comprobanteImpuestosTraslado.TasaOCuota.ToString(CultureInfo.InvariantCulture));
                asignaValorConcepto(ref comprobanteImportTraslado, "Importe", comprobanteImpuestosTraslado.Importe.ToString(CultureInfo.InvariantCulture));
            }            

            return comprobanteImportTraslado;
        }

        /// <summary>
        /// A document-level withholding carries only Impuesto and Importe. The item-level overload
        /// below takes a different type and also writes Base, TipoFactor and TasaOCuota.
        /// </summary>
        private static XElement GenerateImpuestosRetencion(ComprobanteImpuestosRetencion comprobanteImportRetencion)
        {
            if (comprobanteImportRetencion == null) { return null; }

            XElement retencion = new XElement(xmlnsNsCfdi40 + "Retencion");
            asignaValorConcepto(ref retencion, "Impuesto", comprobanteImportRetencion.Impuesto);
            asignaValorConcepto(ref retencion, "Importe", comprobanteImportRetencion.Importe.ToString(CultureInfo.InvariantCulture));

            return retencion;
        }

		
		/// <summary>
		/// Builds one item. Attributes come from the model except ObjetoImp, which the caller looks
		/// up by position. Child order is Impuestos, ACuentaTerceros, the InformacionAduanera
		/// entries, the CuentaPredial entries, ComplementoConcepto and the Parte elements.
		/// </summary>
		private static XElement GenerateConcepto(ComprobanteConcepto concepto_craft, string conceptoObjetoImpuesto, Cfdi40_Concepto_ACuentaTerceros Cfdi40_ConceptoACuentaTercero, Cfdi40_Concepto_CuentasPredial Cfdi40_ConceptoPredial)
		{
			if (concepto_craft == null) {
				return null;
			}

			XElement concepto = new XElement(xmlnsNsCfdi40 + "Concepto");
			asignaValorConcepto(ref concepto, "ClaveProdServ", concepto_craft.ClaveProdServ);
            asignaValorConcepto(ref concepto, "NoIdentificacion", concepto_craft.NoIdentificacion);

            asignaValorConcepto(ref concepto, "Cantidad", concepto_craft.Cantidad.ToString(CultureInfo.InvariantCulture));
			asignaValorConcepto(ref concepto, "ClaveUnidad", concepto_craft.ClaveUnidad);
            asignaValorConcepto(ref concepto, "Unidad", concepto_craft.Unidad);
            asignaValorConcepto(ref concepto, "Descripcion", concepto_craft.Descripcion);

            asignaValorConcepto(ref concepto, "ValorUnitario", concepto_craft.ValorUnitario.ToString(CultureInfo.InvariantCulture));
			asignaValorConcepto(ref concepto, "Importe", concepto_craft.Importe.ToString(CultureInfo.InvariantCulture));
			if (concepto_craft.DescuentoSpecified) {
				asignaValorConcepto(ref concepto, "Descuento", concepto_craft.Descuento.ToString(CultureInfo.InvariantCulture));
			}

            //objetoImp
            asignaValorConcepto(ref concepto, "ObjetoImp", conceptoObjetoImpuesto);

            //impuestos
            XElement impuestos = GenerateImpuestos(concepto_craft.Impuestos);
            if (impuestos != null) {
                concepto.Add(impuestos);
            }

            //ACuentaTerceros
            XElement ACuentaTerceros = GenerateCtaTerceros(Cfdi40_ConceptoACuentaTercero);
            if (ACuentaTerceros != null) {
                concepto.Add(ACuentaTerceros);
            }            

            if (concepto_craft.InformacionAduanera != null)
			{
				ComprobanteConceptoInformacionAduanera[] informacionAduanera = concepto_craft.InformacionAduanera;
				foreach (ComprobanteConceptoInformacionAduanera informacionAduanera_craft in informacionAduanera)
				{
					XElement comprobanteConceptoInformAduanera_craft = GenerateInfoAduanera(informacionAduanera_craft);
					if (comprobanteConceptoInformAduanera_craft != null) {
						concepto.Add(comprobanteConceptoInformAduanera_craft);
					}
				}
			}
			// Each number in lsNumeros becomes its own CuentaPredial element. Null or empty
			// numbers are dropped because GenerateCtaPredial returns null for them.
			if (Cfdi40_ConceptoPredial != null)
			{
				foreach (string lsNumero in Cfdi40_ConceptoPredial.lsNumeros)
				{
					XElement comprobantePredial = GenerateCtaPredial(lsNumero);
					if (comprobantePredial != null) {
						concepto.Add(comprobantePredial);
					}
				}
			}

			XElement complementoConcepto = GenerateComplementoConcepto(concepto_craft.ComplementoConcepto);
			if (complementoConcepto != null) {
				concepto.Add(complementoConcepto);
			}

			// GenerateComprobanteConceptoParte returns a list, and Add with a sequence appends
			// each element in turn.
			if (concepto_craft.Parte != null)
			{
				concepto.Add(GenerateComprobanteConceptoParte(concepto_craft.Parte));
			}

            return concepto;
        }
        
        /// <summary>
        /// Returns null when the item has no third-party record. Otherwise it writes the four
        /// fields, skipping any that is null.
        /// </summary>
        private static XElement GenerateCtaTerceros(Cfdi40_Concepto_ACuentaTerceros ACuentaTerceros)
        {
            if (ACuentaTerceros == null) { return null; }
            XElement ncuenta = new XElement(xmlnsNsCfdi40 + "ACuentaTerceros");
            asignaValorConcepto(ref ncuenta, "RfcACuentaTerceros", ACuentaTerceros.RfcACuentaTerceros);
            asignaValorConcepto(ref ncuenta, "NombreACuentaTerceros", ACuentaTerceros.NombreACuentaTerceros);
            asignaValorConcepto(ref ncuenta, "RegimenFiscalACuentaTerceros", ACuentaTerceros.RegimenFiscalACuentaTerceros);
            asignaValorConcepto(ref ncuenta, "DomicilioFiscalACuentaTerceros", ACuentaTerceros.DomicilioFiscalACuentaTerceros);
            return ncuenta;
        }

        /// <summary>
        /// Copies item-level complement elements the same way as the document-level ones. Null
        /// entries are skipped, and a null input yields no element.
        /// </summary>
        private static XElement GenerateComplementoConcepto(ComprobanteConceptoComplementoConcepto complementoConcepto)
		{
			if (complementoConcepto == null) { return null; }

            XElement comprobanteComplemento = new XElement(xmlnsNsCfdi40 + "ComplementoConcepto");
			if (complementoConcepto.Any != null) {
				XmlElement[] any = complementoConcepto.Any;
				foreach (XmlElement any2 in any) {
					if (any2 != null) {
						comprobanteComplemento.Add(XElement.Parse(any2.OuterXml));
					}
				}
			}
			return comprobanteComplemento;
		}

		
		/// <summary>
		/// Returns null for a null or empty account number, so callers can drop it without further
		/// checks.
		/// </summary>
		private static XElement GenerateCtaPredial(string cuentapredial_numeroP)
		{
			if (string.IsNullOrEmpty(cuentapredial_numeroP)) {
				return null;
			}

			XElement xElement = new XElement(xmlnsNsCfdi40 + "CuentaPredial");
			asignaValorConcepto(ref xElement, "Numero", cuentapredial_numeroP);
			return xElement;
		}

		
		/// <summary>
		/// Only NumeroPedimento is written, so a null number yields an InformacionAduanera element
		/// without attributes.
		/// </summary>
		private static XElement GenerateInfoAduanera(ComprobanteConceptoInformacionAduanera comprobanteConceptoInformacionAduanera_craft)
		{
			if (comprobanteConceptoInformacionAduanera_craft == null) { 
				return null; 
			}

            XElement comprobanteConceptoInformAduanera = new XElement(xmlnsNsCfdi40 + "InformacionAduanera");
			asignaValorConcepto(ref comprobanteConceptoInformAduanera, "NumeroPedimento", comprobanteConceptoInformacionAduanera_craft.NumeroPedimento);
			return comprobanteConceptoInformAduanera;
		}

        /// <summary>
        /// Item-level taxes put Traslados before Retenciones, the reverse of the document-level
        /// block. Each wrapper appears when its array exists. The Impuestos element is returned
        /// even when both arrays are null.
        /// </summary>
        private static XElement GenerateImpuestos(ComprobanteConceptoImpuestos comprobanteConceptoImpuestos)
        {
            if (comprobanteConceptoImpuestos == null) { return null; }

            XElement impuesto = new XElement(xmlnsNsCfdi40 + "Impuestos");

            if(comprobanteConceptoImpuestos.Traslados != null)
            {
                XElement comprobanteComplemento_craft = new XElement(xmlnsNsCfdi40 + "Traslados");
                ComprobanteConceptoImpuestosTraslado[] traslados_craft = comprobanteConceptoImpuestos.Traslados;
                foreach (ComprobanteConceptoImpuestosTraslado comprobanteConceptoImpuestosTraslado in traslados_craft)
                {
                    // Overload resolution picks the item-level version because the argument is a
                    // ComprobanteConceptoImpuestosTraslado. That version reads Base from the model
                    // instead of from the base dictionary.
                    XElement comprobanteComplemento2_craft = GenerateImpuestosTraslado(comprobanteConceptoImpuestosTraslado);
                    if (comprobanteComplemento2_craft != null)
                    {
                        comprobanteComplemento_craft.Add(comprobanteComplemento2_craft);
                    }
                }
                impuesto.Add(comprobanteComplemento_craft);
            }
            
            if(comprobanteConceptoImpuestos.Retenciones != null)
            {
                XElement retenciones = new XElement(xmlnsNsCfdi40 + "Retenciones");
                ComprobanteConceptoImpuestosRetencion[] comprobanteImportesRetencion = comprobanteConceptoImpuestos.Retenciones;
                foreach (ComprobanteConceptoImpuestosRetencion comprobanteConceptoImpuestosRetencion in comprobanteImportesRetencion)
                {
                    XElement comprobanteComplemento2_craft = GenerateImpuestosRetencion(comprobanteConceptoImpuestosRetencion);
                    if (comprobanteComplemento2_craft != null)
                    {
                        retenciones.Add(comprobanteComplemento2_craft);
                    }
                }
                impuesto.Add(retenciones);
            }
            
            return impuesto;
        }

        /// <summary>
        /// Item-level withholding writes every field without Specified checks, so zero amounts
        /// appear as 0 in invariant form.
        /// </summary>
        private static XElement GenerateImpuestosRetencion(ComprobanteConceptoImpuestosRetencion importeRetencion)
        {
            if (importeRetencion == null) { return null; }

            XElement resultado = new XElement(xmlnsNsCfdi40 + "Retencion");

            string strcadBase = "Base";
            asignaValorConcepto(ref resultado, strcadBase, importeRetencion.Base.ToString(CultureInfo.InvariantCulture));
            asignaValorConcepto(ref resultado, "Impuesto", importeRetencion.Impuesto);
            asignaValorConcepto(ref resultado, "TipoFactor", importeRetencion.TipoFactor);
            asignaValorConcepto(ref resultado, "TasaOCuota", importeRetencion.TasaOCuota.ToString(CultureInfo.InvariantCulture));
            asignaValorConcepto(ref resultado, "Importe", importeRetencion.Importe.ToString(CultureInfo.InvariantCulture));
            return resultado;
        }

        /// <summary>
        /// Base is always written, and Impuesto and TipoFactor whenever they are non-null.
        /// TasaOCuota and Importe are written only when their Specified flags are set.
        /// </summary>
        private static XElement GenerateImpuestosTraslado(ComprobanteConceptoImpuestosTraslado trasladoImpuestos)
        {
            if (trasladoImpuestos == null) { return null; }

            XElement resultado = new XElement(xmlnsNsCfdi40 + "Traslado");

            string strcadBase = "Base";
            asignaValorConcepto(ref resultado, strcadBase, trasladoImpuestos.Base.ToString(CultureInfo.InvariantCulture));
            asignaValorConcepto(ref resultado, "Impuesto", trasladoImpuestos.Impuesto);
            asignaValorConcepto(ref resultado, "TipoFactor", trasladoImpuestos.TipoFactor);
            if (trasladoImpuestos.TasaOCuotaSpecified)
            {
                asignaValorConcepto(ref resultado, "TasaOCuota", trasladoImpuestos.TasaOCuota.ToString(CultureInfo.InvariantCulture));
            }
            if (trasladoImpuestos.ImporteSpecified)
            {
                asignaValorConcepto(ref resultado, "Importe", trasladoImpuestos.Importe.ToString(CultureInfo.InvariantCulture));
            }

            return resultado;
        }

        /// <summary>
        /// Rfc, Nombre, ResidenciaFiscal, NumRegIdTrib and UsoCFDI come from the model.
        /// DomicilioFiscalReceptor and RegimenFiscalReceptor come from the extra 4.0 data.
        /// Attributes appear in the order of the calls.
        /// </summary>
        private static XElement GenerateReceptor(ComprobanteReceptor comprobanteReceptor, InformacionCfdi40 informacionCfdi40)
        {
            if (comprobanteReceptor == null) { return null; }

            XElement xElement = new XElement(xmlnsNsCfdi40 + "Receptor");
            asignaValorConcepto(ref xElement, "Rfc", comprobanteReceptor.Rfc);
            asignaValorConcepto(ref xElement, "Nombre", comprobanteReceptor.Nombre);
            asignaValorConcepto(ref xElement, "DomicilioFiscalReceptor", informacionCfdi40.RECEPTOR_DomicilioFiscalReceptor);
            if (comprobanteReceptor.ResidenciaFiscalSpecified)
            {
                asignaValorConcepto(ref xElement, "ResidenciaFiscal", comprobanteReceptor.ResidenciaFiscal);
            }
            asignaValorConcepto(ref xElement, "NumRegIdTrib", comprobanteReceptor.NumRegIdTrib);
            asignaValorConcepto(ref xElement, "RegimenFiscalReceptor", informacionCfdi40.RECEPTOR_RegimenFiscalReceptor);
            asignaValorConcepto(ref xElement, "UsoCFDI", comprobanteReceptor.UsoCFDI);
            return xElement;
        }

        /// <summary>
        /// RegimenFiscal comes from the model and FacAtrAdquirente from the extra data. A null
        /// FacAtrAdquirente leaves that attribute out.
        /// </summary>
        private static XElement GenerateEmisor(ComprobanteEmisor comprobanteEmisor, InformacionCfdi40 informacionCfdi40)
        {
            if (comprobanteEmisor == null) { return null; }

            XElement xElement = new XElement(xmlnsNsCfdi40 + "Emisor");
            asignaValorConcepto(ref xElement, "Rfc", comprobanteEmisor.Rfc);
            asignaValorConcepto(ref xElement, "Nombre", comprobanteEmisor.Nombre);
            asignaValorConcepto(ref xElement, "RegimenFiscal", comprobanteEmisor.RegimenFiscal);
            asignaValorConcepto(ref xElement, "FacAtrAdquirente", informacionCfdi40.EMISOR_FacAtrAdquirente);
            return xElement;
		}

		/// <summary>
		/// Writes TipoRelacion and one CfdiRelacionado child per UUID, skipping null or empty
		/// strings. With a null UUID list the element holds only TipoRelacion.
		/// </summary>
		private static XElement GenerateCfdiRelacionado(Cfdi40_CfdisRelacionados cfdiRelacionado)
        {
            if (cfdiRelacionado == null) { return null; }

            XElement cfdisRelacionado = new XElement(xmlnsNsCfdi40 + "CfdiRelacionados");
            asignaValorConcepto(ref cfdisRelacionado, "TipoRelacion", cfdiRelacionado.TipoRelacion);
            if (cfdiRelacionado.lsUUIDs != null)
            {
                foreach (string str in cfdiRelacionado.lsUUIDs)
                {
                    if (String.IsNullOrEmpty(str))
                        continue;

                    XElement cfdiRel = new XElement(xmlnsNsCfdi40 + "CfdiRelacionado");
                    asignaValorConcepto(ref cfdiRel, "UUID", str);
                    cfdisRelacionado.Add(cfdiRel);
                }
            }
            return cfdisRelacionado;
        }

        /// <summary>
        /// Central attribute writer: a null value adds nothing, while any other value, empty
        /// strings included, becomes an attribute with no namespace on the element, changed in
        /// place through Add. Adding a name the element already carries throws
        /// InvalidOperationException.
        /// </summary>
        private static void asignaValorConcepto(ref XElement xmlConcepto, string nombreConcepto, object valorConcepto)
		{
			if (valorConcepto != null) {
				xmlConcepto.Add(new XAttribute(nombreConcepto, valorConcepto));
			}
		}

        /// <summary>
        /// Builds one Parte element per non-null entry and skips null ones. ValorUnitario and
        /// Importe follow their Specified flags, while Cantidad is always written. The caller only
        /// passes a non-null array.
        /// </summary>
        private static List<XElement> GenerateComprobanteConceptoParte(ComprobanteConceptoParte[] partes)
        {
            List<XElement> lsPartes = new List<XElement>();
            foreach (ComprobanteConceptoParte parte_craft in partes)
            {
                if (parte_craft == null) { continue; }

                XElement parte = new XElement(xmlnsNsCfdi40 + "Parte");
                asignaValorConcepto(ref parte, "ClaveProdServ", parte_craft.ClaveProdServ);
                asignaValorConcepto(ref parte, "NoIdentificacion", parte_craft.NoIdentificacion);
                asignaValorConcepto(ref parte, "Cantidad", parte_craft.Cantidad.ToString(CultureInfo.InvariantCulture));
                asignaValorConcepto(ref parte, "Unidad", parte_craft.Unidad);
                asignaValorConcepto(ref parte, "Descripcion", parte_craft.Descripcion);
                if (parte_craft.ValorUnitarioSpecified)
                {
                    asignaValorConcepto(ref parte, "ValorUnitario", parte_craft.ValorUnitario.ToString(CultureInfo.InvariantCulture));
                }
                if (parte_craft.ImporteSpecified)
                {
                    asignaValorConcepto(ref parte, "Importe", parte_craft.Importe.ToString(CultureInfo.InvariantCulture));
                }
                if (parte_craft.InformacionAduanera != null)
                {
                    foreach (ComprobanteConceptoInformacionAduanera informacionAduanera_craft in parte_craft.InformacionAduanera)
                    {
                        // GenerateInfoAduanera returns null for a null entry, and XElement.Add
                        // ignores null content, so such entries leave nothing behind.
                        parte.Add(GenerateInfoAduanera(informacionAduanera_craft));
                    }
                }
                lsPartes.Add(parte);
            }
            return lsPartes;
        }
	}
}
