/*
 * Tests the sealing of CFDI 4.0 invoices. A document is signed through XmlHelper.SellaComprobante
 * or SampleInvoice.Sella. Its cadena original is then rebuilt on a separate path with the XSLT
 * copied under Resources, and the Sello is checked against the test certificate with RSA.
 * SelloDigital provides that separate path, Factura builds a fixed unsealed invoice, and Sella
 * wraps the library call with the test certificate. The tests also cover the refusals of sealing
 * (password, key, validity date, RFC), the exact field order of the cadena original, and
 * XmlHelper.VerificaSello.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using MiteRia.Returns;
using MiteRia.Version4_0;
using Validation;
using Xunit;

namespace MiteRia.Tests
{
    /// <summary>What the sealing tests share: the cadena original by the shipped XSLT, and the check of a sello with the test CSD.</summary>
    internal static class SelloDigital
    {
        /// <summary>
        /// Runs the named stylesheet from the Resources folder next to the test binaries over the
        /// whole document and returns its text output, the pipe-separated cadena original.
        /// </summary>
        public static string Cadena(XmlDocument documento, string xslt)
        {
            XslCompiledTransform t = new XslCompiledTransform();
            // A missing or invalid stylesheet throws here, unlike XmlHelper.ObtenerCadenaOriginal,
            // which reports through its error argument and returns an empty string.
            t.Load(Path.Combine(AppContext.BaseDirectory, "Resources", xslt));
            using (StringWriter w = new StringWriter())
            {
                t.Transform(documento, null, w);
                return w.ToString();
            }
        }

        /// <summary>
        /// Checks the Sello as SHA-256 with PKCS#1 v1.5 padding over the UTF-8 bytes of the cadena,
        /// with the test certificate's public key. A Sello that is not Base64 makes
        /// Convert.FromBase64String throw FormatException instead of returning false.
        /// </summary>
        public static bool Verifica(string cadena, string sello)
        {
            using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(TestEnv.CerPath))
            using (RSA rsa = cert.GetRSAPublicKey())
            {
                return rsa.VerifyData(Encoding.UTF8.GetBytes(cadena), Convert.FromBase64String(sello), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }

    public class SealTests
    {
        private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";

        /// <summary>A small CFDI 4.0 invoice as CfdiXmlBuilder writes it, not sealed yet.</summary>
        private static XmlDocument Factura(string rfcEmisor = TestEnv.RfcEmisor, string fecha = "2025-06-01T10:00:00")
        {
            // Sello, NoCertificado and Certificado start empty for sealing to fill. The emisor's
            // Nombre has two spaces between words and Descripcion has blanks around it. The
            // expected cadena in CadenaOriginalFollowsTheSatOrder has one space and a trimmed
            // Servicio, so that test also pins the whitespace handling.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<cfdi:Comprobante xmlns:cfdi=\"" + NsCfdi + "\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"" +
                " xsi:schemaLocation=\"http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd\"" +
                " Version=\"4.0\" Serie=\"A\" Folio=\"101\" Fecha=\"" + fecha + "\" Sello=\"\" FormaPago=\"01\" NoCertificado=\"\" Certificado=\"\"" +
                " SubTotal=\"100.00\" Moneda=\"MXN\" Total=\"116.00\" TipoDeComprobante=\"I\" Exportacion=\"01\" MetodoPago=\"PUE\" LugarExpedicion=\"42501\">" +
                "<cfdi:Emisor Rfc=\"" + rfcEmisor + "\" Nombre=\"ESCUELA  KEMPER URGATE\" RegimenFiscal=\"601\"/>" +
                "<cfdi:Receptor Rfc=\"XAXX010101000\" Nombre=\"PUBLICO EN GENERAL\" DomicilioFiscalReceptor=\"42501\" RegimenFiscalReceptor=\"616\" UsoCFDI=\"S01\"/>" +
                "<cfdi:Conceptos><cfdi:Concepto ClaveProdServ=\"01010101\" Cantidad=\"1\" ClaveUnidad=\"H87\" Descripcion=\" Servicio \" ValorUnitario=\"100.00\" Importe=\"100.00\" ObjetoImp=\"02\">" +
                "<cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Base=\"100.00\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.160000\" Importe=\"16.00\"/></cfdi:Traslados></cfdi:Impuestos>" +
                "</cfdi:Concepto></cfdi:Conceptos>" +
                "<cfdi:Impuestos TotalImpuestosTrasladados=\"16.00\"><cfdi:Traslados><cfdi:Traslado Base=\"100.00\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.160000\" Importe=\"16.00\"/></cfdi:Traslados></cfdi:Impuestos>" +
                "</cfdi:Comprobante>");
            return doc;
        }

        private static ReturnXML Sella(XmlDocument xml, string rutaKey, string pwd)
        {
            // SellaComprobante takes a Version3_3 Comprobante by reference; these tests pass null
            // and never read it afterwards.
            MiteRia.Version3_3.Comprobante comprobante = null;
            return XmlHelper.SellaComprobante(xml, TestEnv.CerPath, rutaKey, pwd, false, false, ref comprobante);
        }

        [Fact]
        public void SealedInvoiceVerifiesWithTheCertificate()
        {
            // SampleInvoice builds the invoice from the catalog database and seals it. The checks
            // below show the sealed document carries NoCertificado, Certificado as the Base64 of
            // the whole .cer file, and a Fecha within two minutes before to one minute after now.
            XmlDocument sellado = SampleInvoice.Sella(SampleInvoice.Build(TestEnv.ConnectionString));

            XmlElement raiz = sellado.DocumentElement;
            Assert.Equal("30001000000500003416", raiz.GetAttribute("NoCertificado"));
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(TestEnv.CerPath)), raiz.GetAttribute("Certificado"));
            Assert.InRange(DateTime.Parse(raiz.GetAttribute("Fecha")), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
            // The cadena is rebuilt here apart from the library, so a Sello that verifies means
            // the library signed exactly this text. Its prefix is the Version, Serie and Folio of
            // SampleInvoice's document.
            string cadena = SelloDigital.Cadena(sellado, "cadenaoriginal_cfdi_4_0_sat.xslt");
            Assert.StartsWith("||4.0|A|1001|", cadena);
            Assert.True(SelloDigital.Verifica(cadena, raiz.GetAttribute("Sello")));
        }

        [Fact]
        public void SealingRefusesAWrongKeyCertificateDateOrRfc()
        {
            ReturnXML r = Sella(Factura(), TestEnv.KeyPath, "otra");
            Assert.False(r.IsXMLCreated);
            Assert.Contains("contraseña", r.ErrorDetalle);

            // A freshly generated 2048-bit RSA key, encrypted as PKCS#8 with the right password,
            // opens without error but does not match the certificate's public key. The GUID in the
            // name keeps separate runs from sharing the file.
            string ajena = Path.Combine(Path.GetTempPath(), "miteria-ajena-" + Guid.NewGuid().ToString("N") + ".key");
            using (RSA rsa = RSA.Create(2048))
            {
                File.WriteAllBytes(ajena, rsa.ExportEncryptedPkcs8PrivateKey(TestEnv.KeyPassword,
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
            }
            r = Sella(Factura(), ajena, TestEnv.KeyPassword);
            // The file is deleted before the asserts, so a failing assert does not leave it in the
            // temp folder.
            File.Delete(ajena);
            Assert.False(r.IsXMLCreated);
            Assert.Contains("no corresponde al certificado", r.ErrorDetalle);

            // A Fecha outside the certificate's validity is refused. Each case builds a new
            // Factura, so an earlier attempt cannot leave changes in the document.
            r = Sella(Factura(fecha: "2024-12-30T10:00:00"), TestEnv.KeyPath, TestEnv.KeyPassword);
            Assert.False(r.IsXMLCreated);
            Assert.Contains("no está vigente", r.ErrorDetalle);

            // An emisor RFC that differs from the certificate's is refused, and the message quotes
            // the RFC taken from the document.
            r = Sella(Factura(rfcEmisor: "VADA800927DJ3"), TestEnv.KeyPath, TestEnv.KeyPassword);
            Assert.False(r.IsXMLCreated);
            Assert.Contains("RFC del emisor (VADA800927DJ3)", r.ErrorDetalle);
        }

        [Fact]
        public void CadenaOriginalFollowsTheSatOrder_AndAMissingXsltIsAnError()
        {
            string error = "";
            XmlDocument doc = Factura();
            // NoCertificado is set because the cadena includes it. The empty Sello and
            // Certificado, and schemaLocation, do not appear in the expected output.
            doc.DocumentElement.SetAttribute("NoCertificado", "30001000000500003416");
            string cadena = XmlHelper.ObtenerCadenaOriginal(ref error, doc, Path.Combine(XmlHelper.GetLocalPath(), "cadenaoriginal_cfdi_4_0_sat.xslt"));
            // Trace: Version, Serie, Folio, Fecha, FormaPago, NoCertificado, SubTotal, Moneda,
            // Total, TipoDeComprobante, Exportacion, MetodoPago and LugarExpedicion come first.
            // Then follow Emisor, Receptor, the Concepto and its Traslado, the document's Traslado
            // and finally TotalImpuestosTrasladados 16.00, closed by two pipes.
            Assert.Equal("||4.0|A|101|2025-06-01T10:00:00|01|30001000000500003416|100.00|MXN|116.00|I|01|PUE|42501" +
                "|EKU9003173C9|ESCUELA KEMPER URGATE|601|XAXX010101000|PUBLICO EN GENERAL|42501|616|S01" +
                "|01010101|1|H87|Servicio|100.00|100.00|02|100.00|002|Tasa|0.160000|16.00" +
                "|100.00|002|Tasa|0.160000|16.00|16.00||", cadena);

            // The same ref error variable is reused, so the NotEqual check below shows that the
            // missing stylesheet wrote a reason into it.
            Assert.Equal("", XmlHelper.ObtenerCadenaOriginal(ref error, doc, Path.Combine(XmlHelper.GetLocalPath(), "no_existe.xslt")));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void SelloCheckBeforeStamping_RefusesAnotherCadenaOrASelloThatIsNotBase64()
        {
            // Real sealing supplies a matching Sello and Certificado. VerificaSello takes the
            // certificate as the Base64 text found in the document, not as a file path.
            ReturnXML r = Sella(Factura(), TestEnv.KeyPath, TestEnv.KeyPassword);
            XmlElement raiz = r.XML.DocumentElement;
            string sello = raiz.GetAttribute("Sello"), certificado = raiz.GetAttribute("Certificado");
            string cadena = SelloDigital.Cadena(r.XML, "cadenaoriginal_cfdi_4_0_sat.xslt");
            Assert.True(XmlHelper.VerificaSello(sello, cadena, certificado));
            // Changing only the Total inside the cadena must fail verification. A Sello that is
            // not Base64 gives false here rather than an exception, unlike SelloDigital.Verifica.
            Assert.False(XmlHelper.VerificaSello(sello, cadena.Replace("|116.00|", "|117.00|"), certificado));
            Assert.False(XmlHelper.VerificaSello("no es base64", cadena, certificado));
        }
    }
}
