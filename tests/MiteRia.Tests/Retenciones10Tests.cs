/*
 * Builds retention documents with the Plataformas Tecnológicas complement through retencion, in
 * both schema versions. Plataformas adds the complement's totals and two services to the given
 * retencion and returns the generated element. Build10 and Build20 then attach that element along
 * with its namespace. The 1.0 tests generate and seal the document, check the cadena original and
 * the Sello, then stamp it through PacSuplente and recover the stamp. The 2.0 tests check the
 * complement rules, and each of Build20's arguments breaks one of them.
 */
using System;
using System.Xml;
using MiteRia.ClasesRetenciones;
using MiteRia.Returns;
using Xunit;

namespace MiteRia.Tests
{
    /// <summary>
    /// Retenciones with the Plataformas Tecnológicas complement through retencion as a caller builds it: CveRetenc 26,
    /// receptor nacional, two transport services (SubTipServ 01) paid by transfer, 1000.00 + 500.00 with IVA 16%,
    /// commissions 100.00 + 50.00; ISR retained 2.1% of 1500.00 (31.50) and IVA 50% of 240.00 (120.00).
    /// 1.0: generate, seal and stamp (the stand-in PAC); 2.0: the complement's rules (PlataformasTecnologicasValidator).
    /// </summary>
    public class Retenciones10Tests
    {
        private const string NsRetenciones10 = "http://www.sat.gob.mx/esquemas/retencionpago/1";
        private const string NsPlataformas = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10";
        private const string NsTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

        private static XmlElement Plataformas(retencion r, int ejercicio, decimal monTotServSIVA = 1500.00m, string subTipServ2 = "01")
        {
            // The totals agree with the two services: 1500.00 = 1000.00 + 500.00, IVA 240.00 =
            // 160.00 + 80.00, and commissions 150.00 = 100.00 + 50.00. ISR 31.50 is 2.1% of
            // 1500.00.
            r.Plat_Define_ServiciosPlataformasTecnologicas("04", 2, monTotServSIVA, 240.00m, 120.00m, 31.50m, 120.00m, 150.00m, null);
            // ejercicio sets the year of the service dates so they fall inside each version's
            // period.
            r.Plat_Add_DetallesDelServicio("03", "01", "01", null, new DateTime(ejercicio, 1, 10), 1000.00m, true, 1000.00m, "02",
                retencion.tipoTasaOCuota.IVA_16, 160.00m, true, null, null, 100.00m, false, null, null);
            // subTipServ2 reaches only the second service, so passing null leaves that service
            // without SubTipServ.
            r.Plat_Add_DetallesDelServicio("03", "01", subTipServ2, null, new DateTime(ejercicio, 1, 20), 500.00m, true, 500.00m, "02",
                retencion.tipoTasaOCuota.IVA_16, 80.00m, true, null, null, 50.00m, false, null, null);
            ReturnXmlComplemento complemento = r.Plat_generaComplemento();
            Assert.True(complemento.IsXmlComplementoCreated, complemento.ErrorDetalle);
            return complemento.XMLComplemento;
        }

        private static retencion Build10()
        {
            retencion r = new retencion(TestEnv.ConnectionString, new DateTime(2025, 6, 15));
            r.setIdentificacionBralador(PacSuplente.Usuario, PacSuplente.Password, retencion.tipoTimbrado.PruebasInternas);
            r.Reten_Define_Retenciones(TestEnv.CerPath, "R-10", new DateTime(2025, 6, 15, 10, 30, 0), "26", "Servicios mediante plataformas tecnológicas");
            r.Reten_Set_Emisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", null);
            r.Reten_Set_ReceptorNacional("XIQB891116QE4", "BERENICE XIMO QUEZADA", null);
            // MesIni and MesFin are both 1, a single month.
            r.Reten_Set_Periodo(1, 1, 2024);
            // MontoTotRet 151.50 is the sum of the two retained amounts below: 31.50 + 120.00.
            r.Reten_Set_Totales(1500.00m, 1500.00m, 0.00m, 151.50m);
            r.Reten_Add_ImpRetenidos(1500.00m, "01", 31.50m, retencion.tipoPago.Provisional);
            r.Reten_Add_ImpRetenidos(240.00m, "02", 120.00m, retencion.tipoPago.Provisional);
            // The complement is built on this same retencion and attached, and its namespace is
            // added after it.
            r.Reten_AddComplementoComprobante(Plataformas(r, 2024));
            r.Reten_AddNamespace(r.getNsPlataformasTecnologicas10());
            return r;
        }

