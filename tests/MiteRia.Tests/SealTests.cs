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
    public class SealTests
    {
        private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";

        /// <summary>A small CFDI 4.0 invoice as CfdiXmlBuilder writes it, not sealed yet.</summary>
        private static XmlDocument Factura(string rfcEmisor = TestEnv.RfcEmisor, string fecha = "2025-06-01T10:00:00")
        {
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
            MiteRia.Version3_3.Comprobante comprobante = null;
            return XmlHelper.CheckXmlDocument(xml, TestEnv.CerPath, rutaKey, pwd, false, false, ref comprobante);
        }

        /// <summary>The cadena original computed in the test, applying the shipped XSLT directly.</summary>
        private static string Cadena(XmlNode nodo, string xslt)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.ImportNode(nodo is XmlDocument d ? d.DocumentElement : nodo, true));
            XslCompiledTransform t = new XslCompiledTransform();
            t.Load(Path.Combine(XmlHelper.GetLocalPath(), xslt));
            using (StringWriter w = new StringWriter())
            {
                t.Transform(doc, null, w);
                return w.ToString();
            }
        }

        [Fact]
        public void SealedInvoiceVerifiesWithTheCertificate()
        {
            CFDI40 cfdi = SampleInvoice.Build(TestEnv.ConnectionString);
            ReturnXML xml = cfdi.generaXml(TestEnv.ConnectionString, false);
            Assert.True(xml.IsXMLCreated, xml.ErrorDetalle);

            ReturnXML r = cfdi.sellaComprobante(xml.XML, TestEnv.CerPath, TestEnv.KeyPath, TestEnv.KeyPassword, true, true);

            Assert.True(r.IsXMLCreated, r.ErrorDetalle);
            XmlElement raiz = r.XML.DocumentElement;
            Assert.Equal("30001000000500003416", raiz.GetAttribute("NoCertificado"));
            Assert.InRange(DateTime.Parse(raiz.GetAttribute("Fecha")), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));

            using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(TestEnv.CerPath))
            using (RSA rsa = cert.GetRSAPublicKey())
            {
                Assert.Equal(Convert.ToBase64String(cert.RawData), raiz.GetAttribute("Certificado"));
                string cadena = Cadena(r.XML, "cadenaoriginal_cfdi_4_0_sat.xslt");
                Assert.StartsWith("||4.0|A|1001|", cadena);
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(cadena), Convert.FromBase64String(raiz.GetAttribute("Sello")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void SealingRefusesAWrongKeyCertificateDateOrRfc()
        {
            ReturnXML r = Sella(Factura(), TestEnv.KeyPath, "otra");
            Assert.False(r.IsXMLCreated);
            Assert.Contains("contraseña", r.ErrorDetalle);

            string ajena = Path.Combine(Path.GetTempPath(), "miteria-ajena-" + Guid.NewGuid().ToString("N") + ".key");
            using (RSA rsa = RSA.Create(2048))
            {
                File.WriteAllBytes(ajena, rsa.ExportEncryptedPkcs8PrivateKey(TestEnv.KeyPassword,
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
            }
            r = Sella(Factura(), ajena, TestEnv.KeyPassword);
            File.Delete(ajena);
            Assert.False(r.IsXMLCreated);
            Assert.Contains("no corresponde al certificado", r.ErrorDetalle);

            r = Sella(Factura(fecha: "2024-12-30T10:00:00"), TestEnv.KeyPath, TestEnv.KeyPassword);
            Assert.False(r.IsXMLCreated);
            Assert.Contains("no está vigente", r.ErrorDetalle);

            r = Sella(Factura(rfcEmisor: "VADA800927DJ3"), TestEnv.KeyPath, TestEnv.KeyPassword);
            Assert.False(r.IsXMLCreated);
            Assert.Contains("RFC del emisor (VADA800927DJ3)", r.ErrorDetalle);
        }

        [Fact]
        public void CadenaOriginalFollowsTheSatOrderAndRefusesOtherDocuments()
        {
            string error = "";
            XmlDocument doc = Factura();
            doc.DocumentElement.SetAttribute("NoCertificado", "30001000000500003416");
            string cadena = XmlHelper.cdbdd5ba6d3b0e06f683baa4b8f9283d1(ref error, doc, Path.Combine(XmlHelper.GetLocalPath(), "cadenaoriginal_cfdi_4_0_sat.xslt"));
            Assert.Equal("||4.0|A|101|2025-06-01T10:00:00|01|30001000000500003416|100.00|MXN|116.00|I|01|PUE|42501" +
                "|EKU9003173C9|ESCUELA KEMPER URGATE|601|XAXX010101000|PUBLICO EN GENERAL|42501|616|S01" +
                "|01010101|1|H87|Servicio|100.00|100.00|02|100.00|002|Tasa|0.160000|16.00" +
                "|100.00|002|Tasa|0.160000|16.00|16.00||", cadena);

            XmlDocument cfdi33 = new XmlDocument();
            cfdi33.LoadXml(doc.OuterXml.Replace(NsCfdi, "http://www.sat.gob.mx/cfd/3"));
            Assert.Equal("|||", XmlHelper.cdbdd5ba6d3b0e06f683baa4b8f9283d1(ref error, cfdi33, Path.Combine(XmlHelper.GetLocalPath(), "cadenaoriginal_cfdi_4_0_sat.xslt")));
            Assert.StartsWith("||4.0|A|101|", XmlHelper.cdbdd5ba6d3b0e06f683baa4b8f9283d1(ref error, cfdi33, Path.Combine(XmlHelper.GetLocalPath(), "cadenaoriginal_cfdi_3_3_sat.xslt")));

            Assert.Equal("", XmlHelper.cdbdd5ba6d3b0e06f683baa4b8f9283d1(ref error, doc, Path.Combine(XmlHelper.GetLocalPath(), "no_existe.xslt")));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void SealCheckAcceptsTheSealedDocumentOnlyAndTheStampHasItsCadena()
        {
            ReturnXML r = Sella(Factura(), TestEnv.KeyPath, TestEnv.KeyPassword);
            XmlElement raiz = r.XML.DocumentElement;
            string sello = raiz.GetAttribute("Sello"), certificado = raiz.GetAttribute("Certificado");
            string cadena = Cadena(r.XML, "cadenaoriginal_cfdi_4_0_sat.xslt");
            Assert.True(XmlHelper.c015d1e8ed5467ff3b0ba5d74240bd077(sello, cadena, certificado));
            Assert.True(XmlHelper.c50178509444adca8eb5a325848859f33(sello, cadena, certificado));
            Assert.False(XmlHelper.c015d1e8ed5467ff3b0ba5d74240bd077(sello, cadena.Replace("|116.00|", "|117.00|"), certificado));
            Assert.False(XmlHelper.c015d1e8ed5467ff3b0ba5d74240bd077("no es base64", cadena, certificado));

            XmlDocument tfd = new XmlDocument();
            tfd.LoadXml("<cfdi:Complemento xmlns:cfdi=\"" + NsCfdi + "\"><tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\"" +
                " Version=\"1.1\" UUID=\"5FB2822E-396D-4725-8521-CDC4BDD20CCF\" FechaTimbrado=\"2025-06-01T10:00:05\" RfcProvCertif=\"SPR190613I52\"" +
                " SelloCFD=\"abc=\" NoCertificadoSAT=\"30001000000500003456\" SelloSAT=\"xyz=\"/></cfdi:Complemento>");
            string error = "";
            Assert.Equal("||1.1|5FB2822E-396D-4725-8521-CDC4BDD20CCF|2025-06-01T10:00:05|SPR190613I52|abc=|30001000000500003456||",
                XmlHelper.cdbdd5ba6d3b0e06f683baa4b8f9283d1(tfd.DocumentElement.FirstChild, ref error));
        }
    }
}
