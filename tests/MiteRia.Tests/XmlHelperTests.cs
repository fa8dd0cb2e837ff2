using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using MiteRia.Utils;
using Validation;
using Xunit;

namespace MiteRia.Tests
{
    public class XmlHelperTests
    {
        private const string NsPagos = "http://www.sat.gob.mx/Pagos20";
        private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";

        [XmlRoot("Pagos", Namespace = NsPagos)]
        public class PagosPrueba
        {
            [XmlAttribute]
            public string Version = "2.0";

            [XmlAttribute("schemaLocation", Namespace = NsXsi)]
            public string schemaLocation;
        }

        [Fact]
        public void SerializerBindsThePrefixToTheNamespace()
        {
            string error = "";
            XmlElement pagos = XmlHelper.CreaComplementoXmlFromObject(new PagosPrueba(), "pago20", NsPagos, typeof(PagosPrueba), ref error);
            Assert.Equal("pago20:Pagos", pagos.Name);
            Assert.Equal(NsPagos, pagos.GetAttribute("xmlns:pago20"));
            Assert.Equal("2.0", pagos.GetAttribute("Version"));

            namespaces[] nss =
            {
                new namespaces("pago20", NsPagos, ""),
                new namespaces("xsi", NsXsi, ""),
                new namespaces("xsi", "http://www.sat.gob.mx/Pagos20 Pagos20.xsd", ""),
            };
            XmlDocument doc = XmlHelper.SerializaAXML(new PagosPrueba { schemaLocation = "http://www.sat.gob.mx/Pagos20 Pagos20.xsd" }, nss, typeof(PagosPrueba), ref error);
            Assert.Equal(NsXsi, doc.DocumentElement.GetAttribute("xmlns:xsi"));
            Assert.Equal("http://www.sat.gob.mx/Pagos20 Pagos20.xsd", doc.DocumentElement.GetAttribute("schemaLocation", NsXsi));
            Assert.True(XmlHelper.ValidarDocumentoXSD(ref doc, "1.0", "UTF-8"));
            Assert.Equal("UTF-8", ((XmlDeclaration)doc.FirstChild).Encoding);

            Assert.Null(XmlHelper.CreaComplementoXmlFromObject("no es Pagos", "pago20", NsPagos, typeof(PagosPrueba), ref error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void SchemaValidationReportsTheErrorAndResolvesSchemasLocally()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "miteria-xsd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            // The main schema imports its types by the SAT's url, and the complement comes through xsi:schemaLocation:
            // both must be read from the local folder.
            File.WriteAllText(Path.Combine(carpeta, "doc.xsd"),
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:t=\"urn:tipos\" targetNamespace=\"urn:doc\" elementFormDefault=\"qualified\">" +
                "<xs:import namespace=\"urn:tipos\" schemaLocation=\"http://www.sat.gob.mx/sitio_internet/tipos.xsd\"/>" +
                "<xs:element name=\"Doc\"><xs:complexType><xs:sequence><xs:any minOccurs=\"0\"/></xs:sequence>" +
                "<xs:attribute name=\"Rfc\" type=\"t:t_Rfc\" use=\"required\"/></xs:complexType></xs:element></xs:schema>");
            File.WriteAllText(Path.Combine(carpeta, "tipos.xsd"),
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:tipos\">" +
                "<xs:simpleType name=\"t_Rfc\"><xs:restriction base=\"xs:string\"><xs:pattern value=\"[A-Z&amp;Ñ]{3,4}[0-9]{6}[A-Z0-9]{3}\"/></xs:restriction></xs:simpleType></xs:schema>");
            File.WriteAllText(Path.Combine(carpeta, "comp.xsd"),
                "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:comp\">" +
                "<xs:element name=\"Comp\"><xs:complexType><xs:attribute name=\"Version\" type=\"xs:decimal\" use=\"required\"/></xs:complexType></xs:element></xs:schema>");
            try
            {
                string xml = "<d:Doc xmlns:d=\"urn:doc\" xmlns:c=\"urn:comp\" xmlns:xsi=\"" + NsXsi + "\" xsi:schemaLocation=\"urn:comp http://www.sat.gob.mx/sitio_internet/comp.xsd\" Rfc=\"{0}\"><c:Comp Version=\"{1}\"/></d:Doc>";
                string xsd = Path.Combine(carpeta, "doc.xsd");
                string error = "";
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(string.Format(xml, "EKU9003173C9", "1.0"));
                Assert.True(XmlHelper.ValidateSchema(doc, ref error, xsd), error);
                Assert.Equal("", error);

                doc.LoadXml(string.Format(xml, "EKU9003173", "1.0"));
                Assert.False(XmlHelper.ValidateSchema(doc, ref error, xsd));
                Assert.Contains("Rfc", error);

                doc.LoadXml(string.Format(xml, "EKU9003173C9", "uno"));
                Assert.False(XmlHelper.ValidateSchema(doc, ref error, xsd));
                Assert.Contains("Version", error);
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }

        [Fact]
        public void ReadsTheAttributeOfThePrefixedElementAndDropsRedundantNamespaces()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" xmlns:pago20=\"" + NsPagos + "\" Total=\"116.00\">" +
                        "<cfdi:Emisor Rfc=\"EKU9003173C9\"/><cfdi:Complemento><pago20:Pagos xmlns:pago20=\"" + NsPagos + "\" Version=\"2.0\"/>" +
                        "<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"6F1B3C1A-0C4B-4C36-9A5E-2B8C7C9D0E11\"/>" +
                        "</cfdi:Complemento></cfdi:Comprobante>");

            Assert.Equal("6F1B3C1A-0C4B-4C36-9A5E-2B8C7C9D0E11", XmlHelper.c90e5dbccc6fde2ed505cf081f2e58c36(doc, "TimbreFiscalDigital", "UUID", "tfd"));
            Assert.Equal("116.00", XmlHelper.c90e5dbccc6fde2ed505cf081f2e58c36(doc, "Comprobante", "Total", "cfdi"));
            Assert.Equal("EKU9003173C9", XmlHelper.c90e5dbccc6fde2ed505cf081f2e58c36(doc, "Emisor", "Rfc", "cfdi"));
            Assert.Null(XmlHelper.c90e5dbccc6fde2ed505cf081f2e58c36(doc, "Receptor", "Rfc", "cfdi"));

            XmlHelper.NormalizeNode(ref doc, "pago20:Pagos", "xmlns:pago20");
            XmlHelper.NormalizeNode(ref doc, "tfd:TimbreFiscalDigital", "xmlns:tfd");
            Assert.Contains("<pago20:Pagos Version=\"2.0\" />", doc.OuterXml);
            Assert.Contains("<tfd:TimbreFiscalDigital xmlns:tfd=", doc.OuterXml);
        }
    }
}
