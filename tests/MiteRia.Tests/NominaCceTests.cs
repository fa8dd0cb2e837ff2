using System;
using System.Xml;
using Validation;
using Xunit;

namespace MiteRia.Tests
{
    /// <summary>
    /// Payroll CFDI with Nómina 1.2 (ReportValidator) and Comercio Exterior 1.1 (XmlDocumentValidator):
    /// the caller builds the complement element and adds it to the CFDI.
    /// </summary>
    public class NominaCceTests
    {
        private const string Nomina12 = "http://www.sat.gob.mx/nomina12";
        private const string Cce11 = "http://www.sat.gob.mx/ComercioExterior11";
        private const string Cfdi = "http://www.sat.gob.mx/cfd/4";
        private const string Clabe = "012180001183597198";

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
            Func<string, string[], XmlElement[], XmlElement> n = (name, attrs, children) => El(doc, "nomina12", Nomina12, name, attrs, children);
            var none = new XmlElement[0];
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

        // CFDI 4.0 written by hand around the complement, as the validators read it after the XSD check.
        private static XmlDocument Comprobante(string comprobante, string emisor, string receptor, string conceptos, XmlElement complemento)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<cfdi:Comprobante xmlns:cfdi=\"" + Cfdi + "\" Version=\"4.0\" Fecha=\"2025-05-31T12:00:00\" LugarExpedicion=\"20000\" " + comprobante + ">"
                + "<cfdi:Emisor " + emisor + " />" + "<cfdi:Receptor " + receptor + " />" + "<cfdi:Conceptos>" + conceptos + "</cfdi:Conceptos>"
                + "<cfdi:Complemento /></cfdi:Comprobante>");
            doc.DocumentElement["cfdi:Complemento"].AppendChild(doc.ImportNode(complemento, true));
            return doc;
        }

        private static XmlDocument Payroll(XmlElement nomina)
        {
            return Comprobante("SubTotal=\"10000.00\" Descuento=\"1500.00\" Moneda=\"MXN\" Total=\"8500.00\" TipoDeComprobante=\"N\" Exportacion=\"01\" MetodoPago=\"PUE\"",
                "Rfc=\"EKU9003173C9\" Nombre=\"ESCUELA KEMPER URGATE\" RegimenFiscal=\"601\"",
                "Rfc=\"XOJI740919U48\" Nombre=\"INGRID XODAR JIMENEZ\" DomicilioFiscalReceptor=\"20000\" RegimenFiscalReceptor=\"605\" UsoCFDI=\"CN01\"",
                "<cfdi:Concepto ClaveProdServ=\"84111505\" Cantidad=\"1\" ClaveUnidad=\"ACT\" Descripcion=\"Pago de nómina\" ValorUnitario=\"10000.00\" Importe=\"10000.00\" Descuento=\"1500.00\" ObjetoImp=\"01\" />",
                nomina);
        }

        private static XmlDocument Export(XmlElement cce, string tipo = "I")
        {
            return Comprobante("FormaPago=\"03\" SubTotal=\"500.00\" Moneda=\"USD\" TipoCambio=\"20.50\" Total=\"500.00\" TipoDeComprobante=\"" + tipo + "\" Exportacion=\"02\" MetodoPago=\"PUE\"",
                "Rfc=\"EKU9003173C9\" Nombre=\"ESCUELA KEMPER URGATE\" RegimenFiscal=\"601\"",
                "Rfc=\"XEXX010101000\" Nombre=\"APPLE INC\" DomicilioFiscalReceptor=\"20000\" ResidenciaFiscal=\"USA\" NumRegIdTrib=\"942404110\" RegimenFiscalReceptor=\"616\" UsoCFDI=\"S01\"",
                "<cfdi:Concepto ClaveProdServ=\"43211503\" NoIdentificacion=\"LAP-01\" Cantidad=\"1\" ClaveUnidad=\"H87\" Unidad=\"Pieza\" Descripcion=\"Computadora portátil\" ValorUnitario=\"500.00\" Importe=\"500.00\" ObjetoImp=\"02\">"
                + "<cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Base=\"500.00\" Impuesto=\"002\" TipoFactor=\"Tasa\" TasaOCuota=\"0.000000\" Importe=\"0.00\" /></cfdi:Traslados></cfdi:Impuestos></cfdi:Concepto>",
                cce);
        }

        private static string Nom(XmlDocument doc)
        {
            string errors = "";
            new ReportValidator(doc, TestEnv.ConnectionString).Validate(ref errors);
            return errors;
        }

        private static string Cce(XmlDocument doc)
        {
            string errors = "";
            new XmlDocumentValidator(doc, TestEnv.ConnectionString).Validate(ref errors);
            return errors;
        }

        [Fact]
        public void PayrollCfdi_OneEmployee_Passes()
        {
            Assert.Equal("", Nom(Payroll(Nomina())));
        }

        [Fact]
        public void ComercioExteriorCfdi_Exportacion02_Passes()
        {
            Assert.Equal("", Cce(Export(ComercioExterior())));
        }

        [Fact]
        public void Nomina_TotalsClabeAndAntiguedad_AreReported()
        {
            Assert.Contains("NOM37", Nom(Payroll(Nomina(totalPercepciones: "9000.00"))));
            Assert.Contains("NOM60", Nom(Payroll(Nomina(clabe: "012180001183597191"))));
            Assert.Contains("NOM52", Nom(Payroll(Nomina(antiguedad: "P5Y4M0D"))));
        }

        [Fact]
        public void ComercioExterior_PropietarioAndTotalUsd_AreReported()
        {
            Assert.Contains("CCE117", Cce(Export(ComercioExterior(motivoTraslado: "05"), "T")));
            Assert.Contains("CCE121", Cce(Export(ComercioExterior(totalUsd: "600.00"))));
        }
    }
}
