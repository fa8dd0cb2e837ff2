/*
 * Validates each selected concept node of the loaded document, appending a BuildLabel entry to the
 * shared report string for every rule it breaks instead of stopping at the first.
 * ValidateConceptos reads the node's attributes, checks its codes against catalog tables through
 * checker, derives an allowed range for the amount from quantity and unit price, applies the
 * tax-object rules, and then calls the per-concept sub-validations. ValidateConceptTaxes applies
 * the same approach to a concept's tax children and uses IsTaxAmountWithinBounds for their amount
 * range. It relies on the instance fields document, namespaceManager, checker, mode, report and
 * xpathResult being set before it runs.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
	internal sealed partial class InvoiceValidator
	{
		private void ValidateConceptos()
		{
			string code = "";
			string unitCode = "";
			string unitPriceText = "";
			string amountText = "";
			decimal quantity;
			string quantityText;
			decimal unitPrice;
			int quantityDecimals = 0;
			int unitPriceDecimals = 0;
			int amountDecimals = 0;
			decimal lowerBound = 0m;
			decimal upperBound = 0m;
			decimal quantityTolerance = 0m;
			decimal priceTolerance = 0m;
			decimal epsilon = 0m;
			string discount = null;
			// splitPart, the two directions and complementPresent are declared outside the loop,
			// so a value that is not reassigned in an iteration carries over from the previous
			// concept.
			CatalogRepository.SplitPart splitPart = CatalogRepository.SplitPart.Unset;
			CatalogRepository.Direction firstDirection = CatalogRepository.Direction.None;
			CatalogRepository.Direction secondDirection = CatalogRepository.Direction.None;
			bool complementPresent = false;
			bool hasExpressionMatch;
			XElement element;
			string receiverTaxId;
			bool hasInformacionGlobal;
			string relatedCode;
			string taxObject;

			// Each attribute below is read through the indexer and .Value directly, so a concept
			// that lacks one of them throws a NullReferenceException, and non-numeric text makes
			// Convert.ToDecimal throw a FormatException.
			foreach (XmlNode node in document.DocumentElement.SelectNodes(StringTable.GetString2(280798), namespaceManager))
			{
				code = node.Attributes[StringTable.GetString2(112184)].Value;
				unitCode = node.Attributes[StringTable.GetString2(112228)].Value;
				quantityText = node.Attributes[StringTable.GetString2(112211)].Value;
				quantity = Convert.ToDecimal(node.Attributes[StringTable.GetString2(112211)].Value);
				quantityDecimals = GetSecondPartLength(quantityText);
				unitPriceText = node.Attributes[StringTable.GetString2(112251)].Value;
				unitPrice = Convert.ToDecimal(node.Attributes[StringTable.GetString2(112251)].Value);
				unitPriceDecimals = GetSecondPartLength(unitPriceText);
				amountText = node.Attributes[StringTable.GetString2(112152)].Value;
				amountDecimals = GetSecondPartLength(amountText);

				// Half of the last-digit unit of quantity and of unit price is the rounding slack
				// each could carry, and the amount must lie within the product of the widened
				// factors. For example, if GetSecondPartLength gives 1 for quantity 2.5 and 2 for
				// unit price 10.00, the tolerances are 0.1 and 0.01, so the lower product is 2.45
				// × 9.995 = 24.48775 and the upper product is just under 2.55 × 10.005 = 25.51275.
				quantityTolerance = Convert.ToDecimal(Math.Pow(10d, quantityDecimals * -1));
				priceTolerance = Convert.ToDecimal(Math.Pow(10d, unitPriceDecimals * -1));
				// An epsilon of 10^-12 keeps each upper factor just below the half-step edge, so a
				// value that would round up to the next digit does not count as in range.
				epsilon = Convert.ToDecimal(Math.Pow(10d, -12d));
				lowerBound = (quantity - quantityTolerance / 2m) * (unitPrice - priceTolerance / 2m);
				upperBound = (quantity + quantityTolerance / 2m - epsilon) * (unitPrice + priceTolerance / 2m - epsilon);
				// The raw bounds go to TruncateDecimal and CeilingDecimal with the amount's digit
				// count before the comparison further down.
				lowerBound = TruncateDecimal(lowerBound, amountDecimals);
				upperBound = CeilingDecimal(upperBound, amountDecimals);

				// The discount is optional, and null here means the attribute is absent, which
				// skips both discount checks.
				discount = node.Attributes[StringTable.GetString2(111842)] != null
					? node.Attributes[StringTable.GetString2(111842)].Value
					: null;

				hasExpressionMatch = false;
				// XPathEvaluate needs an XElement, so the node is converted first. The result is
				// stored in the shared xpathResult field, and a null result or one that converts
				// to zero or less leaves hasExpressionMatch false.
				element = XElementConverter.ToXElement(node);
				xpathResult = element.XPathEvaluate(StringTable.GetString2(292429), namespaceManager);
				hasExpressionMatch = xpathResult != null && Convert.ToInt16(xpathResult) > 0;

				// A code missing from Table13 is reported, and every check that depends on the
				// code (kind, directions, expression match) is skipped for this concept. The unit
				// and tax-object checks still run.
				if (!checker.RecordExists(CatalogRepository.CatalogTable.Table13, code))
				{
					report += BuildLabel(StringTable.GetString2(331520), string.Format(StringTable.GetString2(292700), code));
				}
				else
				{
					// ResolveKind returns the kind and may set splitPart through the ref argument.
					// Only the kinds First to Fifth set complementPresent.
					CatalogRepository.ResolvedKind kind = checker.ResolveKind(code, ref splitPart);
					switch (kind)
					{
						case CatalogRepository.ResolvedKind.None:
							report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331539), code));
							break;
						case CatalogRepository.ResolvedKind.First:
							complementPresent = document.DocumentElement.SelectNodes(StringTable.GetString2(293087), namespaceManager).Count > 0;
							break;
						case CatalogRepository.ResolvedKind.Second:
							complementPresent = document.DocumentElement.SelectNodes(StringTable.GetString2(293200), namespaceManager).Count > 0;
							break;
						case CatalogRepository.ResolvedKind.Third:
							complementPresent = document.DocumentElement.SelectNodes(StringTable.GetString2(293303), namespaceManager).Count > 0;
							break;
						case CatalogRepository.ResolvedKind.Fourth:
							// Fourth is looked up inside this concept only, while the other kinds
							// search the whole document.
							complementPresent = node.SelectNodes(StringTable.GetString2(293404), namespaceManager).Count > 0;
							break;
						case CatalogRepository.ResolvedKind.Fifth:
							complementPresent = document.DocumentElement.SelectNodes(StringTable.GetString2(293497), namespaceManager).Count > 0;
							break;
						case CatalogRepository.ResolvedKind.Unknown:
							break;
					}

					// A missing complement is reported only when splitPart is Set and the kind is
					// neither None nor Unknown.
					if (kind != CatalogRepository.ResolvedKind.None && kind != CatalogRepository.ResolvedKind.Unknown && splitPart == CatalogRepository.SplitPart.Set && !complementPresent)
					{
						report += BuildLabel(StringTable.GetString2(331747), string.Format(StringTable.GetString2(293650), Enum.GetName(typeof(TaxCatalog.cfdiComplementos), kind), code));
					}

					// When the directions cannot be resolved, the concept is reported and neither
					// direction rule is checked.
					if (!checker.ResolveDirections(code, ref firstDirection, ref secondDirection))
					{
						report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331766), code));
					}
					else
					{
						// A first direction of Left requires at least one matching child node,
						// while a second direction of Right forbids any.
						if (firstDirection == CatalogRepository.Direction.Left && node.SelectNodes(StringTable.GetString2(294010), namespaceManager).Count == 0)
						{
							report += BuildLabel(StringTable.GetString2(331968), string.Format(StringTable.GetString2(294154), code));
						}

						if (secondDirection == CatalogRepository.Direction.Right && node.SelectNodes(StringTable.GetString2(294344), namespaceManager).Count > 0)
						{
							report += BuildLabel(StringTable.GetString2(331968), string.Format(StringTable.GetString2(294469), code));
						}
					}

					if (hasExpressionMatch)
					{
						// One specific code has its own rule: the receiver tax id must equal a
						// fixed value and a second element must exist in the document, otherwise
						// the concept is reported. Every other matching code must pass
						// IsBorderZoneProduct.
						if (code == StringTable.GetString2(294655))
						{
							// If SelectSingleNode returns null or the attribute is missing, this
							// line throws instead of adding a report entry.
							receiverTaxId = document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), namespaceManager).Attributes[StringTable.GetString2(106837)].Value;
							hasInformacionGlobal = document.DocumentElement.SelectSingleNode(StringTable.GetString2(326466), namespaceManager) != null;
							if (receiverTaxId != StringTable.GetString2(133969) || !hasInformacionGlobal)
							{
								report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(331987), code));
							}
						}
						else if (!checker.IsBorderZoneProduct(code))
						{
							report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(332231), code));
						}

						// Only the first matching node's attribute is checked with
						// IsBorderZonePostalCode.
						if (node.SelectNodes(StringTable.GetString2(332435), namespaceManager).Count > 0)
						{
							relatedCode = node.SelectSingleNode(StringTable.GetString2(332435), namespaceManager).Attributes[StringTable.GetString2(113032)].Value;
							if (!checker.IsBorderZonePostalCode(relatedCode))
							{
								report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(332480), relatedCode));
							}
						}
					}
				}

				// The unit code check runs whether or not the product code was found.
				if (!checker.RecordExists(CatalogRepository.CatalogTable.Table14, unitCode))
				{
					report += BuildLabel(StringTable.GetString2(332758), string.Format(StringTable.GetString2(295143), unitCode));
				}

				// Modes Option1, Option2 and Option5 need a unit price above zero, Option4 needs
				// exactly zero, and any other mode skips both checks.
				if (mode == ReportKind.Option1 || mode == ReportKind.Option2 || mode == ReportKind.Option5)
				{
					if (!(Convert.ToDecimal(unitPriceText) > 0m))
					{
						report += BuildLabel(StringTable.GetString2(332777), string.Format(StringTable.GetString2(332796), unitPriceText));
					}
				}

				if (mode == ReportKind.Option4 && Convert.ToDecimal(unitPriceText) != 0m)
				{
					report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(333046), unitPriceText));
				}

				// Both bounds are inclusive, and the message includes the computed bounds.
				if (!(lowerBound <= Convert.ToDecimal(amountText) && Convert.ToDecimal(amountText) <= upperBound))
				{
					report += BuildLabel(StringTable.GetString2(333296), string.Format(StringTable.GetString2(333315), amountText, lowerBound, upperBound));
				}

				if (discount != null)
				{
					// The discount may have no more digits than the amount, as
					// IsSecondPartWithinLimit judges it. It may equal the amount but not exceed
					// it.
					if (!IsSecondPartWithinLimit(discount, amountDecimals))
					{
						report += BuildLabel(StringTable.GetString2(333529), string.Format(StringTable.GetString2(333548), discount, amountDecimals));
					}

					if (Convert.ToDecimal(discount) > Convert.ToDecimal(amountText))
					{
						report += BuildLabel(StringTable.GetString2(333806), string.Format(StringTable.GetString2(296128), discount, amountText));
					}
				}

				// GetAttributeValue may return null here, which the later branch guards against.
				// Values other than the four compared below get no child-element rule.
				taxObject = GetAttributeValue(node, StringTable.GetString2(112845));
				if (!checker.RecordExists(CatalogRepository.CatalogTable.Table15, taxObject))
				{
					report += BuildLabel(StringTable.GetString2(331520), string.Format(StringTable.GetString2(333825), taxObject));
				}

				if (taxObject != null)
				{
					// node[...] returns the first child element with that name. One tax-object
					// value requires that element and three others forbid it.
					if (taxObject == StringTable.GetString2(62341))
					{
						if (node[StringTable.GetString2(282635)] == null)
						{
							report += BuildLabel(StringTable.GetString2(333967), string.Format(StringTable.GetString2(333986), taxObject));
						}
					}
					else if (taxObject == StringTable.GetString2(62336)
						|| taxObject == StringTable.GetString2(62346)
						|| taxObject == StringTable.GetString2(100664))
					{
						if (node[StringTable.GetString2(282635)] != null)
						{
							report += BuildLabel(StringTable.GetString2(334130), string.Format(StringTable.GetString2(334149), taxObject));
						}
					}
				}

				// These are the same two XPaths the Traslados and Retenciones checks use, so a tax
				// element with neither kind inside it is reported.
				if (node[StringTable.GetString2(282635)] != null
					&& node.SelectNodes(StringTable.GetString2(296270), namespaceManager).Count == 0
					&& node.SelectNodes(StringTable.GetString2(296361), namespaceManager).Count == 0)
				{
					report += BuildLabel(StringTable.GetString2(334303), string.Format(StringTable.GetString2(296477), ""));
				}

				// These run for every concept regardless of earlier failures and append to report
				// in this order.
				ValidateConceptoTraslados(node, quantityDecimals);
				ValidateConceptoRetenciones(node);
				ValidateACuentaTerceros(node);
				ValidateInformacionAduanera(node, true);
				ValidatePartes(node);
			}
		}

		private void ValidateConceptoTraslados(XmlNode node, int quantityDecimals)
		{
			ValidateConceptTaxes(node, StringTable.GetString2(296270), true);
		}

		/// <summary>
		/// Same as the Traslados delegate but with traslado false, so the Retención rules apply.
		/// </summary>
		private void ValidateConceptoRetenciones(XmlNode node)
		{
			ValidateConceptTaxes(node, StringTable.GetString2(296361), false);
		}

		// Traslados (CFDI40175 a CFDI40180) o Retenciones (CFDI40181 a CFDI40185) de un concepto.
		private void ValidateConceptTaxes(XmlNode node, string xpath, bool traslado)
		{
			// tipo only feeds the messages. minRate, maxRate and the bounds are filled by ref and
			// keep their last values from one tax to the next.
			string tipo = traslado ? "Traslado" : "Retención";
			decimal minRate = 0m;
			decimal maxRate = 0m;
			decimal lowerBound = 0m;
			decimal upperBound = 0m;

			foreach (XmlNode tax in node.SelectNodes(xpath, namespaceManager))
			{
				string taxCode = GetAttributeValue(tax, StringTable.GetString2(112093));
				string factorType = GetAttributeValue(tax, StringTable.GetString2(112110));
				string rateText = GetAttributeValue(tax, StringTable.GetString2(112131));
				string baseText = GetAttributeValue(tax, StringTable.GetString2(112427));

				// If GetAttributeValue yields null for the base, Convert.ToDecimal(string) returns
				// 0, so a missing base is reported here instead of throwing.
				if (!(Convert.ToDecimal(baseText) > 0m))
				{
					report += BuildLabel(traslado ? "CFDI40175" : "CFDI40181", string.Format("El valor del campo Base que corresponde a {0} debe ser mayor que cero, se registró: {1}.", tipo, baseText));
				}

				// A Traslado needs the tax code to carry Segment.Start in the catalog, and a
				// Retención needs Segment.End.
				if (!checker.HasSegment(taxCode, traslado ? CatalogRepository.Segment.Start : CatalogRepository.Segment.End))
				{
					report += BuildLabel(traslado ? "CFDI40176" : "CFDI40182", string.Format("El valor del campo Impuesto ({0}) que corresponde a {1} no contiene un valor del catálogo c_Impuesto que admita {2}.", taxCode, tipo, tipo.ToLowerInvariant()));
				}

				// For this factor type a Retención is always reported and a Traslado is reported
				// if it has a rate or an amount. In both cases continue skips the rate and amount
				// checks.
				if (factorType == StringTable.GetString2(112832))
				{
					if (!traslado)
					{
						report += BuildLabel("CFDI40183", string.Format("El valor del campo TipoFactor que corresponde a Retención debe ser distinto de {0}.", factorType));
					}
					else if (rateText != null || HasAttribute(tax, StringTable.GetString2(112152)))
					{
						report += BuildLabel("CFDI40177", string.Format("Si el valor registrado en el campo TipoFactor que corresponde a Traslado es {0}, no se deben registrar los campos TasaOCuota ni Importe.", factorType));
					}
					continue;
				}

				// For any other factor type, a Traslado must carry both a rate and an amount; if
				// either is absent, the rate and amount checks are skipped because they need both
				// values. Retenciones have no such presence check.
				if (traslado && (rateText == null || !HasAttribute(tax, StringTable.GetString2(112152))))
				{
					report += BuildLabel("CFDI40178", string.Format("Si el valor registrado en el campo TipoFactor que corresponde a Traslado es {0}, es obligatorio registrar los campos TasaOCuota e Importe.", factorType));
					continue;
				}

				// An exact catalog match passes. Otherwise short-circuit evaluation consults the
				// range lookup, and the rate must lie inside [minRate, maxRate] inclusive, so a
				// failed lookup is also reported.
				bool enCatalogo = traslado ? checker.IsTrasladoRate(rateText, taxCode, factorType) : checker.IsRetencionRate(rateText, taxCode, factorType);
				if (!enCatalogo
					&& !((traslado ? checker.TryGetTrasladoRateRange(taxCode, factorType, ref minRate, ref maxRate) : checker.TryGetRetencionRateRange(taxCode, factorType, ref minRate, ref maxRate))
						&& minRate <= Convert.ToDecimal(rateText) && Convert.ToDecimal(rateText) <= maxRate))
				{
					report += BuildLabel(traslado ? "CFDI40179" : "CFDI40184", string.Format("El valor del campo TasaOCuota ({0}) que corresponde a {3} no contiene un valor del catálogo c_TasaOCuota para el impuesto {1} con TipoFactor {2} o se encuentra fuera de rango.", rateText, taxCode, factorType, tipo));
				}

				// lowerBound and upperBound are written by ref even on success, so the message
				// shows the range actually used.
				if (!IsTaxAmountWithinBounds(tax, ref lowerBound, ref upperBound))
				{
					report += BuildLabel(traslado ? "CFDI40180" : "CFDI40185", string.Format("El valor del campo Importe ({0}) que corresponde a {3} no se encuentra entre el límite inferior {1} y el límite superior {2} permitidos.", GetAttributeValue(tax, StringTable.GetString2(112152)), lowerBound, upperBound, tipo));
				}
			}
		}

		/// <summary>
		/// The rate is taken as exact and only the base is widened by half its last-digit unit. For
		/// example, if GetSecondPartLength gives 2 for base 100.00 and the rate is 0.16, the raw
		/// bounds are 99.995 × 0.16 = 15.9992 and just under 100.005 × 0.16 = 16.0008, which then
		/// go to TruncateDecimal and CeilingDecimal with the amount's digit count.
		/// </summary>
		private bool IsTaxAmountWithinBounds(XmlNode tax, ref decimal lowerBound, ref decimal upperBound)
		{
			// Attributes are read with .Value directly, so a missing base, amount or rate throws
			// here.
			string baseText = tax.Attributes[StringTable.GetString2(112427)].Value;
			string amountText = tax.Attributes[StringTable.GetString2(112152)].Value;
			decimal rate = Convert.ToDecimal(tax.Attributes[StringTable.GetString2(112131)].Value);
			decimal baseTolerance = Convert.ToDecimal(Math.Pow(10d, GetSecondPartLength(baseText) * -1));
			decimal epsilon = Convert.ToDecimal(Math.Pow(10d, -12d));

			lowerBound = TruncateDecimal((Convert.ToDecimal(baseText) - baseTolerance / 2m) * rate, GetSecondPartLength(amountText));
			upperBound = CeilingDecimal((Convert.ToDecimal(baseText) + baseTolerance / 2m - epsilon) * rate, GetSecondPartLength(amountText));
			return lowerBound <= Convert.ToDecimal(amountText) && Convert.ToDecimal(amountText) <= upperBound;
		}
	}
}
