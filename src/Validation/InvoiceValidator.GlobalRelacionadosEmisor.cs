/*
 * Runs three checks on the loaded XML invoice. Each check finds nodes by XPath through
 * namespaceManager and compares attribute values with fixed strings, with the document date, or
 * with catalog lookups made through checker. Every failed check adds one BuildLabel message to the
 * shared report string, so a single document can add several messages. A failed check never stops
 * a method, except that ValidateInformacionGlobal stops early when its settings node is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;

namespace Validation
{
    internal sealed partial class InvoiceValidator
    {
        /// <summary>
        /// First checks that the settings node is present exactly when mode is default and the
        /// receiver's tax id and name both match fixed values. If the node is present, it then
        /// checks the node's periodicity, months and year attributes.
        /// </summary>
        private void ValidateInformacionGlobal()
        {
            string receiverTaxId = this.
            document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), this.namespaceManager).Attributes[StringTable.GetString2(106837)].Value;
            string receiverName = this.
            document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), this.namespaceManager).Attributes[StringTable.GetString2(73414)].Value;
            XmlNode settingsNode = this.
            document.DocumentElement.SelectSingleNode(StringTable.GetString2(326466), this.namespaceManager);

            // All three conditions must hold for the node to be required. If any one differs, the
            // node must be absent instead.
            if (this.mode == default(ReportKind)
                && receiverTaxId == StringTable.GetString2(133969)
                && receiverName == StringTable.GetString2(326547))
            {
                if (settingsNode == null)
                {
                    this.report += this.BuildLabel(StringTable.GetString2(326584), string.Format(StringTable.GetString2(326603), ""));
                }
            }
            else if (settingsNode != null)
            {
                // The message carries a root-element attribute along with the receiver's tax id
                // and name, so the offending document can be identified.
                this.report += this.BuildLabel(StringTable.GetString2(326584), string.Format(StringTable.GetString2(327073), this.document.DocumentElement.Attributes[StringTable.GetString2(15664)].Value, receiverTaxId, receiverName));
            }

            // The remaining checks read the node's attributes, so they need it to exist. When the
            // node is present but not allowed, the message above is added and validation still
            // continues.
            if (settingsNode == null)
            {
                return;
            }

            string periodicity = this.GetAttributeValue(settingsNode, StringTable.GetString2(112789));
            string months = this.GetAttributeValue(settingsNode, StringTable.GetString2(112814));
            // Convert.ToInt16 throws if the text is not a number or falls outside the short range.
            // That exception escapes this method instead of becoming a report entry.
            short year = System.Convert.ToInt16(this.GetAttributeValue(settingsNode, StringTable.GetString2(112825)));

            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table07, periodicity))
            {
                this.report += this.BuildLabel(StringTable.GetString2(327579), string.Format(StringTable.GetString2(327598), periodicity));
            }

            // Only this one periodicity value places a constraint on the issuer's code attribute.
            // The issuer node is read here the same way ValidateEmisor reads it.
            if (periodicity == StringTable.GetString2(145776))
            {
                string code = this.
                document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), this.namespaceManager).Attributes[StringTable.GetString2(112451)].Value;
                if (code != StringTable.GetString2(327758))
                {
                    this.report += this.BuildLabel(StringTable.GetString2(327765), string.Format(StringTable.GetString2(327784), code));
                }
            }

            // The catalog check and the fixed-list check below are independent. A single months
            // value can therefore produce two messages.
            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table08, months))
            {
                this.report += this.BuildLabel(StringTable.GetString2(327954), string.Format(StringTable.GetString2(327973), months));
            }

            // The periodicity picks the allowed list. Any periodicity except the special one is
            // checked against twelve values, and the special one against six.
            if (periodicity != StringTable.GetString2(145776))
            {
                List<string> allowedMonths = new List<string>();
                allowedMonths.Add(StringTable.GetString2(62336));
                allowedMonths.Add(StringTable.GetString2(62341));
                allowedMonths.Add(StringTable.GetString2(62346));
                allowedMonths.Add(StringTable.GetString2(100664));
                allowedMonths.Add(StringTable.GetString2(145776));
                allowedMonths.Add(StringTable.GetString2(156067));
                allowedMonths.Add(StringTable.GetString2(145056));
                allowedMonths.Add(StringTable.GetString2(145061));
                allowedMonths.Add(StringTable.GetString2(134683));
                allowedMonths.Add(StringTable.GetString2(156042));
                allowedMonths.Add(StringTable.GetString2(156047));
                allowedMonths.Add(StringTable.GetString2(156052));
                if (!allowedMonths.Contains(months))
                {
                    this.report += this.BuildLabel(StringTable.GetString2(328105), string.Format(StringTable.GetString2(328124), months));
                }
            }
            else
            {
                List<string> allowedPeriods = new List<string>();
                allowedPeriods.Add(StringTable.GetString2(156057));
                allowedPeriods.Add(StringTable.GetString2(156077));
                allowedPeriods.Add(StringTable.GetString2(156082));
                allowedPeriods.Add(StringTable.GetString2(156087));
                allowedPeriods.Add(StringTable.GetString2(156092));
                allowedPeriods.Add(StringTable.GetString2(156097));
                if (!allowedPeriods.Contains(months))
                {
                    this.report += this.BuildLabel(StringTable.GetString2(328382), string.Format(StringTable.GetString2(328401), months));
                }
            }

            // The year may be the document's own year or the year before. For a document dated in
            // 2024, the values 2024 and 2023 pass, while 2022 and 2025 are reported.
            if (year != this.documentDate.Year && year != this.documentDate.Year - 1)
            {
                this.report += this.BuildLabel(StringTable.GetString2(328587), string.Format(StringTable.GetString2(328606), year));
            }
        }

        /// <summary>
        /// Checks one attribute of each matched related-document node against Table09. An empty
        /// node list adds nothing, and every failing entry adds its own message, even when the same
        /// code repeats.
        /// </summary>
        private void ValidateCfdiRelacionados()
        {
            System.Xml.XmlNodeList entries = this.
            document.DocumentElement.SelectNodes(StringTable.GetString2(166184), this.namespaceManager);
            if (entries == null)
            {
                return;
            }

            foreach (System.Xml.XmlNode entry in entries)
            {
                string code = this.GetAttributeValue(entry, StringTable.GetString2(112511));
                if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table09, code))
                {
                    this.report += this.BuildLabel(StringTable.GetString2(328858), string.Format(StringTable.GetString2(159210), code));
                }
            }
        }

        /// <summary>
        /// Checks the issuer's code against Table10, then runs a second lookup chosen by the length
        /// of the tax id.
        /// </summary>
        private void ValidateEmisor()
        {
            string code = this.
            document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), this.namespaceManager).Attributes[StringTable.GetString2(112451)].Value;
            string taxId = this.
            document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), this.namespaceManager).Attributes[StringTable.GetString2(106837)].Value;
            string name = this.
            document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), this.namespaceManager).Attributes[StringTable.GetString2(73414)].Value;

            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table10, code))
            {
                this.report += this.BuildLabel(StringTable.GetString2(328877), string.Format(StringTable.GetString2(159445), code));
            }

            // A 12-character tax id is checked with LookupMode.Secondary and a 13-character one
            // with LookupMode.Primary. Tax ids of any other length skip this second check
            // entirely.
            switch (taxId.Length)
            {
                case 12:
                    if (!this.checker.HasCode(code, CatalogRepository.LookupMode.Secondary))
                    {
                        this.report += this.BuildLabel(StringTable.GetString2(328896), string.Format(StringTable.GetString2(306579), code));
                    }
                    break;
                case 13:
                    if (!this.checker.HasCode(code, CatalogRepository.LookupMode.Primary))
                    {
                        this.report += this.BuildLabel(StringTable.GetString2(328896), string.Format(StringTable.GetString2(306765), code));
                    }
                    break;
            }
        }
    }
}
