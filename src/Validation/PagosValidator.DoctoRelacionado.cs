/*
 * Validates one related-document XML node of a payment and its nested tax nodes. It appends a
 * formatted entry to the shared report string for every rule that fails, instead of stopping at
 * the first failure. ValidateDoctoRelacionado checks currency, amounts, decimal places, an
 * equivalence ratio, a balance difference and a catalog-coded attribute, then passes the node's
 * first child to ValidateImpuestosDR. That method runs two XPath selections through the shared
 * namespaceManager and hands each match, together with the payment node, to ValidateRetencionDR or
 * ValidateTrasladoDR. Attribute names, entry codes and message formats all come from StringTable
 * lookups, and catalog facts come from catalogRepository.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Validation
{
    internal sealed partial class PagosValidator
    {
        #region Methods
        /// <summary>
        /// The checks run in a fixed sequence, and a failure only adds to report, so one node can
        /// produce many entries. An attribute read through .Value without a null test must be
        /// present, or a NullReferenceException ends the method. Convert.ToDecimal throws on text
        /// that is not numeric. precision is the number of digits used for the ratio and its
        /// bounds.
        /// </summary>
        private void ValidateDoctoRelacionado(XmlNode node, String paymentCurrency, XmlNode paymentNode, Int16 precision)
        {

            Int16 decimals = 0;
            // This difference is computed once from two amount attributes and later compared
            // exactly with a third amount. For example, 1000.00 minus 400.00 gives 600.00.
            decimal difference = Convert.ToDecimal(node.Attributes[StringTable.GetString2(494112)].Value) - Convert.ToDecimal(node.Attributes[StringTable.GetString2(489659)].Value);
            string taxObject = node.Attributes[StringTable.GetString2(527948)].Value;
            // The decimal count allowed for the document's currency comes from the catalog. Every
            // decimal-place check below uses this same value.
            decimals = catalogRepository.GetCurrencyDecimals(node.Attributes[StringTable.GetString2(489617)].Value);
            //Validaciones de Concepto Iva
            if (node.Attributes[StringTable.GetString2(489617)].Value.Equals(StringTable.GetString2(165449)))
            {
                report += FormatEntry(StringTable.GetString2(527971), String.Format(StringTable.GetString2(494148), node.Attributes[StringTable.GetString2(489617)].Value));

            }
            // When the document currency equals the payment currency, the equivalence attribute
            // must exist and equal one fixed text. When the currencies differ, only a missing
            // attribute is reported here, and its value is tested by the ratio block further down.
            if (node.Attributes[StringTable.GetString2(489617)].Value.Equals(paymentCurrency))
            {
                if (node.Attributes[StringTable.GetString2(525138)] == null || node.Attributes[StringTable.GetString2(525138)].Value != StringTable.GetString2(198191))
                {
                    // The message uses a fixed fallback text when the attribute is absent, so the
                    // format arguments never read .Value from null.
                    report += FormatEntry(StringTable.GetString2(527988), String.Format(StringTable.GetString2(528005), node.Attributes[StringTable.GetString2(525138)] != null ? node.Attributes[StringTable.GetString2(525138)].Value : StringTable.GetString2(175359)));
                }
            }
            else if (node.Attributes[StringTable.GetString2(525138)] == null)
            {
                report += FormatEntry(StringTable.GetString2(528118), String.Format(StringTable.GetString2(528135), node.Attributes[StringTable.GetString2(489617)].Value, paymentCurrency));
            }

            if (Convert.ToDecimal(node.Attributes[StringTable.GetString2(494112)].Value) <= 0)
            {
                report += FormatEntry(StringTable.GetString2(528303), String.Format(StringTable.GetString2(494898), node.Attributes[StringTable.GetString2(494112)].Value));

            }

            // HasMaxDecimalPlaces receives the attribute's text as written, not the converted
            // decimal, and compares it against the currency's allowed decimals.
            if (!HasMaxDecimalPlaces(node.Attributes[StringTable.GetString2(494112)].Value, decimals))
            {
                report += FormatEntry(StringTable.GetString2(528320), String.Format(StringTable.GetString2(495000), node.Attributes[StringTable.GetString2(489617)].Value, decimals, node.Attributes[StringTable.GetString2(494112)].Value));

            }

            if (Convert.ToDecimal(node.Attributes[StringTable.GetString2(489659)].Value) <= 0)
            {
                report += FormatEntry(StringTable.GetString2(528337), String.Format(StringTable.GetString2(495512), node.Attributes[StringTable.GetString2(489659)].Value));

            }

            if (!HasMaxDecimalPlaces(node.Attributes[StringTable.GetString2(489659)].Value, decimals))
            {
                report += FormatEntry(StringTable.GetString2(528354), String.Format(StringTable.GetString2(495610), node.Attributes[StringTable.GetString2(489617)].Value, decimals, node.Attributes[StringTable.GetString2(489659)].Value));

            }

            // The ratio test runs only when the currencies differ and both the amount and the
            // equivalence attributes exist.
            if (!node.Attributes[StringTable.GetString2(489617)].Value.Equals(paymentCurrency) && node.Attributes[StringTable.GetString2(489659)] != null && node.Attributes[StringTable.GetString2(525138)] != null)
            {
                decimal numerator = Convert.ToDecimal(node.Attributes[StringTable.GetString2(489659)].Value);
                decimal denominator = Convert.ToDecimal(node.Attributes[StringTable.GetString2(525138)].Value);
                // The ratio is the amount divided by the equivalence. An equivalence of zero makes
                // this throw DivideByZeroException.
                decimal ratio = (numerator / denominator);
                ratio = TruncateDecimal(ratio, precision);
                // Each step is one unit in the last written decimal place of its value. For
                // example, "400.00" gives 0.01 and "20.5" gives 0.1.
                decimal numeratorStep = Convert.ToDecimal(Math.Pow(10, CountDecimalPlaces(node.Attributes[StringTable.GetString2(489659)].Value) * -1));
                decimal denominatorStep = Convert.ToDecimal(Math.Pow(10, CountDecimalPlaces(node.Attributes[StringTable.GetString2(525138)].Value) * -1));
                // The lower bound pairs the smallest amount with the largest equivalence that
                // round to the written values; the upper bound pairs them the other way. The tiny
                // subtraction keeps the exact half-step edge out. For example, 400.00 and 20.0
                // give about 19.94988 and 20.05038, and the ratio 20 falls between them.
                decimal lowerBound = ((numerator - (numeratorStep / 2)) / (denominator + (denominatorStep / 2) - 0.0000000001M));
                decimal upperBound = (numerator + (numeratorStep / 2) - 0.0000000001M) / (denominator - (denominatorStep / 2));
                lowerBound = TruncateDecimal(lowerBound, precision);
                // The lower bound is truncated and the upper bound is rounded half up, both to the
                // same precision as the ratio, so all three are compared at one scale.
                upperBound = MiteRia.Utils.csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(upperBound, precision);
                if (lowerBound > ratio || ratio > upperBound)
                {
                    report += FormatEntry(StringTable.GetString2(528371), String.Format(StringTable.GetString2(528388), node.Attributes[StringTable.GetString2(489659)].Value, ratio, lowerBound, upperBound));

                }
            }

            // The third amount must respect the currency's decimals. It also must not be negative
            // and must equal the stored difference exactly. With 1000.00 and 400.00, the value
            // 600.00 passes and 600.01 is reported.
            if (!HasMaxDecimalPlaces(node.Attributes[StringTable.GetString2(496344)].Value, decimals))
            {
                report += FormatEntry(StringTable.GetString2(528798), String.Format(StringTable.GetString2(496537), node.Attributes[StringTable.GetString2(489617)].Value, decimals, node.Attributes[StringTable.GetString2(496344)].Value));

            }

            if ((Convert.ToDecimal(node.Attributes[StringTable.GetString2(496344)].Value) < 0
                || Convert.ToDecimal(node.Attributes[StringTable.GetString2(496344)].Value) != difference))
            {
                report += FormatEntry(StringTable.GetString2(528815), String.Format(StringTable.GetString2(528832), node.Attributes[StringTable.GetString2(496344)].Value, node.Attributes[StringTable.GetString2(494112)].Value, node.Attributes[StringTable.GetString2(489659)].Value, difference));

            }

            //validación del atributo Exportacion 3.3
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.Table15, taxObject))
            {
                report += FormatEntry(StringTable.GetString2(529164), string.Format(StringTable.GetString2(529181), taxObject));
            }

            // The code in taxObject decides the child-node rule. One value requires child nodes,
            // three other values forbid them, and any other value imposes neither rule.
            if (taxObject == StringTable.GetString2(62341))
            {
                if (!node.HasChildNodes)
                {
                    report += FormatEntry(StringTable.GetString2(529325), string.Format(StringTable.GetString2(529342), taxObject));
                }
            }
            else if (taxObject == StringTable.GetString2(62336) || taxObject == StringTable.GetString2(62346) || taxObject == StringTable.GetString2(100664))
            {
                if (node.HasChildNodes)
                {
                    report += FormatEntry(StringTable.GetString2(529512), string.Format(StringTable.GetString2(529529), taxObject));
                }
            }

            if (node.HasChildNodes)
            {
                // Only the first child node is passed on; later siblings are not visited from
                // here.
                ValidateImpuestosDR(node.FirstChild, paymentNode);
            }
        }

        /// <summary>
        /// A node without children gets one report entry and an early return. Otherwise two XPath
        /// selections run in turn, and an empty selection simply skips its loop.
        /// </summary>
        private void ValidateImpuestosDR(XmlNode node, XmlNode paymentNode)
        {
            if (!node.HasChildNodes)
            {
                report += FormatEntry(StringTable.GetString2(529705), string.Format(StringTable.GetString2(529722), ""));
                return;
            }

            XmlNodeList nodes = node.SelectNodes(StringTable.GetString2(529970), namespaceManager);
            foreach (XmlNode child in nodes)
            {
                //Validaciones de Conceptos con Impuestos
                ValidateRetencionDR(child, paymentNode);
            }

            nodes = node.SelectNodes(StringTable.GetString2(530053), namespaceManager);
            foreach (XmlNode child in nodes)
            {
                //Validaciones de Retenciones de Concepto
                ValidateTrasladoDR(child, paymentNode);
            }
        }

        private void ValidateRetencionDR(XmlNode node, XmlNode paymentNode)
        {
            // The raw text is kept so that its decimal places can set the rounding tolerance at
            // the end of the method. The base must be strictly positive.
            string baseText = node.Attributes[StringTable.GetString2(530130)].Value;
            decimal baseAmount = Convert.ToDecimal(node.Attributes[StringTable.GetString2(530130)].Value);
            if (baseAmount <= 0)
            {
                report += FormatEntry(StringTable.GetString2(530143), string.Format(StringTable.GetString2(530160), baseAmount));

            }

            string taxCode = node.Attributes[StringTable.GetString2(530328)].Value;

            //validacion tipo factor
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.Table16, taxCode))
            {
                report += FormatEntry(StringTable.GetString2(530349), String.Format(StringTable.GetString2(530366), taxCode));

            }
            else
            {
                object result = null;
                // The payment node is converted to an XElement so that an XPath expression built
                // from taxCode can be evaluated against it. A null result, or one that converts to
                // zero, is reported as not found.
                XElement paymentElement = XElementConverter.ToXElement(paymentNode);
                result = System.Xml.XPath.Extensions.XPathEvaluate(paymentElement, string.Format(StringTable.GetString2(530584), taxCode), namespaceManager);
                if (result == null || Convert.ToInt16(result) == 0)
                {
                    report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(530756), taxCode));

                }
            }

            //validacion del tipo impuesto
            string factorType = node.Attributes[StringTable.GetString2(530994)].Value;
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.Table17, factorType))
            {
                report += FormatEntry(StringTable.GetString2(531019), String.Format(StringTable.GetString2(531036), factorType));

            }
            // One specific factor type is reported even when it exists in the catalog.
            if (factorType == StringTable.GetString2(112832))
            {
                report += FormatEntry(StringTable.GetString2(531262), String.Format(StringTable.GetString2(531279), factorType));
            }

            //validacion tasa o cuota
            string rateText = node.Attributes[StringTable.GetString2(531493)].Value;
            decimal rate = Convert.ToDecimal(node.Attributes[StringTable.GetString2(531493)].Value);
            // A rate that is not a listed value still passes if a range lookup succeeds and the
            // rate lies inclusively between the two limits. When the range lookup fails, the entry
            // is written with both limits still at 0.
            if (!catalogRepository.IsRetencionRate(rateText, taxCode, factorType))
            {
                decimal maxRate = 0;
                decimal minRate = 0;
                if (catalogRepository.TryGetRetencionRateRange(taxCode, factorType, ref minRate, ref maxRate))
                {
                    if (minRate > rate || rate > maxRate)
                    {
                        report += FormatEntry(StringTable.GetString2(531518), String.Format(StringTable.GetString2(531535), rateText, minRate, maxRate, taxCode));

                    }
                }
                else
                {
                    report += FormatEntry(StringTable.GetString2(531518), String.Format(StringTable.GetString2(531535), rateText, minRate, maxRate, taxCode));

                }
            }

            //Redondeo
            string amountText = node.Attributes[StringTable.GetString2(531861)].Value;
            decimal amount = Convert.ToDecimal(node.Attributes[StringTable.GetString2(531861)].Value);
            // The amount must lie between the base, plus or minus half a unit of its last decimal,
            // times the rate. The lower bound is truncated and the upper bound is raised to a
            // ceiling, both at the amount's own decimals.
            int baseDecimals = CountDecimalPlaces(baseText);
            int amountDecimals = CountDecimalPlaces(amountText);
            decimal epsilon = Convert.ToDecimal(Math.Pow(10, -12));
            decimal baseStep = Convert.ToDecimal(Math.Pow(10, baseDecimals * -1));
            decimal lowerBound = TruncateDecimal(((baseAmount - (baseStep / 2)) * rate), amountDecimals);
            // For example, base "1000.00", rate 0.16 and amount "160.00" give
            // 999.995×0.16=159.9992, truncated to 159.99, and just under 1000.005×0.16, ceilinged
            // to 160.01. The amount 160.00 passes, and epsilon keeps the upper half-step edge
            // excluded.
            decimal upperBound = CeilingDecimal(((baseAmount + (baseStep / 2) - epsilon) * rate), amountDecimals);
            if (lowerBound > amount || amount > upperBound)
            {
                report += FormatEntry(StringTable.GetString2(531880), String.Format(StringTable.GetString2(531897), amount, lowerBound, upperBound, taxCode));

            }
        }
        #endregion
    }
}
