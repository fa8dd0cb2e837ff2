/*
 * Checks a document's complement section and appends any problems to the shared report through
 * FormatEntry. First it requires that exactly one node matches the section query, and otherwise
 * reports the count and stops. Next it lists the prefixes of one node's children that fall outside
 * three accepted prefixes. Then it validates the totals and each payment node in turn.
 */
using System;
using System.Collections;
using System.Xml;

namespace Validation
{
    internal sealed partial class PagosValidator
    {
        private void ValidateComplemento()
        {
            int count = this.document.DocumentElement.SelectNodes(StringTable.GetString2(320193), namespaceManager).Count;
            // A missing or repeated section makes the later single-node lookups ambiguous, so
            // validation ends after one report entry.
            if (count != 1)
            {
                this.report += this.FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(501465), count));
                return;
            }
            string other = "";
            XmlNode xmlNode = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(168230), namespaceManager);
            if (xmlNode != null)
            {
                IEnumerator enumerator = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(168230), namespaceManager).ChildNodes.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        XmlNode xmlNode2 = (XmlNode)enumerator.Current;
                        // Children carrying any of these three prefixes are skipped; every other
                        // prefix is appended to the list, repeats included.
                        if (xmlNode2.Prefix == StringTable.GetString2(106934))
                        {
                            continue;
                        }
                        if (xmlNode2.Prefix == StringTable.GetString2(16416))
                        {
                            continue;
                        }
                        if (xmlNode2.Prefix == StringTable.GetString2(372661))
                        {
                            continue;
                        }
                        other = other + xmlNode2.Prefix + StringTable.GetString2(132180);
                    }
                }
                finally
                {
                    // Disposes the enumerator when it supports it, as a foreach loop would.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            if (other != "")
            {
                // Runs only when at least one prefix was added, and trims the last two characters
                // before the list is formatted.
                other = other.Remove(other.Length - 2);
                this.report += this.FormatEntry(StringTable.GetString2(500521), string.Format(StringTable.GetString2(489162), other));
            }
            XmlNode paymentsNode = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(320193), namespaceManager);
            // The count check above guarantees this node exists.
            this.ValidateTotales(paymentsNode);
            foreach (XmlNode paymentNode in this.document.DocumentElement.SelectNodes(StringTable.GetString2(501697), namespaceManager))
            {
                // The indexer gives the first child element with that name, or null when there is
                // none.
                this.ValidatePago(paymentNode, paymentsNode[StringTable.GetString2(501816)]);
            }
        }
    }
}
