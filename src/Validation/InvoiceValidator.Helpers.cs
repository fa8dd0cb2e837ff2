/*
 * Helpers for the partial invoice validator, covering amount limits, decimal precision, rounding,
 * XML attribute reads and element matching. GetKindName turns the current mode into the key that
 * GetMaxTotal passes to checker. In mode Option5, GetMaxTotal combines the two amounts that
 * checker returns according to three flags. The string checks measure the digits after the first
 * '.'. Rounding and those checks share the currencyDecimals and midpointRounding fields. The
 * nested classes hold the state for predicates that pick LINQ to XML elements by their attributes.
 */
using System.Linq;

namespace Validation
{
    internal sealed partial class InvoiceValidator
    {
        /// <summary>
        /// Several names share a value: Global and SSP_PL_AdhocPayment equal Option5 (4), Default
        /// equals Option3 and SSP_PL_Contracting equals Option4, so a case on Option5 also catches
        /// Global.
        /// </summary>
        enum ReportKind
        {
            Option1 = 0,
            Option2 = 1,
            Option3 = 2,
            Option4 = 3,
            Option5 = 4,
            Global = Option5,
            Default = Option3,
            SSP_PL_Contracting = Option4,
            SSP_PL_AdhocPayment = Option5,
        }

        decimal GetMaxTotal(bool first, bool second, bool third)
        {
            decimal result = new decimal(0);

            decimal firstAmount = new decimal(0);
            decimal secondAmount = new decimal(0);

            // The checker's return value stays the result unless mode is Option5 and at least one
            // flag is set.
            result = checker.GetMaxAmounts(GetKindName(), ref firstAmount, ref secondAmount);
            // Example in Option5 with first=true, second=false, third=true and amounts 100 and 50:
            // the third branch returns 150. If all flags are false, the checker's value is kept.
            switch (mode)
            {
            case InvoiceValidator.ReportKind.Option5:
                if (first & !third & !second)
                {
                    result = firstAmount;
                }

                else if (!first && (second || third))
                {
                    result = secondAmount;
                }

                else if (first && (second || third))
                {
                    result = firstAmount + secondAmount;
                }

                break;
            }

            return result;
        }

        /// <summary>
        /// Counts the characters between the first and second '.', so "12.345" gives 3, "12" gives
        /// 0 and "1.2.3" gives 1; value must not be null.
        /// </summary>
        int GetSecondPartLength(string value)
        {
            int length = 0;

            if (1 >= value.Split('.').Count())
            {
                length = 0;
            }

            else
            {
                length = value.Split('.').ToList().ElementAt(1).Length;
            }

            return length;
        }

