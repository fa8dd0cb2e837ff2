/*
 * Checks address fields and root-level attributes of the loaded XML document, appending each
 * problem to the shared errors string through FormatMessage rather than stopping at the first
 * failure. The address checks look codes up in the catalog chosen by format: taxCatalog in Warn
 * mode, catalogRepository in Fail mode, and no lookup for any other mode. ReadRootFlags must run
 * before ValidateDocument2, because the root checks branch on the tipoDeComprobante it stores.
 */
using System;
using System.Xml;

namespace Validation
{
    internal sealed partial class CartaPorteValidator
    {
        private void CheckColonia(string node, string value, string code, string section, string textFormat)
        {
            // An empty or null code skips the check entirely; unlike the other lookups this one
            // ignores format and always asks taxCatalog.
            if (string.IsNullOrEmpty(code))
                return;

            if (node == StringTable.GetString2(175765) && !taxCatalog.ColoniaExists(code, value))
                errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231042), code, value));
        }

        private void AppendMismatchError(string node, string value, string code, string section, string textFormat)
        {
            // Only the node matching table entry 175765 is checked; for any other node nothing is
            // appended, even when code is empty.
            if (node != StringTable.GetString2(175765))
                return;

            switch (format)
            {
                case ValidationMode.Warn:
                    // The empty-code guard sits inside each case, so a mode other than Warn or
                    // Fail returns without testing code at all.
                    if (!string.IsNullOrEmpty(code) && !taxCatalog.MunicipioExists(code, value))
                        errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231360), code, value));
                    break;
                case ValidationMode.Fail:
                    if (!string.IsNullOrEmpty(code) && !catalogRepository.MunicipioExists(code, value))
                        errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231360), code, value));
                    break;
            }
        }

        private void AppendOptionalError(string node, string value, string code, string section, string textFormat)
        {
            // Code is tested before node here, so an empty code returns early whichever node is
            // passed.
            if (string.IsNullOrEmpty(code))
                return;

            if (node != StringTable.GetString2(175765))
                return;

            switch (format)
            {
                case ValidationMode.Warn:
                    if (!taxCatalog.LocalidadExists(code, value))
                        errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231609), code, value));
                    break;
                case ValidationMode.Fail:
                    if (!catalogRepository.LocalidadExists(code, value))
                        errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231609), code, value));
                    break;
            }
        }

        private void CheckTypeAttribute(string node, string value, string section, string textFormat)
        {
            // Three node names take the catalog path; note the lookup passes value first and node
            // second, while the message shows node first and value second.
            if (node == StringTable.GetString2(175765) || node == StringTable.GetString2(231736) || node == StringTable.GetString2(231743))
            {
                switch (format)
                {
                    case ValidationMode.Warn:
                        if (!taxCatalog.EstadoExists(value, node))
                            errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(276795), node, value));
                        break;
                    case ValidationMode.Fail:
                        if (!catalogRepository.EstadoExists(value, node))
                            errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(276795), node, value));
                        break;
                }
            }
            else if (string.IsNullOrEmpty(value))
            {
                // Any other node only has to be non-empty; the message gets an empty string as its
                // single format argument.
                errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231849), ""));
            }
        }

        private void CheckNestedValue(string node, string value, string filter1, string filter2, string filter3, string section, string textFormat)
        {
            // For nodes other than entry 175765 the value is only checked for emptiness, and the
            // message names the node.
            if (node != StringTable.GetString2(175765))
            {
                if (string.IsNullOrEmpty(value))
                    errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(231927), node));
                return;
            }

            switch (format)
            {
                case ValidationMode.Warn:
                    // The filters reach the lookup unchanged, null included; the table-string
                    // substitution for a null filter2 or filter3 applies only to the message text.
                    if (!taxCatalog.CodigoPostalExists(value, filter1, filter2, filter3))
                        errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(232028),
                            value, filter1, filter2 ?? StringTable.GetString2(163245), filter3 ?? StringTable.GetString2(163245)));
                    break;
                case ValidationMode.Fail:
                    if (!catalogRepository.CodigoPostalExists(value, filter1, filter2, filter3))
                        errors += FormatMessage(section, string.Format(textFormat + StringTable.GetString2(232028),
                            value, filter1, filter2 ?? StringTable.GetString2(163245), filter3 ?? StringTable.GetString2(163245)));
                    break;
            }
        }

        private void ReadRootFlags()
        {
            // The root's tipoDeComprobante attribute is read whether or not the child node is
            // found; the four transport flags are set only when it is found and otherwise keep
            // their previous values.
            XmlNode node = document.DocumentElement.SelectSingleNode(StringTable.GetString2(232389), namespaces);
            tipoDeComprobante = document.DocumentElement.Attributes[StringTable.GetString2(15664)].Value;
            if (node != null)
            {
                hasAutotransporte = node.SelectSingleNode(StringTable.GetString2(276894), namespaces) != null;
                hasFerroviario = node.SelectSingleNode(StringTable.GetString2(277001), namespaces) != null;
                hasMaritimo = node.SelectSingleNode(StringTable.GetString2(277122), namespaces) != null;
                hasAereo = node.SelectSingleNode(StringTable.GetString2(277237), namespaces) != null;
            }
        }

        private void ValidateDocument2()
        {
            // Root attributes are checked before node attributes; both read tipoDeComprobante,
            // which this method does not set.
            ValidateRootAttributes();
            ValidateNodeAttributes();
            ValidateDocument();
        }

        private void ValidateRootAttributes()
        {
            // Both attributes are read before the type branch, so they must be present for every
            // document type, including types that end up using neither value.
            string value = document.DocumentElement.Attributes[StringTable.GetString2(96920)].Value;
            decimal amount = Convert.ToDecimal(document.DocumentElement.Attributes[StringTable.GetString2(106884)].Value);

            if (tipoDeComprobante == StringTable.GetString2(22118))
            {
                // The three checks are independent, so one document can collect up to three
                // messages here. For example, an attribute text of "0.00" converts to 0m and
                // passes, while "1.50" converts to 1.50m and adds an error.
                if (Convert.ToDecimal(document.DocumentElement.Attributes[StringTable.GetString2(111825)].Value) != 0m)
                    errors += FormatMessage(StringTable.GetString2(165170), string.Format(StringTable.GetString2(277346), document.DocumentElement.Attributes[StringTable.GetString2(111825)].Value));

                if (value != StringTable.GetString2(165449))
                    errors += FormatMessage(StringTable.GetString2(165456), string.Format(StringTable.GetString2(277746), value));

                if (amount != 0m)
                    errors += FormatMessage(StringTable.GetString2(165609), string.Format(StringTable.GetString2(278052), amount));
            }
            else if (tipoDeComprobante == StringTable.GetString2(165167))
            {
                // For this second type only the one attribute is checked: it must differ from the
                // value the first type requires.
                if (value == StringTable.GetString2(165449))
                    errors += FormatMessage(StringTable.GetString2(165882), string.Format(StringTable.GetString2(278368), value));
            }
            else
            {
                // Any type other than the two handled above produces a single error naming the
                // type.
                errors += FormatMessage(StringTable.GetString2(165170), string.Format(StringTable.GetString2(278656), tipoDeComprobante));
            }
        }

        private void ValidateNodeAttributes()
        {
            XmlNode node = document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), namespaces);
            // Both lookups run before the type branch, so each path must resolve for every
            // document type, not only the one compared below.
            string reference = document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), namespaces).Attributes[StringTable.GetString2(106837)].Value;
            string expected;

            if (tipoDeComprobante == StringTable.GetString2(22118))
            {
                if (node.Attributes[StringTable.GetString2(106837)].Value != reference)
                    errors += FormatMessage(StringTable.GetString2(167373), string.Format(StringTable.GetString2(278984), node.Attributes[StringTable.GetString2(106837)].Value, reference));

                // If format is neither Warn nor Fail, expected stays empty, so any non-empty
                // attribute value is reported.
                expected = "";
                switch (format)
                {
                    case ValidationMode.Warn:
                        expected = StringTable.GetString2(167676);
                        break;
                    case ValidationMode.Fail:
                        expected = StringTable.GetString2(279382);
                        break;
                }

                if (node.Attributes[StringTable.GetString2(112436)].Value != expected)
                    errors += FormatMessage(StringTable.GetString2(168136), string.Format(StringTable.GetString2(279389), tipoDeComprobante, node.Attributes[StringTable.GetString2(112436)].Value));
            }
            else if (tipoDeComprobante != StringTable.GetString2(165167))
            {
                // The second accepted type needs no node checks; any other type adds an error here
                // as well as in ValidateRootAttributes.
                errors += FormatMessage(StringTable.GetString2(235960), string.Format(StringTable.GetString2(279909), tipoDeComprobante));
            }
        }
    }
}
