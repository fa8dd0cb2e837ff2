/*
 * Tests the Carta Porte side of the library in three ways. A traslado CFDI is built around a Carta
 * Porte 2.0 element given as text, and its XML is generated and checked. Carta Porte 1.0 figures
 * and a Donatarias 1.1 element are built through Complemento. SampleTraslado holds the shared
 * steps: CartaPorte writes the complement text, Build wraps it in a CFDI, and Errores generates
 * the CFDI without the rule matrix and then runs CartaPorteValidator alone. The CP10 methods need
 * FiguraTransporte to be set before any figure is added to it, and the last test pins that order
 * down.
 */
using System;
using System.Xml;
using MiteRia.Complementos;
using MiteRia.Returns;
using MiteRia.Version4_0;
using Validation;
using Xunit;
using static MiteRia.csEnums;

namespace MiteRia.Tests
{
    /// <summary>
    /// A traslado (tipo T) from Aguascalientes to Ciudad de México by road, with its Carta Porte 2.0
    /// complement as the caller writes it: 10 pieces, 500 kg, 120 km, one Operador.
    /// </summary>
    internal static class SampleTraslado
    {
        /// <summary>
        /// Used both inside the complement text and in the namespace assertion, so the generated
        /// element and the expected value cannot drift apart.
        /// </summary>
        public const string NsCartaPorte20 = "http://www.sat.gob.mx/CartaPorte20";

        /// <summary>
        /// Default origin address; one test edits it with string.Replace, so the exact text
        /// Municipio="001" has to stay in it or that test stops changing anything.
        /// </summary>
        public const string DomicilioOrigen = "<cartaporte20:Domicilio Colonia=\"0001\" Municipio=\"001\" Localidad=\"01\" Estado=\"AGU\" Pais=\"MEX\" CodigoPostal=\"20000\"/>";

        /// <summary>
        /// With the defaults the complement is self-consistent. PesoBrutoTotal 500.000 matches the
        /// only Mercancia's PesoEnKg of 500, and TotalDistRec 120 matches the Destino's
        /// DistanciaRecorrida. Each optional argument injects exactly one fault.
        /// </summary>
        public static string CartaPorte(string pesoBrutoTotal = "500.000", string domicilioOrigen = DomicilioOrigen)
        {
            return "<cartaporte20:CartaPorte xmlns:cartaporte20=\"" + NsCartaPorte20 + "\" Version=\"2.0\" TranspInternac=\"No\" TotalDistRec=\"120\">"
                + "<cartaporte20:Ubicaciones>"
                + "<cartaporte20:Ubicacion TipoUbicacion=\"Origen\" IDUbicacion=\"OR000001\" RFCRemitenteDestinatario=\"EKU9003173C9\" FechaHoraSalidaLlegada=\"2024-01-10T08:00:00\">" + domicilioOrigen + "</cartaporte20:Ubicacion>"
                + "<cartaporte20:Ubicacion TipoUbicacion=\"Destino\" IDUbicacion=\"DE000001\" RFCRemitenteDestinatario=\"EKU9003173C9\" FechaHoraSalidaLlegada=\"2024-01-10T18:00:00\" DistanciaRecorrida=\"120\">"
                + "<cartaporte20:Domicilio Municipio=\"015\" Estado=\"CMX\" Pais=\"MEX\" CodigoPostal=\"06600\"/></cartaporte20:Ubicacion>"
                + "</cartaporte20:Ubicaciones>"
                + "<cartaporte20:Mercancias PesoBrutoTotal=\"" + pesoBrutoTotal + "\" UnidadPeso=\"KGM\" NumTotalMercancias=\"1\">"
                + "<cartaporte20:Mercancia BienesTransp=\"01010101\" Descripcion=\"Cajas de refacciones\" Cantidad=\"10\" ClaveUnidad=\"H87\" PesoEnKg=\"500\">"
                + "<cartaporte20:CantidadTransporta Cantidad=\"10\" IDOrigen=\"OR000001\" IDDestino=\"DE000001\"/></cartaporte20:Mercancia>"
                + "<cartaporte20:Autotransporte PermSCT=\"TPAF01\" NumPermisoSCT=\"0X2XTXZ0X5X0X3X2X1X0\">"
                + "<cartaporte20:IdentificacionVehicular ConfigVehicular=\"C2\" PlacaVM=\"501AAA\" AnioModeloVM=\"2020\"/>"
                + "<cartaporte20:Seguros AseguraRespCivil=\"SEGUROS DEL CENTRO\" PolizaRespCivil=\"123456\"/>"
                + "</cartaporte20:Autotransporte></cartaporte20:Mercancias>"
                + "<cartaporte20:FiguraTransporte><cartaporte20:TiposFigura TipoFigura=\"01\" RFCFigura=\"XIQB891116QE4\" NumLicencia=\"A234567890\" NombreFigura=\"BERENICE XIMO QUEZADA\"/></cartaporte20:FiguraTransporte>"
                + "</cartaporte20:CartaPorte>";
        }