        private static retencion Build20(string mesFin = "01", decimal monTotServSIVA = 1500.00m, string subTipServ2 = "01")
        {
            retencion r = SampleRetencion20.Encabezado("P-20", "26", "Servicios mediante plataformas tecnológicas");
            // mesFin defaults to 01, the same as MesIni, which PLT104 requires.
            r.Reten20_Set_Periodo("01", mesFin, "2025");
            r.Reten20_Set_Totales(1500.00m, 1500.00m, 0.00m, 151.50m, null, null);
            // Version 2.0 codes the taxes with three digits (001, 002) and the payment type with a
            // catalog key, where 1.0 uses 01/02 and tipoPago.
            r.Reten20_Add_ImpRetenidos(1500.00m, "001", 31.50m, "05");
            r.Reten20_Add_ImpRetenidos(240.00m, "002", 120.00m, "04");
            r.Reten20_AddComplementoComprobante(Plataformas(r, 2025, monTotServSIVA, subTipServ2));
            r.Reten20_AddNamespace(r.getNsPlataformasTecnologicas10());
            return r;
        }

        private static XmlDocument Sella(retencion r)
        {
            // Sealing needs the generated document, so generation must succeed first. The sealed
            // result carries the Sello attribute.
            ReturnXML xml = r.Reten_GeneraXML(true);
            Assert.True(xml.IsXMLCreated, xml.ErrorDetalle);
            ReturnXML sellado = r.sellaRetencion(xml.XML, TestEnv.CerPath, TestEnv.KeyPath, TestEnv.KeyPassword, false, true);
            Assert.True(sellado.IsXMLCreated, sellado.ErrorDetalle);
            return sellado.XML;
        }

