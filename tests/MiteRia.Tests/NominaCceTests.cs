/*
 * Builds payroll and foreign-trade CFDI 4.0 documents end to end. It checks that CFDI40.generaXml
 * accepts the correct ones and names the SAT rule that each altered value breaks. Nomina and
 * ComercioExterior build the complement elements in their own XmlDocument from flat name/value
 * lists. Payroll, Export and Transfer build a matching header with Encabezado and add the
 * receptor, concepts and taxes. They then hand the complement to Genera, which registers its
 * namespace, adds it and generates. Every default argument is the correct value, so a test changes
 * one argument to break one rule.
 */
using System;
using System.Xml;
using MiteRia.Returns;
using MiteRia.Utils;
using MiteRia.Version4_0;
using Xunit;
using static MiteRia.csEnums;

namespace MiteRia.Tests
{
    /// <summary>
    /// Payroll CFDI with Nómina 1.2 (NominaValidator) and Comercio Exterior 1.1 (ComercioExteriorValidator):
    /// the caller builds the complement element and adds it to the CFDI.
    /// </summary>
    public class NominaCceTests
    {
        private const string Nomina12 = "http://www.sat.gob.mx/nomina12";
        private const string Cce11 = "http://www.sat.gob.mx/ComercioExterior11";
        private const string Clabe = "012180001183597198";

        /// <summary>
        /// attrs holds names and values alternately, so its length must be even, because an odd
        /// length reads past the end. Children are appended in the order given, which is their
        /// order in the XML.
        /// </summary>
        private static XmlElement El(XmlDocument doc, string prefix, string ns, string name, string[] attrs, params XmlElement[] children)
        {
            XmlElement e = doc.CreateElement(prefix, name, ns);
            for (int i = 0; i < attrs.Length; i += 2)
                e.SetAttribute(attrs[i], attrs[i + 1]);
            foreach (XmlElement c in children)
                e.AppendChild(c);
            return e;
        }

        private static XmlElement Nomina(string totalPercepciones = "10000.00", string clabe = Clabe, string antiguedad = "P5Y5M0D")
        {
            var doc = new XmlDocument();
            // Every element is created in the same document with the nomina12 prefix and
            // namespace, so they can be appended to one another.
            Func<string, string[], XmlElement[], XmlElement> n = (name, attrs, children) => El(doc, "nomina12", Nomina12, name, attrs, children);
            var none = new XmlElement[0];
            // The defaults agree with each other: TotalPercepciones equals TotalSueldos and the
            // one Percepcion's 10000.00, and TotalDeducciones 1500.00 is 250.00 + 1250.00.
            // TotalOtrosPagos 0.00 matches the single subsidy of 0.00.
            return n("Nomina", new[] { "Version", "1.2", "TipoNomina", "O", "FechaPago", "2025-05-31", "FechaInicialPago", "2025-05-16",
                "FechaFinalPago", "2025-05-31", "NumDiasPagados", "16.000", "TotalPercepciones", totalPercepciones,
                "TotalDeducciones", "1500.00", "TotalOtrosPagos", "0.00" }, new[] {
                n("Emisor", new[] { "RegistroPatronal", "B5510768108" }, none),
                n("Receptor", new[] { "Curp", "XOJI740919MDFDMN06", "NumSeguridadSocial", "12345678901", "FechaInicioRelLaboral", "2020-01-01",
                    "Antigüedad", antiguedad, "TipoContrato", "01", "TipoJornada", "01", "TipoRegimen", "02", "NumEmpleado", "001",
                    "PeriodicidadPago", "04", "RiesgoPuesto", "1", "CuentaBancaria", clabe, "SalarioDiarioIntegrado", "700.00", "ClaveEntFed", "AGU" }, none),
                n("Percepciones", new[] { "TotalSueldos", "10000.00", "TotalGravado", "10000.00", "TotalExento", "0.00" }, new[] {
                    n("Percepcion", new[] { "TipoPercepcion", "001", "Clave", "001", "Concepto", "Sueldo", "ImporteGravado", "10000.00", "ImporteExento", "0.00" }, none) }),
                n("Deducciones", new[] { "TotalOtrasDeducciones", "250.00", "TotalImpuestosRetenidos", "1250.00" }, new[] {
                    n("Deduccion", new[] { "TipoDeduccion", "001", "Clave", "001", "Concepto", "Seguridad social", "Importe", "250.00" }, none),
                    n("Deduccion", new[] { "TipoDeduccion", "002", "Clave", "002", "Concepto", "ISR", "Importe", "1250.00" }, none) }),
                n("OtrosPagos", new string[0], new[] {
                    n("OtroPago", new[] { "TipoOtroPago", "002", "Clave", "002", "Concepto", "Subsidio para el empleo", "Importe", "0.00" }, new[] {
                        n("SubsidioAlEmpleo", new[] { "SubsidioCausado", "0.00" }, none) }) })
            });
        }

