/*
 * Checks the static pattern helpers of DataValidator and DateFormatValidator directly. Each rule
 * gets values that sit at its edge and are accepted or refused, such as an impossible month, a
 * trailing space, a null, an extra decimal place or a single space where two are needed. Every
 * helper takes a string and returns a bool, except CountDecimals, which returns how many digits
 * follow the point.
 */
using Validation;
using Xunit;

namespace MiteRia.Tests
{
    /// <summary>
    /// The SAT's patterns the builders and validators check values with (DataValidator): the cases the jobs' tests,
    /// which pass valid values, do not reach.
    /// </summary>
    public class HelperRuleTests
    {
        [Fact]
        public void RfcPatternsTellPersonKindsAndGenericRfcs()
        {
            Assert.True(DataValidator.IsValidRfc("&ÑA9003173C9"));
            // The date part of this RFC has month 13, so the pattern checks the month and not only
            // that it is digits.
            Assert.False(DataValidator.IsValidRfc("EKU9013173C9"));
            // A trailing space is refused, so the pattern must match the whole string.
            Assert.False(DataValidator.IsValidRfc("EKU9003173C9 "));
            Assert.False(DataValidator.IsValidRfc(null));

            Assert.True(DataValidator.IsValidBeneficiaryRfc("EKU9003173C9"));
            // For the beneficiary, the 12-character RFC passes and the 13-character one is
            // refused.
            Assert.False(DataValidator.IsValidBeneficiaryRfc("VADA800927DJ3"));
            Assert.True(DataValidator.IsValidOrderingRfc("XEXX010101000"));
            // The generic foreign RFC passes as ordering RFC, while the generic national one is
            // refused.
            Assert.False(DataValidator.IsValidOrderingRfc("XAXX010101000"));
        }

        [Fact]
        public void UuidAndPagosDocumentIdPatterns()
        {
            Assert.True(DataValidator.IsValidUuid("5FB2822E-396D-4725-8521-CDC4BDD20CCF"));
            Assert.False(DataValidator.IsValidUuid("5FB2822E396D47258521CDC4BDD20CCF"));

            Assert.True(DataValidator.IsValidDocumentId("123-45-123456789"));
            Assert.False(DataValidator.IsValidDocumentId("123-45-12345678"));
        }

        [Fact]
        public void AmountsKeepTheirDecimalPlaces()
        {
            Assert.True(DataValidator.IsValidDecimal("100.123456"));
            Assert.False(DataValidator.IsValidDecimal("100.1234567"));
            // IsValidDecimal takes no sign, so a negative value passes only through IsValidAmount.
            Assert.False(DataValidator.IsValidDecimal("-1.50"));
            Assert.True(DataValidator.IsValidAmount("-1.50"));

            Assert.True(DataValidator.IsQuantity("10.125"));
            Assert.False(DataValidator.IsQuantity("10.1255"));

            Assert.Equal(3, DataValidator.CountDecimals("0.125"));
            // A value with no point counts 0 decimals.
            Assert.Equal(0, DataValidator.CountDecimals("5"));
        }

        [Fact]
        public void DatesThatDoNotExistAndNominaDurations()
        {
            Assert.False(DataValidator.IsValidTimestamp("2025-02-30T10:00:00"));
            Assert.False(DateFormatValidator.IsValid("2025-13-01"));

            Assert.True(DataValidator.IsWeekDuration("P52W"));
            // A week count with a leading zero is refused, and 13 months in a date duration is
            // refused too.
            Assert.False(DataValidator.IsWeekDuration("P052W"));
            Assert.False(DataValidator.IsDateDuration("P13M1D"));
        }

        [Fact]
        public void SatTextPatterns()
        {
            Assert.True(DataValidator.IsValidNumeroPedimento("21  47  3807  8003832"));
            // Single spaces between the groups are refused; the number needs two spaces between
            // each group.
            Assert.False(DataValidator.IsValidNumeroPedimento("21 47 3807 8003832"));
            Assert.False(DataValidator.IsValidPostalCode("6600"));
            Assert.False(DataValidator.IsValidSerie("A|B"));
            Assert.False(DataValidator.IsValidSerie(new string('A', 26)));
            Assert.True(DataValidator.IsValidPredialNumber("AB123"));
            Assert.True(DataValidator.IsValidOrderingAccount("012180001234567897"));
            Assert.False(DataValidator.IsValidOrderingAccount("123456789"));
            Assert.True(DataValidator.IsValidCurp("VADA800927HSRSRL05"));
            Assert.False(DataValidator.IsValidCurp("VADA800927XSRSRL05"));
        }
    }
}
