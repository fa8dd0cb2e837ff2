/*
 * Validates the tax nodes of a payment XML. One method checks a single document-level transfer
 * node. The other two check payment-level retention and transfer nodes against sums built from
 * their related documents. Codes are looked up in catalogRepository, and XPath queries run on
 * XElement copies made by XElementConverter using the shared namespaceManager. Most failures are
 * appended to the shared report field through FormatEntry and checking goes on. The static helpers
 * count decimal places and truncate or ceil to a given precision, and the amount and rounding
 * comparisons rely on them.
 */
using System;
using System.Xml;

namespace Validation
{
    internal sealed partial class PagosValidator
    {
        /// <summary>
        /// Checks one document-level transfer node: a positive amount, a tax code in catalog 16, a
        /// factor type in catalog 17, rate and import presence matching the factor type, an allowed
        /// rate, an import within rounding tolerance of amount times rate, and a matching node in
        /// the payment. The required attributes must exist, because reading .Value on a missing one
        /// throws.
        /// </summary>
        private void ValidateTrasladoDR(
            System.Xml.XmlNode taxNode,
            System.Xml.XmlNode paymentNode
        )
        {
            // The amount text is kept alongside the parsed value because its decimal-place count
            // sets the tolerance unit in the import check.
            var amountText = taxNode.Attributes[StringTable.GetString2(530130)].Value;
            var amount = Convert.ToDecimal(amountText);
            // A zero or negative amount is only reported. The value still feeds the import bounds
            // below.
            if (amount <= 0)
            {
                report += FormatEntry(StringTable.GetString2(532183), string.Format(StringTable.GetString2(532200), amount));
            }

            var taxCode = taxNode.Attributes[StringTable.GetString2(530328)].Value;
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.
                Table16, taxCode))
            {
                report += FormatEntry(StringTable.GetString2(532366), string.Format(StringTable.GetString2(532383), taxCode));
            }

