/*
 * Checks every entry node picked out by one XPath query and appends each problem found to the
 * shared `report` string through `BuildLabel`; it does not stop at the first problem. It uses both
 * `document` through `SelectNodes` and `linqDocument` through `XPathEvaluate` and LINQ with the
 * same `namespaceManager`, so all three must be loaded before this runs. It first checks that a
 * summary attribute is present exactly when an XPath count is positive. Then, for each entry, it
 * checks attribute presence, decimal precision, a declared amount against a LINQ sum, the catalog
 * name, duplicates, the rate, and a second amount.
 */
namespace Validation {
   using System;
   using System.Data;
   using System.Linq;
   using System.Xml;
   using System.Xml.Linq;
   using System.Xml.XPath;
   internal sealed partial class InvoiceValidator {
      /// <summary>
      /// Any entry with a problem adds text to `report`, and the loop moves on to the next entry;
      /// `continue` skips the rest of an entry's checks only when attribute 112131 is missing
      /// outside the special branch.
      /// </summary>
      private void ValidateTraslados() {
         object countValue;
         int parsedCount;
         decimal minAmount, maxAmount;
         int matchCount;
         string declaredAmount;
         decimal computedAmount;
         XNamespace ns;
         decimal total;
         string filter;
         Func<XElement, bool> fieldPredicate;
         InvoiceValidator.ElementMatcher matcher;
         InvoiceValidator.NodeContext context;
         // This predicate is built once from `attributeFilter.Matches` and then reused for every
         // entry. That works because the same `attributeFilter` instance has its `ExpectedName`
         // updated for each entry.
         Func<XElement, bool> namePredicate = null;
         InvoiceValidator.AttributeFilter attributeFilter = new InvoiceValidator.AttributeFilter();
         attributeFilter.ExpectedName = "";
         // The result of `XPathEvaluate` is an object. A null result counts as zero.
         countValue = linqDocument.XPathEvaluate(StringTable.GetString2(336752), namespaceManager);
         var countObject = countValue;
         if (null != countObject) {
            parsedCount = Convert.ToInt32(countValue);
         } else {
            parsedCount = 0;
         }
         int count = parsedCount;
         int declaredCount = count;
         int none = 0;
         // A positive count requires the attribute, and a zero count forbids it. Either mismatch
         // is reported with the same label.
         if (declaredCount > none) {
            var requiredAttribute = document.DocumentElement.SelectSingleNode(StringTable.GetString2(283490), namespaceManager).Attributes[StringTable.GetString2(112023)];
            if (null == requiredAttribute) {
               report += BuildLabel(StringTable.GetString2(336940), string.Format(StringTable.GetString2(286063), "")); 
            }
         } else {
            var unexpectedAttribute = document.DocumentElement.SelectSingleNode(StringTable.GetString2(283490), namespaceManager).Attributes[StringTable.GetString2(112023)];
            if (null != unexpectedAttribute) {
               report += BuildLabel(StringTable.GetString2(336940), string.Format(StringTable.GetString2(336959), ""));
            }
         }

         // The same query runs again for the loop below. The guard only skips the loop when
         // nothing matches.
         var nodeCount = document.DocumentElement.SelectNodes(StringTable.GetString2(285921), namespaceManager).Count;
         int noNodes = 0;
         if (nodeCount > noNodes) {
            foreach (XmlNode node in document.DocumentElement.SelectNodes(StringTable.GetString2(285921), namespaceManager)) {
               context = new InvoiceValidator.NodeContext();
               context.Node = node;
               // This is reset to null for each entry because `matcher` is recreated just below. A
               // delegate cached from an earlier entry would still be bound to the old matcher.
               fieldPredicate = null;
               matcher = new InvoiceValidator.ElementMatcher();
               matcher.Context = context;
               matcher.Filter = attributeFilter;
               // The range bounds are reset for each entry, so a range filled in for one entry
               // never carries over to the next.
               minAmount = new decimal(0);
               maxAmount = new decimal(0);
               // `.Value` is read directly here, so every selected entry is expected to carry
               // attribute 112093.
               attributeFilter.ExpectedName = context.Node.Attributes[StringTable.GetString2(112093)].Value;
               matchCount = 0;
               matcher.ExpectedValue = GetAttributeValue(context.Node, StringTable.GetString2(112110));
               declaredAmount = GetAttributeValue(context.Node, StringTable.GetString2(112427));
               computedAmount = new decimal(0);
               // In the special-value branch, attributes 112131 and 112152 must both be absent.
               // Otherwise both must be present. If only 112152 is missing, the error is reported
               // and the checks continue; if 112131 is missing, the entry is skipped.
               if (matcher.ExpectedValue == StringTable.GetString2(112832)) {
                  if (HasAttribute(context.Node, StringTable.GetString2(112131)) || HasAttribute(context.Node, StringTable.GetString2(112152))) {
                     report += BuildLabel(StringTable.GetString2(337165), string.Format(StringTable.GetString2(337184), ""));
                  }
               } else {
                  if (!HasAttribute(context.Node, StringTable.GetString2(112131)) || !HasAttribute(context.Node, StringTable.GetString2(112152))) {
                     report += BuildLabel(StringTable.GetString2(337165), string.Format(StringTable.GetString2(337446), matcher.ExpectedValue));
                     if (!HasAttribute(context.Node, StringTable.GetString2(112131))) continue;
                  }
               }

               // The declared amount must fit the currency's allowed number of decimals
               // (`currencyDecimals`).
               if (!IsSecondPartWithinPrecision(declaredAmount)) {
                  report += BuildLabel(StringTable.GetString2(337696), string.Format(StringTable.GetString2(337715), declaredAmount, currency, currencyDecimals, attributeFilter.ExpectedName));
               }

               // The string converts implicitly to an `XNamespace`, which is then combined with
               // each element name in the path.
               ns = StringTable.GetString2(16179);
               total = new decimal(0);
               if (matcher.ExpectedValue == StringTable.GetString2(112832)) {
                  // The branches differ in their filter and selector. This one keeps elements that
                  // `attributeFilter` accepts and sums `ParseAmount`. The other uses
                  // `matcher.MatchesElement` and sums `ParseBase`. `amountSelector` and
                  // `baseSelector` are fields, so those delegates are cached across calls.
                  total = linqDocument.Element(ns + StringTable.GetString2(106861)).Element(ns + StringTable.GetString2(111938)).Elements(ns + StringTable.GetString2(112167)).Elements(ns + StringTable.GetString2(111957)).Elements(ns + StringTable.GetString2(112074)).Elements(ns + StringTable.GetString2(80158)).Where(namePredicate ?? (namePredicate = new Func<XElement, bool>(attributeFilter.Matches))).Select(amountSelector ?? (amountSelector = new Func<XElement, decimal>(ParseAmount))).Sum();
               } else {
                  total = linqDocument.Element(ns + StringTable.GetString2(106861)).Element(ns + StringTable.GetString2(111938)).Elements(ns + StringTable.GetString2(112167)).Elements(ns + StringTable.GetString2(111957)).Elements(ns + StringTable.GetString2(112074)).Elements(ns + StringTable.GetString2(80158)).Where(fieldPredicate ?? (fieldPredicate = new Func<XElement, bool>(matcher.MatchesElement))).Select(baseSelector ?? (baseSelector = new Func<XElement, decimal>(ParseBase))).Sum();
               }

               // The sum is passed through `RoundValue` before the exact decimal comparison with
               // the declared amount.
               computedAmount = RoundValue(total);
               if (Convert.ToDecimal(declaredAmount) != computedAmount) {
                  // A fallback string is shown when attribute 112131 is absent, which can only
                  // happen in the special-value branch.
                  report += BuildLabel(StringTable.GetString2(337995), string.Format(StringTable.GetString2(338014), declaredAmount, computedAmount, attributeFilter.ExpectedName, null == (context.Node.Attributes[StringTable.GetString2(112131)]) ? StringTable.GetString2(163245) : context.Node.Attributes[StringTable.GetString2(112131)].Value));
               }

               // The name must exist in the catalog for `CatalogRepository.Segment.Start`.
               if (!checker.HasSegment(attributeFilter.ExpectedName, CatalogRepository.Segment.Start)) {
                  report += BuildLabel(StringTable.GetString2(338660), string.Format(StringTable.GetString2(286177), attributeFilter.ExpectedName));
               }

               filter = "";
               if (matcher.ExpectedValue == StringTable.GetString2(112832)) {
                  filter = StringTable.GetString2(338679);
               } else {
                  // Reading 112131 `.Value` here is safe, because the non-special branch already
                  // did `continue` when that attribute was missing.
                  filter = string.Format(StringTable.GetString2(338722), context.Node.Attributes[StringTable.GetString2(112131)].Value);
               }

               // This counts entries that share the name, the 112110 value and the filter
               // fragment. For example, a count of 2 reports a duplicate, while 1 does not.
               // `xpathResult` is a field and is overwritten by the later checks.
               xpathResult = linqDocument.XPathEvaluate(string.Format(StringTable.GetString2(338773), attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112110)].Value, filter), namespaceManager);
               if (null != xpathResult) {
                  if (Convert.ToInt16(xpathResult) > 1) {
                     report += BuildLabel(StringTable.GetString2(339003), string.Format(StringTable.GetString2(286626), attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112110)].Value, null == (context.Node.Attributes[StringTable.GetString2(112131)]) ? StringTable.GetString2(163245) : context.Node.Attributes[StringTable.GetString2(112131)].Value));
                  }
               }