        [Fact]
        public void GeneraXml_WithPlataformas_Sella_TheDocumentPassesXsdAndTheSelloVerifies()
        {
            XmlDocument sellado = Sella(Build10());

            XmlElement sealedRoot = sellado.DocumentElement;
            Assert.Equal("retenciones:Retenciones", sealedRoot.Name);
            Assert.Equal(NsRetenciones10, sealedRoot.NamespaceURI);
            // The retenciones pair comes first and the complement's pair second, all in one
            // space-separated value.
            Assert.Equal(NsRetenciones10 + " http://www.sat.gob.mx/esquemas/retencionpago/1/retencionpagov1.xsd " + NsPlataformas + " "
                + NsPlataformas + "/ServiciosPlataformasTecnologicas10.xsd", sealedRoot.GetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"));
            XmlElement plataformas = (XmlElement)sealedRoot.GetElementsByTagName("ServiciosPlataformasTecnologicas", NsPlataformas)[0];
            Assert.Equal("plataformasTecnologicas:ServiciosPlataformasTecnologicas", plataformas.Name);
            Assert.Equal("retenciones:Complemento", plataformas.ParentNode.Name);
            // The cadena original comes from the 1.0 XSLT applied to the sealed document. The
            // expected value fixes field order and formats, such as rates as 0.160000 and the
            // payment type written as text.
            string cadena = SelloDigital.Cadena(sellado, "cadenaoriginal_retenciones_10_sat.xslt");
            Assert.Equal("||1.0|R-10|30001000000500003416|2025-06-15T10:30:00|26|Servicios mediante plataformas tecnológicas|EKU9003173C9|ESCUELA KEMPER URGATE"
                + "|Nacional|XIQB891116QE4|BERENICE XIMO QUEZADA|1|1|2024|1500.00|1500.00|0.00|151.50|1500.00|01|31.50|Pago provisional|240.00|02|120.00|Pago provisional"
                + "|1.0|04|2|1500.00|240.00|120.00|31.50|120.00|150.00|03|01|01|2024-01-10|1000.00|1000.00|02|0.160000|160.00|100.00"
                + "|03|01|01|2024-01-20|500.00|500.00|02|0.160000|80.00|50.00||", cadena);
            // The Sello must verify against this cadena, so any change to a field in it breaks the
            // seal.
            Assert.True(SelloDigital.Verifica(cadena, sealedRoot.GetAttribute("Sello")));
        }

        [Fact]
        public void TimbraRetencion_StampsTheSealedDocument_AndRecuperaTimbreRetencionGivesTheSameUUID()
        {
            // PacSuplente is started before any stamping or recovery call.
            PacSuplente.Inicia();
            retencion r = Build10();
            XmlDocument sellado = Sella(r);

            // Each call gets its own copy of the sealed document, so every later call sends the
            // document as sealed.
            ReturnTimbre timbre = r.timbraRetencion("A", "EQUIPO-01", (XmlDocument)sellado.Clone());

            Assert.True(timbre.IsTimbrado, timbre.CodigoError + " " + timbre.ErrorDetalle);
            XmlElement tfd = (XmlElement)timbre.Xml.GetElementsByTagName("TimbreFiscalDigital", NsTfd)[0];
            Assert.Equal("retenciones:Complemento", tfd.ParentNode.Name);
            // The stamp repeats the document's Sello as selloCFD.
            Assert.Equal(sellado.DocumentElement.GetAttribute("Sello"), tfd.GetAttribute("selloCFD"));
            Assert.Same(tfd, timbre.NodoTimbre);
            Assert.True(Guid.TryParse(timbre.Timbre.UUID, out _));
            Assert.Equal(tfd.GetAttribute("UUID"), timbre.Timbre.UUID);
            // The QR image begins with the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, timbre.Cbb[..4]);

            // Recovery is static and works from the credentials and the sealed document alone.
            ReturnTimbre recuperado = retencion.recuperaTimbreRetencion(PacSuplente.Usuario, PacSuplente.Password, (XmlDocument)sellado.Clone(), retencion.tipoTimbrado.PruebasInternas);
            Assert.True(recuperado.IsTimbrado, recuperado.CodigoError + " " + recuperado.ErrorDetalle);
            Assert.Equal(timbre.Timbre.UUID, recuperado.Timbre.UUID);

            // The same document sent again: the PAC answers "already stamped" (307) and the client recovers the stamp by hash.
            ReturnTimbre repetido = r.timbraRetencion("A", "EQUIPO-01", (XmlDocument)sellado.Clone());
            Assert.True(repetido.IsTimbrado, repetido.CodigoError + " " + repetido.ErrorDetalle);
            Assert.Equal(timbre.Timbre.UUID, repetido.Timbre.UUID);

            // A Retenciones 2.0 document: its stamp is recovered by hash with the 2.0 cadena original.
            retencion r20 = Build20();
            ReturnXML sellado20 = r20.sellaRetencion20(r20.Reten20_GeneraXML(true).XML, TestEnv.CerPath, TestEnv.KeyPath, TestEnv.KeyPassword, false, true);
            ReturnTimbre timbre20 = r20.timbraRetencion("A", "EQUIPO-01", (XmlDocument)sellado20.XML.Clone());
            Assert.True(timbre20.IsTimbrado, timbre20.CodigoError + " " + timbre20.ErrorDetalle);
            ReturnTimbre recuperado20 = retencion.recuperaTimbreRetencion(PacSuplente.Usuario, PacSuplente.Password, (XmlDocument)sellado20.XML.Clone(), retencion.tipoTimbrado.PruebasInternas);
            Assert.True(recuperado20.IsTimbrado, recuperado20.CodigoError + " " + recuperado20.ErrorDetalle);
            Assert.Equal(timbre20.Timbre.UUID, recuperado20.Timbre.UUID);
        }

        [Fact]
        public void Reten20_GeneraXml_WithPlataformas_PassesTheComplementRules()
        {
            ReturnXML result = Build20().Reten20_GeneraXML(true);

            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            // One DetallesDelServicio element is written for each service added.
            Assert.Equal(2, result.XML.GetElementsByTagName("plataformasTecnologicas:DetallesDelServicio").Count);
        }

        [Fact]
        public void Plataformas_RulesReportEachFault()
        {
            // MesFin 12 with MesIni 01; MonTotServSIVA 1600.00 for services of 1500.00; the second service without SubTipServ.
            ReturnXML result = Build20("12", 1600.00m, null).Reten20_GeneraXML(true);

            Assert.False(result.IsXMLCreated);
            // MesIni is quoted as the number 1, while MesFin is quoted as written.
            Assert.Contains("PLT104: El valor del atributo MesFin (12) debe ser igual al del atributo MesIni (1)", result.ErrorDetalle);
            // 1600.00 does not match 1000.00 + 500.00, and the same figure also breaks PLT106
            // against MontoTotOperacion.
            Assert.Contains("PLT126: El valor del atributo MonTotServSIVA (1600.00) no es igual a la suma de los valores del atributo PrecioServSinIVA", result.ErrorDetalle);
            Assert.Contains("PLT106: El valor del atributo MontoTotOperacion (1500.00) no es igual al valor del atributo MonTotServSIVA del complemento 1600.00", result.ErrorDetalle);
            Assert.Contains("PLT137: El atributo SubTipServ debe existir, ya que el tipo de servicio registrado en el atributo TipoDeServ (01) tiene subtipos", result.ErrorDetalle);

            // A service with a TipoDeServ out of the catalog is refused when it is added.
            retencion r = Build20();
            // The complement is defined again before a service is added to it.
            r.Plat_Define_ServiciosPlataformasTecnologicas("04", 1, 1000.00m, 160.00m, 80.00m, 21.00m, 80.00m, 100.00m, null);
            ArgumentException ex = Assert.Throws<ArgumentException>(() => r.Plat_Add_DetallesDelServicio("03", "99", null, null, new DateTime(2025, 1, 10), 1000.00m,
                true, 1000.00m, "02", retencion.tipoTasaOCuota.IVA_16, 160.00m, true, null, null, 100.00m, false, null, null));
            // The rejection names the parameter and quotes the refused value.
            Assert.Equal("pTipoDeServ", ex.ParamName);
            Assert.StartsWith("[99] no es un valor válido.", ex.Message);
        }
    }
}
