/*
 * Builds a CFDI 4.0 ingreso invoice through CFDI40 in the order a caller uses: header, Bralador
 * identification, Emisor, Receptor, concepts with their taxes, then the comprobante-level taxes.
 * generaXml(conn, false) checks the result against the XSD only. SampleInvoice is the shared
 * starting point for the rules, sealing and stamping tests. The tests check both the generated
 * attributes and the failure paths: setter exceptions, XSD errors reported in ErrorDetalle, and a
 * throw when the identification is missing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using MiteRia.Returns;
using MiteRia.Utils;
using MiteRia.Version4_0;
using Xunit;
using static MiteRia.csEnums;

namespace MiteRia.Tests
{
    /// <summary>
    /// A correct ingreso invoice by the SAT's rules, built through CFDI40 as a caller builds it;
    /// the later tests (rule matrix, sealing, stamping) start from it.
    /// Concept 0: 1 x 1000.00 with IVA 16% trasladado (160.00); concept 1: 2 x 500.00 with ISR 10% retenido (100.00).
    /// SubTotal 2000.00, Total 2000.00 + 160.00 - 100.00 = 2060.00.
    /// </summary>
    internal static class SampleInvoice
    {
        public const string RfcReceptor = "XIQB891116QE4";
        /// <summary>
        /// Concept 0 is 1 × 1000.00 and concept 1 is 2 × 500.00, giving SubTotal 2000.00.
        /// </summary>
        public const decimal SubTotal = 2000.00m;
        /// <summary>
        /// Total = 2000.00 + 160.00 trasladado − 100.00 retenido = 2060.00, the value the Total
        /// attribute must show.
        /// </summary>
        public const decimal Total = 2060.00m;
        public const decimal TotalTrasladados = 160.00m;
        public const decimal TotalRetenidos = 100.00m;

        /// <summary>The invoice's header only (the CFDI40 constructor): Fecha is now, truncated to seconds.</summary>
        public static CFDI40 Encabezado(string connString, string exportacion = "01")
        {
            return new CFDI40(connString, "A", "1001", TestEnv.Ahora(), "03", null, SubTotal, null, "MXN", null, Total, "I", exportacion, "PUE", "20000", null, TestEnv.CerPath);
        }

        /// <summary>The whole invoice, ready for generaXml; the Bralador identification is for the stand-in PAC.</summary>
        public static CFDI40 Build(string connString, string usuarioBralador = "usuario", string passwordBralador = "password")
        {
            CFDI40 cfdi = Encabezado(connString);
            cfdi.setIdentificacionBralador(usuarioBralador, passwordBralador, tipoTimbrado.PruebasInternas);
            cfdi.setEmisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            cfdi.setReceptor(RfcReceptor, "BERENICE XIMO QUEZADA", "06600", null, null, "612", "G03");

            // addConcepto returns the concept's index, and the tax adders below use it to attach
            // each tax to its concept.
            int c0 = cfdi.addConcepto("84111506", "SRV-001", 1m, "E48", "Servicio", "Servicio de facturación", 1000.00m, 1000.00m, null, "02");
            cfdi.addImpTrasladoToConcepto(c0, 1000.00m, "002", "Tasa", 0.16m, 160.00m);
            int c1 = cfdi.addConcepto("84111505", "SRV-002", 2m, "E48", "Servicio", "Servicio de contabilidad de sueldos y salarios", 500.00m, 1000.00m, null, "02");
            cfdi.addImpRetencionToConcepto(c1, 1000.00m, "001", "Tasa", 0.10m, 100.00m);

            // Retenidos come first, then trasladados; both must equal the sums of the concept
            // taxes.
            cfdi.setTotalImpuestos(TotalRetenidos, TotalTrasladados);
            // The comprobante-level retención takes no base, unlike the traslado on the next line.
            cfdi.addImpRetencion("001", 100.00m);
            cfdi.addImpTraslado(1000.00m, "002", "Tasa", 0.16m, 160.00m);
            return cfdi;
        }

        /// <summary>generaXml, then sellaComprobante with the test CSD (Fecha set to now): the sealed document.</summary>
        public static XmlDocument Sella(CFDI40 cfdi)
        {
            // The XML has to exist before sealing, because sellaComprobante takes the generated
            // document as input.
            ReturnXML xml = cfdi.generaXml(TestEnv.ConnectionString, false);
            Assert.True(xml.IsXMLCreated, xml.ErrorDetalle);
            // The certificate, key and key password come from TestEnv; the two true flags are
            // passed as the sealing tests need them.
            ReturnXML sellado = cfdi.sellaComprobante(xml.XML, TestEnv.CerPath, TestEnv.KeyPath, TestEnv.KeyPassword, true, true);
            Assert.True(sellado.IsXMLCreated, sellado.ErrorDetalle);
            return sellado.XML;
        }
    }

    /// <summary>
    /// CFDI 4.0: build the invoice and generate its XML (generaXml without the rule matrix).
    /// </summary>
    public class Cfdi40BuildTests
    {
        private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
        private const string NsPagos = "http://www.sat.gob.mx/Pagos20";
        private const string XsdFile = "cfdv40_esquema.xsd";

        [Fact]
        public void GeneraXml_IngresoInvoice_IsCreatedAndValidAgainstTheShippedXsd()
        {
            ReturnXML result = SampleInvoice.Build(TestEnv.ConnectionString).generaXml(TestEnv.ConnectionString, false);

            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            XmlElement root = result.XML.DocumentElement;
            Assert.Equal(NsCfdi, root.NamespaceURI);
            // schemaLocation is read through the XML Schema instance namespace, so the assertion
            // holds whatever prefix the output uses for it.
            Assert.Equal(NsCfdi + " http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd", root.GetAttribute("schemaLocation", XmlSchema.InstanceNamespace));
            Assert.Equal("2060.00", root.GetAttribute("Total"));
            Assert.Equal("30001000000500003416", root.GetAttribute("NoCertificado"));
            XmlNamespaceManager ns = new XmlNamespaceManager(result.XML.NameTable);
            ns.AddNamespace("cfdi", NsCfdi);
            // TasaOCuota is written with six decimals (0.16 becomes 0.160000), while amounts use
            // two.
            Assert.Equal("0.160000", root.SelectSingleNode("cfdi:Conceptos/cfdi:Concepto[1]/cfdi:Impuestos/cfdi:Traslados/cfdi:Traslado/@TasaOCuota", ns).Value);
            Assert.Equal("100.00", root.SelectSingleNode("cfdi:Impuestos/@TotalImpuestosRetenidos", ns).Value);
            Assert.Equal("160.00", root.SelectSingleNode("cfdi:Impuestos/@TotalImpuestosTrasladados", ns).Value);

            XmlDocument copy = new XmlDocument();
            // A re-parsed copy is validated because XmlDocument.Validate adds schema information
            // to the nodes it checks, and this keeps the returned document untouched.
            copy.LoadXml(result.XML.OuterXml);
            copy.Schemas.Add(NsCfdi, Path.Combine(AppContext.BaseDirectory, "Resources", XsdFile));
            // A null handler makes Validate throw XmlSchemaValidationException on the first error,
            // so any schema fault fails the test.
            copy.Validate(null);
        }

        [Fact]
        public void Setters_RejectBadValues_WithTheirMessage()
        {
            CFDI40 cfdi = SampleInvoice.Encabezado(TestEnv.ConnectionString);
            cfdi.setIdentificacionBralador("usuario", "password", tipoTimbrado.PruebasInternas);

            // A 10-character RFC is too short, and the message must quote the rejected value.
            Exception rfc = Assert.ThrowsAny<Exception>(() => cfdi.setEmisor("EKU9003173", "ESCUELA KEMPER URGATE", "601"));
            Assert.Contains("EKU9003173", rfc.Message);

            Exception exportacion = Assert.ThrowsAny<Exception>(() => SampleInvoice.Encabezado(TestEnv.ConnectionString, ""));
            Assert.Equal("El campo Exportacion no puede ir vacio.", exportacion.Message);

            // The key file is passed where the .cer belongs, so the constructor must reject a file
            // that is not a certificate.
            Exception certificado = Assert.ThrowsAny<Exception>(() => new CFDI40(TestEnv.ConnectionString, "A", "1001", TestEnv.Ahora(), "03", null,
                SampleInvoice.SubTotal, null, "MXN", null, SampleInvoice.Total, "I", "01", "PUE", "20000", null, TestEnv.KeyPath));
            Assert.Equal("El certificado '" + TestEnv.KeyPath + "' no es un archivo .cer válido del SAT.", certificado.Message);

            // ObjetoImp 09 is absent from the catalog, so the failure is a catalog lookup, not a
            // format check.
            Exception objetoImp = Assert.ThrowsAny<Exception>(() => cfdi.addConcepto("84111506", null, 1m, "E48", null, "Servicio", 10.00m, 10.00m, null, "09"));
            Assert.Equal("El objeto de impuesto '09' no se encuentran en los catálogos del SAT", objetoImp.Message);
        }

        [Fact]
        public void GeneraXml_DocumentTheXsdRejects_ReturnsErrorValidacionXSD()
        {
            // No concepts: the schema requires cfdi:Conceptos.
            CFDI40 cfdi = SampleInvoice.Encabezado(TestEnv.ConnectionString);
            cfdi.setIdentificacionBralador("usuario", "password", tipoTimbrado.PruebasInternas);
            cfdi.setEmisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            cfdi.setReceptor(SampleInvoice.RfcReceptor, "BERENICE XIMO QUEZADA", "06600", null, null, "612", "G03");

            ReturnXML result = cfdi.generaXml(TestEnv.ConnectionString, false);

            Assert.False(result.IsXMLCreated);
            // XSD failures come back in ErrorDetalle, prefixed by the enum name and ": ", rather
            // than as an exception.
            Assert.StartsWith(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionXSD + ": ", result.ErrorDetalle);
            Assert.Contains("Conceptos", result.ErrorDetalle);

            // A complement is checked against its own schema, found in the local folder by the SAT url of its xsi:schemaLocation.
            cfdi = SampleInvoice.Build(TestEnv.ConnectionString);
            // Registering the namespace with its schemaLocation is what lets generaXml find the
            // Pagos schema to check the complement.
            cfdi.addNamespace(new namespaces("pago20", NsPagos, NsPagos + " http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd"));
            XmlDocument pagos = new XmlDocument();
            // A Pagos element with only Version lacks the required Totales child, so the
            // complement's own schema rejects it.
            pagos.LoadXml("<pago20:Pagos xmlns:pago20=\"" + NsPagos + "\" Version=\"2.0\"/>");
            cfdi.addComplementoComprobante(pagos.DocumentElement);

            result = cfdi.generaXml(TestEnv.ConnectionString, false);

            Assert.False(result.IsXMLCreated);
            Assert.StartsWith(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionXSD + ": ", result.ErrorDetalle);
            Assert.Contains("Totales", result.ErrorDetalle);
        }

        [Fact]
        public void GeneraXml_BeforeSetIdentificacionBralador_Throws()
        {
            CFDI40 cfdi = SampleInvoice.Encabezado(TestEnv.ConnectionString);

            // Calling generaXml before setIdentificacionBralador must throw, and the message names
            // the missing call.
            Exception ex = Assert.ThrowsAny<Exception>(() => cfdi.generaXml(TestEnv.ConnectionString, false));
            Assert.Contains("setIdentificacionBralador", ex.Message);
        }
    }
}
