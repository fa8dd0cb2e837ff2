using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Validation;
using Xunit;

namespace MiteRia.Tests
{
    public class HelperRuleTests
    {
        [Fact]
        public void RfcPatternsTellPersonKindsAndGenericRfcs()
        {
            Assert.True(DataValidator.IsValidRfc("EKU9003173C9"));
            Assert.True(DataValidator.IsValidRfc("VADA800927DJ3"));
            Assert.True(DataValidator.IsValidRfc("XAXX010101000"));
            Assert.True(DataValidator.IsValidRfc("&ÑA9003173C9"));
            Assert.False(DataValidator.IsValidRfc("eku9003173C9"));
            Assert.False(DataValidator.IsValidRfc("EKU9013173C9"));
            Assert.False(DataValidator.IsValidRfc("EKU9003173C9 "));
            Assert.False(DataValidator.IsValidRfc(null));

            Assert.True(DataValidator.IsValidBeneficiaryRfc("EKU9003173C9"));
            Assert.False(DataValidator.IsValidBeneficiaryRfc("VADA800927DJ3"));
            Assert.True(DataValidator.IsValidOrderingRfc("XEXX010101000"));
            Assert.False(DataValidator.IsValidOrderingRfc("XAXX010101000"));
        }

        [Fact]
        public void UuidAndPagosDocumentIdPatterns()
        {
            Assert.True(DataValidator.IsValidUuid("5FB2822E-396D-4725-8521-CDC4BDD20CCF"));
            Assert.True(DataValidator.IsValidUuid("5fb2822e-396d-4725-8521-cdc4bdd20ccf"));
            Assert.False(DataValidator.IsValidUuid("5FB2822E396D47258521CDC4BDD20CCF"));
            Assert.False(DataValidator.IsValidUuid("5FB2822E-396D-4725-8521-CDC4BDD20CCG"));

            Assert.True(DataValidator.IsValidDocumentId("5FB2822E-396D-4725-8521-CDC4BDD20CCF"));
            Assert.True(DataValidator.IsValidDocumentId("123-45-123456789"));
            Assert.False(DataValidator.IsValidDocumentId("123-45-12345678"));
        }

        [Fact]
        public void AmountsKeepTheirDecimalPlaces()
        {
            Assert.True(DataValidator.IsValidDecimal("100"));
            Assert.True(DataValidator.IsValidDecimal("100.123456"));
            Assert.False(DataValidator.IsValidDecimal("100.1234567"));
            Assert.False(DataValidator.IsValidDecimal("-1.50"));
            Assert.False(DataValidator.IsValidDecimal("1a50"));
            Assert.False(DataValidator.IsValidDecimal(1.1234567m.ToString(System.Globalization.CultureInfo.InvariantCulture)));

            Assert.True(DataValidator.IsValidAmount("-1.50"));
            Assert.False(DataValidator.IsValidAmount("0.0000001"));

            Assert.True(DataValidator.IsQuantity("10.125"));
            Assert.False(DataValidator.IsQuantity("10.1255"));

            Assert.Equal(3, DataValidator.CountDecimals("0.125"));
            Assert.Equal(0, DataValidator.CountDecimals("5"));
        }

        [Fact]
        public void TimestampsDatesAndNominaDurations()
        {
            Assert.True(DataValidator.IsValidTimestamp("2025-06-01T10:00:00"));
            Assert.False(DataValidator.IsValidTimestamp("2025-02-30T10:00:00"));
            Assert.False(DataValidator.IsValidTimestamp("2025-06-01T24:00:00"));
            Assert.False(DataValidator.IsValidTimestamp("2025-06-01T10:00:00-06:00"));
            Assert.False(DataValidator.IsValidTimestamp("2025-06-01 10:00:00"));

            Assert.True(DateFormatValidator.IsValid("2025-06-01"));
            Assert.False(DateFormatValidator.IsValid("2025-13-01"));

            Assert.True(DataValidator.IsWeekDuration("P52W"));
            Assert.False(DataValidator.IsWeekDuration("P052W"));
            Assert.True(DataValidator.IsDateDuration(new DateDifference(new DateTime(2020, 1, 15), new DateTime(2023, 3, 14)).ToString()));
            Assert.False(DataValidator.IsDateDuration("P13M1D"));
        }

        [Fact]
        public void SatTextPatterns()
        {
            Assert.True(DataValidator.IsValidNumeroPedimento("21  47  3807  8003832"));
            Assert.False(DataValidator.IsValidNumeroPedimento("21 47 3807 8003832"));
            Assert.True(DataValidator.IsValidPostalCode("06600"));
            Assert.False(DataValidator.IsValidPostalCode("6600"));
            Assert.False(DataValidator.IsValidSerie("A|B"));
            Assert.False(DataValidator.IsValidSerie(new string('A', 26)));
            Assert.True(DataValidator.IsValidPredialNumber("AB123"));
            Assert.False(DataValidator.IsValidCuentaPredial("AB123"));
            Assert.True(DataValidator.IsValidOrderingAccount("012180001234567897"));
            Assert.False(DataValidator.IsValidOrderingAccount("123456789"));
            Assert.True(DataValidator.IsValidCurp("VADA800927HSRSRL05"));
            Assert.False(DataValidator.IsValidCurp("VADA800927XSRSRL05"));
        }

        [Fact]
        public void CertificateDataFromTheTestCsd()
        {
            Assert.Equal("30001000000500003416", CertificateHelper.GetCertificateNumber(TestEnv.CerPath));
            Assert.Equal(File.ReadAllBytes(TestEnv.CerPath), Convert.FromBase64String(CertificateHelper.GetCertificateContent(TestEnv.CerPath)));

            Assert.True(CertificateChecks.IsValid(TestEnv.CerPath, "Test"));
            Assert.False(CertificateChecks.IsValid(TestEnv.KeyPath, "Test"));
            Assert.False(CertificateChecks.IsValid(Path.Combine(TestEnv.DataDir, "no-existe.cer"), "Test"));

            using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(TestEnv.CerPath))
            {
                Assert.True(CertificateHelper.IsValidAt(cert, new DateTime(2025, 6, 1)));
                Assert.False(CertificateHelper.IsValidAt(cert, new DateTime(2030, 6, 1)));

                string rfcCertificado = null;
                Assert.True(CertificateHelper.CheckTransactionNumber(cert, TestEnv.RfcEmisor, ref rfcCertificado));
                Assert.False(CertificateHelper.CheckTransactionNumber(cert, "VADA800927DJ3", ref rfcCertificado));
                Assert.Equal(TestEnv.RfcEmisor, rfcCertificado);

                Assert.Equal(CertificateHelper.CertificateStatus.Valid, CertificateHelper.GetKeyUsageStatus(cert));
            }
        }

        [Fact]
        public void ToXElementKeepsNamespacesForXPath()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\"><cfdi:Conceptos><cfdi:Concepto Importe=\"1\"/><cfdi:Concepto Importe=\"2.5\"/></cfdi:Conceptos></cfdi:Comprobante>");
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("cfdi", "http://www.sat.gob.mx/cfd/4");

            XElement conceptos = XElementConverter.ToXElement(doc.DocumentElement.FirstChild);
            Assert.Equal(3.5, (double)conceptos.XPathEvaluate("sum(cfdi:Concepto/@Importe)", ns));
        }
    }
}
