/*
 * Checks payment receipts built with Complemento's Pagos 2.0 calls and generated by
 * CFDI40.generaXml. SamplePayment.Build makes the correct receipt, and each of its arguments can
 * break one value. One test confirms the correct receipt passes with its amounts written in the
 * expected format. Another confirms that each broken receipt fails and names its rule. The receipt
 * is created before the Complemento, so the culture CFDI40 sets is in place when amounts are
 * written.
 */
using System;
using System.Xml;
using MiteRia.Complementos;
using MiteRia.Returns;
using MiteRia.Version4_0;
using Xunit;
using static MiteRia.csEnums;

namespace MiteRia.Tests
{
    /// <summary>
    /// A payment receipt (TipoDeComprobante P) by the SAT's rules: one Pago of 116.00 MXN by transfer paying
    /// invoice A-1001 in full, whose 100.00 base carried IVA 16% (16.00); Totales: base 100.00, IVA 16.00, 116.00.
    /// </summary>
    internal static class SamplePayment
    {
        /// <summary>
        /// The related invoice's UUID, which the DoctoRelacionado refers to.
        /// </summary>
        public const string IdDocumento = "bfc36522-4b8e-45c4-8f14-d11b289f9eb7";

        /// <summary>The receipt without its complement. CFDI40 sets the thread's culture that the builders write amounts in.</summary>
        public static CFDI40 Receipt(string connString, decimal subTotal = 0m, string moneda = "XXX", string folio = null)
        {
            // A payment receipt carries no amounts of its own, so subtotal and total are 0 and
            // currency is XXX by default. Other values are passed only to break those rules.
            CFDI40 cfdi = new CFDI40(connString, "P", folio, TestEnv.Ahora(), null, null, subTotal, null, moneda, null, 0m, "P", "01", null, "20000", null, TestEnv.CerPath);
            cfdi.setIdentificacionBralador("usuario", "password", tipoTimbrado.PruebasInternas);
            cfdi.setEmisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            cfdi.setReceptor(SampleInvoice.RfcReceptor, "BERENICE XIMO QUEZADA", "06600", null, null, "612", "CP01");
            cfdi.addConcepto("84111506", null, 1m, "ACT", null, "Pago", 0m, 0m, null, "01");
            return cfdi;
        }

        /// <summary>The receipt with its complement, built after it as a caller does; each argument changes one value of the correct receipt.</summary>
        public static CFDI40 Build(string connString, decimal montoTotal = 116.00m, decimal impPagado = 116.00m, string formaDePago = "03", decimal importeP = 16.00m,
            decimal subTotal = 0m, string moneda = "XXX", string folio = null)
        {
            CFDI40 cfdi = Receipt(connString, subTotal, moneda, folio);
            Complemento pagos = new Complemento(connString, DateTime.Now);
            // 100.00 and 16.00 are the totals of base and IVA 16%, matching the transfers added
            // below. montoTotal comes last and must equal the Pago's Monto of 116.00.
            pagos.PAGOS20_SET_Pagos(null, null, null, 100.00m, 16.00m, null, null, null, null, null, montoTotal);
            pagos.PAGOS20_ADD_Pagos_Pago(new DateTime(2025, 6, 2, 10, 30, 0), formaDePago, "MXN", 1m, 116.00m, null, null, null, null, null, null, null, null, null, null);
            // The prior balance and the amount paid are both impPagado, so the unpaid balance
            // stays 0.00 in a single instalment. The calls follow the nesting: the Pago, then its
            // DoctoRelacionado, then that document's tax, then the Pago's own tax.
            pagos.PAGOS20_ADD_Pagos_Pago_DoctoRelacionado_UltimoPago(IdDocumento, "A", "1001", "MXN", 1m, 1, impPagado, impPagado, 0.00m, "02");
            pagos.PAGOS20_ADD_Pagos_Pago_DoctoRelacionado_TrasladoDR_UltimoDoctoRelacionado(100.00m, "002", "Tasa", 0.16m, 16.00m);
            // IVA on the payment is 100.00 × 0.16 = 16.00, so any other importeP breaks CRP20275.
            pagos.PAGOS20_ADD_Pagos_Pago_TrasladoP_UltimoPago(100.00m, "002", "Tasa", 0.16m, importeP);

            ReturnXmlComplemento complemento = pagos.Pagos20_generaComplemento();
            // A failure here stops the test with the builder's message, before any receipt rule is
            // reached.
            Assert.True(complemento.IsXmlComplementoCreated, complemento.ErrorDetalle);
            cfdi.addNamespace(pagos.NsPagos20);
            cfdi.addComplementoComprobante(complemento.XMLComplemento);
            return cfdi;
        }
    }

    /// <summary>
    /// Payment receipt with the Pagos 2.0 complement: Complemento builds it, CFDI40.generaXml checks it with the SAT's rules.
    /// </summary>
    public class PagosTests
    {
        private const string NsPagos = "http://www.sat.gob.mx/Pagos20";

