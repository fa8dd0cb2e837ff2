/*
 * Runs generaXml with the rule matrix on, so InvoiceValidator checks the invoice after the XSD
 * passes. Genera builds a one-concept invoice that is valid with its defaults, and each test
 * changes one argument to break one rule. AssertBreaks then checks that generation failed and that
 * ErrorDetalle names that rule with its message. The defaults add up: 1000.00 + 160.00 IVA =
 * 1160.00.
 */
using MiteRia.Returns;
using MiteRia.Version4_0;
using Xunit;
using static MiteRia.csEnums;

namespace MiteRia.Tests
{
    /// <summary>
    /// CFDI 4.0 against the SAT rule matrix: generaXml(conn, true) runs InvoiceValidator after the XSD.
    /// </summary>
    public class Cfdi40RulesTests
    {
        /// <summary>
        /// The sample invoice with one fault at a time: one concept 1 x 1000.00 with IVA 16% (160.00),
        /// unless the arguments change it.
        /// </summary>
        private static ReturnXML Genera(decimal total = 1160.00m, string formaPago = "03", string metodoPago = "PUE",
            string rfcEmisor = TestEnv.RfcEmisor, string rfcReceptor = SampleInvoice.RfcReceptor, string regimenReceptor = "612",
            string usoCfdi = "G03", decimal valorUnitario = 1000.00m, bool conImpuestos = true, decimal importeIva = 160.00m,
            decimal? retencionIsr = null)
        {
            CFDI40 cfdi = new CFDI40(TestEnv.ConnectionString, "A", "1002", TestEnv.Ahora(), formaPago, null, 1000.00m, null, "MXN", null, total, "I", "01", metodoPago, "20000", null, TestEnv.CerPath);
            cfdi.setIdentificacionBralador("usuario", "password", tipoTimbrado.PruebasInternas);
            cfdi.setEmisor(rfcEmisor, "ESCUELA KEMPER URGATE", "601");
            // Both receptor RFCs used in this file start with X, so every call passes 20000, which
            // is also the expedition postal code in the header.
            string domicilio = rfcReceptor.StartsWith("X") ? "20000" : "06600";
            cfdi.setReceptor(rfcReceptor, "BERENICE XIMO QUEZADA", domicilio, null, null, regimenReceptor, usoCfdi);

            int c0 = cfdi.addConcepto("84111506", "SRV-001", 1m, "E48", "Servicio", "Servicio de facturación", valorUnitario, 1000.00m, null, "02");
            if (conImpuestos)
            {
                // importeIva only changes the concept's tax; the comprobante-level traslado stays
                // 160.00, so a different value breaks only the concept check.
                cfdi.addImpTrasladoToConcepto(c0, 1000.00m, "002", "Tasa", 0.16m, importeIva);
                // A null retención leaves TotalImpuestosRetenidos unset when no ISR is requested.
                cfdi.setTotalImpuestos(retencionIsr, 160.00m);
                cfdi.addImpTraslado(1000.00m, "002", "Tasa", 0.16m, 160.00m);
                if (retencionIsr.HasValue)
                {
                    // The concept's retención is always 100.00, while the comprobante one takes
                    // retencionIsr. With 90.00 and Total 1070.00 = 1000 + 160 − 90, the Total is
                    // consistent and only the retención sum breaks.
                    cfdi.addImpRetencionToConcepto(c0, 1000.00m, "001", "Tasa", 0.10m, 100.00m);
                    cfdi.addImpRetencion("001", retencionIsr.Value);
                }
            }
            return cfdi.generaXml(TestEnv.ConnectionString, true);
        }

        private static void AssertBreaks(ReturnXML result, string regla, string texto)
        {
            Assert.False(result.IsXMLCreated);
            // Rule failures come back as ErrorDetalle, starting with the enum name, and each rule
            // is listed as "- code: message".
            Assert.StartsWith(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionReglasSAT.ToString(), result.ErrorDetalle);
            Assert.Contains("- " + regla + ": " + texto, result.ErrorDetalle);
        }

