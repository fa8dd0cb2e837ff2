/*
 * Builds a Retenciones 2.0 document through retencion, then generates it, validates it against the
 * XSD, seals it and checks it with ValidaRetenciones20. SampleRetencion20.Encabezado gives the
 * header that Retenciones10Tests also uses. Build adds the period, the totals and one retained
 * tax, and its arguments can invert the period or change the total. The last test edits a
 * generated document and runs only the standalone rules.
 */
using System;
using System.IO;
using System.Xml;
using MiteRia.ClasesRetenciones;
using MiteRia.Returns;
using MiteRia.ValidacionesRetenciones;
using Xunit;

namespace MiteRia.Tests
{
    /// <summary>The Retenciones 2.0 document's header as a caller writes it: emisor EKU9003173C9, receptor nacional, expedido 2025-06-15 in 20000.</summary>
    internal static class SampleRetencion20
    {
        public static retencion Encabezado(string folio, string cveRetenc, string descRetenc)
        {
            retencion r = new retencion(TestEnv.ConnectionString, new DateTime(2025, 6, 15));
            r.setIdentificacionBralador(PacSuplente.Usuario, PacSuplente.Password, retencion.tipoTimbrado.PruebasInternas);
            // 20000 is LugarExpRetenc, which the rules look up in c_CodigoPostal.
            r.Reten20_Define_Retenciones(TestEnv.CerPath, folio, new DateTime(2025, 6, 15, 10, 30, 0), "20000", cveRetenc, descRetenc);
            r.Reten20_Set_Emisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            r.Reten20_Set_ReceptorNacional("XIQB891116QE4", "BERENICE XIMO QUEZADA", null, "06600");
            return r;
        }
    }

    /// <summary>
    /// Retenciones 2.0 through retencion as a caller builds it: CveRetenc 25 (otro tipo de retenciones),
    /// receptor nacional, periodo 01-12 of 2025, one ImpRetenidos of ISR 100.00 (pago definitivo ISR, 02).
    /// </summary>
    public class Retenciones20Tests
    {
        private const string NsRetenciones = "http://www.sat.gob.mx/esquemas/retencionpago/2";

        private static retencion Build(string mesIni = "01", string mesFin = "12", decimal montoTotRet = 100.00m)
        {
            retencion r = SampleRetencion20.Encabezado("R-100", "25", "Retención de ISR por otros conceptos");
            r.Reten20_Set_Periodo(mesIni, mesFin, "2025");
            // MontoTotRet defaults to 100.00, the single MontoRet below, so any other value breaks
            // Reten20124.
            r.Reten20_Set_Totales(1000m, 1000m, 0m, montoTotRet, null, null);
            r.Reten20_Add_ImpRetenidos(1000m, "001", 100m, "02");
            return r;
        }

        private static string Reglas(XmlDocument xml)
        {
            string mensajes = "";
            // Messages accumulate in the ref string, and the document is valid exactly when none
            // were written.
            bool valido = new ValidaRetenciones20(xml, TestEnv.ConnectionString).esComprobanteRetencion20ValidoReglasSAT(ref mensajes);
            Assert.Equal(valido, mensajes == "");
            return mensajes;
        }

        [Fact]
        public void GeneraXml_Sella_TheDocumentPassesXsdSelloAndSatRules()
        {
            retencion r = Build();
            ReturnXML result = r.Reten20_GeneraXML(true);

            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            XmlElement root = result.XML.DocumentElement;
            Assert.Equal("retenciones:Retenciones", root.Name);
            Assert.Equal(NsRetenciones, root.NamespaceURI);
            Assert.Equal(NsRetenciones + " http://www.sat.gob.mx/esquemas/retencionpago/2/retencionpagov2.xsd", root.GetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"));

            XmlDocument copy = new XmlDocument();
            // Schema and validation go on a copy, leaving result.XML as generated for sealing.
            copy.LoadXml(result.XML.OuterXml);
            copy.Schemas.Add(NsRetenciones, Path.Combine(AppContext.BaseDirectory, "Resources", "RetencionesPagos20.xsd"));
            // With no handler, Validate throws on the first schema error, which fails the test.
            copy.Validate(null);

            ReturnXML sealedXml = r.sellaRetencion20(result.XML, TestEnv.CerPath, TestEnv.KeyPath, TestEnv.KeyPassword, false, true);

            Assert.True(sealedXml.IsXMLCreated, sealedXml.ErrorDetalle);
            XmlElement sealedRoot = sealedXml.XML.DocumentElement;
            // The expected cadena fixes 2.0's field order, including LugarExpRetenc, the emisor's
            // regime and the receptor's postal code.
            string cadena = SelloDigital.Cadena(sealedXml.XML, "cadenaoriginal_retenciones_20_sat.xslt");
            Assert.Equal("||2.0|R-100|30001000000500003416|2025-06-15T10:30:00|20000|25|Retención de ISR por otros conceptos|EKU9003173C9|ESCUELA KEMPER URGATE|601"
                + "|Nacional|XIQB891116QE4|BERENICE XIMO QUEZADA|06600|01|12|2025|1000.00|1000.00|0.00|100.00|1000.00|001|100.00|02||", cadena);
            Assert.True(SelloDigital.Verifica(cadena, sealedRoot.GetAttribute("Sello")));

            // The sealed document passes every rule and produces no messages.
            Assert.Equal("", Reglas(sealedXml.XML));
        }

        [Fact]
        public void GeneraXml_PeriodoInvertidoYMontoTotRetDistinto_ReportsEachRule()
        {
            // Inverted months break both period rules, and 150.00 against the single 100.00 breaks
            // the total rule.
            ReturnXML result = Build("12", "01", 150.00m).Reten20_GeneraXML(true);

            Assert.False(result.IsXMLCreated);
            Assert.Contains("Reten20115: El valor del atributo MesIni (12) es mayor que el de MesFin (01).", result.ErrorDetalle);
            Assert.Contains("Reten20117: El valor del atributo MesFin (01) es menor que el de MesIni (12).", result.ErrorDetalle);
            // The sum is quoted as 100, without decimals.
            Assert.Contains("Reten20124: El valor del atributo MontoTotRet (150.00) no coincide con la suma de MontoRet, que es 100", result.ErrorDetalle);
            // CveRetenc 25 is in the catalog, so its rule stays silent.
            Assert.DoesNotContain("Reten20104", result.ErrorDetalle);
        }

        [Fact]
        public void ValidaRetenciones20_ValuesOutOfTheCatalogsOrFormat_ReportsEachRule()
        {
            // The document is generated with false and then edited, so the altered values reach
            // only the standalone rules.
            ReturnXML result = Build().Reten20_GeneraXML(false);
            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            XmlElement root = result.XML.DocumentElement;
            root.SetAttribute("CveRetenc", "99");
            root.SetAttribute("LugarExpRetenc", "99999");
            // Fractional seconds do not fit the date-time format.
            root.SetAttribute("FechaExp", "2025-06-15T10:30:00.5");

            string mensajes = Reglas(result.XML);

            Assert.Contains("Reten20104: El atributo CveRetenc (99) no tiene un valor del catálogo c_CveRetenc.", mensajes);
            Assert.Contains("Reten20103: El atributo LugarExpRetenc (99999) no tiene un valor del catálogo c_CodigoPostal.", mensajes);
            Assert.Contains("Reten20102: El valor del atributo FechaExp (2025-06-15T10:30:00.5) no cumple el formato", mensajes);
            // The period is unchanged and valid, so its rule stays silent.
            Assert.DoesNotContain("Reten20115", mensajes);
        }
    }
}