        /// <summary>The traslado CFDI (Moneda XXX, UsoCFDI S01, Receptor = Emisor) carrying the given Carta Porte.</summary>
        public static CFDI40 Build(string connString, string cartaPorte, decimal subTotal = 0m)
        {
            // Tipo T with SubTotal and Total both set to subTotal; the default 0 is the valid
            // traslado case, and a test passes 100 to trigger CP101.
            CFDI40 cfdi = new CFDI40(connString, "CP", "1", TestEnv.Ahora(), null, null, subTotal, null, "XXX", null, subTotal, "T", "01", null, "20000", null, TestEnv.CerPath);
            cfdi.setIdentificacionBralador("usuario", "password", tipoTimbrado.PruebasInternas);
            cfdi.setEmisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            cfdi.setReceptor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "20000", null, null, "601", "S01");
            // Ten pieces at subTotal / 10 each keeps Importe equal to subTotal: 100.00 gives 10.00
            // × 10 = 100.00, and 0 gives 0 for both.
            cfdi.addConcepto("01010101", null, 10m, "H87", "Pieza", "Cajas de refacciones", subTotal / 10m, subTotal, null, "01");

            XmlDocument doc = new XmlDocument();
            // The complement text is parsed in its own XmlDocument and passed as an element; the
            // xmlns:cartaporte20 declaration inside the text is what lets LoadXml resolve the
            // prefix.
            doc.LoadXml(cartaPorte);
            cfdi.addComplementoComprobante(doc.DocumentElement);
            return cfdi;
        }

