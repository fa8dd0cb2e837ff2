using System.Xml;

namespace Validation {
    internal sealed partial class InvoiceValidator {
        private void ValidateReceptor()
        {
            XmlNode node = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), this.namespaceManager);
            string change = GetAttributeValue(node, StringTable.GetString2(106837));
            string xmlversion = GetAttributeValue(node, StringTable.GetString2(73414));
            string str4 = GetAttributeValue(node, StringTable.GetString2(113093));
            string xmlcert = GetAttributeValue(node, StringTable.GetString2(111677));
            string str6 = GetAttributeValue(node, StringTable.GetString2(111480));
            string str7 = "";
            string singcert = GetAttributeValue(node, StringTable.GetString2(113140));
            string xmlsign = GetAttributeValue(node, StringTable.GetString2(112436));
            int length = change.Length;
            CatalogRepository.LookupMode version = length == 12 ? CatalogRepository.LookupMode.Secondary : CatalogRepository.LookupMode.Primary;
            if ((xmlversion == StringTable.GetString2(326547)) && (change != StringTable.GetString2(133969)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(328915), string.Format(StringTable.GetString2(328934), change));
            }
            if (((change == StringTable.GetString2(133969)) || (change == StringTable.GetString2(150395))) && (str4 != GetAttributeValue(this.document.DocumentElement, StringTable.GetString2(111882))))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329152), string.Format(StringTable.GetString2(329171), str4, GetAttributeValue(this.document.DocumentElement, StringTable.GetString2(111882))));
            }
            if (xmlcert != null)
            {
                if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table11, xmlcert))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(329359), string.Format(StringTable.GetString2(304749), xmlcert));
                }
                if (xmlcert == StringTable.GetString2(175765))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(329378), string.Format(StringTable.GetString2(304916), ""));
                }
            }
            if ((change != StringTable.GetString2(150395)) && (xmlcert != null))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329397), string.Format(StringTable.GetString2(304474), change, xmlcert));
            }
            if ((change == StringTable.GetString2(150395)) && (this.hasComercioExterior || HasAttribute(node, StringTable.GetString2(111480))) && !HasAttribute(node, StringTable.GetString2(111677)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329416), string.Format(StringTable.GetString2(305040), ""));
            }
            if ((change != StringTable.GetString2(150395)) && HasAttribute(node, StringTable.GetString2(111480)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329435), string.Format(StringTable.GetString2(305363), change, str6));
            }
            if ((change == StringTable.GetString2(150395)) && this.hasComercioExterior && !HasAttribute(node, StringTable.GetString2(111480)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329454), string.Format(StringTable.GetString2(305682), ""));
            }
            if (HasAttribute(node, StringTable.GetString2(111480)) && HasAttribute(node, StringTable.GetString2(111677)) && !this.checker.MatchesPattern(str6, xmlcert, ref str7))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329473), string.Format(StringTable.GetString2(306009), str6, xmlcert, str7));
            }
            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table10, singcert))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329492), string.Format(StringTable.GetString2(329511), singcert));
            }
            switch (change.Length)
            {
                case 12:
                    if (!this.checker.HasCode(singcert, CatalogRepository.LookupMode.Secondary))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(329673), string.Format(StringTable.GetString2(329692), singcert));
                    }
                    break;

                case 13:
                    if (!this.checker.HasCode(singcert, CatalogRepository.LookupMode.Primary))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(329673), string.Format(StringTable.GetString2(329866), singcert));
                    }
                    break;
            }
            if ((change == StringTable.GetString2(133969)) || (change == StringTable.GetString2(150395)))
            {
                if ((change == StringTable.GetString2(133969)) && (this.mode == ReportKind.Global))
                {
                    if (singcert != StringTable.GetString2(330042))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(330049), singcert));
                    }
                }
                else if (singcert != StringTable.GetString2(330291))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(330298), string.Format(StringTable.GetString2(330317), singcert));
                }
            }
            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table12, xmlsign))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(330531), string.Format(StringTable.GetString2(330550), xmlsign));
            }
            if (!this.checker.ExistsWithKey(xmlsign, version, singcert))
            {
                string str8 = this.report;
                string str9 = StringTable.GetString2(330686);
                string str10 = StringTable.GetString2(330705);
                string str11 = xmlsign;
                string str13;
                if (version == CatalogRepository.LookupMode.Primary)
                {
                    str13 = StringTable.GetString2(96203);
                }
                else
                {
                    str13 = StringTable.GetString2(96192);
                }
                this.report = str8 + BuildLabel(str9, string.Format(str10, str11, str13, singcert));
            }
            if (change == StringTable.GetString2(150395))
            {
                if (this.hasPagos)
                {
                    if (xmlsign != StringTable.GetString2(331033))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331042), xmlsign));
                    }
                }
                else if (xmlsign != StringTable.GetString2(279382))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331294), xmlsign));
                }
            }
        }
    }
}