        /// <summary>
        /// Cuts toward zero: 12.3456 with 2 gives 1234.56, then 1234, then 12.34, and -12.3456
        /// gives -12.34.
        /// </summary>
        static decimal TruncateDecimal(decimal value, int decimals)
        {
            decimal result = new decimal(0);

            if (decimals < 0)
            {
                throw new System.ArgumentOutOfRangeException(StringTable.GetString2(113405));
            }

            try
            {
                // Zero skips the scaling and returns 0.
                if (value != 0)
                {
                    decimal factor = (decimal)System.Math.Pow(10, decimals);
                    var scaled = System.Math.Truncate(factor * value);
                    result = scaled / factor;
                }

                return result;
            }

            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rounds toward positive infinity: 12.341 with 2 gives 12.35, while -12.349 gives -12.34.
        /// </summary>
        static decimal CeilingDecimal(decimal value, int decimals)
        {
            decimal result = new decimal(0);

            if (decimals < 0)
            {
                throw new System.ArgumentOutOfRangeException(StringTable.GetString2(113405));
            }

            try
            {
                if (value != 0)
                {
                    decimal factor = (decimal)System.Math.Pow(10, decimals);
                    var scaled = System.Math.Ceiling(factor * value);
                    result = scaled / factor;
                }

                return result;
            }

            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses the instance's currency precision and midpoint rule, so 2.345 becomes 2.34 under
        /// ToEven and 2.35 under AwayFromZero when currencyDecimals is 2.
        /// </summary>
        decimal RoundValue(decimal value)
        {
            return RoundDecimal(value, currencyDecimals, midpointRounding);
        }

        static decimal RoundDecimal(decimal value, int decimals, System.MidpointRounding rounding)
        {
            if (decimals < 0)
            {
                throw new System.ArgumentOutOfRangeException(StringTable.GetString2(113405));
            }

            return System.Math.Round(value, decimals, rounding);
        }

        bool IsSecondPartWithinPrecision(string value)
        {
            // -1 is treated as an unset precision and rejected before any comparison.
            if (currencyDecimals == -1)
            {
                throw new System.ArgumentOutOfRangeException(StringTable.GetString2(319759));
            }

            // With currencyDecimals 2, "10.125" fails (3 > 2), while "10" and "10.5" pass.
            if (1 < value.Split('.').Count() && value.Split('.').ToList().ElementAt(1).Length > currencyDecimals)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same digit check as above, but against a caller-supplied limit; -1 is rejected.
        /// </summary>
        bool IsSecondPartWithinLimit(string value, int limit)
        {
            if (limit == -1)
            {
                throw new System.ArgumentOutOfRangeException(StringTable.GetString2(319800));
            }

            if (1 < value.Split('.').Count() && value.Split('.').ToList().ElementAt(1).Length > limit)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null for a missing attribute, so absence stays distinct from an empty value;
        /// node must expose Attributes (an element).
        /// </summary>
        string GetAttributeValue(System.Xml.XmlNode node, string name)
        {
            if (node.Attributes[name] is null)
            {
                return null;
            }

            return node.Attributes[name].Value.ToString();
        }

        bool HasAttribute(System.Xml.XmlNode node, string name)
        {
            return !(node.Attributes[name] is null);
        }

        string BuildLabel(string first, string second)
        {
            // LineBreak is passed as the third format argument after the two parts.
            return string.Format(StringTable.GetString2(122677), first, second, LineBreak);
        }

        string GetKindName()
        {
            switch (mode)
            {
            case InvoiceValidator.ReportKind.Option1:
                return StringTable.GetString2(165167);
            case InvoiceValidator.ReportKind.Option2:
                return StringTable.GetString2(295293);
            case InvoiceValidator.ReportKind.Option3:
                return StringTable.GetString2(22118);
            case InvoiceValidator.ReportKind.Option4:
                return StringTable.GetString2(15699);
            case InvoiceValidator.ReportKind.Option5:
                return StringTable.GetString2(283487);
            // Any mode value outside 0 to 4 falls back to a separate table string.
            default:
                return StringTable.GetString2(339079);
            }
        }

        /// <summary>
        /// decimal.Parse uses the current culture and throws FormatException for bad text; a
        /// missing attribute throws on .Value.
        /// </summary>
        static decimal ParseAmount(System.Xml.Linq.XElement element)
        {
            return decimal.Parse(element.Attribute(StringTable.GetString2(112427)).Value);
        }

        static decimal ParseBase(System.Xml.Linq.XElement element)
        {
            return decimal.Parse(element.Attribute(StringTable.GetString2(112427)).Value);
        }

        sealed class AttributeFilter
        {
            /// <summary>
            /// Must be set before Matches runs; a null value matches elements that lack this
            /// attribute, because the string cast of a missing XAttribute yields null.
            /// </summary>
            public string ExpectedName;

            public bool Matches(System.Xml.Linq.XElement element)
            {
                if ((string)element.Attribute(StringTable.GetString2(112093)) == ExpectedName && (string)element.Attribute(StringTable.GetString2(112110)) == StringTable.GetString2(112832))
                {
                    return true;
                }

                return false;
            }
        }

        sealed class NodeContext
        {
            public System.Xml.XmlNode Node;
        }

        sealed class ElementMatcher
        {
            public InvoiceValidator.NodeContext Context;

            public InvoiceValidator.AttributeFilter Filter;

            public string ExpectedValue;

            /// <summary>
            /// Needs Context and Filter assigned, and Context.Node must carry the compared
            /// attribute; otherwise the lookup throws. All three attribute tests must hold.
            /// </summary>
            public bool MatchesElement(System.Xml.Linq.XElement element)
            {
                if ((string)element.Attribute(StringTable.GetString2(112093)) == Filter.ExpectedName && (string)element.Attribute(StringTable.GetString2(112110)) == ExpectedValue && (string)element.Attribute(StringTable.GetString2(112131)) == Context.Node.Attributes[StringTable.GetString2(112131)].Value)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