        private static XmlElement ComercioExterior(string motivoTraslado = null, string totalUsd = "500.00")
        {
            var doc = new XmlDocument();
            Func<string, string[], XmlElement[], XmlElement> c = (name, attrs, children) => El(doc, "cce11", Cce11, name, attrs, children);
            var none = new XmlElement[0];
            // TotalUSD 500.00 equals the one Mercancia's ValorDolares, and TipoCambioUSD 20.50
            // equals the TipoCambio that Export passes, so a changed totalUsd is the only
            // mismatch.
            XmlElement cce = c("ComercioExterior", new[] { "Version", "1.1", "TipoOperacion", "2", "ClaveDePedimento", "A1", "CertificadoOrigen", "0",
                "Incoterm", "FOB", "Subdivision", "0", "TipoCambioUSD", "20.50", "TotalUSD", totalUsd }, new[] {
                c("Emisor", new string[0], new[] {
                    c("Domicilio", new[] { "Calle", "Av. Juárez", "NumeroExterior", "100", "Colonia", "0001", "Localidad", "01", "Municipio", "001",
                        "Estado", "AGU", "Pais", "MEX", "CodigoPostal", "20000" }, none) }),
                c("Receptor", new[] { "NumRegIdTrib", "942404110" }, new[] {
                    c("Domicilio", new[] { "Calle", "Apple Park Way", "NumeroExterior", "1", "Estado", "CA", "Pais", "USA", "CodigoPostal", "95014" }, none) }),
                c("Mercancias", new string[0], new[] {
                    c("Mercancia", new[] { "NoIdentificacion", "LAP-01", "FraccionArancelaria", "84713001", "CantidadAduana", "1",
                        "UnidadAduana", "06", "ValorUnitarioAduana", "500.00", "ValorDolares", "500.00" }, none) })
            });
            if (motivoTraslado != null)
                cce.SetAttribute("MotivoTraslado", motivoTraslado);
            return cce;
        }

        private static CFDI40 Encabezado(decimal subTotal, decimal? descuento, string moneda, decimal? tipoCambio, decimal total, string tipo, string exportacion, string formaPago)
        {
            // A traslado (tipo T) gets no payment method, and the other types get PUE.
            CFDI40 cfdi = new CFDI40(TestEnv.ConnectionString, tipo, "1", TestEnv.Ahora(), formaPago, null, subTotal, descuento, moneda, tipoCambio, total, tipo, exportacion, tipo == "T" ? null : "PUE", "20000", null, TestEnv.CerPath);
            cfdi.setIdentificacionBralador("usuario", "password", tipoTimbrado.PruebasInternas);
            cfdi.setEmisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            return cfdi;
        }

        private static ReturnXML Genera(CFDI40 cfdi, string prefijo, string ns, string xsd, XmlElement complemento)
        {
            // The schema location is the namespace and the XSD separated by a space, the pair form
            // that xsi:schemaLocation expects.
            cfdi.addNamespace(new namespaces(prefijo, ns, ns + " " + xsd));
            cfdi.addComplementoComprobante(complemento);
            return cfdi.generaXml(TestEnv.ConnectionString, true);
        }

        // Quincena del 16 al 31 de mayo: percepciones 10000.00, deducciones 1500.00, subsidio causado 0.
        private static ReturnXML Payroll(XmlElement nomina)
        {
            // Total 8500.00 is the subtotal 10000.00 less the discount 1500.00, which equals the
            // Nomina's TotalDeducciones. The concept carries the same discount.
            CFDI40 cfdi = Encabezado(10000.00m, 1500.00m, "MXN", null, 8500.00m, "N", "01", null);
            cfdi.setReceptor("XOJI740919U48", "INGRID XODAR JIMENEZ", "20000", null, null, "605", "CN01");
            cfdi.addConcepto("84111505", null, 1m, "ACT", null, "Pago de nómina", 10000.00m, 10000.00m, 1500.00m, "01");
            return Genera(cfdi, "nomina12", Nomina12, "http://www.sat.gob.mx/sitio_internet/cfd/nomina/nomina12.xsd", nomina);
        }