        [Fact]
        public void GeneraXml_SampleInvoice_PassesTheSatRules()
        {
            CFDI40 cfdi = SampleInvoice.Build(TestEnv.ConnectionString);

            ReturnXML result = cfdi.generaXml(TestEnv.ConnectionString, true);

            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            Assert.Equal("", result.ErrorDetalle ?? "");

            // Generated where the culture writes decimals with a comma: the rules read the XML's amounts all the same.
            cfdi = SampleInvoice.Build(TestEnv.ConnectionString);
            // The culture changes before generation, so the rules must read the XML's invariant
            // amounts, not format them with a comma.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            result = cfdi.generaXml(TestEnv.ConnectionString, true);
            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
        }

        [Fact]
        public void Totals_TotalNotSubTotalMinusDescuentoPlusTaxes_IsReported()
        {
            // 1200.00 differs from 1000.00 + 160.00, so only the Total rule applies.
            AssertBreaks(Genera(total: 1200.00m), "CFDI40119", "El campo Total no corresponde con la suma del subtotal");
        }

        [Fact]
        public void Concepts_ImporteNotCantidadTimesValorUnitario_IsReported()
        {
            // 1 × 500.00 gives 500.00 against an Importe of 1000.00; the message quotes 1000.00,
            // the value being checked.
            AssertBreaks(Genera(valorUnitario: 500.00m), "CFDI40168", "El valor del campo Importe no se encuentra entre el limite inferior y superior permitido: 1000.00");
        }

        [Fact]
        public void Concepts_ObjetoImp02WithoutTaxes_IsReported()
        {
            // Total 1000.00 matches the concept without taxes, so the missing Impuestos node under
            // ObjetoImp 02 is the only fault.
            AssertBreaks(Genera(total: 1000.00m, conImpuestos: false), "CFDI40172", "Si el campo ObjetoImp es 02, el concepto debe tener el nodo Impuestos.");
        }

        [Fact]
        public void Taxes_ConceptAndComprobanteAmounts_AreChecked()
        {
            // 150.00 falls below the 159.99 lower limit the message quotes for 1000.00 × 0.16 =
            // 160.00.
            AssertBreaks(Genera(importeIva: 150.00m), "CFDI40180", "El valor del campo Importe (150.00) que corresponde a Traslado no se encuentra entre el límite inferior 159.99");
            AssertBreaks(Genera(total: 1070.00m, retencionIsr: 90.00m), "CFDI40209", "El valor del campo Importe (90.00) que corresponde a Retención no es igual a la suma");
        }

        [Fact]
        public void Payment_PpdWithFormaPagoOtherThan99_IsReported()
        {
            AssertBreaks(Genera(metodoPago: "PPD"), "CFDI40105", "Si el campo MetodoPago es PPD, el campo FormaPago debe ser 99. Valor: 03.");
            // With FormaPago 99 the same PPD invoice passes, so 03 alone is what breaks CFDI40105.
            Assert.True(Genera(formaPago: "99", metodoPago: "PPD").IsXMLCreated);
        }

        [Fact]
        public void Receptor_GenericRfcWithoutItsUsoCfdi_IsReported()
        {
            // The generic foreign RFC passes with régimen 616 and UsoCFDI S01; only the UsoCFDI
            // changes in the failing case.
            Assert.True(Genera(rfcReceptor: "XEXX010101000", regimenReceptor: "616", usoCfdi: "S01").IsXMLCreated);
            AssertBreaks(Genera(rfcReceptor: "XEXX010101000", regimenReceptor: "616", usoCfdi: "G03"), "CFDI40999",
                "Si el Rfc del receptor es XEXX010101000, el campo UsoCFDI debe contener el valor S01 (sin efectos fiscales): G03");
        }

        [Fact]
        public void Certificate_EmisorRfcNotInTheCertificate_IsReported()
        {
            // The RFC is valid in form but differs from the one in the certificate at CerPath,
            // which the message quotes.
            AssertBreaks(Genera(rfcEmisor: "XIA190128J61"), "CFDI40106", "El RFC del emisor (XIA190128J61) no corresponde con el RFC del certificado de sello digital del comprobante, que es EKU9003173C9.");
        }
    }
}