               if (null != (context.Node.Attributes[StringTable.GetString2(112131)])) {
                  // An exact catalog match for the rate is accepted first. Otherwise a min/max
                  // range is looked up, and the rate is reported if there is no range. For
                  // example, with a range of 0 to 0.16, a rate of 0.20 fails the inclusive bounds
                  // check and is reported.
                  if (!checker.IsTrasladoRate(context.Node.Attributes[StringTable.GetString2(112131)].Value, attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112110)].Value)) {
                     if (!checker.TryGetTrasladoRateRange(context.Node.Attributes[StringTable.GetString2(112093)].Value, context.Node.Attributes[StringTable.GetString2(112110)].Value, ref minAmount, ref maxAmount)) {
                        report += BuildLabel(StringTable.GetString2(339022), string.Format(StringTable.GetString2(286877), context.Node.Attributes[StringTable.GetString2(112131)].Value, attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112110)].Value));
                     } else if (!(minAmount <= Convert.ToDecimal(context.Node.Attributes[StringTable.GetString2(112131)].Value) && Convert.ToDecimal(context.Node.Attributes[StringTable.GetString2(112131)].Value) <= maxAmount)) {
                        report += BuildLabel(StringTable.GetString2(339022), string.Format(StringTable.GetString2(286877), context.Node.Attributes[StringTable.GetString2(112131)].Value, attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112110)].Value));
                     }
                  }
               }

               // This check runs only when both the second amount and the rate are present.
               if (null != (context.Node.Attributes[StringTable.GetString2(112152)]) && null != (context.Node.Attributes[StringTable.GetString2(112131)])) {
                  if (!IsSecondPartWithinPrecision(context.Node.Attributes[StringTable.GetString2(112152)].Value)) {
                     report += BuildLabel(StringTable.GetString2(339041), string.Format(StringTable.GetString2(287388), context.Node.Attributes[StringTable.GetString2(112152)].Value, currency, currencyDecimals, attributeFilter.ExpectedName));
                  }

                  xpathResult = linqDocument.XPathEvaluate(string.Format(StringTable.GetString2(287674), attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112131)].Value), namespaceManager);
                  // A null result counts as zero matches, which leads to the report just below.
                  matchCount = null == xpathResult ? 0 : Convert.ToInt32(xpathResult);
                  if (0 == matchCount) {
                     report += BuildLabel(StringTable.GetString2(339060), string.Format(StringTable.GetString2(287975), context.Node.Attributes[StringTable.GetString2(112152)].Value, xpathResult, attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112131)].Value));
                  } else {
                     // A second expression gives a number that is converted to decimal, rounded
                     // with `RoundValue`, and compared exactly with the declared value of
                     // attribute 112152.
                     xpathResult = linqDocument.XPathEvaluate(string.Format(StringTable.GetString2(288621), attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112131)].Value), namespaceManager);
                     decimal expectedValue = Convert.ToDecimal(context.Node.Attributes[StringTable.GetString2(112152)].Value);
                     decimal actualValue = null == xpathResult ? new decimal(0) : Convert.ToDecimal(xpathResult);
                     if (expectedValue != RoundValue(actualValue)) {
                        report += BuildLabel(StringTable.GetString2(339060), string.Format(StringTable.GetString2(288917), context.Node.Attributes[StringTable.GetString2(112152)].Value, xpathResult, attributeFilter.ExpectedName, context.Node.Attributes[StringTable.GetString2(112131)].Value));
                     }
                  }
               }
            }
         }
      }
   }
}
