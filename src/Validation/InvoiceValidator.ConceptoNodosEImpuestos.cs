/*
 * Checks the concept-level nodes and the document-level tax totals of the invoice XML, and adds
 * one labelled message to the shared report string for each rule that fails instead of stopping at
 * the first failure. Catalog membership and customs counts come from the checker. Sums and counts
 * come from XPath run against either the XmlDocument or its XDocument copy, and both use the same
 * namespace manager. ValidatePartes calls ValidateInformacionAduanera for every part it reads.
 * ValidateImpuestos ends by calling ValidateRetenciones and ValidateTraslados, and it only reaches
 * them once exactly one tax node exists.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
	internal sealed partial class InvoiceValidator
	{
		/// <summary>
		/// Looks up one named child of node and returns at once when it is absent. Otherwise it
		/// compares one of the child's attributes with the same attribute read from two
		/// document-level nodes, then checks another attribute against catalog Table10.
		/// </summary>
		private void ValidateACuentaTerceros(XmlNode node)
		{
			XmlNode entry = node[ StringTable.GetString2( 335189 ) ];

			if (entry == null) return;

			string reference =
			    GetAttributeValue( entry, StringTable.GetString2( 112895 ) );
			// Both lookups dereference the selected node and its attribute directly, so the
			// document must contain both nodes, each with that attribute, for the method to get
			// past this point.
			string firstValue = document
				.DocumentElement.SelectSingleNode( StringTable.GetString2( 178419 ), namespaceManager )
				.Attributes[ StringTable.GetString2( 106837 ) ].Value;
			string secondValue = document
				.DocumentElement.SelectSingleNode( StringTable.GetString2( 167310 ), namespaceManager )
				.Attributes[ StringTable.GetString2( 106837 ) ].Value;

			// A match with either value is enough to add the message, and the message shows the
			// reference and both values it was compared with.
			if ( reference == firstValue
				|| reference == secondValue )
				this.report += BuildLabel(
					StringTable.GetString2( 335230 ), string.Format( StringTable.GetString2( 335249 ),
					reference, firstValue, secondValue
				) );

			string code = GetAttributeValue( entry, StringTable.GetString2( 112975 ) );

			// The code attribute must exist as a record in Table10; any value not found there,
			// including an empty one, is reported.
			if ( false == this.checker
				.RecordExists( CatalogRepository.CatalogTable.Table10, code ) )
			this.report += BuildLabel(
				StringTable.GetString2( 335511 ), string.Format( StringTable.GetString2( 335530 ), code
			) );
		}

		/// <summary>
		/// For every matching item, splits its identifier attribute by fixed positions: two
		/// characters from 0, two from 4, four from 8 and six from 15. The identifier must
		/// therefore be at least 21 characters long, or Substring throws. isPrimary only chooses
		/// which label and suffix text go into each message.
		/// </summary>
		private void ValidateInformacionAduanera(XmlNode node, bool isPrimary)
		{
			foreach ( XmlNode item in
				node.SelectNodes( StringTable.GetString2( 297307 ), this.namespaceManager ) )
			{
				string id = item.Attributes[ StringTable.GetString2( 112396 ) ].Value;

				string yearPart = id.Substring( 0, 2 );
				string aduanaPart = id.Substring( 4, 2 );
				string patentePart = id.Substring( 8, 4 );
				string sequencePart = id.Substring( 15, 6 );

				// The current year comes from the local clock through a table format string and is
				// parsed as a short, so it can be compared numerically with yearPart.
				short currentYear = Convert.ToInt16( DateTime.Now.ToString( StringTable.GetString2( 275904 ) ) );

				// Starts at zero for every item, so the message on a failed lookup shows whatever
				// TryGetCount left in it.
				var count = 0;

				// When ReadHeader found the foreign-trade nodes, every item that carries the
				// identifier attribute is reported, whatever the checks below decide.
				if ( this.hasComercioExterior )
				{
					if ( item.Attributes[ StringTable.GetString2( 112396 ) ] != null )
						this.report += BuildLabel( isPrimary ? StringTable.GetString2( 335739 ) : StringTable.GetString2( 335720 ), string.Format(
							StringTable.GetString2( 297398 ), isPrimary ? "" : StringTable.GetString2( 297586 ), id
						) );
				}

				// A non-numeric year part makes Convert.ToInt16 throw rather than produce a
				// message.
				if ( Convert.ToInt16( yearPart ) > currentYear )
					this.report += BuildLabel( isPrimary ? StringTable.GetString2( 335777 ) : StringTable.GetString2( 335758 ), string.Format(
						StringTable.GetString2( 335796 ), yearPart, currentYear, isPrimary ? "" : StringTable.GetString2( 298257 )
					) );

				if ( false == this.checker
					.RecordExists( CatalogRepository.CatalogTable.Table18, aduanaPart ) )
					this.report += BuildLabel( isPrimary ? StringTable.GetString2( 335777 ) : StringTable.GetString2( 335758 ), string.Format(
						StringTable.GetString2( 298312 ), aduanaPart, isPrimary ? "" : StringTable.GetString2( 298257 )
					) );

				if ( false == this.checker
					.RecordExists( CatalogRepository.CatalogTable.Table19, patentePart ) )
					this.report += BuildLabel( isPrimary ? StringTable.GetString2( 335777 ) : StringTable.GetString2( 335758 ), string.Format(
						StringTable.GetString2( 298652 ), patentePart, isPrimary ? "" : StringTable.GetString2( 298257 )
					) );

				// The sequence is reported when TryGetCount fails for the customs part, patent
				// part and prefixed year, or when the sequence lies outside 1..count. For example,
				// with count 120, "000121" parses to 121 and is reported, while "000120" passes.
				if ( false == this.checker
					.TryGetCount( aduanaPart, patentePart, StringTable.GetString2( 156102 ) + yearPart, ref count )
					|| ( false == ( 1 <= Convert.ToInt32( sequencePart ) && Convert.ToInt32( sequencePart ) <= count ) ) )
					this.report += BuildLabel( isPrimary ? StringTable.GetString2( 335777 ) : StringTable.GetString2( 335758 ), string.Format(
						StringTable.GetString2( 299016 ),
						sequencePart,
						count,
						aduanaPart, StringTable.GetString2( 156102 ) + yearPart, patentePart,
						isPrimary ? "" : StringTable.GetString2( 298257 )
					) );
			}
		}

		/// <summary>
		/// For each part node, checks its identifier against Table13 and requires a positive unit
		/// value. It also requires the stated amount to fall within the range that quantity times
		/// unit value can reach, given the decimals each was written with. It then validates the
		/// part's customs data.
		/// </summary>
		private void ValidatePartes(XmlNode node)
		{
			// Tiny offset that keeps each upper factor just below its exact half-step limit, so a
			// value sitting exactly on the boundary is not counted as inside.
			decimal epsilon = Convert.ToDecimal( Math.Pow( 10, -12 ) );

			foreach ( XmlNode item in
				node.SelectNodes( StringTable.GetString2( 296697 ), this.namespaceManager ) )
			{
				string id = item.Attributes[ StringTable.GetString2( 112184 ) ].Value;

				string quantityText = item.Attributes[ StringTable.GetString2( 112211 ) ].Value;
				decimal quantity = Convert.ToDecimal( item.Attributes[ StringTable.GetString2( 112211 ) ].Value );

				// The tolerance is 10 to the minus GetSecondPartLength of the text. A length of 1
				// gives 0.1, so a quantity of 2.5 stands for anything within 2.45 to 2.55.
				int quantityDigits = GetSecondPartLength( quantityText );
				decimal quantityTolerance = Convert.ToDecimal( Math.Pow( 10, quantityDigits * -1 ) );

				string priceText = null;
				decimal price;

				int priceDigits = 0;
				decimal lowerBound = new decimal();
				decimal upperBound = new decimal();
				decimal priceTolerance = new decimal();

				int amountDigits = 0;

				// The bounds are computed only when both the unit value and the amount attributes
				// exist. Otherwise they stay zero, which matters nowhere, because the range check
				// below runs only under the same two conditions.
				if ( item.Attributes[ StringTable.GetString2( 112251 ) ] != null
					&& item.Attributes[ StringTable.GetString2( 112152 ) ] != null )
				{
					amountDigits = GetSecondPartLength( item.Attributes[ StringTable.GetString2( 112152 ) ].Value );

					priceText = item.Attributes[ StringTable.GetString2( 112251 ) ].Value;
					price = Convert.ToDecimal( priceText );
					priceDigits = GetSecondPartLength( priceText );
					priceTolerance = Convert.ToDecimal( Math.Pow( 10, priceDigits * -1 ) );

					// Worked example: quantity 2.5 (tolerance 0.1) and unit value 10.25 (tolerance
					// 0.01) give 2.45 × 10.245 = 25.10025. TruncateDecimal then cuts this to the
					// amount's digit count.
					lowerBound = TruncateDecimal( ( quantity - quantityTolerance / 2 ) *
					    ( price - priceTolerance / 2 ), amountDigits );

					// Same example: (2.55 − 1e-12) × (10.255 − 1e-12) is just under 26.15025,
					// which CeilingDecimal then raises to the amount's digit count.
					upperBound = CeilingDecimal( ( quantity + quantityTolerance / 2 - epsilon ) *
					    ( price + priceTolerance / 2 - epsilon ), amountDigits );
				}

				if ( this.checker
					.RecordExists( CatalogRepository.CatalogTable.Table13, id ) == false )
					this.report += BuildLabel( StringTable.GetString2( 336170 ), string.Format(
						StringTable.GetString2( 296741 ), id
					) );

				// The attribute is parsed again here, so this check runs even when no amount is
				// present.
				if ( item.Attributes[ StringTable.GetString2( 112251 ) ] != null
					&& Convert.ToDecimal( item.Attributes[ StringTable.GetString2( 112251 ) ].Value ) <= 0 )
					this.report += BuildLabel( StringTable.GetString2( 336189 ), string.Format(
						StringTable.GetString2( 296930 ), item.Attributes[ StringTable.GetString2( 112251 ) ].Value
					) );

				if ( item.Attributes[ StringTable.GetString2( 112152 ) ] != null )
				{
					// An amount with no unit value cannot be range-checked, so it gets its own
					// message with an empty argument.
					if ( item.Attributes[ StringTable.GetString2( 112251 ) ] == null )
					{
						this.report += BuildLabel( StringTable.GetString2( 320507 ), string.Format(
						    StringTable.GetString2( 336208 ), ""
						) );
					}
					else
					{
						if ( lowerBound > Convert.ToDecimal( item.Attributes[ StringTable.GetString2( 112152 ) ].Value )
							|| Convert.ToDecimal( item.Attributes[ StringTable.GetString2( 112152 ) ].Value ) > upperBound )
						{
							this.report += BuildLabel( StringTable.GetString2( 336418 ), string.Format(
								StringTable.GetString2( 297081 ), item.Attributes[ StringTable.GetString2( 112152 ) ].Value, lowerBound, upperBound
							) );
						}
					}
				}
				// Customs data of each part is checked with isPrimary false, which selects the
				// part-level labels and suffixes.
				ValidateInformacionAduanera( item, false );
			}
		}

		/// <summary>
		/// Checks the document-level tax node and its two total attributes. Each total must respect
		/// the currency's decimals, needs at least one matching child counted by XPath, and must
		/// equal the rounded XPath sum of those children.
		/// </summary>
		private void ValidateImpuestos()
		{
			// In these three modes any node from either XPath is itself an error, and the message
			// names the kind through GetKindName. Processing still continues below.
			if ( this.mode == ReportKind.Default ||
				this.mode == ReportKind.SSP_PL_Contracting ||
				this.mode == ReportKind.SSP_PL_AdhocPayment )
			{
				int primaryCount = document
					.DocumentElement.SelectNodes( StringTable.GetString2( 283490 ), namespaceManager ).Count;
				int secondaryCount = document
					.DocumentElement.SelectNodes( StringTable.GetString2( 283555 ), namespaceManager ).Count;

				if ( primaryCount > 0 || secondaryCount > 0 )
					this.report += BuildLabel( StringTable.GetString2( 336437 ), string.Format(
					    StringTable.GetString2( 283697 ),
					    GetKindName()
					) );
			}

			// Everything after this, including ValidateRetenciones and ValidateTraslados, runs
			// only when exactly one such node exists. ValidateRetenciones dereferences that node
			// without a null check.
			if ( document.DocumentElement.SelectNodes( StringTable.GetString2( 283490 ), namespaceManager ).Count != 1 )
				return;

			XmlNode root = document.SelectSingleNode( StringTable.GetString2( 283490 ), namespaceManager );

			decimal firstTotal = 0;
			decimal secondTotal = 0;

			int secondCount = 0;
			int firstCount = 0;
			object result;

			// An XElement copy is needed because XPathEvaluate, which returns count and sum
			// results as objects, works on LINQ nodes.
			XElement element = XElementConverter.ToXElement( root );

			if ( root.Attributes[ StringTable.GetString2( 111976 ) ] != null )
			{
				if ( !IsSecondPartWithinPrecision( root.Attributes[ StringTable.GetString2( 111976 ) ].Value ) )
					this.report += BuildLabel( StringTable.GetString2( 336456 ), string.Format(
					    StringTable.GetString2( 283898 ),
					    root.Attributes[ StringTable.GetString2( 111976 ) ].Value, this.currency, this.currencyDecimals
					) );

				result = element.XPathEvaluate( StringTable.GetString2( 284150 ), namespaceManager );
				// A null result is read as a count of zero and reported the same way as an empty
				// count.
				firstCount = null != result ? Convert.ToInt32( result ) : 0;
				if ( 0 == firstCount )
					this.report += BuildLabel( StringTable.GetString2( 336475 ), string.Format(
					    StringTable.GetString2( 284250 ),
					    root.Attributes[ StringTable.GetString2( 111976 ) ].Value
					) );
				else
				{
					result = element.XPathEvaluate( StringTable.GetString2( 284534 ), namespaceManager );
					firstTotal = null != result ? Convert.ToDecimal( result ) : new decimal();
					// The sum is rounded before the exact decimal comparison. For example, child
					// values 1.005 and 2 sum to 3.005, and the declared total must match
					// RoundValue of that.
					firstTotal = RoundValue( firstTotal );
					if ( Convert.ToDecimal( root.Attributes[ StringTable.GetString2( 111976 ) ].Value ) != firstTotal )
						this.report += BuildLabel( StringTable.GetString2( 336475 ), string.Format(
						    StringTable.GetString2( 284629 ),
						    root.Attributes[ StringTable.GetString2( 111976 ) ].Value, firstTotal
						) );
				}
			}

			// This mirrors the block above for the second total attribute, with its own XPath
			// expressions and labels.
			if ( root.Attributes[ StringTable.GetString2( 112023 ) ] != null )
			{
				if ( !IsSecondPartWithinPrecision( root.Attributes[ StringTable.GetString2( 112023 ) ].Value ) )
					this.report += BuildLabel( StringTable.GetString2( 336494 ), string.Format(
					    StringTable.GetString2( 284924 ),
					    root.Attributes[ StringTable.GetString2( 112023 ) ].Value, this.currency, this.currencyDecimals
					) );

				result = element.XPathEvaluate( StringTable.GetString2( 336513 ), namespaceManager );
				secondCount = null != result ? Convert.ToInt32( result ) : 0;
				if ( 0 == secondCount )
					this.report += BuildLabel( StringTable.GetString2( 336638 ), string.Format(
					    StringTable.GetString2( 285274 ),
					    root.Attributes[ StringTable.GetString2( 112023 ) ].Value
					) );
				else
				{
					result = element.XPathEvaluate( StringTable.GetString2( 285560 ), namespaceManager );
					secondTotal = null != result ? Convert.ToDecimal( result ) : new decimal();
					secondTotal = RoundValue( secondTotal );
					if ( Convert.ToDecimal( root.Attributes[ StringTable.GetString2( 112023 ) ].Value ) != secondTotal )
						this.report += BuildLabel( StringTable.GetString2( 336638 ), string.Format(
						    StringTable.GetString2( 285649 ),
						    root.Attributes[ StringTable.GetString2( 112023 ) ].Value, secondTotal
						) );
				}
			}

			// These run after the totals checks, and only when the single-node condition above
			// held.
			this.ValidateRetenciones();
			this.ValidateTraslados();
		}

		/// <summary>
		/// Checks each document-level withholding entry: the tax code must be in the catalog with
		/// the End segment, the code must appear only once, the amount must respect the currency's
		/// decimals, and the amount must equal the rounded sum of the concept-level withholdings
		/// with the same code.
		/// </summary>
		private void ValidateRetenciones()
		{
			XmlNodeList items = document
				.DocumentElement.SelectNodes( "/cfdi:Comprobante/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion", namespaceManager );

			// The single tax node is dereferenced directly. This is only reached from
			// ValidateImpuestos after it has made sure exactly one exists.
			if ( items.Count > 0
				&& document.DocumentElement.SelectSingleNode( StringTable.GetString2( 283490 ), namespaceManager ).Attributes[ StringTable.GetString2( 111976 ) ] == null )
				this.report += BuildLabel( "CFDI40205", "Debe existir el campo TotalImpuestosRetenidos cuando existe el nodo Retenciones." );

			foreach ( XmlNode item in items )
			{
				string taxCode = GetAttributeValue( item, StringTable.GetString2( 112093 ) );
				string amountText = GetAttributeValue( item, StringTable.GetString2( 112152 ) );

				if ( false == this.checker.HasSegment( taxCode, CatalogRepository.Segment.End ) )
					this.report += BuildLabel( "CFDI40206", string.Format(
					    "El valor del campo Impuesto ({0}) que corresponde a Retención no contiene un valor del catálogo c_Impuesto que admita retención.", taxCode
					) );

				// taxCode is placed inside the XPath string. Every duplicated entry adds its own
				// message, so a code that appears twice produces two messages.
				object result = linqDocument.XPathEvaluate( string.Format(
					"count(/cfdi:Comprobante/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion[@Impuesto='{0}'])", taxCode ), namespaceManager );
				if ( null != result && Convert.ToInt32( result ) > 1 )
					this.report += BuildLabel( "CFDI40207", string.Format(
					    "Debe haber sólo un registro de Retención por cada tipo de impuesto retenido, el impuesto {0} se registró {1} veces.", taxCode, result
					) );

				if ( !IsSecondPartWithinPrecision( amountText ) )
					this.report += BuildLabel( "CFDI40208", string.Format(
					    "El valor del campo Importe ({0}) que corresponde a Retención excede la cantidad de decimales que soporta la moneda {1} ({2}).", amountText, this.currency, this.currencyDecimals
					) );

				// Example: concept-level withholdings of 10.50 and 4.25 for the same code sum to
				// 14.75, so a header Importe of 14.75 passes and 14.70 is reported.
				result = linqDocument.XPathEvaluate( string.Format(
					"sum(/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/cfdi:Impuestos/cfdi:Retenciones/cfdi:Retencion[@Impuesto='{0}']/@Importe)", taxCode ), namespaceManager );
				decimal total = RoundValue( null != result ? Convert.ToDecimal( result ) : new decimal() );
				if ( Convert.ToDecimal( amountText ) != total )
					this.report += BuildLabel( "CFDI40209", string.Format(
					    "El valor del campo Importe ({0}) que corresponde a Retención no es igual a la suma de los importes de las retenciones del impuesto {1} registradas en los conceptos ({2}).", amountText, taxCode, total
					) );
			}
		}
	}
}
