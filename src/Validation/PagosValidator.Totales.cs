/*
 * Recomputes ten category sums and one overall amount from the nodes one XPath selects in the
 * loaded document, then checks them against attributes on a totals child of the given node.
 * ValidateTotales drives the pass: it calls AddWhenPresent per item for each category, then
 * CompareTotal per category after the loop. Every mismatch is appended to the shared report
 * string. The six key arrays are parallel, so index i refers to the same category in each.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
    internal sealed partial class PagosValidator
    {
        private void ValidateTotales(XmlNode paymentsNode)
        {
            XmlNode totals = paymentsNode[StringTable.GetString2(501816)];

            int[] countKeys = { 501845, 502225, 502605, 502985, 503589, 504205, 504809, 505425, 506029, 506645 };
            int[] amountKeys = { 502037, 502417, 502797, 503289, 503899, 504509, 505119, 505729, 506339, 506889 };
            int[] totalKeys = { 507129, 508689, 510249, 511821, 513655, 515523, 517349, 519211, 521037, 522899 };
            int[] labelKeys = { 507168, 508728, 510290, 511868, 513710, 515568, 517402, 519256, 521090, 522954 };
            int[] mismatchKeys = { 507185, 508745, 510307, 511885, 513727, 515585, 517419, 519273, 521107, 522971 };
            int[] missingKeys = { 507887, 509447, 511013, 512735, 514589, 516431, 518279, 520119, 521967, 523765 };

            // A null sum means no item contributed to that category, which CompareTotal handles
            // differently from a sum of zero.
            decimal?[] sums = new decimal?[countKeys.Length];
            decimal total = new decimal(0);

            XmlNodeList items = document.DocumentElement.SelectNodes(StringTable.GetString2(501697), namespaceManager);
            foreach (XmlNode item in items)
            {
                XElement element = XElementConverter.ToXElement(item);
                // Defaults to 1, so items without the attribute add their amounts unchanged.
                decimal exchangeRate = new decimal(1);
                XmlAttribute exchangeRateAttribute = item.Attributes[StringTable.GetString2(489569)];
                if (exchangeRateAttribute != null)
                    exchangeRate = Convert.ToDecimal(exchangeRateAttribute.Value);

                for (int i = 0; i < sums.Length; i++)
                    sums[i] = AddWhenPresent(element, exchangeRate, sums[i], countKeys[i], amountKeys[i]);

                // Unlike the category sums, this amount is read from every item unconditionally
                // and scaled by the same rate.
                total += Convert.ToDecimal(item.Attributes[StringTable.GetString2(489507)].Value) * exchangeRate;
            }

            for (int i = 0; i < sums.Length; i++)
                CompareTotal(totals, sums[i], totalKeys[i], labelKeys[i], mismatchKeys[i], missingKeys[i]);

            XmlAttribute totalAttribute = totals.Attributes[StringTable.GetString2(524615)];
            // Rounds to the precision derived from the declared text, so the exact decimal
            // comparison below is made at the declared scale.
            total = MiteRia.Utils.csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(total, CountDecimalPlaces(totalAttribute.Value));
            if (total != Convert.ToDecimal(totalAttribute.Value))
            {
                report += FormatEntry(StringTable.GetString2(524646), string.Format(StringTable.GetString2(524663), totalAttribute.Value, total));
            }
        }

        private decimal? AddWhenPresent(XElement element, decimal exchangeRate, decimal? sum, int countKey, int amountKey)
        {
            object result = element.XPathEvaluate(StringTable.GetString2(countKey), namespaceManager);
            // The count expression's numeric result is converted to Int16. Only a positive count
            // adds the amount, so a category absent from every item keeps a null sum.
            if (Convert.ToInt16(result) > 0)
            {
                result = element.XPathEvaluate(StringTable.GetString2(amountKey), namespaceManager);
                // GetValueOrDefault starts a null sum at 0; for example, rate 2 and amount 10.5
                // add 21.
                sum = sum.GetValueOrDefault() + exchangeRate * Convert.ToDecimal(result);
            }
            return sum;
        }

        private void CompareTotal(XmlNode totals, decimal? computed, int attributeKey, int labelKey, int mismatchKey, int missingKey)
        {
            XmlAttribute declared = totals.Attributes[StringTable.GetString2(attributeKey)];
            if (computed.HasValue)
            {
                // With no declared attribute there is no text to take precision from, so 2
                // decimals are used for the reported value.
                int decimals = declared != null ? CountDecimalPlaces(declared.Value) : 2;
                decimal rounded = MiteRia.Utils.csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(computed.Value, decimals);
                // A computed sum with no declared attribute is also reported as a mismatch, using
                // the placeholder text chosen below.
                if (declared == null || rounded != Convert.ToDecimal(declared.Value))
                {
                    string declaredText = declared != null ? declared.Value : StringTable.GetString2(175359);
                    report += FormatEntry(StringTable.GetString2(labelKey), string.Format(StringTable.GetString2(mismatchKey), declaredText, rounded));
                }
            }
            else if (declared != null)
            {
                // Reached when the attribute is declared but no item contributed to this category.
                report += FormatEntry(StringTable.GetString2(labelKey), string.Format(StringTable.GetString2(missingKey), declared.Value));
            }
        }
    }
}
