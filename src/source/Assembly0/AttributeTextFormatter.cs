using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
    internal sealed partial class AttributeTextFormatter
    {
        // Methods

        private void ProcessNode(XmlNode node)
        {
            string metadataURI = node.Attributes[StringTable.GetString2(73245)].Value;
            string uri = node.Attributes[StringTable.GetString2(111629)].Value;
            string str3 = (node.Attributes[StringTable.GetString2(111593)] != null) ? node.Attributes[StringTable.GetString2(111593)].Value : null;
            this.AppendValueError(metadataURI, uri, str3, StringTable.GetString2(188511), StringTable.GetString2(249217));
            string str4 = node.Attributes[StringTable.GetString2(73245)].Value;
            string str5 = node.Attributes[StringTable.GetString2(73690)].Value;
            string str6 = (node.Attributes[StringTable.GetString2(96901)] != null) ? node.Attributes[StringTable.GetString2(96901)].Value : null;
            this.AppendMismatchError(str4, str5, str6, StringTable.GetString2(188881), StringTable.GetString2(249665));
            string str7 = node.Attributes[StringTable.GetString2(73245)].Value;
            string str8 = node.Attributes[StringTable.GetString2(73690)].Value;
            string str9 = (node.Attributes[StringTable.GetString2(97026)] != null) ? node.Attributes[StringTable.GetString2(97026)].Value : null;
            this.AppendOptionalError(str7, str8, str9, StringTable.GetString2(189176), StringTable.GetString2(250093));
            this.CheckTypeAttribute(node.Attributes[StringTable.GetString2(73245)].Value, node.Attributes[StringTable.GetString2(73690)].Value, StringTable.GetString2(186096), StringTable.GetString2(250505));
            string str10 = node.Attributes[StringTable.GetString2(73245)].Value;
            string str11 = node.Attributes[StringTable.GetString2(111629)].Value;
            string str12 = node.Attributes[StringTable.GetString2(73690)].Value;
            string str13 = (node.Attributes[StringTable.GetString2(97026)] != null) ? node.Attributes[StringTable.GetString2(97026)].Value : null;
            string str14 = (node.Attributes[StringTable.GetString2(96901)] != null) ? node.Attributes[StringTable.GetString2(96901)].Value : null;
            this.CheckNestedValue(str10, str11, str12, str13, str14, StringTable.GetString2(250941), StringTable.GetString2(250952));
        }

        private void ValidateTotals()
        {
            XmlNode documentElement = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(232389), this.namespaces);
            XmlNode node2 = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(251478), this.namespaces);

            decimal num = Convert.ToDecimal(node2.Attributes[StringTable.GetString2(190073)].Value);
            decimal? content = (node2.Attributes[StringTable.GetString2(190102)] != null) ? new decimal?(Convert.ToDecimal(node2.Attributes[StringTable.GetString2(190102)].Value)) : ((decimal?) null);

            if ((node2[StringTable.GetString2(251644)] == null) ||
                !((this.hasSectionNode || this.hasFooter) ||
                (this.hasFilterNode || this.hasHeader)))
            {
                this.errors = this.errors + this.FormatMessage(StringTable.GetString2(251689), string.Format(StringTable.GetString2(251700), ""));
            }
            if ((this.hasFilterNode || this.hasHeader) || this.hasSectionNode)
            {
                XNamespace pN;
                switch (this.format)
                {
                    case ValidationMode.Warn:
                        pN = StringTable.GetString2(13558);
                        break;

                    case ValidationMode.Fail:
                        pN = StringTable.GetString2(16179);
                        break;

                    default:
                        throw new NotSupportedException();
                }
                XNamespace namespace1 = StringTable.GetString2(14462);
                IEnumerable<XElement> enumerable = this.parsedDocument.Element(pN + StringTable.GetString2(106861)).Element(pN + StringTable.GetString2(107506)).Element(namespace1 + StringTable.GetString2(115753)).Element(namespace1 + StringTable.GetString2(111110)).Elements(namespace1 + StringTable.GetString2(111131));
                if (amountSelector2 == null)
                {
                    amountSelector2 = new Func<XElement, decimal>(ParseLimit);
                }
                decimal sum = enumerable.Select(amountSelector2).Sum();
                if (num != sum)
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(252236), string.Format(StringTable.GetString2(252247), num, sum));
                }
            }
            if (this.hasFooter)
            {
                object result = XPathExtensions(node2, StringTable.GetString2(252569));
                decimal footerSum = (result != null) ? Convert.ToDecimal(result) : 0m;
                if (num != footerSum)
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(180819), string.Format(StringTable.GetString2(252711), num, footerSum));
                }
            }
            if (this.hasFooter)
            {
                object result = XPathExtensions(node2, StringTable.GetString2(253121));
                decimal footerContent = (result != null) ? Convert.ToDecimal(result) : 0m;
                if (!content.HasValue || (content.Value != footerContent))
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(253261), string.Format(StringTable.GetString2(253272), content.HasValue ? content.Value.ToString() : StringTable.GetString2(191676), footerContent));
                }
            }
            if (this.hasHeader)
            {
                object result = XPathExtensions(node2, StringTable.GetString2(253676));
                decimal headerContent = (result != null) ? Convert.ToDecimal(result) : 0m;
                if (!content.HasValue || (content.Value != headerContent))
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(181090), string.Format(StringTable.GetString2(253840), content.HasValue ? content.Value.ToString() : StringTable.GetString2(191676), headerContent));
                }
            }
            if (Convert.ToInt32(node2.Attributes[StringTable.GetString2(193468)].Value) !=
                node2.SelectNodes(StringTable.GetString2(254262), this.namespaces).Count)
            {
                this.errors = this.errors + this.FormatMessage(StringTable.GetString2(181711),
                    string.Format(StringTable.GetString2(254311), node2.Attributes[StringTable.GetString2(193468)].Value, node2.SelectNodes(StringTable.GetString2(254262), this.namespaces).Count));
            }
            foreach (XmlNode node3 in node2.SelectNodes(StringTable.GetString2(254262), this.namespaces))
            {
                this.ProcessChildNode(node3);
            }
            if (this.hasSectionNode)
            {
                this.CheckSectionNode(node2[StringTable.GetString2(254569)], documentElement);
            }
            if (this.hasFilterNode)
            {
                this.AppendAttributeRange(node2[StringTable.GetString2(254624)]);
            }
            if (this.hasHeader)
            {
                string transformAlgorithm = this.caseSensitiveComparer.Resolve(node2[StringTable.GetString2(254681)].Attributes[StringTable.GetString2(254750)].Value);
                foreach (XmlNode node4 in node2[StringTable.GetString2(254681)].SelectNodes(StringTable.GetString2(254779), this.namespaces))
                {
                    this.AppendValueElement(node4, transformAlgorithm);
                }
            }
        }

        private object XPathExtensions(XmlNode node, string expression)
        {
            return System.Xml.XPath.Extensions.XPathEvaluate(XElementConverter.ToXElement(node), expression, this.namespaces);
        }

        private void ProcessChildNode(XmlNode node)
        {
            throw new NotImplementedException("Jobs: Carta Porte CFDI (AttributeTextFormatter), Carta Porte 1.0 transport figures and Donatarias 1.1 (Complemento)");
        }

        private void CheckSectionNode(XmlNode section, XmlNode documentElement)
        {
            throw new NotImplementedException("Jobs: Carta Porte CFDI (AttributeTextFormatter), Carta Porte 1.0 transport figures and Donatarias 1.1 (Complemento)");
        }
    }
}