        // Venta de una computadora portátil a un residente de Estados Unidos: 500.00 USD con IVA tasa 0.
        private static ReturnXML Export(XmlElement cce)
        {
            CFDI40 cfdi = Encabezado(500.00m, null, "USD", 20.50m, 500.00m, "I", "02", "03");
            // The generic foreign RFC goes with a residence country and the tax id that the
            // complement's Receptor repeats as NumRegIdTrib.
            cfdi.setReceptor("XEXX010101000", "APPLE INC", "20000", "USA", "942404110", "616", "S01");
            int c0 = cfdi.addConcepto("43211503", "LAP-01", 1m, "H87", "Pieza", "Computadora portátil", 500.00m, 500.00m, null, "02");
            // IVA (002) at rate 0 on a base of 500.00 gives 0.00, so the CFDI total stays at
            // 500.00.
            cfdi.addImpTrasladoToConcepto(c0, 500.00m, "002", "Tasa", 0.00m, 0.00m);
            cfdi.setTotalImpuestos(null, 0.00m);
            cfdi.addImpTraslado(500.00m, "002", "Tasa", 0.00m, 0.00m);
            return Genera(cfdi, "cce11", Cce11, "http://www.sat.gob.mx/sitio_internet/cfd/ComercioExterior11/ComercioExterior11.xsd", cce);
        }

        // Traslado de la misma mercancía, con el emisor como receptor.
        private static ReturnXML Transfer(XmlElement cce)
        {
            // A transfer carries no amounts: currency is XXX, and subtotal and total are 0.
            CFDI40 cfdi = Encabezado(0m, null, "XXX", null, 0m, "T", "02", null);
            cfdi.setReceptor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "20000", null, null, "601", "S01");
            cfdi.addConcepto("43211503", "LAP-01", 1m, "H87", "Pieza", "Computadora portátil", 0m, 0m, null, "01");
            // The emisor is its own receptor here, so the complement's Receptor node is taken out
            // before the complement is added.
            cce.RemoveChild(cce["cce11:Receptor"]);
            return Genera(cfdi, "cce11", Cce11, "http://www.sat.gob.mx/sitio_internet/cfd/ComercioExterior11/ComercioExterior11.xsd", cce);
        }

        [Fact]
        public void GeneraXml_PayrollCfdi_OneEmployee_PassesTheSatRules()
        {
            ReturnXML result = Payroll(Nomina());
            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            Assert.Equal(Nomina12, result.XML.DocumentElement["cfdi:Complemento"]["nomina12:Nomina"].NamespaceURI);
        }

        [Fact]
        public void GeneraXml_ComercioExteriorCfdi_Exportacion02_PassesTheSatRules()
        {
            ReturnXML result = Export(ComercioExterior());
            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            Assert.Equal(Cce11, result.XML.DocumentElement["cfdi:Complemento"]["cce11:ComercioExterior"].NamespaceURI);
        }

        [Fact]
        public void Nomina_TotalsClabeAndAntiguedad_AreReported()
        {
            // 9000.00 no longer matches TotalSueldos 10000.00 or the Percepcion amounts.
            Assert.Contains("NOM37", Payroll(Nomina(totalPercepciones: "9000.00")).ErrorDetalle);
            // This account differs from the valid one only in its last digit, the CLABE check
            // digit.
            Assert.Contains("NOM60", Payroll(Nomina(clabe: "012180001183597191")).ErrorDetalle);
            // A well-formed duration one month shorter than the passing default is reported under
            // NOM52, separately from the format error checked below.
            Assert.Contains("NOM52", Payroll(Nomina(antiguedad: "P5Y4M0D")).ErrorDetalle);
            // A value outside the duration format is reported with the value quoted.
            Assert.Contains("Antigüedad (5 años) no cumple el formato", Payroll(Nomina(antiguedad: "5 años")).ErrorDetalle);
        }

        [Fact]
        public void ComercioExterior_PropietarioAndTotalUsd_AreReported()
        {
            // MotivoTraslado 05 on the transfer is reported under CCE117.
            Assert.Contains("CCE117", Transfer(ComercioExterior(motivoTraslado: "05")).ErrorDetalle);
            // 600.00 no longer equals the sum of ValorDolares, which is 500.00.
            Assert.Contains("CCE121", Export(ComercioExterior(totalUsd: "600.00")).ErrorDetalle);
        }
    }
}
