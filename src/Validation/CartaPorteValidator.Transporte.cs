/*
 * Checks transport-related parts of a parsed XML document and appends a formatted message to the
 * shared errors string for each broken rule instead of stopping. ValidateFiguraTransporte finds
 * its section with an XPath resolved through the namespaces manager, requires a child when
 * hasAutotransporte is set, and passes each child node to ValidateTiposFigura, which hands any
 * Domicilio node to ValidateDomicilio. AppendAttributeRange and ValidateCarro check single nodes
 * chosen by their callers. The methods share the document, namespaces, taxCatalog, rounding and
 * hasAutotransporte fields, so these must be set before any check runs.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Validation
{
    internal sealed partial class CartaPorteValidator
    {
        /// <summary>
        /// Checks three attributes whose names come from the string table: exactly one of the first
        /// two must be present, and the third must accompany the second. Missing attributes read as
        /// empty strings so the messages can still be formatted.
        /// </summary>
        private void AppendAttributeRange(XmlNode node)
        {
            string firstName = StringTable.GetString2(206386);
            string secondName = StringTable.GetString2(206413);
            string codeName = StringTable.GetString2(206450);

            XmlAttribute first = node.Attributes[firstName];
            XmlAttribute second = node.Attributes[secondName];
            XmlAttribute code = node.Attributes[codeName];

            string firstValue = first != null ? first.Value : "";
            string secondValue = second != null ? second.Value : "";
            string codeValue = code != null ? code.Value : "";

            // Both present and both absent each add their own message, so only a node with exactly
            // one of the pair passes both checks.
            if (first != null && second != null)
            {
                errors += FormatMessage(StringTable.GetString2(191245), string.Format(StringTable.GetString2(267030), firstValue, secondValue));
            }

            if (first == null && second == null)
            {
                errors += FormatMessage(StringTable.GetString2(191707), string.Format(StringTable.GetString2(267488), firstValue, secondValue));
            }

            bool codeInvalid;
            // With the second attribute present, the code must exist, differ from one excluded
            // string-table value and appear in the tax catalog. Without it, any code is an error.
            // Example: second present and code absent fails, and second absent with code present
            // also fails.
            if (second != null)
            {
                codeInvalid = code == null
                    || code.Value == StringTable.GetString2(175765)
                    || !taxCatalog.Contains(TaxCatalog.CatalogField33.Code, code.Value);
            }
            else
            {
                codeInvalid = code != null;
            }

            if (codeInvalid)
            {
                errors += FormatMessage(StringTable.GetString2(192371), string.Format(StringTable.GetString2(267776), codeValue, secondValue));
            }
        }

        /// <summary>
        /// Cross-checks an amount attribute against a child element and against the caller's value.
        /// When the child exists, the attribute must equal an XPath total divided by 1000.
        /// Otherwise the attribute must be present and non-empty.
        /// </summary>
        private void ValidateCarro(XmlNode node, string value)
        {
            string elementName = StringTable.GetString2(268248);
            string amountName = StringTable.GetString2(208035);

            if (node[elementName] != null)
            {
                object result = node.CreateNavigator() == null ? null : XElementConverter.ToXElement(node).XPathEvaluate(StringTable.GetString2(268295), namespaces);
                // A null XPath result counts as zero. Example: a total of 2500 gives 2.5, which is
                // rounded to three places with the class's rounding mode, and the attribute must
                // parse to exactly that value.
                decimal total = result != null ? Convert.ToDecimal(result) : 0m;
                decimal expected = total / 1000m;
                decimal rounded = RoundDecimal(expected, 3, rounding);

                // Convert.ToDecimal turns a missing attribute into 0, so a missing amount passes
                // only when the rounded total is 0. A non-numeric value throws FormatException.
                if (Convert.ToDecimal(node.Attributes[amountName]?.Value) != rounded)
                {
                    errors += FormatMessage(StringTable.GetString2(192742), string.Format(StringTable.GetString2(268394), node.Attributes[amountName]?.Value, rounded));
                }
            }
            else
            {
                XmlAttribute amount = node.Attributes[amountName];
                if (amount == null || string.IsNullOrEmpty(amount.Value))
                {
                    errors += FormatMessage(StringTable.GetString2(192742), string.Format(StringTable.GetString2(268818), amount != null ? amount.Value : ""));
                }
            }

            // Apart from the amount check, the child element must be present exactly when value
            // equals one string-table constant, and it must be absent for every other value, null
            // included.
            if (value == StringTable.GetString2(198191))
            {
                if (node[elementName] == null)
                {
                    errors += FormatMessage(StringTable.GetString2(193171), string.Format(StringTable.GetString2(269148), value));
                }
            }
            else
            {
                if (node[elementName] != null)
                {
                    errors += FormatMessage(StringTable.GetString2(193171), string.Format(StringTable.GetString2(269662), value));
                }
            }
        }

        /// <summary>
        /// Reports a missing child when hasAutotransporte is set, stops when the child is absent,
        /// and then validates each child node.
        /// </summary>
        private void ValidateFiguraTransporte()
        {
            string childName = StringTable.GetString2(270170);
            XmlNode section = document.DocumentElement.SelectSingleNode(StringTable.GetString2(232389), namespaces);

            if (hasAutotransporte && section?[childName] == null)
            {
                errors += FormatMessage(StringTable.GetString2(193550), string.Format(StringTable.GetString2(270229), ""));
            }

            // Returning here lets the code below dereference section and child without further
            // null checks.
            if (section?[childName] == null)
            {
                return;
            }

            XmlNode child = section[childName];

            if (hasAutotransporte)
            {
                // The XPath count over the section must be non-zero only when hasAutotransporte is
                // set. A null result counts as zero.
                object result = XElementConverter.ToXElement(section).XPathEvaluate(StringTable.GetString2(270383), namespaces);
                short count = result != null ? Convert.ToInt16(result) : (short)0;
                if (count == 0)
                {
                    errors += FormatMessage(StringTable.GetString2(194284), string.Format(StringTable.GetString2(270551), ""));
                }
            }

            // ChildNodes also yields text and comment nodes, and ValidateTiposFigura skips these
            // itself.
            foreach (XmlNode item in child.ChildNodes)
            {
                ValidateTiposFigura(item);
            }
        }

        private void ValidateTiposFigura(XmlNode node)
        {
            if (node.NodeType != XmlNodeType.Element)
            {
                return;
            }

            // A missing TipoFigura becomes an empty string. That value fails the list check below
            // and matches none of the type-specific rules.
            string tipoFigura = node.Attributes["TipoFigura"] != null ? node.Attributes["TipoFigura"].Value : "";
            XmlAttribute rfc = node.Attributes["RFCFigura"];
            XmlAttribute numRegIdTrib = node.Attributes["NumRegIdTribFigura"];
            XmlAttribute residencia = node.Attributes["ResidenciaFiscalFigura"];

            if (Array.IndexOf(new string[] { "01", "02", "03", "04" }, tipoFigura) < 0)
            {
                errors += FormatMessage("CP142", string.Format("El valor del atributo FiguraTransporte.TiposFigura.TipoFigura ({0}) no es una clave del catálogo c_FiguraTransporte.", tipoFigura));
            }

            if (rfc == null && numRegIdTrib == null)
            {
                errors += FormatMessage("CP143", string.Format("Debe registrarse el atributo RFCFigura o el atributo NumRegIdTribFigura del nodo TiposFigura de tipo {0}, que identifica a la figura de transporte.", tipoFigura));
            }

            bool residenciaInvalida;
            if (numRegIdTrib != null)
            {
                // Follows the same rule as the code attribute in AppendAttributeRange: residence
                // is required and checked against the catalog only when NumRegIdTribFigura is
                // present, and it is forbidden when that attribute is absent.
                residenciaInvalida = residencia == null
                    || residencia.Value == StringTable.GetString2(175765)
                    || !taxCatalog.Contains(TaxCatalog.CatalogField33.Code, residencia.Value);
            }
            else
            {
                residenciaInvalida = residencia != null;
            }

            if (residenciaInvalida)
            {
                errors += FormatMessage("CP144", string.Format("El valor del atributo TiposFigura.ResidenciaFiscalFigura ({0}) no es válido: debe registrarse con una clave del catálogo c_Pais distinta de MEX cuando existe el atributo NumRegIdTribFigura ({1}), y no debe registrarse en otro caso.", residencia != null ? residencia.Value : "", numRegIdTrib != null ? numRegIdTrib.Value : ""));
            }

            if (tipoFigura == "01" && node.Attributes["NumLicencia"] == null)
            {
                errors += FormatMessage("CP145", string.Format("El atributo TiposFigura.NumLicencia debe registrarse, ya que el atributo TipoFigura tiene el valor {0} (Operador).", tipoFigura));
            }

            // Types 02 and 03 need a PartesTransporte child. The lookup uses the cartaporte20
            // prefix, so the namespaces manager must define that prefix or SelectSingleNode
            // throws.
            if ((tipoFigura == "02" || tipoFigura == "03") && node.SelectSingleNode("./cartaporte20:PartesTransporte", namespaces) == null)
            {
                errors += FormatMessage("CP146", string.Format("El nodo TiposFigura.PartesTransporte debe existir, ya que el atributo TipoFigura tiene el valor {0} (Propietario o Arrendador).", tipoFigura));
            }

            // Domicilio is optional and is validated only when it is present.
            XmlNode domicilio = node.SelectSingleNode("./cartaporte20:Domicilio", namespaces);
            if (domicilio != null)
            {
                ValidateDomicilio(domicilio);
            }
        }
    }
}
