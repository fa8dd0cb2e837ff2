/*
 * Checks one payment XML node against catalog limits and appends a FormatEntry line to the shared
 * report string for every rule it breaks, without stopping at the first finding. It first reads
 * the currency and amount, fetches from catalogRepository the exchange-rate bounds, the currency's
 * decimal count, the maximum amount and the payer and payee account patterns, and totals the
 * amounts paid across the related-document child nodes. Payment-level attribute checks come next,
 * then each related document goes to ValidateDoctoRelacionado, and finally any tax child nodes go
 * to ValidateRetencionP or ValidateTrasladoP. The caller must have set up document,
 * namespaceManager and catalogRepository beforehand, because all the XPath queries and lookups
 * depend on them.
 */
namespace Validation
{
    internal sealed partial class PagosValidator
    {
        /// <summary>
        /// totalsNode is only read in the tax section, where the presence of its total attributes
        /// decides whether a missing-totals entry is added and what flag ValidateTrasladoP
        /// receives.
        /// </summary>
        private void ValidatePago(System.Xml.XmlNode paymentNode, System.Xml.XmlNode totalsNode)
        {
            // The currency and amount attributes are indexed with no null check, so a payment node
            // that lacks either one throws instead of producing a report entry.
            string currency = paymentNode.Attributes[StringTable.GetString2(489492)].Value;
            decimal maxRate = new decimal(0);
            decimal minRate = new decimal(0);
            string exchangeRate = null;
            // System.Convert.ToDecimal parses using the current culture and throws FormatException
            // on text that is not a number.
            decimal amount = System.Convert.ToDecimal(paymentNode.Attributes[StringTable.GetString2(489507)].Value);
            short decimals = 0;
            decimal convertedAmount = new decimal(0);
            decimal maxAmount = new decimal(0);
            string payerAccountPattern = null;
            string payeeAccountPattern = null;
            // The same related-document node list is used three times: to sum the paid total, to
            // run ValidateDoctoRelacionado on each node, and as context for the tax validators.
            System.Xml.XmlNodeList relatedDocuments = paymentNode.SelectNodes(StringTable.GetString2(525087), namespaceManager);
            decimal lowerBound = new decimal(0);
            decimal upperBound = new decimal(0);
            decimal paidTotal = new decimal(0);
            bool sameCurrency = true;
            // Rate bounds are fetched for these four currency values only; for any other currency,
            // minRate and maxRate stay 0, and the range check further down is skipped for it as
            // well.
            if (currency == StringTable.GetString2(306953) || currency == StringTable.GetString2(306960) || currency == StringTable.GetString2(306967) || currency == StringTable.GetString2(306974))
            {
                catalogRepository.GetExchangeRate(currency, ref maxRate, ref minRate);
            }
            // exchangeRate stays null when the attribute is missing, and that null later makes the
            // converted amount equal the raw amount.
            if (paymentNode.Attributes[StringTable.GetString2(489569)] != null)
            {
                exchangeRate = paymentNode.Attributes[StringTable.GetString2(489569)].Value;
            }
            decimals = catalogRepository.GetCurrencyDecimals(currency);
            // The bounds passed by ref are filled here but nothing else in this method reads them;
            // only the returned maximum is compared, against convertedAmount.
            maxAmount = catalogRepository.GetMaxAmounts(StringTable.GetString2(15699), ref lowerBound, ref upperBound);
            // This attribute value picks the account patterns and is also the key tested against
            // the fixed value lists below; an empty pattern returned here turns the matching regex
            // check off.
            catalogRepository.GetAccountPatterns(paymentNode.Attributes[StringTable.GetString2(489592)].Value, ref payerAccountPattern, ref payeeAccountPattern);
            paidTotal = new decimal(0);
            // Each document's paid amount is divided by its equivalence before being added, which
            // converts it into the payment's currency. For example, paid 100 with equivalence 20
            // adds 5 to the total.
            foreach (System.Xml.XmlNode relatedDocument in relatedDocuments)
            {
                // The equivalence defaults to 1 when the attribute is absent. If it is present
                // with the value zero, the division below throws DivideByZeroException.
                decimal equivalence = new decimal(1);
                if (relatedDocument.Attributes[StringTable.GetString2(525138)] != null)
                {
                    equivalence = System.Convert.ToDecimal(relatedDocument.Attributes[StringTable.GetString2(525138)].Value);
                }
                // A single document whose currency differs from the payment's currency clears
                // sameCurrency, and that flag decides which message is used when the total exceeds
                // the amount.
                if (relatedDocument.Attributes[StringTable.GetString2(489617)].Value != currency)
                {
                    sameCurrency = false;
                }
                decimal paidAmount = System.Convert.ToDecimal(relatedDocument.Attributes[StringTable.GetString2(489659)].Value);
                paidTotal += paidAmount / equivalence;
            }
            // The sum is cut down to the currency's decimal count before the comparison, so extra
            // fractional digits produced by the division cannot push the total above the amount
            // alone.
            paidTotal = TruncateDecimal(paidTotal, decimals);
            if (paymentNode.Attributes[StringTable.GetString2(489592)].Value.Equals(StringTable.GetString2(317607)))
            {
                report += FormatEntry(StringTable.GetString2(525167), string.Format(StringTable.GetString2(489691), (object)paymentNode.Attributes[StringTable.GetString2(489592)].Value));
            }
            if (currency.Equals(StringTable.GetString2(165449)))
            {
                report += FormatEntry(StringTable.GetString2(525184), string.Format(StringTable.GetString2(489831), (object)currency));
            }
            // One specific currency needs the rate attribute to be present and equal to a fixed
            // value. The message reports the actual value, or a fallback text when the attribute
            // is missing.
            if (currency.Equals(StringTable.GetString2(312893)))
            {
                if (paymentNode.Attributes[StringTable.GetString2(489569)] == null || paymentNode.Attributes[StringTable.GetString2(489569)].Value != StringTable.GetString2(198191))
                {
                    report += FormatEntry(StringTable.GetString2(525201), string.Format(StringTable.GetString2(525218), (paymentNode.Attributes[StringTable.GetString2(489569)] != null) ? paymentNode.Attributes[StringTable.GetString2(489569)].Value : StringTable.GetString2(175359)));
                }
            }
            else
            {
                // Every other currency needs a non-empty rate. Only when a rate exists are the
                // four bounded currencies tested against the catalog range.
                if (paymentNode.Attributes[StringTable.GetString2(489569)] == null || string.IsNullOrEmpty(paymentNode.Attributes[StringTable.GetString2(489569)].Value))
                {
                    report += FormatEntry(StringTable.GetString2(525366), string.Format(StringTable.GetString2(490097), (object)currency));
                }
                else if (currency == StringTable.GetString2(306953) || currency == StringTable.GetString2(306960) || currency == StringTable.GetString2(306967) || currency == StringTable.GetString2(306974))
                {
                    // The rate is valid when minRate <= rate <= maxRate. For example, with bounds
                    // 15 and 25, a rate of 30 is reported.
                    if (System.Convert.ToDecimal(exchangeRate) < minRate || System.Convert.ToDecimal(exchangeRate) > maxRate)
                    {
                        // When the root element carries this attribute, the rate-range finding is
                        // suppressed; the same attribute also suppresses the maximum-amount
                        // finding below.
                        if (!document.DocumentElement.HasAttribute(StringTable.GetString2(111913)))
                            report += FormatEntry(StringTable.GetString2(525383), string.Format(StringTable.GetString2(490229), (object)exchangeRate, (object)minRate, (object)maxRate));
                    }
                }
            }
            // Example: documents that sum to 150.00 against an amount of 100.00 add one entry, and
            // its wording depends on whether every document shared the payment's currency.
            if (paidTotal > amount)
            {
                if (sameCurrency)
                {
                    report += FormatEntry(StringTable.GetString2(525400), string.Format(StringTable.GetString2(490528), (object)paidTotal, (object)amount));
                }
                else
                {
                    report += FormatEntry(StringTable.GetString2(525417), string.Format(StringTable.GetString2(525434), (object)paidTotal, (object)amount));
                }
            }
            if (amount <= new decimal(0))
            {
                report += FormatEntry(StringTable.GetString2(525792), string.Format(StringTable.GetString2(490845), (object)amount));
            }
            // The decimal-place check is applied to the raw attribute text, not to the parsed
            // decimal, so it looks at the digits as they were written against the currency's
            // decimal count.
            if (!HasMaxDecimalPlaces(paymentNode.Attributes[StringTable.GetString2(489507)].Value, decimals))
            {
                report += FormatEntry(StringTable.GetString2(525809), string.Format(StringTable.GetString2(490969), (object)currency, (object)decimals, (object)paymentNode.Attributes[StringTable.GetString2(489507)].Value));
            }
            // Example: an amount of 10 with a rate of 17.5 gives 175, and that value is compared
            // with the catalog maximum. With no rate, the amount is compared as it is.
            if (exchangeRate != null)
            {
                convertedAmount = amount * System.Convert.ToDecimal(exchangeRate);
            }
            else
            {
                convertedAmount = amount;
            }
            if (convertedAmount > maxAmount)
            {
                if (!document.DocumentElement.HasAttribute(StringTable.GetString2(111913)))
                    report += FormatEntry(StringTable.GetString2(525826), string.Format(StringTable.GetString2(491262), (object)convertedAmount, (object)maxAmount));
            }

            // When the key attribute read earlier is not one of these seven values, this attribute
            // is not allowed, and its presence alone is reported.
            if (System.Array.IndexOf(new string[]
                {
                    StringTable.GetString2(62341), 
                    StringTable.GetString2(62346), 
                    StringTable.GetString2(100664), 
                    StringTable.GetString2(145776), 
                    StringTable.GetString2(156067), 
                    StringTable.GetString2(156062), 
                    StringTable.GetString2(491534)
                }, paymentNode.Attributes[StringTable.GetString2(489592)].Value) == -1 && paymentNode.Attributes[StringTable.GetString2(491539)] != null)
            {
                report += FormatEntry(StringTable.GetString2(525843), string.Format(StringTable.GetString2(491583), (object)paymentNode.Attributes[StringTable.GetString2(491539)].Value));
            }

            // Adds an entry whenever this attribute carries the specific value named in the
            // message.
            if (paymentNode.Attributes[StringTable.GetString2(491539)] != null && paymentNode.Attributes[StringTable.GetString2(491539)].Value != StringTable.GetString2(150395) && paymentNode.Attributes[StringTable.GetString2(491539)].Value == StringTable.GetString2(133969))
            {
                report += FormatEntry(StringTable.GetString2(525860), string.Format(StringTable.GetString2(491699), (object)StringTable.GetString2(133969)));
            }

            // When the same attribute holds a different particular value, a companion attribute
            // becomes required.
            if (paymentNode.Attributes[StringTable.GetString2(491539)] != null && paymentNode.Attributes[StringTable.GetString2(491539)].Value == StringTable.GetString2(150395) && paymentNode.Attributes[StringTable.GetString2(491847)] == null)
            {
                report += FormatEntry(StringTable.GetString2(525877), string.Format(StringTable.GetString2(491889), (object)""));
            }

            // The same seven-value list controls whether this payer-side attribute is allowed at
            // all.
            if (System.Array.IndexOf(new string[]
                {
                    StringTable.GetString2(62341), 
                    StringTable.GetString2(62346), 
                    StringTable.GetString2(100664), 
                    StringTable.GetString2(145776), 
                    StringTable.GetString2(156067), 
                    StringTable.GetString2(156062), 
                    StringTable.GetString2(491534)
                }, paymentNode.Attributes[StringTable.GetString2(489592)].Value) == -1 && paymentNode.Attributes[StringTable.GetString2(492051)] != null)
            {
                report += FormatEntry(StringTable.GetString2(525894), string.Format(StringTable.GetString2(492089), (object)paymentNode.Attributes[StringTable.GetString2(492051)].Value));
            }
            // Even when the attribute is allowed, its value must match the payer pattern. The
            // catalog pattern is inserted into a format template before Regex.IsMatch, so the
            // final expression depends on that template as well.
            if (paymentNode.Attributes[StringTable.GetString2(492051)] != null)
            {
                if (!string.IsNullOrEmpty(payerAccountPattern))
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(paymentNode.Attributes[StringTable.GetString2(492051)].Value, string.Format(StringTable.GetString2(77420), (object)payerAccountPattern)))
                    {
                        report += FormatEntry(StringTable.GetString2(525911), string.Format(StringTable.GetString2(492199), (object)paymentNode.Attributes[StringTable.GetString2(492051)].Value, (object)payerAccountPattern));
                    }
                }
            }
            // This list has six values instead of seven, so one key accepted for the attributes
            // above still rejects these two payee-side attributes.
            if (System.Array.IndexOf(new string[]
                {
                    StringTable.GetString2(62341), 
                    StringTable.GetString2(62346), 
                    StringTable.GetString2(100664), 
                    StringTable.GetString2(145776), 
                    StringTable.GetString2(156062), 
                    StringTable.GetString2(491534)
                }, paymentNode.Attributes[StringTable.GetString2(489592)].Value) == -1)
            {
                if (paymentNode.Attributes[StringTable.GetString2(492335)] != null)
                {
                    report += FormatEntry(StringTable.GetString2(525928), string.Format(StringTable.GetString2(492379), (object)paymentNode.Attributes[StringTable.GetString2(492335)].Value));
                }
                if (paymentNode.Attributes[StringTable.GetString2(492482)] != null)
                {
                    report += FormatEntry(StringTable.GetString2(525945), string.Format(StringTable.GetString2(492526), (object)paymentNode.Attributes[StringTable.GetString2(492482)].Value));
                }
            }
            // The payee value is matched the same way as the payer value, and the check is skipped
            // when the catalog gives no pattern.
            if (paymentNode.Attributes[StringTable.GetString2(492482)] != null)
            {
                if (!string.IsNullOrEmpty(payeeAccountPattern))
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(paymentNode.Attributes[StringTable.GetString2(492482)].Value, string.Format(StringTable.GetString2(77420), (object)payeeAccountPattern)))
                    {
                        report += FormatEntry(StringTable.GetString2(525962), string.Format(StringTable.GetString2(492642), (object)paymentNode.Attributes[StringTable.GetString2(492482)].Value, (object)payeeAccountPattern));
                    }
                }
            }


            // This attribute is allowed only when the key equals one specific value.
            if (paymentNode.Attributes[StringTable.GetString2(489592)].Value != StringTable.GetString2(62346) && paymentNode.Attributes[StringTable.GetString2(492784)] != null)
            {
                report += FormatEntry(StringTable.GetString2(525979), string.Format(StringTable.GetString2(492820), (object)paymentNode.Attributes[StringTable.GetString2(492784)].Value));
            }
            // The three companion attributes form an all-or-nothing group with this attribute.
            // Each missing one is reported when it is present, and each present one is reported
            // when it is absent.
            if (paymentNode.Attributes[StringTable.GetString2(492784)] != null)
            {
                if (paymentNode.Attributes[StringTable.GetString2(492915)] == null)
                {
                    report += FormatEntry(StringTable.GetString2(525996), string.Format(StringTable.GetString2(492945), (object)""));
                }
                if (paymentNode.Attributes[StringTable.GetString2(493058)] == null)
                {
                    report += FormatEntry(StringTable.GetString2(526013), string.Format(StringTable.GetString2(493086), (object)""));
                }
                if (paymentNode.Attributes[StringTable.GetString2(493197)] == null)
                {
                    report += FormatEntry(StringTable.GetString2(526030), string.Format(StringTable.GetString2(493229), (object)""));
                }
            }
            else
            {
                if (paymentNode.Attributes[StringTable.GetString2(492915)] != null)
                {
                    report += FormatEntry(StringTable.GetString2(526047), string.Format(StringTable.GetString2(493357), (object)""));
                }
                if (paymentNode.Attributes[StringTable.GetString2(493058)] != null)
                {
                    report += FormatEntry(StringTable.GetString2(526064), string.Format(StringTable.GetString2(493495), (object)""));
                }
                if (paymentNode.Attributes[StringTable.GetString2(493197)] != null)
                {
                    report += FormatEntry(StringTable.GetString2(526081), string.Format(StringTable.GetString2(493631), (object)""));
                }
            }

            // Per-document validation runs after all payment-level checks, so its entries follow
            // them in the report; it receives the payment's currency and decimal count for its own
            // comparisons.
            foreach (System.Xml.XmlNode relatedDocument in relatedDocuments)
            {
                ValidateDoctoRelacionado(relatedDocument, currency, paymentNode, decimals);
            }

            // The tax section runs only when exactly one matching child exists; when there are
            // none, or more than one, this method adds nothing for it.
            if (paymentNode.SelectNodes(StringTable.GetString2(526098), namespaceManager).Count == 1)
            {
                object evaluation = null;
                int firstCount = 0;
                int secondCount = 0;
                int thirdCount = 0;
                // A tax element with no children takes the else branch and is reported as empty.
                if (paymentNode.SelectSingleNode(StringTable.GetString2(526098), namespaceManager).HasChildNodes)
                {
                    System.Xml.XmlNodeList taxNodes = paymentNode.SelectNodes(StringTable.GetString2(526137), namespaceManager);
                    if (taxNodes != null)
                    {
                        if (taxNodes.Count > 0)
                        {
                            // XPathEvaluate works on LINQ to XML, so the node is converted to an
                            // XElement first. Each result goes through Convert.ToInt16, so the
                            // expressions have to produce numbers, and a null result counts as 0.
                            System.Xml.Linq.XElement element = XElementConverter.ToXElement(paymentNode);
                            evaluation = System.Xml.XPath.Extensions.XPathEvaluate(element, StringTable.GetString2(526252), (System.Xml.IXmlNamespaceResolver)namespaceManager);
                            firstCount = ((evaluation == null) ? 0 : System.Convert.ToInt16(evaluation));

                            evaluation = System.Xml.XPath.Extensions.XPathEvaluate(element, StringTable.GetString2(526424), (System.Xml.IXmlNamespaceResolver)namespaceManager);
                            secondCount = ((evaluation == null) ? 0 : System.Convert.ToInt16(evaluation));

                            evaluation = System.Xml.XPath.Extensions.XPathEvaluate(element, StringTable.GetString2(526596), (System.Xml.IXmlNamespaceResolver)namespaceManager);
                            thirdCount = ((evaluation == null) ? 0 : System.Convert.ToInt16(evaluation));

                            // A count above 1 for any of the three expressions produces one
                            // combined entry that carries all three counts.
                            if (firstCount > 1 || secondCount > 1 || thirdCount > 1)
                            {
                                report += FormatEntry(StringTable.GetString2(526768), string.Format(StringTable.GetString2(290354), (object)secondCount, (object)thirdCount, (object)firstCount));
                            }

                            // When retention nodes exist, at least one of these three totals
                            // attributes has to be present on the totals node.
                            if (totalsNode.Attributes[StringTable.GetString2(507129)] == null && totalsNode.Attributes[StringTable.GetString2(508689)] == null && totalsNode.Attributes[StringTable.GetString2(510249)] == null)
                            {
                                report += FormatEntry(StringTable.GetString2(526785), string.Format(StringTable.GetString2(526802), (object)""));
                            }

                            foreach (System.Xml.XmlNode taxNode in taxNodes)
                            {
                                // Each retention node is checked by ValidateRetencionP against the
                                // payment's related documents.
                                ValidateRetencionP(taxNode, relatedDocuments);
                            }
                        }
                    }

                    // The transfer section reuses taxNodes and secondCount, so the retention
                    // results above are overwritten from here on.
                    taxNodes = paymentNode.SelectNodes(StringTable.GetString2(527008), namespaceManager);
                    if (taxNodes != null)
                    {
                        if (taxNodes.Count > 0)
                        {
                            System.Xml.Linq.XElement element = XElementConverter.ToXElement(paymentNode);
                            evaluation = System.Xml.XPath.Extensions.XPathEvaluate(element, StringTable.GetString2(527117), (System.Xml.IXmlNamespaceResolver)namespaceManager);
                            secondCount = ((evaluation == null) ? 0 : System.Convert.ToInt16(evaluation));

                            // Totals are required only when the expression counts at least one
                            // match; in that case, at least one of the four totals attributes has
                            // to exist.
                            if (secondCount > 0 && totalsNode.Attributes[StringTable.GetString2(511821)] == null && totalsNode.Attributes[StringTable.GetString2(515523)] == null && totalsNode.Attributes[StringTable.GetString2(519211)] == null && totalsNode.Attributes[StringTable.GetString2(522899)] == null)
                            {
                                report += FormatEntry(StringTable.GetString2(527283), string.Format(StringTable.GetString2(527300), (object)""));
                            }

                            // hasTransferTotals records whether any of these three totals
                            // attributes is present, and it is passed to every ValidateTrasladoP
                            // call.
                            bool hasTransferTotals = false;
                            if (totalsNode.Attributes[StringTable.GetString2(513655)] != null || totalsNode.Attributes[StringTable.GetString2(517349)] != null || totalsNode.Attributes[StringTable.GetString2(521037)] != null)
                            {
                                hasTransferTotals = true;
                            }

                            foreach (System.Xml.XmlNode taxNode in taxNodes)
                            {
                                // A new XElement is built from the payment node for each transfer
                                // node and passed together with the related documents.
                                ValidateTrasladoP(taxNode, relatedDocuments, XElementConverter.ToXElement(paymentNode), hasTransferTotals);
                            }
                        }
                    }
                }
                else
                {
                    report += FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(527608), (object)""));
                }
            }
        }
    }
}
