/*
 * Checks a transport document held as an XmlNode tree and appends coded, formatted messages to the
 * shared errors string instead of stopping at the first failed rule. ValidateTotals finds two
 * nodes under the document element and compares their declared totals and count against sums taken
 * over child nodes. It then runs ValidateMercancia on each selected child and, depending on the
 * hasAutotransporte, hasAereo and hasFerroviario flags, calls the transport-specific checks.
 * ValidateDomicilio passes attribute values of one node to shared checking helpers. The flags,
 * format, namespaces, document and parsedDocument must be set before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
    internal sealed partial class CartaPorteValidator
    {
        // Methods

        private void ValidateDomicilio(XmlNode node)
        {
            // Attributes read through .Value without a null check are treated as required, and a
            // missing one throws NullReferenceException. The same attributes are read again for
            // each helper call, so each helper gets exactly the values its rule needs plus its own
            // pair of message strings.
            string pais = node.Attributes[StringTable.GetString2(73245)].Value;
            string codigoPostal = node.Attributes[StringTable.GetString2(111629)].Value;
            // An absent optional attribute is passed to the helper as null.
            string colonia = (node.Attributes[StringTable.GetString2(111593)] != null) ? node.Attributes[StringTable.GetString2(111593)].Value : null;
            this.CheckColonia(pais, codigoPostal, colonia, StringTable.GetString2(188511), StringTable.GetString2(249217));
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
            // CheckNestedValue receives both optional values in one call, so it can judge them
            // together rather than one at a time.
            this.CheckNestedValue(str10, str11, str12, str13, str14, StringTable.GetString2(250941), StringTable.GetString2(250952));
        }

        private void ValidateTotals()
        {
            // SelectSingleNode returns null when nothing matches. node2 is dereferenced right
            // away, so the document must contain it.
            XmlNode cartaPorte = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(232389), this.namespaces);
            XmlNode node2 = this.document.DocumentElement.SelectSingleNode(StringTable.GetString2(251478), this.namespaces);

            decimal num = Convert.ToDecimal(node2.Attributes[StringTable.GetString2(190073)].Value);
            // content stays null when its attribute is absent, and the content checks below then
            // always report a mismatch.
            decimal? content = (node2.Attributes[StringTable.GetString2(190102)] != null) ? new decimal?(Convert.ToDecimal(node2.Attributes[StringTable.GetString2(190102)].Value)) : ((decimal?) null);

            // Adds the error when the child element is missing, or when none of the four transport
            // flags is set, even if the child exists.
            if ((node2[StringTable.GetString2(251644)] == null) ||
                !((this.hasAutotransporte || this.hasMaritimo) ||
                (this.hasAereo || this.hasFerroviario)))
            {
                this.errors = this.errors + this.FormatMessage(StringTable.GetString2(251689), string.Format(StringTable.GetString2(251700), ""));
            }
            if ((this.hasAereo || this.hasFerroviario) || this.hasAutotransporte)
            {
                XNamespace pN;
                // format chooses the namespace for the two outer element levels, and the inner
                // levels use one fixed namespace. Any other mode throws NotSupportedException
                // before any weight is summed.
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
                // Element returns null for a missing level, so a gap in this chain throws
                // NullReferenceException. Elements on the last level yields an empty sequence when
                // nothing matches.
                IEnumerable<XElement> enumerable = this.parsedDocument.Element(pN + StringTable.GetString2(106861)).Element(pN + StringTable.GetString2(107506)).Element(namespace1 + StringTable.GetString2(115753)).Element(namespace1 + StringTable.GetString2(111110)).Elements(namespace1 + StringTable.GetString2(111131));
                // The selector delegate is created on first use and reused afterwards.
                if (weightSelector == null)
                {
                    weightSelector = new Func<XElement, decimal>(ParsePesoEnKg);
                }
                // An empty sequence sums to 0, so a declared total of 5 with no matching elements
                // reports 5 against 0.
                decimal sum = enumerable.Select(weightSelector).Sum();
                // Decimal equality ignores scale, so a declared 10.0 matches a computed 10.
                if (num != sum)
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(252236), string.Format(StringTable.GetString2(252247), num, sum));
                }
            }
            if (this.hasMaritimo)
            {
                // An XPath sum() yields a double, and Convert.ToDecimal keeps at most 15
                // significant digits, so 0.1 + 0.2 compares as 0.3. A NaN result, from a
                // non-numeric attribute, makes the conversion throw OverflowException.
                object result = EvaluateXPath(node2, StringTable.GetString2(252569));
                decimal footerSum = (result != null) ? Convert.ToDecimal(result) : 0m;
                if (num != footerSum)
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(180819), string.Format(StringTable.GetString2(252711), num, footerSum));
                }
            }
            if (this.hasMaritimo)
            {
                object result = EvaluateXPath(node2, StringTable.GetString2(253121));
                decimal footerContent = (result != null) ? Convert.ToDecimal(result) : 0m;
                // When content is absent, the message prints a fixed placeholder string in place
                // of the missing value.
                if (!content.HasValue || (content.Value != footerContent))
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(253261), string.Format(StringTable.GetString2(253272), content.HasValue ? content.Value.ToString() : StringTable.GetString2(191676), footerContent));
                }
            }
            if (this.hasFerroviario)
            {
                // Same content rule as the maritime check, with a different expression applied
                // when hasFerroviario is set.
                object result = EvaluateXPath(node2, StringTable.GetString2(253676));
                decimal headerContent = (result != null) ? Convert.ToDecimal(result) : 0m;
                if (!content.HasValue || (content.Value != headerContent))
                {
                    this.errors = this.errors + this.FormatMessage(StringTable.GetString2(181090), string.Format(StringTable.GetString2(253840), content.HasValue ? content.Value.ToString() : StringTable.GetString2(191676), headerContent));
                }
            }
            // Convert.ToInt32 throws FormatException if the declared count is not an integer. The
            // query runs a second time only to put the count in the message.
            if (Convert.ToInt32(node2.Attributes[StringTable.GetString2(193468)].Value) !=
                node2.SelectNodes(StringTable.GetString2(254262), this.namespaces).Count)
            {
                this.errors = this.errors + this.FormatMessage(StringTable.GetString2(181711),
                    string.Format(StringTable.GetString2(254311), node2.Attributes[StringTable.GetString2(193468)].Value, node2.SelectNodes(StringTable.GetString2(254262), this.namespaces).Count));
            }
            // Every child is validated, whether or not the count check passed.
            foreach (XmlNode mercancia in node2.SelectNodes(StringTable.GetString2(254262), this.namespaces))
            {
                this.ValidateMercancia(mercancia);
            }
            if (this.hasAutotransporte)
            {
                // The node indexer returns the first child element with that name, or null, and
                // the result is passed on with the node found at the start.
                this.ValidateAutotransporte(node2[StringTable.GetString2(254569)], cartaPorte);
            }
            if (this.hasAereo)
            {
                this.AppendAttributeRange(node2[StringTable.GetString2(254624)]);
            }
            if (this.hasFerroviario)
            {
                // The catalog lookup runs once, and its result is passed to every ValidateCarro
                // call.
                string contenedor = this.taxCatalog.GetContenedor(node2[StringTable.GetString2(254681)].Attributes[StringTable.GetString2(254750)].Value);
                foreach (XmlNode node4 in node2[StringTable.GetString2(254681)].SelectNodes(StringTable.GetString2(254779), this.namespaces))
                {
                    this.ValidateCarro(node4, contenedor);
                }
            }
        }

        private object EvaluateXPath(XmlNode node, string expression)
        {
            // Converts the XmlNode to an XElement so XPathEvaluate can run with the namespace
            // resolver. The returned object's type depends on the expression.
            return System.Xml.XPath.Extensions.XPathEvaluate(XElementConverter.ToXElement(node), expression, this.namespaces);
        }

        private void ValidateMercancia(XmlNode node)
        {
            // The grandparent node is where TranspInternac is read later in this method.
            XmlNode cartaPorte = node.ParentNode.ParentNode;
            string claveUnidad = node.Attributes["ClaveUnidad"].Value;
            bool existe;
            // Both modes answer the same question, whether the unit code exists, using a different
            // catalog source.
            switch (this.format)
            {
                case ValidationMode.Warn:
                    existe = this.taxCatalog.RecordExists(TaxCatalog.CatalogField33.ClaveUnidad, claveUnidad);
                    break;

                case ValidationMode.Fail:
                    existe = this.catalogRepository.RecordExists(CatalogRepository.CatalogTable.Table14, claveUnidad);
                    break;

                default:
                    throw new NotSupportedException();
            }
            if (!existe)
            {
                this.errors = this.errors + this.FormatMessage("CP137", string.Format("El valor del atributo Mercancia.ClaveUnidad ({0}) no existe en el catálogo c_ClaveUnidad.", claveUnidad));
            }
            // Only the exact value "Sí" counts, so "Si" or "sí" is treated as not hazardous.
            bool peligroso = (node.Attributes["MaterialPeligroso"] != null) && (node.Attributes["MaterialPeligroso"].Value == "Sí");
            // Each of the two attributes is required when hazardous and forbidden otherwise, so
            // one Mercancia can add up to two CP138 messages.
            foreach (string name in new string[] { "CveMaterialPeligroso", "Embalaje" })
            {
                if (peligroso && (node.Attributes[name] == null))
                {
                    this.errors = this.errors + this.FormatMessage("CP138", string.Format("El atributo Mercancia.{0} debe registrarse, ya que el atributo MaterialPeligroso tiene el valor Sí.", name));
                }
                else if (!peligroso && (node.Attributes[name] != null))
                {
                    this.errors = this.errors + this.FormatMessage("CP138", string.Format("El atributo Mercancia.{0} ({1}) no debe registrarse, ya que el atributo MaterialPeligroso no tiene el valor Sí.", name, node.Attributes[name].Value));
                }
            }
            // Runs only when there is at least one CantidadTransporta child. For example, Cantidad
            // 10 with children 4 and 6 passes, while children 4 and 5 report CP139 with a sum of
            // 9.
            if (node.SelectNodes("./cartaporte20:CantidadTransporta", this.namespaces).Count > 0)
            {
                object result = EvaluateXPath(node, "sum(./cartaporte20:CantidadTransporta/@Cantidad)");
                decimal cantidadTransporta = (result != null) ? Convert.ToDecimal(result) : 0m;
                if (Convert.ToDecimal(node.Attributes["Cantidad"].Value) != cantidadTransporta)
                {
                    this.errors = this.errors + this.FormatMessage("CP139", string.Format("El valor del atributo Mercancia.Cantidad ({0}) no es igual a la suma de los valores del atributo Cantidad de sus nodos CantidadTransporta ({1}).", node.Attributes["Cantidad"].Value, cantidadTransporta));
                }
            }
            // Under maritime transport, every Mercancia must carry DetalleMercancia, so each one
            // lacking it adds its own CP140.
            if (this.hasMaritimo && (node.SelectSingleNode("./cartaporte20:DetalleMercancia", this.namespaces) == null))
            {
                this.errors = this.errors + this.FormatMessage("CP140", string.Format("El nodo Mercancia.DetalleMercancia debe existir en la mercancía {0}, pues existe el nodo TransporteMaritimo.", node.Attributes["BienesTransp"].Value));
            }
            // An absent TranspInternac, or any value other than "Sí", skips this check.
            if ((cartaPorte.Attributes["TranspInternac"] != null) && (cartaPorte.Attributes["TranspInternac"].Value == "Sí") && (node.Attributes["FraccionArancelaria"] == null))
            {
                this.errors = this.errors + this.FormatMessage("CP141", string.Format("El atributo Mercancia.FraccionArancelaria debe registrarse en la mercancía {0}, ya que el atributo CartaPorte.TranspInternac tiene el valor Sí.", node.Attributes["BienesTransp"].Value));
            }
        }

        /// <summary>
        /// Applies the rules triggered by the Autotransporte node. Its Mercancia siblings are found
        /// through its parent node, and the Ubicacion list is found through cartaPorte.
        /// </summary>
        private void ValidateAutotransporte(XmlNode autotransporte, XmlNode cartaPorte)
        {
            if (cartaPorte.Attributes["TotalDistRec"] == null)
            {
                this.errors = this.errors + this.FormatMessage("CP134", "El atributo CartaPorte.TotalDistRec debe registrarse, ya que existe el nodo Autotransporte.");
            }
            // Only Ubicacion elements whose attribute equals the compared value must have the
            // other attribute. When IDUbicacion is missing, the message uses an empty identifier.
            foreach (XmlNode ubicacion in cartaPorte.SelectNodes("./cartaporte20:Ubicaciones/cartaporte20:Ubicacion", this.namespaces))
            {
                if ((ubicacion.Attributes[StringTable.GetString2(247205)].Value == StringTable.GetString2(247232)) && (ubicacion.Attributes[StringTable.GetString2(176461)] == null))
                {
                    this.errors = this.errors + this.FormatMessage("CP135", string.Format("El atributo Ubicacion.DistanciaRecorrida debe registrarse en la ubicación de destino {0}, ya que existe el nodo Autotransporte.", (ubicacion.Attributes["IDUbicacion"] != null) ? ubicacion.Attributes["IDUbicacion"].Value : ""));
                }
            }
            // Looks at the Mercancia siblings of autotransporte, and a single one marked exactly
            // 'Sí' is enough.
            if (autotransporte.ParentNode.SelectNodes("./cartaporte20:Mercancia[@MaterialPeligroso = 'Sí']", this.namespaces).Count > 0)
            {
                XmlNode seguros = autotransporte.SelectSingleNode("./cartaporte20:Seguros", this.namespaces);
                // A missing Seguros node or either missing attribute adds CP136 once.
                if ((seguros == null) || (seguros.Attributes["AseguraMedAmbiente"] == null) || (seguros.Attributes["PolizaMedAmbiente"] == null))
                {
                    this.errors = this.errors + this.FormatMessage("CP136", "Los atributos Seguros.AseguraMedAmbiente y Seguros.PolizaMedAmbiente del nodo Autotransporte deben registrarse, ya que existe una mercancía con el atributo MaterialPeligroso igual a Sí.");
                }
            }
        }
    }
}
