/*
 * Checks one node of the loaded XML document against fixed values, catalog lookups and other
 * attributes, appending a labelled message to the shared report string for each failed check.
 * ValidateReceptor reads all attributes up front, then runs independent checks in a fixed order,
 * so messages appear in that order. It relies on instance state set elsewhere: document,
 * namespaceManager, checker, mode, hasComercioExterior and hasPagos. Checks never stop early, so
 * one invoice can collect several messages.
 */
using System.Xml;

namespace Validation {
    internal sealed partial class InvoiceValidator {
        private void ValidateReceptor()
        {
            // The XPath is evaluated with namespaceManager, which must already map any prefixes
            // the expression uses.
            XmlNode node = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), this.namespaceManager);
            string rfc = GetAttributeValue(node, StringTable.GetString2(106837));
            string nombre = GetAttributeValue(node, StringTable.GetString2(73414));
            string domicilioFiscal = GetAttributeValue(node, StringTable.GetString2(113093));
            string residenciaFiscal = GetAttributeValue(node, StringTable.GetString2(111677));
            string numRegIdTrib = GetAttributeValue(node, StringTable.GetString2(111480));
            // This starts empty because MatchesPattern receives it by ref; whatever that call
            // leaves here is shown in the mismatch message.
            string numRegIdTribPattern = "";
            string regimenFiscal = GetAttributeValue(node, StringTable.GetString2(113140));
            string usoCfdi = GetAttributeValue(node, StringTable.GetString2(112436));
            // Only a 12-character rfc selects Secondary; every other length, including 13 and
            // malformed lengths such as 10, falls to Primary. This choice is reused later for the
            // combined lookup and for the person label in its message.
            CatalogRepository.LookupMode tipoPersona = rfc.Length == 12 ? CatalogRepository.LookupMode.Secondary : CatalogRepository.LookupMode.Primary;
            if ((nombre == StringTable.GetString2(326547)) && (rfc != StringTable.GetString2(133969)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(328915), string.Format(StringTable.GetString2(328934), rfc));
            }
            // Under either of the two fixed rfc values, domicilioFiscal must equal the same-named
            // attribute read from the document root, not from the selected node.
            if (((rfc == StringTable.GetString2(133969)) || (rfc == StringTable.GetString2(150395))) && (domicilioFiscal != GetAttributeValue(this.document.DocumentElement, StringTable.GetString2(111882))))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329152), string.Format(StringTable.GetString2(329171), domicilioFiscal, GetAttributeValue(this.document.DocumentElement, StringTable.GetString2(111882))));
            }
            // Both residency checks run only when a value was returned; a null value skips them.
            if (residenciaFiscal != null)
            {
                if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table11, residenciaFiscal))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(329359), string.Format(StringTable.GetString2(304749), residenciaFiscal));
                }
                if (residenciaFiscal == StringTable.GetString2(175765))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(329378), string.Format(StringTable.GetString2(304916), ""));
                }
            }
            // A residency value together with any rfc other than the second fixed value is
            // reported.
            if ((rfc != StringTable.GetString2(150395)) && (residenciaFiscal != null))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329397), string.Format(StringTable.GetString2(304474), rfc, residenciaFiscal));
            }
            // Under the second fixed rfc, residency becomes required once hasComercioExterior is
            // set or the tax-id attribute is present.
            if ((rfc == StringTable.GetString2(150395)) && (this.hasComercioExterior || HasAttribute(node, StringTable.GetString2(111480))) && !HasAttribute(node, StringTable.GetString2(111677)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329416), string.Format(StringTable.GetString2(305040), ""));
            }
            if ((rfc != StringTable.GetString2(150395)) && HasAttribute(node, StringTable.GetString2(111480)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329435), string.Format(StringTable.GetString2(305363), rfc, numRegIdTrib));
            }
            if ((rfc == StringTable.GetString2(150395)) && this.hasComercioExterior && !HasAttribute(node, StringTable.GetString2(111480)))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329454), string.Format(StringTable.GetString2(305682), ""));
            }
            // The pattern check needs both the tax-id and residency attributes present, since
            // MatchesPattern is keyed by residency.
            if (HasAttribute(node, StringTable.GetString2(111480)) && HasAttribute(node, StringTable.GetString2(111677)) && !this.checker.MatchesPattern(numRegIdTrib, residenciaFiscal, ref numRegIdTribPattern))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329473), string.Format(StringTable.GetString2(306009), numRegIdTrib, residenciaFiscal, numRegIdTribPattern));
            }
            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table10, regimenFiscal))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(329492), string.Format(StringTable.GetString2(329511), regimenFiscal));
            }
            // Lengths other than 12 or 13 skip this regime check, though they were still treated
            // as Primary above.
            switch (rfc.Length)
            {
                case 12:
                    if (!this.checker.HasCode(regimenFiscal, CatalogRepository.LookupMode.Secondary))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(329673), string.Format(StringTable.GetString2(329692), regimenFiscal));
                    }
                    break;

                case 13:
                    if (!this.checker.HasCode(regimenFiscal, CatalogRepository.LookupMode.Primary))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(329673), string.Format(StringTable.GetString2(329866), regimenFiscal));
                    }
                    break;
            }
            // The first fixed rfc in Global mode expects one regime value; the second fixed rfc,
            // or the first outside Global mode, expects another.
            if ((rfc == StringTable.GetString2(133969)) || (rfc == StringTable.GetString2(150395)))
            {
                if ((rfc == StringTable.GetString2(133969)) && (this.mode == ReportKind.Global))
                {
                    if (regimenFiscal != StringTable.GetString2(330042))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(330049), regimenFiscal));
                    }
                }
                else if (regimenFiscal != StringTable.GetString2(330291))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(330298), string.Format(StringTable.GetString2(330317), regimenFiscal));
                }
            }
            if (!this.checker.RecordExists(CatalogRepository.CatalogTable.Table12, usoCfdi))
            {
                this.report = this.report + BuildLabel(StringTable.GetString2(330531), string.Format(StringTable.GetString2(330550), usoCfdi));
            }
            // The use value must exist together with the person kind and regime, so a valid use
            // with a mismatched regime still fails here.
            if (!this.checker.ExistsWithKey(usoCfdi, tipoPersona, regimenFiscal))
            {
                string persona;
                if (tipoPersona == CatalogRepository.LookupMode.Primary)
                {
                    persona = StringTable.GetString2(96203);
                }
                else
                {
                    persona = StringTable.GetString2(96192);
                }
                this.report = this.report + BuildLabel(StringTable.GetString2(330686), string.Format(StringTable.GetString2(330705), usoCfdi, persona, regimenFiscal));
            }
            // hasPagos decides which single use value the second fixed rfc must carry.
            if (rfc == StringTable.GetString2(150395))
            {
                if (this.hasPagos)
                {
                    if (usoCfdi != StringTable.GetString2(331033))
                    {
                        this.report = this.report + BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331042), usoCfdi));
                    }
                }
                else if (usoCfdi != StringTable.GetString2(279382))
                {
                    this.report = this.report + BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331294), usoCfdi));
                }
            }
        }
    }
}