        /// <summary>The Carta Porte errors of the generated traslado (generaXml without the rule matrix, then CartaPorteValidator).</summary>
        public static string Errores(string cartaPorte, decimal subTotal = 0m)
        {
            // false skips the rule matrix, so only CartaPorteValidator judges the complement; the
            // assert keeps a failed generation from passing as an empty error list.
            ReturnXML result = Build(TestEnv.ConnectionString, cartaPorte, subTotal).generaXml(TestEnv.ConnectionString, false);
            Assert.True(result.IsXMLCreated, result.ErrorDetalle);

            string errores = "";
            // Errors are appended to the string passed by reference, which starts empty, so an
            // empty return means the validator found no Carta Porte fault.
            new CartaPorteValidator(result.XML, TestEnv.ConnectionString, MidpointRounding.AwayFromZero).Validate(ref errores);
            return errores;
        }
    }

    /// <summary>
    /// Carta Porte CFDI (checked by CartaPorteValidator), the Carta Porte 1.0 transport figures and Donatarias 1.1 (Complemento).
    /// </summary>
    public class CartaPorteDonatTests
    {
        [Fact]
        public void GeneraXml_TrasladoWithValidCartaPorte_PassesTheSatRules_AndCP10BuildsTheTransportFigures()
        {
            // true also runs the SAT rule matrix, which the valid sample has to pass.
            ReturnXML result = SampleTraslado.Build(TestEnv.ConnectionString, SampleTraslado.CartaPorte()).generaXml(TestEnv.ConnectionString, true);

            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            // The XmlElement indexer matches qualified names, so this depends on the output using
            // exactly the cfdi and cartaporte20 prefixes.
            Assert.Equal(SampleTraslado.NsCartaPorte20, result.XML.DocumentElement["cfdi:Complemento"]["cartaporte20:CartaPorte"].NamespaceURI);

            Complemento complemento = new Complemento(TestEnv.ConnectionString, DateTime.Now);
            // Must come before the Operador is added;
            // CP10_AddOperador_BeforeSetFiguraTransporte_Throws shows the add fails otherwise.
            complemento.CP10_SET_CartaPorte_FiguraTransporte("01");
            complemento.CP10_ADD_CartaPorte_FiguraTransporte_Operador("XIQB891116QE4", "A234567890", "BERENICE XIMO QUEZADA", null, null,
                new CartaPorte10_Domicilio { Calle = "Madero", Municipio = "001", Estado = "AGU", Pais = "MEX", CodigoPostal = "20000" });
            complemento.CP10_ADD_CartaPorte_FiguraTransporte_Propietario(null, "TRANSPORTES DEL NORTE", "123456789", "USA", null);

            ReturnXmlComplemento ret = complemento.CP10_generaComplemento();

            Assert.True(ret.IsXmlComplementoCreated, ret.ErrorDetalle);
            XmlElement cp = ret.XMLComplemento;
            Assert.Equal("cartaporte:CartaPorte", cp.Name);
            Assert.Equal("http://www.sat.gob.mx/CartaPorte", cp.NamespaceURI);
            Assert.Equal("1.0", cp.GetAttribute("Version"));
            // The XPath expressions below use the cartaporte prefix, which only resolves through a
            // manager built on the complement's own name table.
            XmlNamespaceManager ns = new XmlNamespaceManager(cp.OwnerDocument.NameTable);
            ns.AddNamespace("cartaporte", "http://www.sat.gob.mx/CartaPorte");
            Assert.Equal("01", cp.SelectSingleNode("cartaporte:FiguraTransporte/@CveTransporte", ns).Value);
            XmlElement operador = (XmlElement)cp.SelectSingleNode("cartaporte:FiguraTransporte/cartaporte:Operadores/cartaporte:Operador", ns);
            Assert.Equal("XIQB891116QE4", operador.GetAttribute("RFCOperador"));
            // The residencia argument was null, and the expected result is an omitted attribute,
            // not an empty one.
            Assert.False(operador.HasAttribute("ResidenciaFiscalOperador"));
            Assert.Equal("AGU", operador.SelectSingleNode("cartaporte:Domicilio/@Estado", ns).Value);
            Assert.Equal("USA", cp.SelectSingleNode("cartaporte:FiguraTransporte/cartaporte:Propietario/@ResidenciaFiscalPropietario", ns).Value);
        }

        [Fact]
        public void Donat11_generaComplemento_GivesTheDonatariasElement()
        {
            Complemento complemento = new Complemento(TestEnv.ConnectionString, DateTime.Now);

            ReturnXmlComplemento ret = complemento.Donat11_generaComplemento("100", new DateTime(2023, 5, 17), "Este comprobante ampara un donativo deducible.");

            Assert.True(ret.IsXmlComplementoCreated, ret.ErrorDetalle);
            XmlElement donat = ret.XMLComplemento;
            Assert.Equal("donat:Donatarias", donat.Name);
            Assert.Equal(complemento.NsDonat11.UrlNS, donat.NamespaceURI);
            // Donatarias attributes are lowercase, unlike the Carta Porte ones, and the
            // authorization date is written without a time part.
            Assert.Equal("1.1", donat.GetAttribute("version"));
            Assert.Equal("2023-05-17", donat.GetAttribute("fechaAutorizacion"));

            // An empty leyenda is rejected by a throw rather than through the returned
            // ErrorDetalle, and the message quotes the empty value.
            Exception sinLeyenda = Assert.ThrowsAny<Exception>(() => complemento.Donat11_generaComplemento("100", new DateTime(2023, 5, 17), ""));
            Assert.Equal("El valor '' es inválido. Debe contener al menos un carácter.", sinLeyenda.Message);
        }

        [Fact]
        public void CartaPorteRules_ReportTheirFaults()
        {
            // A traslado must carry SubTotal 0, so 100.00 yields CP101 quoting the amount exactly
            // as written.
            string subTotal = SampleTraslado.Errores(SampleTraslado.CartaPorte(), 100.00m);
            Assert.Contains("CP101 - El valor del atributo Comprobante.SubTotal (100.00)", subTotal);

            // Through generaXml with the SAT rules: the rule matrix passes it on, the Carta Porte check reports it.
            ReturnXML peso = SampleTraslado.Build(TestEnv.ConnectionString, SampleTraslado.CartaPorte("450.000")).generaXml(TestEnv.ConnectionString, true);
            // 450.000 against the single Mercancia's 500 kg breaks CP127. The message is expected
            // after a heading line and Environment.NewLine, which shows how generaXml wraps the
            // Carta Porte errors.
            Assert.False(peso.IsXMLCreated);
            Assert.Contains("Errores en la validación del complemento Carta Porte del CFDI:" + Environment.NewLine
                + "CP127 - El valor del atributo Mercancias.PesoBrutoTotal (450.000) no es igual a la suma de los valores indicados en el atributo PesoEnKg de todos los nodos Mercancia (500)", peso.ErrorDetalle);

            // Cuauhtémoc (015) is a municipio of Ciudad de México, not of Aguascalientes.
            string municipio = SampleTraslado.Errores(SampleTraslado.CartaPorte(domicilioOrigen: SampleTraslado.DomicilioOrigen.Replace("Municipio=\"001\"", "Municipio=\"015\"")));
            // Only the origin's Municipio is changed, so CP115 can come from nothing else in the
            // document.
            Assert.Contains("CP115 - ", municipio);
            Assert.Contains("El valor del atributo Municipio (015) no corresponde al Estado (AGU)", municipio);
        }

        [Fact]
        public void CP10_AddOperador_BeforeSetFiguraTransporte_Throws()
        {
            Complemento complemento = new Complemento(TestEnv.ConnectionString, DateTime.Now);

            // The Domicilio argument is null here because the call is expected to throw before any
            // address is read.
            Exception ex = Assert.ThrowsAny<Exception>(() => complemento.CP10_ADD_CartaPorte_FiguraTransporte_Operador("XIQB891116QE4", "A234567890", "BERENICE XIMO QUEZADA", null, null, null));

            Assert.Equal("El nodo 'CartaPorte.FiguraTransporte' no existe; debe crearse. ", ex.Message);
        }
    }
}