            var factorType = taxNode.Attributes[StringTable.GetString2(530994)].Value;
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.
                Table17, factorType))
            {
                report += FormatEntry(StringTable.GetString2(532599), string.Format(StringTable.GetString2(532616), factorType));
            }

            // One factor type forbids both the rate and the import attributes, and two others
            // require both. Any other factor type skips this check. In the message, a missing
            // attribute is shown as the placeholder string.
            if (factorType == StringTable.GetString2(112832))
            {
                if (taxNode.Attributes[StringTable.GetString2(531493)] != null || taxNode.Attributes[StringTable.GetString2(531861)] != null)
                {
                    report += FormatEntry(StringTable.GetString2(532840), string.Format(StringTable.GetString2(532857),
                        factorType, taxNode.Attributes[StringTable.GetString2(531493)] == null
                                       ? StringTable.GetString2(175359)
                                       : taxNode.Attributes[StringTable.GetString2(531493)].Value, taxNode.Attributes[StringTable.GetString2(531861)] == null
                                                                                                      ? StringTable.GetString2(175359)
                                                                                                      : taxNode.Attributes[StringTable.GetString2(531861)].Value));
                }
            }
            else if (factorType == StringTable.GetString2(72438) || factorType == StringTable.GetString2(303111))
            {
                if (taxNode.Attributes[StringTable.GetString2(531493)] == null || taxNode.Attributes[StringTable.GetString2(531861)] == null)
                {
                    report += FormatEntry(StringTable.GetString2(533127), string.Format(StringTable.GetString2(533144),
                        factorType, taxNode.Attributes[StringTable.GetString2(531493)] == null
                                       ? StringTable.GetString2(175359)
                                       : taxNode.Attributes[StringTable.GetString2(531493)].Value, taxNode.Attributes[StringTable.GetString2(531861)] == null
                                                                                                      ? StringTable.GetString2(175359)
                                                                                                      : taxNode.Attributes[StringTable.GetString2(531861)].Value));
                }
            }

            // The rate stays 0 when the rate attribute is absent, so any import present is then
            // bounded around zero.
            var rate = new decimal(0);
            if (taxNode.Attributes[StringTable.GetString2(531493)] != null)
            {
                var rateText = taxNode.Attributes[StringTable.GetString2(531493)].Value;
                rate = Convert.ToDecimal(taxNode.Attributes[StringTable.GetString2(531493)].Value);
                // A rate that is not in the exact list is still accepted if it lies inside the
                // catalog's min..max range for this tax and factor type. If no range is found, the
                // message prints the zero-initialised bounds.
                if (!catalogRepository.IsTrasladoRate(rateText, taxCode, factorType))
                {
                    var maxRate = new decimal(0);
                    var minRate = new decimal(0);
                    if (!catalogRepository.TryGetTrasladoRateRange(taxCode, factorType, ref minRate, ref maxRate))
                    {
                        report += FormatEntry(StringTable.GetString2(533474), string.Format(StringTable.GetString2(533491),
                                                                                            rateText, minRate, maxRate, taxCode));
                    }
                    else if (minRate > rate || rate > maxRate)
                    {
                        report += FormatEntry(StringTable.GetString2(533474), string.Format(StringTable.GetString2(533491),
                                                                                            rateText, minRate, maxRate, taxCode));
                    }
                }
            }

            string importText;
            decimal importValue;
            if (taxNode.Attributes[StringTable.GetString2(531861)] != null)
            {
                importText = taxNode.Attributes[StringTable.GetString2(531861)].Value;
                importValue = Convert.ToDecimal(taxNode.Attributes[StringTable.GetString2(531861)].Value);
                // The amount stands for any value within half a unit of its last written decimal.
                // So the import must lie between truncate(low×rate) and ceiling(high×rate) at the
                // import's precision. Example: amount 100.00 and rate 0.16 with a two-place import
                // give unit 0.01. The lower bound is truncate(99.995×0.16=15.9992)=15.99, and the
                // upper bound is ceiling(≈16.0008)=16.01.
                var amountDecimals = CountDecimalPlaces(amountText);
                var importDecimals = CountDecimalPlaces(importText);
                // Subtracting 10^-12 makes the upper end exclusive, so amount plus exactly half a
                // unit is not counted as part of the interval.
                var epsilon = Convert.ToDecimal(Math.Pow(10, -12));
                var unit = Convert.ToDecimal(Math.Pow(10, amountDecimals * -1));
                var lowerBound = TruncateDecimal((amount - unit / 2) * rate, importDecimals);
                var upperBound = CeilingDecimal((amount + unit / 2 - epsilon) * rate, importDecimals);

                if (importValue < lowerBound || importValue > upperBound)
                {
                    report += FormatEntry(StringTable.GetString2(533815), string.Format(StringTable.GetString2(533832),
                        importValue, lowerBound, upperBound, taxCode));
                }
            }

            // Looks in the payment node for a tax node with this tax code and factor type. The
            // rate is added to the filter except for the factor type that forbids a rate. A null
            // or zero evaluation result is reported.
            object result = null;
            var element = XElementConverter.ToXElement(paymentNode);
            var path = string.Format(StringTable.GetString2(534116), taxCode, factorType);
            if (factorType != StringTable.GetString2(112832))
            {
                if (taxNode.Attributes[StringTable.GetString2(531493)] != null)
                {
                    path += string.Format(StringTable.GetString2(534203), taxNode.Attributes[StringTable.GetString2(531493)].Value);
                }
            }

            result = System.Xml.XPath.Extensions.XPathEvaluate(
                element,
                string.Format(StringTable.GetString2(534254), path),
                namespaceManager);
            if (result == null || Convert.ToInt16(result) == 0)
            {
                report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(534390),
                    taxCode, factorType, taxNode.Attributes[StringTable.GetString2(531493)] == null
                                             ? StringTable.GetString2(175359)
                                             : taxNode.Attributes[StringTable.GetString2(531493)].Value));
            }
        }

        /// <summary>
        /// Checks a payment-level retention total node. The tax code must be in catalog 16. The
        /// declared total must equal the rounded sum, over related documents, of each document's
        /// retention amounts for that code divided by its equivalence.
        /// </summary>
        private void ValidateRetencionP(
            System.Xml.XmlNode totalNode,
            System.Xml.XmlNodeList children
        )
        {
            var taxCode = totalNode.Attributes[StringTable.GetString2(534706)].Value;
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.
                Table16, taxCode))
            {
                report += FormatEntry(StringTable.GetString2(534725), string.Format(StringTable.GetString2(534742), taxCode));
            }

            // The number of decimals written in the declared total sets the precision used to
            // round the computed sum.
            var declaredTotal = Convert.ToDecimal(totalNode.Attributes[StringTable.GetString2(534884)].Value);
            var totalDecimals = CountDecimalPlaces(totalNode.Attributes[StringTable.GetString2(534884)].Value);
            // The sum stays null until some child matches. That separates having no matching
            // document, which gets its own message, from a genuine zero sum.
            decimal? sum = null;
            foreach (System.Xml.XmlNode child in children)
            {
                var element = XElementConverter.ToXElement(child);
                object result = null;
                // The equivalence defaults to 1 when the attribute is absent. A value of zero
                // would make the decimal division throw DivideByZeroException.
                var equivalence = new decimal(1);
                if (child.Attributes[StringTable.GetString2(525138)] != null)
                {
                    equivalence = Convert.ToDecimal(child.Attributes[StringTable.GetString2(525138)].Value);
                }

                // The first query tests whether the child has any retention for this tax code.
                // Children without one are skipped and leave the sum unchanged.
                result = System.Xml.XPath.Extensions.XPathEvaluate(
                    element,
                    StringTable.GetString2(534901) + taxCode +
                    StringTable.GetString2(535069),
                    namespaceManager);
                if (Convert.ToInt16(result) <= 0)
                {
                    continue;
                }

                result = System.Xml.XPath.Extensions.XPathEvaluate(
                    element,
                    StringTable.GetString2(535098) + taxCode +
                    StringTable.GetString2(535069),
                    namespaceManager);
                if (!sum.HasValue)
                    sum = 0;
                // Example: a child retention of 20.00 with equivalence 20 adds 1.00 to the sum.
                sum = sum + Convert.ToDecimal(result) / equivalence;
            }

            if (sum != null)
            {
                // The accumulated sum is rounded by the helper to the declared total's decimal
                // places and then compared exactly with the declared value.
                sum = MiteRia.Utils.csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(
                    sum.Value, totalDecimals);
                if (declaredTotal != sum.Value)
                {
                    report += FormatEntry(StringTable.GetString2(535262), string.Format(StringTable.GetString2(535279),
                                                                                        declaredTotal, sum.Value,
                                                                                        taxCode));
                }
            }
            else
            {
                report += FormatEntry(StringTable.GetString2(535262), string.Format(StringTable.GetString2(535749),
                                                                                    declaredTotal, taxCode));
            }
        }

        /// <summary>
        /// Works on the attribute text as written, not on a parsed decimal, so precision comes from
        /// how the value was registered.
        /// </summary>
        private static int CountDecimalPlaces(string value)
        {
            return DataValidator.CountDecimals(value);
        }

        private static bool HasMaxDecimalPlaces(string value, int decimals)
        {
            return CountDecimalPlaces(value) <= decimals;
        }

        /// <summary>
        /// Example: 15.9992 with 2 places scales to 1599.92, truncates to 1599 and gives 15.99.
        /// Truncation goes toward zero, so negative values move up.
        /// </summary>
        private static decimal TruncateDecimal(decimal value, int decimals)
        {
            decimal factor = (decimal)Math.Pow(10, decimals);
            return Math.Truncate(value * factor) / factor;
        }

        /// <summary>
        /// Example: 16.0008 with 2 places scales to 1600.08, the ceiling is 1601, and the result is
        /// 16.01.
        /// </summary>
        private static decimal CeilingDecimal(decimal value, int decimals)
        {
            decimal factor = (decimal)Math.Pow(10, decimals);
            return Math.Ceiling(value * factor) / factor;
        }

        /// <summary>
        /// Checks a payment-level transfer node: catalog membership, rate and import presence,
        /// uniqueness within the payment, the transfer-totals requirement, and BaseP/ImporteP
        /// against sums from related TrasladoDR nodes. Those nodes must share its tax, factor type
        /// and, when present, rate. hasTransferTotals comes from the caller.
        /// </summary>
        private void ValidateTrasladoP(XmlNode taxNode, XmlNodeList relatedDocuments, System.Xml.Linq.XElement paymentNode, bool hasTransferTotals)
        {
            var taxCode = taxNode.Attributes[StringTable.GetString2(534706)].Value;
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.
                Table16, taxCode))
            {
                report += FormatEntry(StringTable.GetString2(534725), string.Format(StringTable.GetString2(534742), taxCode));
            }

            var factorType = taxNode.Attributes[@"TipoFactorP"].Value;
            if (!catalogRepository.RecordExists(CatalogRepository.CatalogTable.
                Table17, factorType))
            {
                report += FormatEntry(@"CRP20269", string.Format(@"El campo TipoFactorP del nodo TrasladoP no coincide con un valor del catálogo c_TipoFactor, se registró: {0}.", factorType));
            }

            var rateAttribute = taxNode.Attributes[@"TasaOCuotaP"];
            var importAttribute = taxNode.Attributes[StringTable.GetString2(534884)];
            // The ternary picks the rule by factor type. For the special factor type, either
            // attribute being present is an error. For any other, either attribute being missing
            // is an error.
            if (factorType == StringTable.GetString2(112832)
                    ? rateAttribute != null || importAttribute != null
                    : rateAttribute == null || importAttribute == null)
            {
                report += FormatEntry(@"CRP20270", string.Format(@"Si el campo TipoFactorP es Exento no se deben registrar los campos TasaOCuotaP ({1}) ni ImporteP ({2}); si es {0}, se deben registrar ambos.",
                    factorType, rateAttribute == null ? StringTable.GetString2(175359) : rateAttribute.Value, importAttribute == null ? StringTable.GetString2(175359) : importAttribute.Value));
            }

            // filter matches payment-level nodes and filterDR matches document-level nodes. Both
            // gain the rate condition only when TasaOCuotaP exists.
            var filter = string.Format(StringTable.GetString2(534116), taxCode, factorType);
            var filterDR = string.Format(@"./@ImpuestoDR='{0}' and ./@TipoFactorDR='{1}'", taxCode, factorType);
            if (rateAttribute != null)
            {
                filter += string.Format(StringTable.GetString2(534203), rateAttribute.Value);
                filterDR += string.Format(@" and ./@TasaOCuotaDR='{0}'", rateAttribute.Value);
            }

            object result = System.Xml.XPath.Extensions.XPathEvaluate(paymentNode, string.Format(StringTable.GetString2(534254), filter), namespaceManager);
            // More than one payment-level node with the same combination is reported, and the
            // count found goes into the message.
            if (Convert.ToInt16(result) > 1)
            {
                report += FormatEntry(@"CRP20271", string.Format(@"Solo puede existir un nodo TrasladoP por cada combinación de ImpuestoP ({0}), TipoFactorP ({1}) y TasaOCuotaP en el nodo Pago, se registraron {2}.", taxCode, factorType, result));
            }

            // This applies only to one tax code with a factor type other than the special one, and
            // only when the caller reported no transfer totals.
            if (taxCode == StringTable.GetString2(67445) && factorType != StringTable.GetString2(112832) && !hasTransferTotals)
            {
                report += FormatEntry(@"CRP20272", string.Format(@"Debe expresarse alguno de los campos TotalTrasladosImpuestoIVA16, TotalTrasladosImpuestoIVA8 o TotalTrasladosImpuestoIVA0 en Totales.{0}", ""));
            }

            // A null baseSum means no related document matched. importSum is accumulated only when
            // ImporteP exists, so without it the sum stays 0 and is never compared.
            decimal? baseSum = null;
            decimal importSum = 0;
            var path = @".//pago20:ImpuestosDR/pago20:TrasladosDR/pago20:TrasladoDR[" + filterDR + @"]";
            foreach (System.Xml.XmlNode child in relatedDocuments)
            {
                var element = XElementConverter.ToXElement(child);
                var equivalence = new decimal(1);
                if (child.Attributes[StringTable.GetString2(525138)] != null)
                {
                    equivalence = Convert.ToDecimal(child.Attributes[StringTable.GetString2(525138)].Value);
                }

                result = System.Xml.XPath.Extensions.XPathEvaluate(element, @"count(" + path + @")", namespaceManager);
                if (Convert.ToInt16(result) <= 0)
                {
                    continue;
                }

                // Each matching document's BaseDR values are summed by XPath and divided by that
                // document's EquivalenciaDR. Example: a base of 200.00 with equivalence 20 adds
                // 10.00.
                baseSum = baseSum.GetValueOrDefault() + Convert.ToDecimal(System.Xml.XPath.Extensions.XPathEvaluate(element, @"sum(" + path + @"/@BaseDR)", namespaceManager)) / equivalence;
                if (importAttribute != null)
                {
                    importSum += Convert.ToDecimal(System.Xml.XPath.Extensions.XPathEvaluate(element, @"sum(" + path + @"/@ImporteDR)", namespaceManager)) / equivalence;
                }
            }

            // With no matching traslado the base and import comparisons have nothing to check, so
            // the method returns after reporting.
            if (baseSum == null)
            {
                report += FormatEntry(@"CRP20273", string.Format(@"El nodo TrasladoP con ImpuestoP {0} y TipoFactorP {1} no corresponde a ningún traslado de los documentos relacionados.", taxCode, factorType));
                return;
            }

            var declaredBase = taxNode.Attributes[@"BaseP"].Value;
            // The computed base is rounded to as many decimals as BaseP was written with, then
            // compared exactly with the parsed BaseP.
            var roundedBase = MiteRia.Utils.csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(baseSum.Value, CountDecimalPlaces(declaredBase));
            if (Convert.ToDecimal(declaredBase) != roundedBase)
            {
                report += FormatEntry(@"CRP20274", string.Format(@"El valor del campo BaseP ({0}) del nodo TrasladoP no coincide con el redondeo de la suma de los campos BaseDR divididos entre el campo EquivalenciaDR de los traslados de los documentos relacionados ({1}) para el impuesto {2}.", declaredBase, roundedBase, taxCode));
            }

            if (importAttribute != null)
            {
                // The import sum is rounded to ImporteP's written precision in the same way before
                // the exact comparison.
                var roundedImport = MiteRia.Utils.csRedondeosYTruncados.CustomRound_5A9_RoundHalfUp(importSum, CountDecimalPlaces(importAttribute.Value));
                if (Convert.ToDecimal(importAttribute.Value) != roundedImport)
                {
                    report += FormatEntry(@"CRP20275", string.Format(@"El valor del campo ImporteP ({0}) del nodo TrasladoP no coincide con el redondeo de la suma de los campos ImporteDR divididos entre el campo EquivalenciaDR de los traslados de los documentos relacionados ({1}) para el impuesto {2}.", importAttribute.Value, roundedImport, taxCode));
                }
            }
        }
    }
}