        private static ReturnXML Genera(CFDI40 cfdi)
        {
            return cfdi.generaXml(TestEnv.ConnectionString, true);
        }

        [Fact]
        public void GeneraXml_PaymentReceipt_PassesTheSatRules()
        {
            ReturnXML result = Genera(SamplePayment.Build(TestEnv.ConnectionString));

            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
            XmlNamespaceManager ns = new XmlNamespaceManager(result.XML.NameTable);
            ns.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/4");
            ns.AddNamespace("pago20", NsPagos);
            XmlElement root = result.XML.DocumentElement;
            Assert.Contains(NsPagos + " http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd", root.GetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"));
            // The total is written with two decimals.
            Assert.Equal("116.00", root.SelectSingleNode("cfdi:Complemento/pago20:Pagos/pago20:Totales/@MontoTotalPagos", ns).Value);
            XmlElement pago = (XmlElement)root.SelectSingleNode("cfdi:Complemento/pago20:Pagos/pago20:Pago", ns);
            Assert.Equal("2025-06-02T10:30:00", pago.GetAttribute("FechaPago"));
            // The rate 0.16 is written with six decimals, both in the related document's tax and
            // in the payment's tax.
            Assert.Equal("0.160000", pago.SelectSingleNode("pago20:DoctoRelacionado/pago20:ImpuestosDR/pago20:TrasladosDR/pago20:TrasladoDR/@TasaOCuotaDR", ns).Value);
            Assert.Equal("0.160000", pago.SelectSingleNode("pago20:ImpuestosP/pago20:TrasladosP/pago20:TrasladoP/@TasaOCuotaP", ns).Value);

            // A receipt's Folio may only be 0.
            result = Genera(SamplePayment.Build(TestEnv.ConnectionString, folio: "0"));
            Assert.True(result.IsXMLCreated, result.ErrorDetalle);
        }

        [Fact]
        public void GeneraXml_PaymentReceiptFaults_AreReportedWithTheirRule()
        {
            // Each case changes one value. MontoTotalPagos is 100.00 against a Monto of 116.00,
            // and ImpPagado is 120.00, above that Monto. The payment form is 99, and the IVA is
            // 17.00 instead of 100.00 × 0.16. SubTotal is not zero, the currency is MXN instead of
            // XXX, and the folio is not 0.
            string c = TestEnv.ConnectionString;
            (CFDI40 cfdi, string expected)[] cases =
            {
                (SamplePayment.Build(c, montoTotal: 100.00m), "CRP20211"),
                (SamplePayment.Build(c, impPagado: 120.00m), "CRP20217"),
                (SamplePayment.Build(c, formaDePago: "99"), "CRP20212"),
                (SamplePayment.Build(c, importeP: 17.00m), "CRP20275"),
                (SamplePayment.Build(c, subTotal: 10m), "SubTotal"),
                (SamplePayment.Build(c, moneda: "MXN"), "CRP20103"),
                (SamplePayment.Build(c, folio: "7"), "El folio del xml no es 0"),
            };

            foreach ((CFDI40 cfdi, string expected) in cases)
            {
                ReturnXML result = Genera(cfdi);
                Assert.False(result.IsXMLCreated, expected);
                // The detail starts with the name of the SAT-rule failure kind, followed by the
                // rule text.
                Assert.StartsWith(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionReglasSAT.ToString(), result.ErrorDetalle);
                Assert.Contains(expected, result.ErrorDetalle);
            }
        }

        [Fact]
        public void Builder_BadInput_ThrowsOrReportsTheFailure()
        {
            SamplePayment.Receipt(TestEnv.ConnectionString); // first, as a caller builds it: the amounts are written in its culture
            Complemento pagos = new Complemento(TestEnv.ConnectionString, DateTime.Now);
            // The negative total is refused when it is set, not at generation, and the message
            // quotes the value with two decimals.
            Exception negativo = Assert.ThrowsAny<Exception>(() => pagos.PAGOS20_SET_Pagos(null, null, null, null, null, null, null, null, null, null, -116.00m));
            Assert.Equal("El valor de 'Complemento.PAGOS20_SET_Pagos' es inválido. No puede ser negativo. -116.00", negativo.Message);

            // The XSD requires a DoctoRelacionado in each Pago.
            pagos.PAGOS20_SET_Pagos(null, null, null, null, null, null, null, null, null, null, 116.00m);
            pagos.PAGOS20_ADD_Pagos_Pago(new DateTime(2025, 6, 2, 10, 30, 0), "03", "MXN", 1m, 116.00m, null, null, null, null, null, null, null, null, null, null);
            // The missing DoctoRelacionado only leaves the complement uncreated; no exception is
            // thrown.
            Assert.False(pagos.Pagos20_generaComplemento().IsXmlComplementoCreated);
        }
    }
}
