/*
 * Cross-checks one XML document and returns every inconsistency it finds. It compares header and
 * summary totals with sums over line elements, looks codes up in a catalog and a repository, and
 * checks the period and the receiver and withholding combinations. The constructor checks its
 * input, builds the catalog and repository, keeps two views of the document and registers the
 * XPath prefixes. Validate then runs the checks in a fixed order, and each one appends formatted
 * messages to the shared errors string. ValidatePeriod must run before ValidateSummary and
 * ValidateTaxDetails because it sets periodYear. A missing node or attribute throws out of
 * Validate instead of becoming a message.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Xml;
using System.Xml.XPath;

namespace Validation
{
    internal sealed class PlataformasTecnologicasValidator
    {
        /// <summary>
        /// Chooses truncation (true) or rounding with midpointRounding (false) for the services
        /// total and the per-line tax amount checks. It is never assigned in this class, so it
        /// keeps its default of false.
        /// </summary>
        private bool useTruncation;

        /// <summary>
        /// The same document is held twice: as an XmlDocument for XPath queries through
        /// namespaceManager, and as an XDocument for LINQ sums.
        /// </summary>
        private XmlDocument xmlDoc;
        /// <summary>
        /// xDoc is built from xmlDoc once, in the constructor, as a separate tree, so changes made
        /// to xmlDoc afterwards do not appear in xDoc.
        /// </summary>
        private XDocument xDoc;

        /// <summary>
        /// Sets how derived totals are adjusted before comparison: Standard leaves the value as is,
        /// Legacy truncates it to 2 decimals, and Manual rounds it to 2 decimals with
        /// midpointRounding.
        /// </summary>
        private enum CalcMode
        {
            Legacy = 0,
            Manual = 1,
            Standard = 2
        } private CalcMode calcMode = CalcMode.Standard;

        /// <summary>
        /// Built by InitNamespaces; every SelectSingleNode, SelectNodes and XPathEvaluate call in
        /// this class resolves its prefixes through it.
        /// </summary>
        private XmlNamespaceManager namespaceManager;

        private TaxCatalog catalog;
        private CatalogRepository repository;

        /// <summary>
        /// Passed as the third format argument in FormatError, so each appended message ends with
        /// the platform's newline.
        /// </summary>
        internal static readonly string LineBreak = Environment.NewLine;
        /// <summary>
        /// Label naming the adjustment chosen by calcMode. It is computed once in the constructor
        /// and inserted into the fee and contribution messages.
        /// </summary>
        private string roundingLabel = "";
        /// <summary>
        /// Scratch slot for XPath results, overwritten by each evaluation. Every read converts it
        /// immediately, with null treated as 0.
        /// </summary>
        private object evalResult;
        /// <summary>
        /// Accumulates all error messages for a Validate run. An empty string after the run means
        /// the document passed.
        /// </summary>
        private string errors = "";
        /// <summary>
        /// Set by ValidatePeriod from the period node and read by ValidateLine, ValidateAllowance
        /// and ValidateRateAmount. It is 0 until ValidatePeriod runs.
        /// </summary>
        private int periodYear;
        /// <summary>
        /// These two namespace URIs are the same values InitNamespaces registers for its first two
        /// prefixes, so LINQ lookups and XPath queries refer to the same elements.
        /// </summary>
        private XNamespace documentNamespace = StringTable.GetString2(71663);
        private XNamespace componentNamespace = StringTable.GetString2(63514);

        private MidpointRounding midpointRounding = MidpointRounding.AwayFromZero;

        /// <summary>
        /// The constructor prepares state only and does not validate the document's content. The
        /// rounding argument is stored for every later RoundDecimal call.
        /// </summary>
        public PlataformasTecnologicasValidator(XmlDocument xmlDocument, string connectionString, MidpointRounding rounding = MidpointRounding.AwayFromZero)
        {
            // calcMode still holds its initializer here. The Legacy text is the same text used for
            // truncation in ValidateLine, and the other text is the one used for rounding.
            roundingLabel = calcMode == CalcMode.Standard ? StringTable.GetString2(129770) : calcMode == CalcMode.Legacy ? StringTable.GetString2(125728) : StringTable.GetString2(125707);

            midpointRounding = rounding;

            // This changes the culture of the calling thread, and the change lasts after the
            // constructor returns. From here on it governs Convert.ToDecimal, Convert.ToDateTime,
            // Decimal.Parse and string.Format for this thread.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(StringTable.GetString2(16), false);

            errors = "";

            // Short-circuit order keeps InnerXml from being read on a null document. An empty
            // document or connection string fails with a plain Exception before any catalog is
            // built.
            if (xmlDocument == null || xmlDocument.InnerXml.Length == 0 || String.IsNullOrEmpty(connectionString))
                throw new Exception(StringTable.GetString2(151796));

            // Both lookups are dated from the same root attribute, which is parsed with the
            // culture set above. If the attribute is missing, this line throws.
            catalog = new TaxCatalog(connectionString, Convert.ToDateTime(xmlDocument.DocumentElement.Attributes[StringTable.GetString2(117292)].Value));
            repository = new CatalogRepository(connectionString, Convert.ToDateTime(xmlDocument.DocumentElement.Attributes[StringTable.GetString2(117292)].Value));

            xmlDoc = xmlDocument;
            // XmlNodeReader streams the existing DOM into a new LINQ tree, so nothing needs to be
            // parsed again from text.
            xDoc = XDocument.Load(new XmlNodeReader(xmlDoc));
            // This must run last, because it needs xmlDoc.NameTable to be assigned.
            InitNamespaces();
        }

        /// <summary>
        /// Registers three prefix-to-URI pairs. The XPath strings used by the checks depend on
        /// these exact prefixes.
        /// </summary>
        private void InitNamespaces()
        {
            namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
            namespaceManager.AddNamespace(StringTable.GetString2(63351), StringTable.GetString2(71663));
            namespaceManager.AddNamespace(StringTable.GetString2(63467), StringTable.GetString2(63514));
            namespaceManager.AddNamespace(StringTable.GetString2(106934), StringTable.GetString2(107390));
        }

        /// <summary>
        /// Builds one error entry from a code and a message. When the message ends with the given
        /// suffix, TrimEnd removes every trailing period, so a text ending in two periods loses
        /// both.
        /// </summary>
        private string FormatError(string code, string message)
        {
            if (message.EndsWith(StringTable.GetString2(110087)))
                message = message.TrimEnd('.');

            return string.Format(StringTable.GetString2(122677), code, message, LineBreak);
        }

        /// <summary>
        /// Resets errors, runs the checks in order, and copies the accumulated text out through
        /// errorMessage. An exception from a malformed document leaves errorMessage unchanged.
        /// </summary>
        public bool Validate(ref string errorMessage)
        {
            errors = "";

            // The order matters: ValidatePeriod must come before ValidateSummary, whose allowance
            // checks read periodYear, and before ValidateTaxDetails.
            ValidateDocumentType();
            ValidateInvoiceType();
            ValidatePeriod();
            ValidateSummary();

            // The per-line checks run only when the details node exists. ValidateDocumentType has
            // already reported a node count other than one.
            if (xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(63679), namespaceManager) != null)
            {
                ValidateTaxDetails();
            }

            errorMessage = errors;

            return errors == "";
        }

        /// <summary>
        /// First collects every total and sum it needs, then compares each stated header attribute
        /// with its computed counterpart, then validates each line and how many distinct service
        /// types appear.
        /// </summary>
        private void ValidateTaxDetails()
        {
            XmlNode xmlNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(63679), namespaceManager);

            string periodicity = xmlNode.Attributes[StringTable.GetString2(112789)].Value;

            XElement xmlXEle = XElementConverter.ToXElement(xmlNode);

            // XPath count() and sum() give a double, which Convert.ToInt32 or Convert.ToDecimal
            // turns into a number. The null branch only guards a missing result.
            evalResult = xmlXEle.XPathEvaluate(StringTable.GetString2(122704), namespaceManager);
            int serviceCount = evalResult == null ? 0 : Convert.ToInt32(evalResult);
            decimal servicesTotalWithoutVat = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(122878)].Value);
            // Element takes only the first matching container child, while the sums below use
            // Descendants. Decimal.Parse follows the current culture, whereas the
            // (decimal)XAttribute casts below parse culture-invariantly and throw when the
            // attribute is absent.
            decimal taxableAmount = xmlXEle.Element(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Select(a => Decimal.Parse(a.Attribute(StringTable.GetString2(132529)).Value)).Sum();
            decimal totalVatTransferred = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(122965)].Value);
            // Only entries whose code attribute equals one fixed literal are added, so a line's
            // other tax entries do not count toward this total.
            decimal transferredVatSum = xmlXEle.Descendants(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Elements(componentNamespace + StringTable.GetString2(123002))
                .Where(a => (string)a.Attribute(StringTable.GetString2(112093)) == StringTable.GetString2(62341)).Select(a => (decimal)a.Attribute(StringTable.GetString2(112152))).Sum();
            evalResult = xmlXEle.XPathEvaluate(StringTable.GetString2(123065), namespaceManager);
            int transferredTaxCount = evalResult == null ? 0 : Convert.ToInt32(evalResult);
            decimal totalVatWithheld = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(123351)].Value);
            decimal totalIsrWithheld = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(123384)].Value);
            decimal vatDifference = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(123417)].Value);
            decimal platformFeeTotal = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(123466)].Value);
            decimal commissionSum = xmlXEle.Descendants(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Elements(componentNamespace + StringTable.GetString2(123515))
               .Select(a => (decimal)a.Attribute(StringTable.GetString2(112152))).Sum();
            evalResult = xmlXEle.XPathEvaluate(StringTable.GetString2(123554), namespaceManager);
            int contributionCount = evalResult == null ? 0 : Convert.ToInt32(evalResult);
            decimal contributionSum = xmlXEle.Descendants(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Elements(componentNamespace + StringTable.GetString2(123828))
                .Select(a => (decimal)a.Attribute(StringTable.GetString2(136216))).Sum();
            // These three queries run against the whole document rather than the details element,
            // so their results can include matching nodes from outside it.
            evalResult = xDoc.XPathEvaluate(StringTable.GetString2(123879), namespaceManager);
            decimal vatWithheldSum = evalResult == null ? 0 : Convert.ToDecimal(evalResult);
            evalResult = xDoc.XPathEvaluate(StringTable.GetString2(124097), namespaceManager);
            decimal isrWithheldSum = evalResult == null ? 0 : Convert.ToDecimal(evalResult);
            evalResult = xDoc.XPathEvaluate(StringTable.GetString2(124315), namespaceManager);
            int isrWithheldCount = evalResult == null ? 0 : Convert.ToInt32(evalResult);
            evalResult = xmlXEle.XPathEvaluate(StringTable.GetString2(124517), namespaceManager);
            decimal cashVatSum = evalResult == null ? 0 : Convert.ToDecimal(evalResult);
            // The same node and attribute that ValidateInvoiceType branches on. It is compared
            // with a literal further down.
            string nationality = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(124867), namespaceManager).Attributes[StringTable.GetString2(108837)].Value;

            // The periodicity value is looked up in the catalog under the Currency field.
            if (!catalog.RecordExists(TaxCatalog.CatalogField33.Currency, periodicity))
                errors += FormatError(StringTable.GetString2(124958), string.Format(StringTable.GetString2(124971), periodicity));

            // The declared service count is parsed as an integer and compared with the XPath
            // count, for example "3" against 3 matching nodes.
            if (Convert.ToInt32(xmlNode.Attributes[StringTable.GetString2(125090)].Value) != serviceCount)
                errors += FormatError(StringTable.GetString2(125105), string.Format(StringTable.GetString2(125118), xmlNode.Attributes[StringTable.GetString2(125090)].Value, serviceCount));

            // The declared subtotal must equal the sum of line prices reduced to 2 decimals. With
            // useTruncation false and AwayFromZero, a sum of 100.005 becomes 100.01; truncation
            // would give 100.00.
            if (servicesTotalWithoutVat != (useTruncation ? TruncateDecimal(taxableAmount, 2) : RoundDecimal(taxableAmount, 2, midpointRounding)))
                errors += FormatError(StringTable.GetString2(125336), string.Format(StringTable.GetString2(125349), servicesTotalWithoutVat, (useTruncation ? TruncateDecimal(taxableAmount, 2) : RoundDecimal(taxableAmount, 2, midpointRounding)), useTruncation ? StringTable.GetString2(125728) : StringTable.GetString2(125707)));

            // With transferred taxes present, the totals must match exactly. Without them, the
            // attribute's raw text must equal a fixed literal, so a numerically equal value
            // written with different digits is still reported.
            if (transferredTaxCount > 0)
            {
                if (totalVatTransferred != transferredVatSum)
                    errors += FormatError(StringTable.GetString2(125745), string.Format(StringTable.GetString2(125758), totalVatTransferred, TruncateDecimal(transferredVatSum, 2)));
            }
            else if (xmlNode.Attributes[StringTable.GetString2(122965)].Value != StringTable.GetString2(126204))
                errors += FormatError(StringTable.GetString2(125745), string.Format(StringTable.GetString2(126213), xmlNode.Attributes[StringTable.GetString2(122965)].Value));

            // The withheld-VAT check depends on the same transferredTaxCount as the block above,
            // not on a withheld count. Its fallback is again an exact text comparison.
            if (transferredTaxCount > 0)
            {
                if (totalVatWithheld != vatWithheldSum)
                    errors += FormatError(StringTable.GetString2(126647), string.Format(StringTable.GetString2(126660), xmlNode.Attributes[StringTable.GetString2(123351)].Value, vatWithheldSum));
            }
            else if (xmlNode.Attributes[StringTable.GetString2(123351)].Value != StringTable.GetString2(126204))
                errors += FormatError(StringTable.GetString2(126647), string.Format(StringTable.GetString2(127164), xmlNode.Attributes[StringTable.GetString2(123351)].Value));

            // The withheld-ISR total is checked against its sum only when at least one matching
            // node was counted. Otherwise the attribute text must equal the fixed literal.
            if (isrWithheldCount > 0)
            {
                if (totalIsrWithheld != isrWithheldSum)
                    errors += FormatError(StringTable.GetString2(127656), string.Format(StringTable.GetString2(127669), totalIsrWithheld, isrWithheldSum));
            }
            else if (xmlNode.Attributes[StringTable.GetString2(123384)].Value != StringTable.GetString2(126204))
                errors += FormatError(StringTable.GetString2(127656), string.Format(StringTable.GetString2(128135), xmlNode.Attributes[StringTable.GetString2(123384)].Value));

            // Worked example: transferred 160, cash 10, withheld 100 gives an expected difference
            // of 50, which calcMode may then truncate or round to 2 decimals.
            decimal expectedVatDifference = totalVatTransferred - cashVatSum - totalVatWithheld;
            expectedVatDifference = calcMode == CalcMode.Standard ? expectedVatDifference : calcMode == CalcMode.Legacy ? TruncateDecimal(expectedVatDifference, 2) : RoundDecimal(expectedVatDifference, 2, midpointRounding);

            if (vatDifference != expectedVatDifference)
                errors += FormatError(StringTable.GetString2(128589), string.Format(StringTable.GetString2(128602), vatDifference, totalVatTransferred, cashVatSum, totalVatWithheld, expectedVatDifference));

            // This check is independent of the arithmetic above. For the matching value of
            // nationality, the difference attribute's text must equal the fixed literal.
            if (nationality == StringTable.GetString2(65740) && (xmlNode.Attributes[StringTable.GetString2(123417)].Value != StringTable.GetString2(126204)))
                errors += FormatError(StringTable.GetString2(129256), string.Format(StringTable.GetString2(129269), xmlNode.Attributes[StringTable.GetString2(123417)].Value));

            // The declared fee total must equal the sum of the commission entries after the
            // calcMode adjustment. roundingLabel in the message names that adjustment.
            decimal expectedPlatformFee = calcMode == CalcMode.Standard ? commissionSum : calcMode == CalcMode.Legacy ? TruncateDecimal(commissionSum, 2) : RoundDecimal(commissionSum, 2, midpointRounding);

            if (platformFeeTotal != expectedPlatformFee)
                errors += FormatError(StringTable.GetString2(129439), string.Format(StringTable.GetString2(129452), platformFeeTotal, expectedPlatformFee, roundingLabel));

            // Contribution elements and the contribution total attribute must appear together.
            // Having elements without the attribute, or the attribute without elements, each
            // produces a message.
            if (contributionCount > 0)
            {
                if (xmlNode.Attributes[StringTable.GetString2(129787)] == null)
                    errors += FormatError(StringTable.GetString2(129854), string.Format(StringTable.GetString2(129867), contributionCount));
                else
                {
                    // The sum is adjusted only in this branch, just before the comparison. In
                    // Legacy mode, for example, 12.349 becomes 12.34.
                    contributionSum = calcMode == CalcMode.Standard ? contributionSum : calcMode == CalcMode.Legacy ? TruncateDecimal(contributionSum, 2) : RoundDecimal(contributionSum, 2, midpointRounding);

                    if (Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(129787)].Value) != contributionSum)
                        errors += FormatError(StringTable.GetString2(129854), string.Format(StringTable.GetString2(130617), xmlNode.Attributes[StringTable.GetString2(129787)].Value, contributionSum, roundingLabel));
                }
            }
            else if (xmlNode.Attributes[StringTable.GetString2(129787)] != null)
                errors += FormatError(StringTable.GetString2(129854), string.Format(StringTable.GetString2(131201), ""));

            // Each line adds its service type once, so a document whose lines share one type
            // leaves a single entry.
            List<string> serviceTypes = new List<string>();
            // Every child of the details node's first child is treated as one line and read for
            // its attributes.
            foreach (XmlNode item in xmlNode.FirstChild.ChildNodes)
            {
                ValidateLine(item, ref serviceTypes);
            }

            // Two or more distinct service types across the lines give one message, listing them
            // with the string-table separator.
            if (serviceTypes.Count > 1)
                errors += FormatError(StringTable.GetString2(131951), string.Format(StringTable.GetString2(131964), string.Join(StringTable.GetString2(132180), serviceTypes.ToArray())));
        }

        /// <summary>
        /// Validates one line. It records the line's service type in the shared list and appends
        /// any messages to errors. A missing required attribute throws.
        /// </summary>
        private void ValidateLine(XmlNode line, ref List<string> serviceTypes)
        {
            XmlNode taxtypecode_Node = line[StringTable.GetString2(132185)];
            XmlNode item_N = line[StringTable.GetString2(132296)];
            DateTime serviceDate = Convert.ToDateTime(line.Attributes[StringTable.GetString2(132395)].Value);
            // The period months are read from the document again for each line, from the node that
            // ValidatePeriod reads.
            int monthFrom = Convert.ToInt32(xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(132414), namespaceManager).Attributes[StringTable.GetString2(132503)].Value);
            int monthTo = Convert.ToInt32(xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(132414), namespaceManager).Attributes[StringTable.GetString2(132516)].Value);
            decimal priceWithoutVat = Convert.ToDecimal(line.Attributes[StringTable.GetString2(132529)].Value);
            decimal taxBase = 0;

            // taxBase stays 0 when the line has no tax child. Every later use of taxBase is
            // guarded by the same null check.
            if (taxtypecode_Node != null)
                taxBase = Convert.ToDecimal(taxtypecode_Node.Attributes[StringTable.GetString2(112427)].Value);

            if (!catalog.RecordExists(TaxCatalog.CatalogField33.TaxType, line.Attributes[StringTable.GetString2(132562)].Value))
                errors += FormatError(StringTable.GetString2(132589), string.Format(StringTable.GetString2(132602), line.Attributes[StringTable.GetString2(132562)].Value));

            if (!catalog.RecordExists(TaxCatalog.CatalogField33.TaxName, line.Attributes[StringTable.GetString2(132836)].Value))
                errors += FormatError(StringTable.GetString2(132857), string.Format(StringTable.GetString2(132870), line.Attributes[StringTable.GetString2(132836)].Value));

            // The list is mutated in place, and Contains keeps its entries distinct.
            if (!serviceTypes.Contains(line.Attributes[StringTable.GetString2(132836)].Value))
                serviceTypes.Add(line.Attributes[StringTable.GetString2(132836)].Value);

            // If the catalog defines sub-codes for this service type, the sub-code attribute is
            // required and must belong to that type. Otherwise the attribute must be absent.
            if (catalog.HasSubCodes(line.Attributes[StringTable.GetString2(132836)].Value))
            {
                if (line.Attributes[StringTable.GetString2(133076)] == null)
                    errors += FormatError(StringTable.GetString2(133097), string.Format(StringTable.GetString2(133110), line.Attributes[StringTable.GetString2(132836)].Value));
                else if (!catalog.SubCodeExists(line.Attributes[StringTable.GetString2(132836)].Value, line.Attributes[StringTable.GetString2(133076)].Value))
                    errors += FormatError(StringTable.GetString2(133097), string.Format(StringTable.GetString2(133386), line.Attributes[StringTable.GetString2(133076)].Value, line.Attributes[StringTable.GetString2(132836)].Value));
            }
            else if (line.Attributes[StringTable.GetString2(133076)] != null)
                errors += FormatError(StringTable.GetString2(133097), string.Format(StringTable.GetString2(133634), line.Attributes[StringTable.GetString2(133076)].Value, line.Attributes[StringTable.GetString2(132836)].Value));

            // Either of two fixed values in this optional attribute is rejected. An absent
            // attribute passes.
            if (line.Attributes[StringTable.GetString2(133928)] != null && (line.Attributes[StringTable.GetString2(133928)].Value == StringTable.GetString2(133969) || line.Attributes[StringTable.GetString2(133928)].Value == StringTable.GetString2(133996)))
                errors += FormatError(StringTable.GetString2(134023), string.Format(StringTable.GetString2(134036), line.Attributes[StringTable.GetString2(133928)].Value));

            // The service date must fall in the declared month and year. For example, 2021-03-15
            // passes for months 3 to 3 in 2021, but fails for months 3 to 4, because its month
            // must equal both bounds.
            if (serviceDate.Month != monthFrom || serviceDate.Month != monthTo || serviceDate.Year != periodYear)
                errors += FormatError(StringTable.GetString2(134312), string.Format(StringTable.GetString2(134325), line.Attributes[StringTable.GetString2(132395)].Value, periodYear, monthFrom, monthTo));

            // Lines with this tax-type literal must not carry the tax child, and every other line
            // must carry it. Both cases produce the same message.
            if (line.Attributes[StringTable.GetString2(132562)].Value == StringTable.GetString2(134683))
            {
                if (taxtypecode_Node != null)
                    errors += FormatError(StringTable.GetString2(134688), string.Format(StringTable.GetString2(134701), ""));
            }
            else if (taxtypecode_Node == null)
                errors += FormatError(StringTable.GetString2(134688), string.Format(StringTable.GetString2(134701), ""));

            // The tax child's base must equal the line's price exactly, with no rounding applied.
            if (taxtypecode_Node != null && taxBase != priceWithoutVat)
                errors += FormatError(StringTable.GetString2(135061), string.Format(StringTable.GetString2(135074), taxBase, priceWithoutVat));

            if (taxtypecode_Node != null)
            {
                decimal item_Taxamount = 0;
                string roundingText = "";
                if (useTruncation)
                {
                    // The expected amount is base times rate kept to 6 decimals. For example, 100
                    // × 0.16 gives 16.000000, which must match the stated amount exactly as a
                    // decimal.
                    item_Taxamount = TruncateDecimal(taxBase * Convert.ToDecimal(taxtypecode_Node.Attributes[StringTable.GetString2(135340)].Value), 6);
                    roundingText = StringTable.GetString2(125728);
                }
                else
                {
                    item_Taxamount = RoundDecimal(taxBase * Convert.ToDecimal(taxtypecode_Node.Attributes[StringTable.GetString2(135340)].Value), 6, midpointRounding);
                    roundingText = StringTable.GetString2(125707);
                }

                if (Convert.ToDecimal(taxtypecode_Node.Attributes[StringTable.GetString2(112152)].Value) != item_Taxamount)
                    errors += FormatError(StringTable.GetString2(135359), string.Format(StringTable.GetString2(135372), taxtypecode_Node.Attributes[StringTable.GetString2(112152)].Value, item_Taxamount, roundingText));
            }

            // The optional item child must use a catalog unit, and its value must be strictly
            // greater than 1.00, so exactly 1.00 is reported.
            if (item_N != null)
            {
                if (!catalog.RecordExists(TaxCatalog.CatalogField33.Unit, item_N.Attributes[StringTable.GetString2(135900)].Value))
                    errors += FormatError(StringTable.GetString2(135961), string.Format(StringTable.GetString2(135974), item_N.Attributes[StringTable.GetString2(135900)].Value));

                if (Convert.ToDecimal(item_N.Attributes[StringTable.GetString2(136216)].Value) <= 1.00M)
                    errors += FormatError(StringTable.GetString2(136237), string.Format(StringTable.GetString2(136250), item_N.Attributes[StringTable.GetString2(136216)].Value));
            }

            // The second child follows the same presence rule as the tax child, keyed on the same
            // tax-type literal. When present, its amount must be strictly positive.
            if (line.Attributes[StringTable.GetString2(132562)].Value == StringTable.GetString2(134683))
            {
                if (line[StringTable.GetString2(136361)] != null)
                    errors += FormatError(StringTable.GetString2(136448), string.Format(StringTable.GetString2(136461), ""));
            }
            else if (line[StringTable.GetString2(136361)] == null)
                errors += FormatError(StringTable.GetString2(136448), string.Format(StringTable.GetString2(136777), line.Attributes[StringTable.GetString2(132562)].Value));

            if (line[StringTable.GetString2(136361)] != null && Convert.ToDecimal(line[StringTable.GetString2(136361)].Attributes[StringTable.GetString2(112152)].Value) <= 0)
                errors += FormatError(StringTable.GetString2(137135), string.Format(StringTable.GetString2(137148), line[StringTable.GetString2(136361)].Attributes[StringTable.GetString2(112152)].Value));
        }

        /// <summary>
        /// Returns the last day of the given month at midnight, because the time of day is dropped.
        /// For example, 2024-02-10 14:00 gives 2024-02-29 00:00.
        /// </summary>
        public DateTime GetMonthEnd(DateTime date)
        {
            return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
        }

        /// <summary>
        /// Checks the summary node's totals against the details node and the document's tax
        /// elements, checks the withholding counts, and then validates each summary child as an
        /// allowance.
        /// </summary>
        private void ValidateSummary()
        {
            XmlNode xmlNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(137316), namespaceManager);
            decimal monetaryAmount = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(108925)].Value);
            decimal taxedTotal = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(137405)].Value);
            string exemptTotal = xmlNode.Attributes[StringTable.GetString2(137430)].Value;
            decimal headerTaxAmount = Convert.ToDecimal(xmlNode.Attributes[StringTable.GetString2(137457)].Value);
            XmlNode platformNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(63679), namespaceManager);
            // When the details node is missing, the null-conditional chain yields null and
            // Convert.ToDecimal returns 0. When the node exists without the attribute, the line
            // throws.
            decimal servicesTotalWithoutVat = Convert.ToDecimal(platformNode?.Attributes[StringTable.GetString2(122878)].Value);
            var headerTaxAmount_Control = xDoc.Element(documentNamespace + StringTable.GetString2(108960)).Element(documentNamespace + StringTable.GetString2(108910)).Elements(documentNamespace + StringTable.GetString2(137480)).Select(a => Decimal.Parse(a.Attribute(StringTable.GetString2(140859)).Value)).Sum();
            // The same XPath template is filled with the two withholding codes that
            // ValidateAllowance compares against, which gives one count per code.
            evalResult = xDoc.XPathEvaluate(string.Format(StringTable.GetString2(137505), StringTable.GetString2(67438)), namespaceManager);
            int isrWithheldCount = evalResult == null ? 0 : Convert.ToInt32(evalResult);
            evalResult = xDoc.XPathEvaluate(string.Format(StringTable.GetString2(137505), StringTable.GetString2(67445)), namespaceManager);
            int vatWithheldCount = evalResult == null ? 0 : Convert.ToInt32(evalResult);
            string issuerRfc = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(137705), namespaceManager).Attributes[StringTable.GetString2(108828)].Value;
            decimal transferredVatSum = 0;
            // The LINQ chain below throws if any step is missing, so it runs only when the count
            // shows at least one node exists.
            int transferredTaxCount = xmlDoc.DocumentElement.SelectNodes(StringTable.GetString2(137794), namespaceManager).Count;
            if (transferredTaxCount > 0)
                transferredVatSum = xDoc.Element(documentNamespace + StringTable.GetString2(108960)).Element(documentNamespace + StringTable.GetString2(107506)).Element(componentNamespace + StringTable.GetString2(138274)).Element(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Elements(componentNamespace + StringTable.GetString2(123002)).Select(a => Decimal.Parse(a.Attribute(StringTable.GetString2(112152)).Value)).Sum();

            bool foreignReceiverWithTaxId;
            // The flag is true only when exactly one such node exists and it carries the tax-id
            // attribute.
            if (xmlDoc.DocumentElement.SelectNodes(StringTable.GetString2(138339), namespaceManager).Count == 1 && xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(138339), namespaceManager).Attributes[StringTable.GetString2(108883)] != null)
                foreignReceiverWithTaxId = true;
            else
                foreignReceiverWithTaxId = false;

            // Without a details node, servicesTotalWithoutVat is 0, so any nonzero summary amount
            // is reported here.
            if (monetaryAmount != servicesTotalWithoutVat)
                errors += FormatError(StringTable.GetString2(138477), string.Format(StringTable.GetString2(138490), monetaryAmount, servicesTotalWithoutVat));

            if (taxedTotal != monetaryAmount)
                errors += FormatError(StringTable.GetString2(138722), string.Format(StringTable.GetString2(138735), taxedTotal, monetaryAmount));

            // The exempt total is compared as text with the fixed literal, not as a number.
            if (!exemptTotal.Equals(StringTable.GetString2(126204)))
                errors += FormatError(StringTable.GetString2(138937), string.Format(StringTable.GetString2(138950), exemptTotal));

            if (headerTaxAmount != headerTaxAmount_Control)
                errors += FormatError(StringTable.GetString2(139077), string.Format(StringTable.GetString2(139090), headerTaxAmount, headerTaxAmount_Control));

            // Only issuer identifiers exactly 13 characters long are restricted, and for them any
            // count of the first withholding code is reported.
            if (issuerRfc.Length == 13 && isrWithheldCount != 0)
                errors += FormatError(StringTable.GetString2(139328), string.Format(StringTable.GetString2(139341), isrWithheldCount));

            // A count of 0 is an error when transferred VAT is positive, and a count of 1 is an
            // error when it is zero. Counts above 1 are reported by the check that follows.
            switch (vatWithheldCount)
            {
                case 0:
                    if (transferredVatSum > 0)
                        errors += FormatError(StringTable.GetString2(139669), string.Format(StringTable.GetString2(139682), vatWithheldCount));

                    break;
                case 1:
                    if (transferredVatSum == 0)
                        errors += FormatError(StringTable.GetString2(140052), string.Format(StringTable.GetString2(140065), vatWithheldCount));
                    break;
                default:
                    break;
            }

            // Each withholding code may appear at most once. For example, counts of 0 and 2 give
            // one message quoting both.
            if (isrWithheldCount > 1 || vatWithheldCount > 1)
                errors += FormatError(StringTable.GetString2(140451), string.Format(StringTable.GetString2(140464), isrWithheldCount, vatWithheldCount));

            // When the flag is set, exactly one withholding of the second code is required.
            if (foreignReceiverWithTaxId && vatWithheldCount != 1)
                errors += FormatError(StringTable.GetString2(140672), string.Format(StringTable.GetString2(140685), vatWithheldCount));

            // This loop walks the summary node's own children, not the details lines, and is
            // skipped entirely when there is no details node.
            if (platformNode != null)
                foreach (XmlNode item in xmlNode.ChildNodes)
                {
                    ValidateAllowance(item, monetaryAmount);
                }
        }

        /// <summary>
        /// Recomputes the expected values for one allowance from the details lines and the receiver
        /// data, then runs several independent rule groups. One allowance can therefore produce
        /// several messages.
        /// </summary>
        private void ValidateAllowance(XmlNode allowanceNode, decimal summaryAmount)
        {
            decimal monetaryAmount;
            monetaryAmount = new decimal();
            // Every rule below compares allowPrice or monetaryAmount with a value truncated toward
            // zero to 2 decimals.
            decimal allowPrice = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(140859)].Value);

            XmlNode platformNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(63679), namespaceManager);
            XElement platformElement = XElementConverter.ToXElement(platformNode);
            // cashServicesPriceSum adds the prices of lines whose tax type equals the fixed
            // literal. nonCashVatSum adds the transferred-tax amounts of all other lines.
            decimal cashServicesPriceSum = platformElement.Descendants(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926))
               .Where(a => (string)a.Attribute(StringTable.GetString2(132562)) == StringTable.GetString2(62336)).Select(a => (decimal)a.Attribute(StringTable.GetString2(132529))).Sum();
            decimal nonCashVatSum = platformElement.Descendants(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Where(a => (string)a.Attribute(StringTable.GetString2(132562)) != StringTable.GetString2(62336)).Elements(componentNamespace + StringTable.GetString2(123002))
                .Select(a => (decimal)a.Attribute(StringTable.GetString2(112152))).Sum();

            IEnumerable<string> serviceTypes = platformElement.Element(componentNamespace + StringTable.GetString2(122907)).Elements(componentNamespace + StringTable.GetString2(122926)).Select(a => a.Attribute(StringTable.GetString2(132836)).Value);
            // Only the first line's service type is used, and it is null when there are no lines.
            // ValidateTaxDetails reports documents that have more than one type.
            string serviceType = serviceTypes.FirstOrDefault();

            string receiverRfc = "";
            string receiverTaxId = "";
            // Both receiver values stay empty when their node is missing. The rules below treat an
            // empty value as "not present".
            XmlNode nationalNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(140876), namespaceManager);
            if (nationalNode != null)
                receiverRfc = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(140876), namespaceManager).Attributes[StringTable.GetString2(108869)].Value;
            XmlNode foreignNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(138339), namespaceManager);
            if (foreignNode != null)
                receiverTaxId = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(138339), namespaceManager).Attributes[StringTable.GetString2(108883)].Value;

            // First code: the amount must be the summary amount minus cash prices, for example
            // 1000 - 200 = 800.00. Second code: the amount must be the non-cash VAT sum truncated.
            if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141033)] != null)
            {
                monetaryAmount = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(141033)].Value);
                string withheldTax = allowanceNode.Attributes[StringTable.GetString2(141010)].Value;
                if (withheldTax == StringTable.GetString2(67438))
                {
                    if (monetaryAmount != TruncateDecimal(summaryAmount - cashServicesPriceSum, 2))
                        errors += FormatError(StringTable.GetString2(141048), string.Format(StringTable.GetString2(141061), monetaryAmount, TruncateDecimal(summaryAmount - cashServicesPriceSum, 2)));
                }
                else if (withheldTax == StringTable.GetString2(67445))
                {
                    if (monetaryAmount != TruncateDecimal(nonCashVatSum, 2))
                        errors += FormatError(StringTable.GetString2(141657), string.Format(StringTable.GetString2(141670), monetaryAmount, TruncateDecimal(nonCashVatSum, 2)));
                }
            }

            // For the second code, when the receiver identifier is present and not the fixed
            // literal, the price must be half the amount. For example, 33.33 × 0.50 = 16.665,
            // which truncates to 16.66.
            if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141033)] != null && allowanceNode.Attributes[StringTable.GetString2(141010)].Value == StringTable.GetString2(67445) && !String.IsNullOrEmpty(receiverRfc) && receiverRfc != StringTable.GetString2(133969))
            {
                monetaryAmount = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(141033)].Value);
                if (allowPrice != TruncateDecimal(monetaryAmount * 0.50M, 2))
                    errors += FormatError(StringTable.GetString2(142270), string.Format(StringTable.GetString2(142283), allowPrice, TruncateDecimal(monetaryAmount * 0.50M, 2), receiverRfc));
            }

            // For the first code, the rate comes from the repository by service type and period
            // year. When the repository returns no rate, no comparison is made, but a missing
            // amount attribute is still reported.
            if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141010)].Value == StringTable.GetString2(67438) && !String.IsNullOrEmpty(serviceType))
            {
                if (allowanceNode.Attributes[StringTable.GetString2(141033)] == null)
                    errors += FormatError(StringTable.GetString2(142709), string.Format(StringTable.GetString2(142722), allowPrice, serviceType, periodYear));
                else
                {
                    monetaryAmount = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(141033)].Value);
                    decimal? optionalRate = repository.GetIsrRetentionRate(serviceType, periodYear.ToString());
                    if (optionalRate.HasValue && allowPrice != TruncateDecimal(monetaryAmount * optionalRate.Value, 2))
                        errors += FormatError(StringTable.GetString2(142709), string.Format(StringTable.GetString2(143478), allowPrice, monetaryAmount, optionalRate, serviceType, periodYear));
                }
            }

            // When the receiver identifier equals the fixed literal, the second code requires a
            // price equal to the amount, and the first code requires 20 % of it. For example, 1000
            // gives 200.00.
            if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141033)] != null)
            {
                monetaryAmount = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(141033)].Value);
                string withheldTax = allowanceNode.Attributes[StringTable.GetString2(141010)].Value;
                if (withheldTax == StringTable.GetString2(67445))
                {
                    if (receiverRfc == StringTable.GetString2(133969) && allowPrice != TruncateDecimal(monetaryAmount, 2))
                        errors += FormatError(StringTable.GetString2(144244), string.Format(StringTable.GetString2(144257), allowPrice, TruncateDecimal(monetaryAmount, 2)));
                }
                else if (withheldTax == StringTable.GetString2(67438))
                {
                    if (receiverRfc == StringTable.GetString2(133969) && allowPrice != TruncateDecimal(monetaryAmount * 0.20M, 2))
                        errors += FormatError(StringTable.GetString2(144637), string.Format(StringTable.GetString2(144650), allowPrice, TruncateDecimal(monetaryAmount * 0.20M, 2)));
                }
            }

            // With a foreign tax id and one of three service types, either code requires the price
            // to equal the truncated amount.
            if (!String.IsNullOrEmpty(receiverTaxId) && (serviceType == StringTable.GetString2(145056) || serviceType == StringTable.GetString2(145061) || serviceType == StringTable.GetString2(134683)))
            {
                if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141010)].Value == StringTable.GetString2(67445) && allowanceNode.Attributes[StringTable.GetString2(141033)] != null)
                {
                    monetaryAmount = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(141033)].Value);
                    if (allowPrice != TruncateDecimal(monetaryAmount, 2))
                        errors += FormatError(StringTable.GetString2(145066), string.Format(StringTable.GetString2(145079), allowPrice, TruncateDecimal(monetaryAmount, 2)));
                }
                else if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141010)].Value == StringTable.GetString2(67438) && allowanceNode.Attributes[StringTable.GetString2(141033)] != null)
                {
                    monetaryAmount = Convert.ToDecimal(allowanceNode.Attributes[StringTable.GetString2(141033)].Value);
                    if (allowPrice != TruncateDecimal(monetaryAmount, 2))
                        errors += FormatError(StringTable.GetString2(145363), StringTable.GetString2(145376));
                }
            }

            // The first code is rejected for an empty service type or any of the same three types,
            // and also whenever a foreign tax id is present.
            if (allowanceNode.Attributes[StringTable.GetString2(141010)] != null && allowanceNode.Attributes[StringTable.GetString2(141010)].Value == StringTable.GetString2(67438))
            {
                if (string.IsNullOrEmpty(serviceType) || serviceType == StringTable.GetString2(145056) || serviceType == StringTable.GetString2(145061) || serviceType == StringTable.GetString2(134683))
                    errors += FormatError(StringTable.GetString2(125105), string.Format(StringTable.GetString2(145522), serviceType));

                if (!string.IsNullOrEmpty(receiverTaxId))
                    errors += FormatError(StringTable.GetString2(145656), string.Format(StringTable.GetString2(145669), receiverTaxId));
            }
        }

        /// <summary>
        /// Checks that an amount equals base × rate truncated to 2 decimals. The rate is looked up
        /// in the catalog by code, or by document date when rateCode is the fixed literal.
        /// </summary>
        private void ValidateRateAmount(decimal amount, string rateCode, decimal baseAmount, string taxName)
        {
            // rate is filled through ref by the catalog lookup. A failed lookup gives the "not
            // found" message instead of a comparison.
            decimal rate = 0;
            if (rateCode != StringTable.GetString2(145776))
            {
                if (catalog.TryGetRate(baseAmount, rateCode, periodYear, taxName, ref rate))
                {
                    decimal expectedAmount = TruncateDecimal(baseAmount * rate, 2);
                    if (amount != expectedAmount)
                        errors += FormatError(StringTable.GetString2(142709), string.Format(StringTable.GetString2(145781), amount, taxName, rateCode, expectedAmount, baseAmount, rate));
                }
                else
                    errors += FormatError(StringTable.GetString2(142709), string.Format(StringTable.GetString2(147083), ""));
                // The return keeps coded lookups from falling through to the date-based lookup
                // below.
                return;
            }

            string documentDate = "";
            if (xmlDoc.DocumentElement.HasAttribute(StringTable.GetString2(148277)))
                documentDate = xmlDoc.DocumentElement.Attributes[StringTable.GetString2(148277)].Value;

            // An absent date attribute leaves an empty string, which is passed to the format check
            // like any other value.
            if (!DateFormatValidator.IsValid(documentDate))
            {
                errors += FormatError(StringTable.GetString2(145066), string.Format(StringTable.GetString2(148294), documentDate));
                return;
            }

            // The two separator strings are removed so the date can be parsed as one integer.
            // Convert.ToInt32 throws if anything non-numeric remains.
            int dateNumber = Convert.ToInt32(documentDate.Replace(StringTable.GetString2(15699), "").Replace(StringTable.GetString2(148608), ""));
            if (catalog.TryGetRateForDate(baseAmount, periodYear, dateNumber, taxName, ref rate))
            {
                decimal expectedAmount = TruncateDecimal(baseAmount * rate, 2);
                if (amount != expectedAmount)
                    errors += FormatError(StringTable.GetString2(142709), string.Format(StringTable.GetString2(148611), amount, dateNumber, expectedAmount, baseAmount, rate));
            }
            else
                errors += FormatError(StringTable.GetString2(142709), string.Format(StringTable.GetString2(147083), ""));
        }

        /// <summary>
        /// Reads the period, stores periodYear for the later checks, and requires a single-month
        /// period within the allowed year range.
        /// </summary>
        private void ValidatePeriod()
        {
            XmlNode periodNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(132414), namespaceManager);
            int monthFrom = Convert.ToInt32(periodNode.Attributes[StringTable.GetString2(132503)].Value);
            int monthTo = Convert.ToInt32(periodNode.Attributes[StringTable.GetString2(132516)].Value);
            periodYear = Convert.ToInt32(periodNode.Attributes[StringTable.GetString2(149901)].Value);

            if (monthTo != monthFrom)
                errors += FormatError(StringTable.GetString2(149920), string.Format(StringTable.GetString2(149933), monthTo, monthFrom));

            int documentYear = Convert.ToDateTime(xmlDoc.DocumentElement.Attributes[StringTable.GetString2(117292)].Value).Year;
            // The year must be greater than 2018 and no later than the year of the document date.
            // For example, period 2022 with a document dated 2021 is reported.
            if (periodYear <= 2018 || periodYear > documentYear)
                errors += FormatError(StringTable.GetString2(150091), string.Format(StringTable.GetString2(150104), periodYear, documentYear));
        }

        /// <summary>
        /// Branches on the same attribute that ValidateTaxDetails reads as nationality. One branch
        /// rejects a fixed identifier value, and the other requires a non-empty tax-id attribute.
        /// </summary>
        private void ValidateInvoiceType()
        {
            XmlNode typeNode = xmlDoc.DocumentElement.SelectSingleNode(StringTable.GetString2(124867), namespaceManager);

            if (typeNode.Attributes[StringTable.GetString2(108837)].Value.Equals(StringTable.GetString2(64971)))
            {
                if (typeNode[StringTable.GetString2(150354)].Attributes[StringTable.GetString2(108869)].Value == StringTable.GetString2(150395))
                    errors += FormatError(StringTable.GetString2(150422), string.Format(StringTable.GetString2(150435), typeNode[StringTable.GetString2(150354)].Attributes[StringTable.GetString2(108869)].Value));
            }
            else if (typeNode[StringTable.GetString2(150683)].Attributes[StringTable.GetString2(108883)] == null || string.IsNullOrEmpty(typeNode[StringTable.GetString2(150683)].Attributes[StringTable.GetString2(108883)].Value))
                errors += FormatError(StringTable.GetString2(150728), string.Format(StringTable.GetString2(150741), ""));
        }

        /// <summary>
        /// Requires the root type attribute to equal a fixed literal and the details node to appear
        /// exactly once.
        /// </summary>
        private void ValidateDocumentType()
        {
            int taxNodeCount = xmlDoc.DocumentElement.SelectNodes(StringTable.GetString2(63679), namespaceManager).Count;

            if (xmlDoc.DocumentElement.Attributes[StringTable.GetString2(63660)].Value == StringTable.GetString2(63891))
            {
                if (taxNodeCount != 1)
                    errors += FormatError(StringTable.GetString2(150919), string.Format(StringTable.GetString2(150932), taxNodeCount));
                // The return means a document of the expected type gets at most one message from
                // this method.
                return;
            }

            // Any other type is always reported, and a second message is added if details nodes
            // are present. Two nodes under a wrong type give two messages.
            errors += FormatError(StringTable.GetString2(150919), string.Format(StringTable.GetString2(151214), xmlDoc.DocumentElement.Attributes[StringTable.GetString2(63660)].Value));

            if (taxNodeCount > 0)
                errors += FormatError(StringTable.GetString2(150919), string.Format(StringTable.GetString2(151432), xmlDoc.DocumentElement.Attributes[StringTable.GetString2(63660)].Value));
        }

        /// <summary>
        /// Cuts value toward zero at the given number of decimals. For example, 12.3456 becomes
        /// 12.34 and -12.3456 becomes -12.34.
        /// </summary>
        private static decimal TruncateDecimal(decimal value, int decimals)
        {
            decimal result = 0;
            if (decimals < 0)
                throw new ArgumentOutOfRangeException(StringTable.GetString2(113405));

            // Zero returns 0 without computing the power of ten.
            if (value != 0)
            {
                // Math.Pow works in double and is then cast to decimal. The product below throws
                // OverflowException if it exceeds the decimal range.
                decimal factor = (decimal)Math.Pow(10d, decimals);
                result = Math.Truncate(factor * value) / factor;
            }

            return result;
        }

        /// <summary>
        /// Rounds with the caller's midpoint rule. For example, 2.345 becomes 2.35 with
        /// AwayFromZero and 2.34 with ToEven.
        /// </summary>
        private static decimal RoundDecimal(decimal value, int decimals, MidpointRounding rounding)
        {
            if (decimals < 0)
                throw new ArgumentOutOfRangeException(StringTable.GetString2(113405));

            // Math.Round itself throws ArgumentOutOfRangeException when decimals is above 28.
            return Math.Round(value, decimals, rounding);
        }
    }
}
