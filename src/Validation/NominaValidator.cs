/*
 * Checks a loaded XML document against a fixed set of content rules and collects every breach as a
 * formatted text entry, rather than stopping at the first one. The constructor rejects empty input
 * or a wrong version attribute. It then stores the document, builds two catalog lookups with the
 * document's issue date, and registers the namespace prefixes that every XPath query here relies
 * on. Validate resets the shared errors string and precomputes document-wide sums in LoadTotals.
 * It then runs root-level checks before taking each payroll node through header, emitter,
 * receiver, perception, deduction, other-payment and incapacity checks. Every check appends to the
 * same errors field through FormatError, and the caller gets the joined text plus a flag that is
 * true only when nothing was appended.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
    /// <summary>
    /// Holds one parsed document and its lookup objects for the life of the instance. Each private
    /// check reads the shared fields and writes only to errors, so the checks are
    /// order-independent, except that LoadTotals must run before ValidateConcepts.
    /// </summary>
    internal sealed class NominaValidator
    {

        /// <summary>
        /// The document under test; assigned once in the constructor and also the source of the
        /// name table that namespaceManager is built on.
        /// </summary>
        private XmlDocument document;
        /// <summary>
        /// Set to ValidationMode.Default by the constructor.
        /// </summary>
        private NominaValidator.ValidationMode mode;
        /// <summary>
        /// Resolves the two prefixes registered in InitializeNamespaces and is passed to every
        /// SelectNodes, SelectSingleNode and XPathEvaluate call here. A query using any other
        /// prefix therefore fails to resolve.
        /// </summary>
        private XmlNamespaceManager namespaceManager;
        /// <summary>
        /// Document-wide perception sum filled by LoadTotals; ValidateConcepts adds it to
        /// totalOtherPayments and compares the result with two concept amounts.
        /// </summary>
        private decimal totalPerceptions;
        /// <summary>
        /// Document-wide other-payment sum filled by LoadTotals; zero when the query yields
        /// nothing.
        /// </summary>
        private decimal totalOtherPayments;
        /// <summary>
        /// Catalog lookup used through RecordExists to test coded attribute values; constructed
        /// with the connection string and the issue date.
        /// </summary>
        private TaxCatalog taxCatalog;
        /// <summary>
        /// Second lookup, used here only for the IsMexicanState check on the receiver's state
        /// attribute.
        /// </summary>
        private CatalogRepository catalogRepository;
        /// <summary>
        /// Parsed from a root attribute in the constructor and passed to both lookups when they are
        /// built.
        /// </summary>
        private DateTime issueDate;
        /// <summary>
        /// Null means LoadTotals found no matching deduction nodes, which differs from a sum of
        /// zero. ValidateConcepts compares it with a nullable concept attribute, so null matches
        /// only an absent attribute.
        /// </summary>
        private Nullable<decimal> totalDeductions = null;
        /// <summary>
        /// Accumulated error entries; an empty string means the document passed. Reset at the start
        /// of Validate so earlier runs do not leak into later ones.
        /// </summary>
        private string errors = "";

        /// <summary>
        /// Rejects unusable input by throwing rather than by adding error entries, so a constructed
        /// instance always has a document, both lookups and a namespace manager. The lookups are
        /// built before the version check runs.
        /// </summary>
        public NominaValidator(XmlDocument xml, string connectionString)
        {
            String version = "";
            errors = "";
            // A null document, one whose InnerXml is empty, or a null or empty connection string
            // all throw the same exception before anything is stored.
            if (xml == null || xml.InnerXml.Length == 0 || String.IsNullOrEmpty(connectionString))
            {
                throw new Exception(StringTable.GetString2(232168));
            }
            // The version attribute is mandatory; if it is absent the constructor throws instead
            // of reporting an error entry.
            if (!xml.DocumentElement.HasAttribute(StringTable.GetString2(32464)))
            {
                throw new Exception(StringTable.GetString2(319976));
            }
            version = xml.DocumentElement.Attributes[StringTable.GetString2(32464)].Value;
            // Convert.ToDateTime throws FormatException on an unparsable value. A missing
            // attribute makes the indexer return null, so .Value throws; either case aborts
            // construction.
            issueDate = Convert.ToDateTime(xml.DocumentElement.Attributes[StringTable.GetString2(1619)].Value);
            taxCatalog = new TaxCatalog(connectionString, issueDate);
            catalogRepository = new CatalogRepository(connectionString, issueDate);
            document = xml;
            // Only one exact version string is accepted. The != comparison is ordinal and
            // case-sensitive, so any other value, including one that differs only in case, throws.
            if (version == null || version != StringTable.GetString2(7609))
            {
                throw new Exception(StringTable.GetString2(232275));
            }
            mode = NominaValidator.ValidationMode.Default;
            // Runs after document is assigned, because it builds the namespace manager over the
            // document's name table.
            InitializeNamespaces();
        }

        /// <summary>
        /// Line terminator passed to FormatError; it comes from the running platform, so the
        /// separator differs between Windows and other systems.
        /// </summary>
        internal static readonly string NewLine = Environment.NewLine;

        /// <summary>
        /// Builds the namespace manager over the document's own name table and registers two
        /// prefix-to-URI pairs. Every XPath expression in this class depends on these prefixes,
        /// including the ones evaluated against XElement copies of nodes.
        /// </summary>
        private void InitializeNamespaces()
        {
            namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(16179));
            namespaceManager.AddNamespace(StringTable.GetString2(14147), StringTable.GetString2(14164));
        }

        /// <summary>
        /// Runs every check in a fixed order and returns true only when none of them appended an
        /// error; result receives the full error text, which is empty on success. Required
        /// attributes are read through Attributes[name].Value, which throws NullReferenceException
        /// when the attribute is missing. Convert calls throw on unparsable numbers or dates. Such
        /// documents therefore end in an exception instead of a false return.
        /// </summary>
        public bool Validate(ref string result)
        {
            errors = "";
            // Must come before ValidateConcepts, which compares concept amounts with the totals
            // loaded here.
            LoadTotals();
            ValidateVoucher();
            ValidateRelations();
            ValidateIssuer();
            ValidateRecipient();
            ValidateConcepts();
            ValidateNoTaxesNode();
            ValidatePayrolls();
            result = errors;
            return errors == "";
        }

        /// <summary>
        /// Walks every node matched by the payroll query, numbering them from 1 and passing that
        /// index to the header check for its messages. A document with no payroll nodes gets one
        /// error and no per-payroll checks.
        /// </summary>
        private void ValidatePayrolls()
        {
            XmlNodeList payrolls = document.DocumentElement.SelectNodes(StringTable.GetString2(431445), namespaceManager);
            int index = 0;
            if (payrolls == null || payrolls.Count == 0)
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(469466)));
                return;
            }
            foreach (XmlNode payroll in payrolls)
            {
                // Parsed up front because the other-payment checks need it to judge the year of a
                // balance compensation; parsing throws if the attribute is absent or malformed.
                DateTime paymentDate = Convert.ToDateTime(payroll.Attributes[StringTable.GetString2(431620)].Value);
                index++;
                ValidatePayrollHeader(payroll, index);
                ValidatePayrollEmitter(payroll, index);
                ValidatePayrollReceiver(payroll, index);
                // Perceptions and deductions are checked in detail only when exactly one such
                // child exists; zero or several of them skip the detailed check entirely.
                if (payroll.SelectNodes(StringTable.GetString2(431639), namespaceManager).Count == 1)
                {
                    ValidatePerceptions(payroll, index);
                }
                if (payroll.SelectNodes(StringTable.GetString2(431686), namespaceManager).Count == 1)
                {
                    ValidateDeductions(payroll, index);
                }
                // Each other-payment node is checked on its own. It receives the payment date and
                // the payroll's paidDays value, which is parsed again on every iteration.
                if (payroll.SelectNodes(StringTable.GetString2(431731), namespaceManager).Count >= 1)
                {
                    foreach (XmlNode otherPayment in payroll.SelectNodes(StringTable.GetString2(431731), namespaceManager))
                    {
                        ValidateOtherPayment(otherPayment, paymentDate, Convert.ToDecimal(payroll.Attributes[StringTable.GetString2(431810)].Value));
                    }
                }
                // Only the type code of each incapacity node is checked here; incapacity amounts
                // are compared in ValidatePerceptions and ValidateDeductions.
                if (payroll.SelectNodes(StringTable.GetString2(431839), namespaceManager).Count >= 1)
                {
                    foreach (XmlNode incapacity in payroll.SelectNodes(StringTable.GetString2(431839), namespaceManager))
                    {
                        ValidateIncapacity(incapacity);
                    }
                }
            }
        }

        /// <summary>
        /// Reports a type code that the tax catalog does not list; the attribute is required, so a
        /// missing one throws.
        /// </summary>
        private void ValidateIncapacity(XmlNode incapacity)
        {
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.IncapacityType, incapacity.Attributes[StringTable.GetString2(431930)].Value))
            {
                errors += FormatError(StringTable.GetString2(468754), string.Format(StringTable.GetString2(469642), incapacity.Attributes[StringTable.GetString2(431930)].Value));
            }
        }

        /// <summary>
        /// Checks one other-payment node in three stages. First, the type code must exist in the
        /// catalog, and two specific codes must carry a matching child. Second, the amount must be
        /// positive, except under the subsidy code, where the subsidy child's attribute caps it.
        /// Third, each of the two children may appear only under its own code, and the child is
        /// then validated.
        /// </summary>
        private void ValidateOtherPayment(XmlNode otherPayment, DateTime paymentDate, decimal paidDays)
        {
            string paymentType = otherPayment.Attributes[StringTable.GetString2(432198)].Value;
            // An unknown code skips the code-specific child checks, because the else-if chain ends
            // here. The amount and child checks below still run.
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.OtherPaymentType, paymentType))
            {
                errors += FormatError(StringTable.GetString2(469910), string.Format(StringTable.GetString2(469921), paymentType));
            }
            else if (paymentType == StringTable.GetString2(432436))
            {
                if (otherPayment[StringTable.GetString2(432443)] == null)
                {
                    errors += FormatError(StringTable.GetString2(470165), string.Format(StringTable.GetString2(470176)));
                }
            }
            else if (paymentType == StringTable.GetString2(67445))
            {
                if (otherPayment[StringTable.GetString2(432749)] == null)
                {
                    errors += FormatError(StringTable.GetString2(470406), string.Format(StringTable.GetString2(470417)));
                }
            }
            // Parsed once here and reused by both amount branches below.
            decimal amount = Convert.ToDecimal(otherPayment.Attributes[StringTable.GetString2(112152)].Value);
            XmlElement subsidy = otherPayment[StringTable.GetString2(432749)];
            // For the subsidy code, amount 300 against a subsidy attribute of 250 fails (300 >
            // 250), and amount 250 passes. For every other code only amount <= 0 fails, so 0.01
            // passes and 0 fails.
            if (paymentType != StringTable.GetString2(67445))
            {
                if (amount <= 0m)
                {
                    errors += FormatError(StringTable.GetString2(470631), string.Format(StringTable.GetString2(433475), paymentType, amount));
                }
            }
            else if (subsidy == null || amount > Convert.ToDecimal(subsidy.Attributes[StringTable.GetString2(433159)].Value))
            {
                // When the subsidy child is missing, the message shows a fixed table string for
                // the attribute value.
                string subsidyCaused = subsidy != null ? subsidy.Attributes[StringTable.GetString2(433159)].Value : StringTable.GetString2(175359);
                errors += FormatError(StringTable.GetString2(467066), string.Format(StringTable.GetString2(433203), amount, subsidyCaused));
            }
            // A subsidy child under any other code is reported but still validated, so one node
            // can produce both a misplacement error and subsidy-limit errors.
            if (subsidy != null)
            {
                if (paymentType != StringTable.GetString2(67445))
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(470644)));
                }
                ValidateEmploymentSubsidy(subsidy, Convert.ToDecimal(otherPayment.Attributes[StringTable.GetString2(112152)].Value), paidDays);
            }
            // The balance-compensation child follows the same rule: it is reported if its parent's
            // code differs, and it is validated either way with the payment date.
            XmlElement compensation = otherPayment[StringTable.GetString2(432443)];
            if (compensation != null)
            {
                if (paymentType != StringTable.GetString2(432436))
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(470908)));
                }
                ValidateBalanceCompensation(compensation, paymentDate);
            }
        }

        /// <summary>
        /// Checks two things: the first amount attribute must be at least the second, and the year
        /// attribute must fit the payment date.
        /// </summary>
        private void ValidateBalanceCompensation(XmlNode compensation, DateTime paymentDate)
        {
            // Equal values pass; only a first value strictly below the second is reported. Both
            // are parsed as decimal, so 100.0 and 100 compare equal.
            if (!(Convert.ToDecimal(compensation.Attributes[StringTable.GetString2(433689)].Value) >= Convert.ToDecimal(compensation.Attributes[StringTable.GetString2(433712)].Value)))
            {
                errors += FormatError(StringTable.GetString2(466379), string.Format(StringTable.GetString2(471188), compensation.Attributes[StringTable.GetString2(433689)].Value, compensation.Attributes[StringTable.GetString2(433712)].Value));
            }
            // Parsed as decimal so it compares directly with paymentDate.Year; a non-numeric value
            // throws.
            decimal year = Convert.ToDecimal(compensation.Attributes[StringTable.GetString2(112825)].Value);
            // For a payment in month 12 of year Y, both Y and Y-1 are accepted; in any other month
            // only Y-1 is accepted. So a year of Y passes for a month-12 payment and fails for a
            // month-11 payment.
            if (paymentDate.Month == 12)
            {
                if (year != paymentDate.Year && year != paymentDate.Year - 1)
                {
                    errors += FormatError(StringTable.GetString2(466503), string.Format(StringTable.GetString2(471558), compensation.Attributes[StringTable.GetString2(112825)].Value, paymentDate));
                }
            }
            else
            {
                if (year != paymentDate.Year - 1)
                {
                    errors += FormatError(StringTable.GetString2(466503), string.Format(StringTable.GetString2(434095), compensation.Attributes[StringTable.GetString2(112825)].Value, paymentDate));
                }
            }
        }

        /// <summary>
        /// Caps the subsidy child's attribute according to paidDays. Up to 31 days a fixed ceiling
        /// applies; above 31 days the ceiling grows linearly with the number of days.
        /// </summary>
        private void ValidateEmploymentSubsidy(XmlNode subsidy, decimal amount, decimal paidDays)
        {
            // Exactly 31 days falls in this fixed-ceiling branch; 31.5 days moves to the per-day
            // branch.
            if (paidDays <= 31m)
            {
                if (Convert.ToDecimal(subsidy.Attributes[StringTable.GetString2(433159)].Value) > 407.02m)
                {
                    errors += FormatError(StringTable.GetString2(466361), string.Format(StringTable.GetString2(471978), subsidy.Attributes[StringTable.GetString2(433159)].Value, paidDays));
                }
            }
            else
            {
                // With paidDays 40 the limit is 13.39 × 40 = 535.60, so an attribute of 535.60
                // passes and 535.61 fails.
                decimal limit = 13.39m * paidDays;
                if (Convert.ToDecimal(subsidy.Attributes[StringTable.GetString2(433159)].Value) > limit)
                {
                    errors += FormatError(StringTable.GetString2(467544), string.Format(StringTable.GetString2(472338), subsidy.Attributes[StringTable.GetString2(433159)].Value, limit, paidDays));
                }
            }
        }

        /// <summary>
        /// Compares the deductions child's declared figures with XPath sums over its own entries.
        /// It also requires one optional attribute to appear exactly when certain entries exist,
        /// ties incapacity deductions to the payroll's incapacity records, and then checks each
        /// deduction entry.
        /// </summary>
        private void ValidateDeductions(XmlNode payroll, int index)
        {
            XmlNode deductions = payroll[StringTable.GetString2(435501)];
            // The XElement copies let XPathEvaluate return scalar count and sum results; the same
            // namespaceManager resolves their prefixes.
            XElement deductionsElement = XElementConverter.ToXElement(deductions);
            XElement payrollElement = XElementConverter.ToXElement(payroll);
            object result = deductionsElement.XPathEvaluate(StringTable.GetString2(435542), namespaceManager);
            // XPath count() returns a double; Convert.ToInt16 rounds it and throws
            // OverflowException above Int16.MaxValue. The null guard turns an absent result into
            // zero.
            int incapacityDeductionCount = result == null ? 0 : Convert.ToInt16(result);
            result = deductionsElement.XPathEvaluate(StringTable.GetString2(435641), namespaceManager);
            decimal incapacityDeductionTotal = result == null ? 0m : Convert.ToDecimal(result);
            result = payrollElement.XPathEvaluate(StringTable.GetString2(435762), namespaceManager);
            decimal incapacityTotal = result == null ? 0m : Convert.ToDecimal(result);
            // The declared attribute is optional. When present it must equal the XPath sum
            // exactly, with no rounding tolerance, so 100.00 against 99.999 fails.
            if (deductions.Attributes[StringTable.GetString2(111976)] != null)
            {
                result = deductionsElement.XPathEvaluate(StringTable.GetString2(435902), namespaceManager);
                decimal withheldTotal = result == null ? 0m : Convert.ToDecimal(result);
                if (Convert.ToDecimal(deductions.Attributes[StringTable.GetString2(111976)].Value) != withheldTotal)
                {
                    errors += FormatError(StringTable.GetString2(472762), string.Format(StringTable.GetString2(472773), deductions.Attributes[StringTable.GetString2(111976)].Value, withheldTotal));
                }
            }
            // If any node matched by this query exists the attribute is required, and if none
            // exists it must be absent; each breach reports its own code.
            if (deductions.SelectNodes(StringTable.GetString2(436444), namespaceManager).Count != 0)
            {
                if (deductions.Attributes[StringTable.GetString2(111976)] == null)
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(473496)));
                }
            }
            else
            {
                if (deductions.Attributes[StringTable.GetString2(111976)] != null)
                {
                    errors += FormatError(StringTable.GetString2(473193), string.Format(StringTable.GetString2(473204)));
                }
            }
            // Only when incapacity deductions exist must the payroll contain an incapacity node,
            // and then the two sums must agree. For example, 150 in deductions against 150 across
            // incapacity records passes, while 150 against 120 fails. Without such deductions
            // these figures are ignored.
            if (incapacityDeductionCount > 0)
            {
                if (payroll.SelectSingleNode(StringTable.GetString2(436806), namespaceManager) == null)
                {
                    errors += FormatError(StringTable.GetString2(473824), string.Format(StringTable.GetString2(436868), ""));
                }
                else if (incapacityDeductionTotal != incapacityTotal)
                {
                    errors += FormatError(StringTable.GetString2(473835), string.Format(StringTable.GetString2(473846), incapacityDeductionTotal, incapacityTotal));
                }
            }
            // Each entry is checked on its own, and its errors are appended in document order.
            foreach (XmlNode deduction in deductions.SelectNodes(StringTable.GetString2(437487), namespaceManager))
            {
                ValidateDeduction(deduction);
            }
        }

        /// <summary>
        /// An entry needs a catalog-listed type and a strictly positive amount. Both checks always
        /// run, so one entry can add two errors.
        /// </summary>
        private void ValidateDeduction(XmlNode deduction)
        {
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.DeductionType, deduction.Attributes[StringTable.GetString2(437528)].Value))
            {
                errors += FormatError(StringTable.GetString2(474220), string.Format(StringTable.GetString2(474231), deduction.Attributes[StringTable.GetString2(437528)].Value));
            }
            if (Convert.ToDecimal(deduction.Attributes[StringTable.GetString2(112152)].Value) <= 0m)
            {
                errors += FormatError(StringTable.GetString2(474483), string.Format(StringTable.GetString2(474494), deduction.Attributes[StringTable.GetString2(112152)].Value));
            }
        }

        /// <summary>
        /// Cross-checks the perceptions child in three ways. Its optional subtotals must add up to
        /// its taxed-plus-exempt pair, each declared figure must equal the matching XPath sum over
        /// its entries, and each optional subtotal or companion element must be present exactly
        /// when entries of its kind exist. Entries, their overtime children and the retirement
        /// child are then validated one by one.
        /// </summary>
        private void ValidatePerceptions(XmlNode payroll, int index)
        {
            XmlNode perceptions = payroll[StringTable.GetString2(437940)];
            XElement perceptionsElement = XElementConverter.ToXElement(perceptions);
            XElement payrollElement = XElementConverter.ToXElement(payroll);
            XmlElement perceptionsNode = (XmlElement)perceptions;
            // declaredSum adds only the subtotal attributes that exist, so a missing one
            // contributes zero instead of throwing.
            decimal declaredSum = 0m;
            if (perceptionsNode.HasAttribute(StringTable.GetString2(437983)))
            {
                declaredSum += Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(437983)].Value);
            }
            if (perceptionsNode.HasAttribute(StringTable.GetString2(438008)))
            {
                declaredSum += Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438008)].Value);
            }
            if (perceptionsNode.HasAttribute(StringTable.GetString2(438065)))
            {
                declaredSum += Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438065)].Value);
            }
            // Both attributes are required; a missing one throws before any error is recorded.
            decimal taxedPlusExemptSum = Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438122)].Value) + Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438147)].Value);
            // Each query returns either a sum or a count over the entries. Sums are kept as
            // decimal, counts are narrowed through Int16, and a null result becomes zero.
            object result = perceptionsElement.XPathEvaluate(StringTable.GetString2(438170), namespaceManager);
            decimal salaryTotal = result == null ? 0m : Convert.ToDecimal(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(438956), namespaceManager);
            decimal separationTotal = result == null ? 0m : Convert.ToDecimal(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(439474), namespaceManager);
            decimal retirementTotal = result == null ? 0m : Convert.ToDecimal(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(439876), namespaceManager);
            decimal taxedTotal = result == null ? 0m : Convert.ToDecimal(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(439963), namespaceManager);
            decimal exemptTotal = result == null ? 0m : Convert.ToDecimal(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(440048), namespaceManager);
            int salaryCount = result == null ? 0 : Convert.ToInt16(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(440412), namespaceManager);
            int separationCount = result == null ? 0 : Convert.ToInt16(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(440642), namespaceManager);
            int retirementCount = result == null ? 0 : Convert.ToInt16(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(440814), namespaceManager);
            int incapacityPerceptionCount = result == null ? 0 : Convert.ToInt16(result);
            result = perceptionsElement.XPathEvaluate(StringTable.GetString2(440927), namespaceManager);
            decimal incapacityPerceptionTotal = result == null ? 0m : Convert.ToDecimal(result);
            // Same payroll-level query that ValidateDeductions uses for the incapacity total,
            // evaluated on the payroll copy rather than the perceptions copy.
            result = payrollElement.XPathEvaluate(StringTable.GetString2(435762), namespaceManager);
            decimal incapacityTotal = result == null ? 0m : Convert.ToDecimal(result);
            // Subtotals 1000 and 200, with the third absent, give 1200. Taxed 900 plus exempt 300
            // also gives 1200, so no error is added. Taxed 900 plus exempt 250 would report 1200
            // against 1150.
            if (declaredSum != taxedPlusExemptSum)
            {
                errors += FormatError(StringTable.GetString2(474646), string.Format(StringTable.GetString2(441226), declaredSum, taxedPlusExemptSum));
            }
            // Each optional subtotal is compared only when present; whether it should be present
            // is judged separately by the count rules below.
            if (perceptions.Attributes[StringTable.GetString2(437983)] != null && Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(437983)].Value) != salaryTotal)
            {
                errors += FormatError(StringTable.GetString2(474657), string.Format(StringTable.GetString2(441667), perceptions.Attributes[StringTable.GetString2(437983)].Value, salaryTotal));
            }
            if (perceptions.Attributes[StringTable.GetString2(438008)] != null && Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438008)].Value) != separationTotal)
            {
                errors += FormatError(StringTable.GetString2(474668), string.Format(StringTable.GetString2(442508), perceptions.Attributes[StringTable.GetString2(438008)].Value, separationTotal));
            }
            if (perceptions.Attributes[StringTable.GetString2(438065)] != null && Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438065)].Value) != retirementTotal)
            {
                errors += FormatError(StringTable.GetString2(474679), string.Format(StringTable.GetString2(443087), perceptions.Attributes[StringTable.GetString2(438065)].Value, retirementTotal));
            }
            // Taxed and exempt are always compared, since both attributes are required.
            if (Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438122)].Value) != taxedTotal)
            {
                errors += FormatError(StringTable.GetString2(474690), string.Format(StringTable.GetString2(443814), perceptions.Attributes[StringTable.GetString2(438122)].Value, taxedTotal));
            }
            if (Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438147)].Value) != exemptTotal)
            {
                errors += FormatError(StringTable.GetString2(474701), string.Format(StringTable.GetString2(444119), perceptions.Attributes[StringTable.GetString2(438147)].Value, exemptTotal));
            }
            // A positive count requires the subtotal, and a zero count forbids it. For separation
            // and retirement the companion child element is tied to the same count, so either
            // piece alone is reported.
            if (salaryCount > 0)
            {
                if (perceptions.Attributes[StringTable.GetString2(437983)] == null)
                {
                    errors += FormatError(StringTable.GetString2(474712), string.Format(StringTable.GetString2(474723), ""));
                }
            }
            else
            {
                if (perceptions.Attributes[StringTable.GetString2(437983)] != null)
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(474971), ""));
                }
            }
            if (separationCount > 0)
            {
                if (perceptions.Attributes[StringTable.GetString2(438008)] == null || perceptions[StringTable.GetString2(444897)] == null)
                {
                    errors += FormatError(StringTable.GetString2(475279), string.Format(StringTable.GetString2(475290), ""));
                }
            }
            else
            {
                if (perceptions.Attributes[StringTable.GetString2(438008)] != null || perceptions[StringTable.GetString2(444897)] != null)
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(475668), ""));
                }
            }
            if (retirementCount > 0)
            {
                if (perceptions.Attributes[StringTable.GetString2(438065)] == null || perceptions[StringTable.GetString2(445573)] == null)
                {
                    errors += FormatError(StringTable.GetString2(476044), string.Format(StringTable.GetString2(476055), ""));
                }
            }
            else
            {
                if (perceptions.Attributes[StringTable.GetString2(438065)] != null || perceptions[StringTable.GetString2(445573)] != null)
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(476379), ""));
                }
            }
            // Incapacity perceptions require an incapacity node on the payroll, and then their sum
            // must equal the payroll's incapacity total exactly.
            if (incapacityPerceptionCount > 0)
            {
                if (payroll.SelectSingleNode(StringTable.GetString2(436806), namespaceManager) == null)
                {
                    errors += FormatError(StringTable.GetString2(476765), string.Format(StringTable.GetString2(476776), ""));
                }
                else if (incapacityPerceptionTotal != incapacityTotal)
                {
                    errors += FormatError(StringTable.GetString2(477040), string.Format(StringTable.GetString2(477051), incapacityTotal, incapacityPerceptionTotal));
                }
            }
            // Each entry goes through ValidatePerception with its parent, then each of its
            // overtime children goes through ValidateOvertime. An entry's own errors therefore
            // precede its overtime errors.
            foreach (XmlNode perception in perceptions.SelectNodes(StringTable.GetString2(446891), namespaceManager))
            {
                ValidatePerception(perception, perceptions);
                foreach (XmlNode overtime in perception.SelectNodes(StringTable.GetString2(446934), namespaceManager))
                {
                    ValidateOvertime(overtime);
                }
            }
            // SelectSingleNode returns only the first match, so at most one retirement child is
            // validated.
            XmlNode retirement = perceptions.SelectSingleNode(StringTable.GetString2(446977), namespaceManager);
            if (retirement != null)
            {
                ValidateRetirement(perceptions.SelectSingleNode(StringTable.GetString2(446977), namespaceManager));
            }
        }

        /// <summary>
        /// Keeps the retirement child's attributes in one of two shapes: the attribute
        /// ValidatePerception calls singlePayment on its own, or dailyAmount together with
        /// partialPayment. singlePayment alongside either of the others is one error. dailyAmount
        /// without partialPayment, or alongside singlePayment, is another, so singlePayment plus
        /// dailyAmount reports both. partialPayment alone raises nothing here.
        /// </summary>
        private void ValidateRetirement(XmlNode retirement)
        {
            if (retirement.Attributes[StringTable.GetString2(447048)] != null && (retirement.Attributes[StringTable.GetString2(447085)] != null || retirement.Attributes[StringTable.GetString2(447108)] != null))
            {
                errors += FormatError(StringTable.GetString2(477517), string.Format(StringTable.GetString2(477528)));
            }
            if (retirement.Attributes[StringTable.GetString2(447108)] != null && (retirement.Attributes[StringTable.GetString2(447085)] == null || retirement.Attributes[StringTable.GetString2(447048)] != null))
            {
                errors += FormatError(StringTable.GetString2(477824), string.Format(StringTable.GetString2(447375)));
            }
        }

        /// <summary>
        /// Only the overtime type code is checked, against the catalog; a missing attribute throws.
        /// </summary>
        private void ValidateOvertime(XmlNode overtime)
        {
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.OvertimeType, overtime.Attributes[StringTable.GetString2(447707)].Value))
            {
                errors += FormatError(StringTable.GetString2(477835), string.Format(StringTable.GetString2(477846), overtime.Attributes[StringTable.GetString2(447707)].Value));
            }
        }

        /// <summary>
        /// Checks one entry. Its two amount attributes must sum to more than zero, and its type
        /// code must be listed in the catalog. A known code is then sorted into the separation,
        /// retirement or ordinary group, each demanding its own subtotal on the parent. Two
        /// specific codes govern whether a certain child element and overtime children may appear.
        /// </summary>
        private void ValidatePerception(XmlNode perception, XmlNode perceptions)
        {
            // 0 and 0 sum to 0 and fail; 0 and 0.01 pass. Each attribute is required, so a missing
            // one throws.
            decimal amount = Convert.ToDecimal(perception.Attributes[StringTable.GetString2(447991)].Value) + Convert.ToDecimal(perception.Attributes[StringTable.GetString2(448020)].Value);
            if (amount <= 0m)
            {
                errors += FormatError(StringTable.GetString2(478106), string.Format(StringTable.GetString2(478117), amount));
            }
            string perceptionType = perception.Attributes[StringTable.GetString2(448246)].Value;
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.PerceptionType, perceptionType))
            {
                errors += FormatError(StringTable.GetString2(480843), string.Format(StringTable.GetString2(450746), perceptionType));
                // Returning here skips every group and child rule for an unlisted code, leaving
                // only the catalog error.
                return;
            }
            // Three codes count as separation and two as retirement. Every other known code is
            // ordinary and needs the parent subtotal that ValidatePerceptions compares with
            // salaryTotal.
            bool isSeparation = perceptionType == StringTable.GetString2(448275) || perceptionType == StringTable.GetString2(448282) || perceptionType == StringTable.GetString2(448289);
            bool isRetirement = perceptionType == StringTable.GetString2(448296) || perceptionType == StringTable.GetString2(448303);
            if (!isSeparation && !isRetirement)
            {
                if (perceptions.Attributes[StringTable.GetString2(437983)] == null)
                {
                    errors += FormatError(StringTable.GetString2(474712), string.Format(StringTable.GetString2(478315), perceptionType));
                }
            }
            // These repeat the parent-level presence rules from ValidatePerceptions with a message
            // naming this entry's code. One missing subtotal can therefore be reported once per
            // entry as well as once for the group.
            if (isSeparation)
            {
                if (perceptions.Attributes[StringTable.GetString2(438008)] == null || perceptions[StringTable.GetString2(444897)] == null)
                {
                    errors += FormatError(StringTable.GetString2(475279), string.Format(StringTable.GetString2(478571), perceptionType));
                }
            }
            if (isRetirement)
            {
                if (perceptions.Attributes[StringTable.GetString2(438065)] == null || perceptions[StringTable.GetString2(445573)] == null)
                {
                    errors += FormatError(StringTable.GetString2(476044), string.Format(StringTable.GetString2(448840), perceptionType));
                }
                // When the retirement child exists, the first retirement code needs singlePayment
                // only, and the second needs dailyAmount and partialPayment without singlePayment.
                // A missing child has already been reported just above.
                XmlElement retirement = perceptions[StringTable.GetString2(445573)];
                if (retirement != null)
                {
                    XmlAttribute singlePayment = retirement.Attributes[StringTable.GetString2(447048)];
                    XmlAttribute dailyAmount = retirement.Attributes[StringTable.GetString2(447108)];
                    XmlAttribute partialPayment = retirement.Attributes[StringTable.GetString2(447085)];
                    if (perceptionType == StringTable.GetString2(448296))
                    {
                        if (singlePayment == null || dailyAmount != null || partialPayment != null)
                        {
                            errors += FormatError(StringTable.GetString2(478893), string.Format(StringTable.GetString2(478904)));
                        }
                    }
                    else if (perceptionType == StringTable.GetString2(448303))
                    {
                        if (singlePayment != null || dailyAmount == null || partialPayment == null)
                        {
                            errors += FormatError(StringTable.GetString2(479282), string.Format(StringTable.GetString2(479293)));
                        }
                    }
                }
            }
            // One code makes a particular child element mandatory, and every other code forbids
            // it.
            if (perceptionType == StringTable.GetString2(449752))
            {
                if (perception[StringTable.GetString2(449759)] == null)
                {
                    errors += FormatError(StringTable.GetString2(479671), string.Format(StringTable.GetString2(479682)));
                }
            }
            else
            {
                if (perception[StringTable.GetString2(449759)] != null)
                {
                    errors += FormatError(StringTable.GetString2(479958), string.Format(StringTable.GetString2(479969), perceptionType));
                }
            }
            // One code requires at least one overtime child and every other code forbids any. The
            // check uses the same query as the overtime loop in ValidatePerceptions.
            if (perceptionType == StringTable.GetString2(450280))
            {
                if (perception.SelectNodes(StringTable.GetString2(446934), namespaceManager).Count == 0)
                {
                    errors += FormatError(StringTable.GetString2(480269), string.Format(StringTable.GetString2(480280)));
                }
            }
            else
            {
                if (perception.SelectNodes(StringTable.GetString2(446934), namespaceManager).Count > 0)
                {
                    errors += FormatError(StringTable.GetString2(480544), string.Format(StringTable.GetString2(480555), perceptionType));
                }
            }
        }

        /// <summary>
        /// Validates the receiver child against catalogs, the payroll's end date and its sibling
        /// other-payment entries. It checks coded attributes, checks the start date and seniority
        /// against paymentEnd, and pairs the regime with the contract type. It also ties the regime
        /// to three other-payment flags, checks the account format and the state, and requires
        /// subcontract percentages to total exactly 100.
        /// </summary>
        private void ValidatePayrollReceiver(XmlNode payroll, int index)
        {
            XmlNode receiver = payroll[StringTable.GetString2(451006)];
            XmlElement receiverNode = (XmlElement)receiver;
            int weeks = 0;
            DateTime? startDate = null;
            // Both the start-date check and the seniority check measure against this date.
            DateTime paymentEnd = Convert.ToDateTime(payroll.Attributes[StringTable.GetString2(452011)].Value);
            // array lists contract types whose regime must come from array2, and array3 lists
            // contract types whose regime must come from array4. The same first and third lists
            // appear in ValidatePayrollEmitter, where they decide whether the employer
            // registration is required or forbidden.
            string[] array = new string[]
            {
                StringTable.GetString2(62336),
                StringTable.GetString2(62341),
                StringTable.GetString2(62346),
                StringTable.GetString2(100664),
                StringTable.GetString2(145776),
                StringTable.GetString2(156067),
                StringTable.GetString2(145056),
                StringTable.GetString2(145061)
            };
            string[] array2 = new string[]
            {
                StringTable.GetString2(62341),
                StringTable.GetString2(62346),
                StringTable.GetString2(100664)
            };
            string[] array3 = new string[]
            {
                StringTable.GetString2(134683),
                StringTable.GetString2(156042),
                StringTable.GetString2(317607)
            };
            string[] array4 = new string[]
            {
                StringTable.GetString2(145776),
                StringTable.GetString2(156067),
                StringTable.GetString2(145056),
                StringTable.GetString2(145061),
                StringTable.GetString2(134683),
                StringTable.GetString2(156042),
                StringTable.GetString2(156047),
                StringTable.GetString2(156052),
                StringTable.GetString2(156057),
                StringTable.GetString2(317607)
            };
            decimal percentage = 0m;
            XElement receiverElement = XElementConverter.ToXElement(receiver);
            bool hasIsrAdjustment = false;
            bool hasUndueSubsidy = false;
            bool hasEmploymentSubsidy = false;
            object result;
            // Without an other-payments child all three flags stay false. With one, each flag is
            // true when its count query returns more than zero.
            if (payroll[StringTable.GetString2(451142)] != null)
            {
                XElement otherPaymentsElement = XElementConverter.ToXElement(payroll[StringTable.GetString2(451142)]);
                result = otherPaymentsElement.XPathEvaluate(StringTable.GetString2(451181), namespaceManager);
                hasIsrAdjustment = result != null && Convert.ToInt16(result) > 0;
                result = otherPaymentsElement.XPathEvaluate(StringTable.GetString2(451276), namespaceManager);
                hasUndueSubsidy = result != null && Convert.ToInt16(result) > 0;
                result = otherPaymentsElement.XPathEvaluate(StringTable.GetString2(451371), namespaceManager);
                hasEmploymentSubsidy = result != null && Convert.ToInt16(result) > 0;
            }
            // Required and catalog-checked. The same value later selects the regime group here and
            // the registration rule in ValidatePayrollEmitter.
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.ContractType, receiver.Attributes[StringTable.GetString2(451466)].Value))
            {
                errors += FormatError(StringTable.GetString2(480854), string.Format(StringTable.GetString2(451504), receiver.Attributes[StringTable.GetString2(451466)].Value));
            }
            if (receiverNode.HasAttribute(StringTable.GetString2(451720)))
            {
                if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.WorkdayType, receiver.Attributes[StringTable.GetString2(451720)].Value))
                {
                    errors += FormatError(StringTable.GetString2(480865), string.Format(StringTable.GetString2(451756), receiver.Attributes[StringTable.GetString2(451720)].Value));
                }
            }
            // startDate stays null unless the attribute exists. It must not be later than
            // paymentEnd; equal dates pass.
            if (receiverNode.HasAttribute(StringTable.GetString2(451968)))
            {
                startDate = Convert.ToDateTime(receiver.Attributes[StringTable.GetString2(451968)].Value);
                if (!(startDate.HasValue && startDate.Value <= paymentEnd))
                {
                    errors += FormatError(StringTable.GetString2(480876), string.Format(StringTable.GetString2(452053), startDate, paymentEnd));
                }
            }
            // Seniority accepts two textual formats recognised by DataValidator, and anything else
            // is an error. Without a start date, neither format is compared with elapsed time.
            if (receiverNode.HasAttribute(StringTable.GetString2(452295)))
            {
                string seniority = receiver.Attributes[StringTable.GetString2(452295)].Value;
                if (DataValidator.IsWeekDuration(seniority))
                {
                    // Strips two marker strings and parses what remains as a whole number of
                    // weeks; Convert.ToInt32 throws if anything non-numeric is left.
                    weeks = Convert.ToInt32(seniority.Replace(StringTable.GetString2(15699), "").Replace(StringTable.GetString2(452316), ""));
                    if (startDate.HasValue)
                    {
                        // Days are counted inclusively. If the start and end are 20 days apart,
                        // days is 21 and 21 / 7 = 3 full weeks by integer division, so 3 weeks
                        // passes and 4 fails.
                        int days = (paymentEnd - startDate.Value).Days + 1;
                        if (weeks > days / 7)
                        {
                            errors += FormatError(StringTable.GetString2(480887), string.Format(StringTable.GetString2(452332), weeks, days / 7));
                        }
                    }
                }
                else if (DataValidator.IsDateDuration(seniority))
                {
                    if (startDate.HasValue)
                    {
                        // The date form must match DateDifference's text for the same two dates
                        // exactly, character for character.
                        DateDifference difference = new DateDifference(startDate.Value, paymentEnd);
                        if (seniority != difference.ToString())
                        {
                            errors += FormatError(StringTable.GetString2(480898), string.Format(StringTable.GetString2(452801), seniority, difference.ToString()));
                        }
                    }
                }
                else
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(453145), receiver.Attributes[StringTable.GetString2(452295)].Value));
                }
            }
            string regime = receiver.Attributes[StringTable.GetString2(453432)].Value;
            // An unlisted regime skips the contract-type pairing and the flag rules and gets one
            // catalog error instead.
            if (taxCatalog.RecordExists(TaxCatalog.CatalogField33.RegimeType, regime))
            {
                string contractType = receiver.Attributes[StringTable.GetString2(451466)].Value;
                // A contract type in neither group is an error whatever the regime is.
                if (Array.IndexOf<string>(array, contractType) > -1)
                {
                    if (Array.IndexOf<string>(array2, regime) == -1)
                    {
                        errors += FormatError(StringTable.GetString2(480909), string.Format(StringTable.GetString2(453468), regime, contractType));
                    }
                }
                else if (Array.IndexOf<string>(array3, contractType) > -1)
                {
                    if (Array.IndexOf<string>(array4, regime) == -1)
                    {
                        errors += FormatError(StringTable.GetString2(480920), string.Format(StringTable.GetString2(453661), regime, contractType));
                    }
                }
                else
                {
                    errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(480931), regime));
                }
                // For this one regime, an adjustment or undue-subsidy payment forbids an
                // employment subsidy payment, and if neither exists one is required. With all
                // three flags false an error is raised; with only hasEmploymentSubsidy true none
                // is. Every other regime forbids all three kinds.
                if (regime == StringTable.GetString2(62341))
                {
                    if (hasIsrAdjustment || hasUndueSubsidy)
                    {
                        if (hasEmploymentSubsidy)
                        {
                            errors += FormatError(StringTable.GetString2(466679), string.Format(StringTable.GetString2(481123), regime));
                        }
                    }
                    else if (!hasEmploymentSubsidy)
                    {
                        errors += FormatError(StringTable.GetString2(466679), string.Format(StringTable.GetString2(481465), regime));
                    }
                }
                else if (hasEmploymentSubsidy || hasIsrAdjustment || hasUndueSubsidy)
                {
                    errors += FormatError(StringTable.GetString2(466801), string.Format(StringTable.GetString2(481919), regime));
                }
            }
            else
            {
                errors += FormatError(StringTable.GetString2(482209), string.Format(StringTable.GetString2(454976), regime));
            }
            if (receiverNode.HasAttribute(StringTable.GetString2(455188)))
            {
                if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.JobRiskType, receiver.Attributes[StringTable.GetString2(455188)].Value))
                {
                    errors += FormatError(StringTable.GetString2(482220), string.Format(StringTable.GetString2(455226), receiver.Attributes[StringTable.GetString2(455188)].Value));
                }
            }
            if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.PaymentFrequency, receiver.Attributes[StringTable.GetString2(455442)].Value))
            {
                errors += FormatError(StringTable.GetString2(482231), string.Format(StringTable.GetString2(455488), receiver.Attributes[StringTable.GetString2(455442)].Value));
            }
            if (receiverNode.HasAttribute(StringTable.GetString2(455720)))
            {
                if (!taxCatalog.RecordExists(TaxCatalog.CatalogField33.Bank, receiver.Attributes[StringTable.GetString2(455720)].Value))
                {
                    errors += FormatError(StringTable.GetString2(482242), string.Format(StringTable.GetString2(455744), receiver.Attributes[StringTable.GetString2(455720)].Value));
                }
            }
            // The account's length decides its rule. 18 characters forbid the bank attribute and
            // require a valid check digit; 10, 11 or 16 require the bank attribute; any other
            // length is an error.
            if (receiverNode.HasAttribute(StringTable.GetString2(455932)))
            {
                string account = receiver.Attributes[StringTable.GetString2(455932)].Value;
                switch (account.Length)
                {
                    case 18:
                        if (receiverNode.HasAttribute(StringTable.GetString2(455720)))
                        {
                            errors += FormatError(StringTable.GetString2(482253), string.Format(StringTable.GetString2(455974)));
                        }
                        if (!IsValidCheckDigit(account))
                        {
                            errors += FormatError(StringTable.GetString2(482264), string.Format(StringTable.GetString2(482275), account));
                        }
                        break;

                    case 10:
                    case 11:
                    case 16:
                        if (!receiverNode.HasAttribute(StringTable.GetString2(455720)))
                        {
                            errors += FormatError(StringTable.GetString2(482398), string.Format(StringTable.GetString2(482409)));
                        }
                        break;

                    default:
                        errors += FormatError(StringTable.GetString2(482470), string.Format(StringTable.GetString2(482481), account));
                        break;
                }
            }
            // The state attribute is required and must pass the repository's IsMexicanState check.
            if (!catalogRepository.IsMexicanState(receiver.Attributes[StringTable.GetString2(456674)].Value))
            {
                errors += FormatError(StringTable.GetString2(482691), string.Format(StringTable.GetString2(456710), receiver.Attributes[StringTable.GetString2(456674)].Value));
            }
            // Each subcontract entry with one specific attribute value is reported. Their
            // percentages, summed by XPath over the receiver, must equal exactly 100: 60 and 40
            // pass, while 60 and 30 report 90.
            if (receiver.SelectNodes(StringTable.GetString2(456918), namespaceManager).Count > 0)
            {
                foreach (XmlNode subcontract in receiver.SelectNodes(StringTable.GetString2(456918), namespaceManager))
                {
                    if (subcontract.Attributes[StringTable.GetString2(456971)].Value == StringTable.GetString2(133969))
                    {
                        errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(482702), subcontract.Attributes[StringTable.GetString2(456971)].Value));
                    }
                }
                result = receiverElement.XPathEvaluate(StringTable.GetString2(451041), namespaceManager);
                percentage = result != null ? Convert.ToDecimal(result) : 0m;
                if (percentage != 100m)
                {
                    errors += FormatError(StringTable.GetString2(483018), string.Format(StringTable.GetString2(457226), percentage));
                }
            }
        }

        /// <summary>
        /// Checks the last of 18 digits against a weighted sum of the first 17. Each digit times
        /// its weight (3, 7, 1 repeating) is reduced mod 10, the results are summed and reduced mod
        /// 10, and the expected digit is (10 - sum) % 10. It reads index 17 directly, so it expects
        /// exactly 18 characters, and its caller here passes only 18-character accounts.
        /// </summary>
        public bool IsValidCheckDigit(string account)
        {
            char[] array = account.ToCharArray();
            int[] weights = new int[]
            {
                3,
                7,
                1,
                3,
                7,
                1,
                3,
                7,
                1,
                3,
                7,
                1,
                3,
                7,
                1,
                3,
                7
            };
            int sum = 0;
            int checkDigit = -1;
            int i = 0;
            // Covers every character but the last; for an 18-character input that is indexes 0 to
            // 16, matching the 17 weights.
            while (i < array.Length - 1)
            {
                // Multiplication and % share precedence and bind left to right, so this is (digit
                // × weight) % 10. Digit 8 with weight 7 gives 56 % 10 = 6.
                sum += (int)char.GetNumericValue(array[i]) * weights[i] % 10;
                i++;
            }
            sum %= 10;
            // The outer % 10 maps a sum of 0 to check digit 0 rather than 10; a sum of 4 gives 6.
            checkDigit = (10 - sum) % 10;
            return (int)char.GetNumericValue(array[17]) == checkDigit;
        }

        /// <summary>
        /// Decides from the receiver's contract type whether the emitter must or must not carry an
        /// employer registration attribute. It then requires five receiver attributes to be present
        /// exactly when that registration exists. It also checks an optional resource-entity child
        /// under the emitter: its origin code, whether an amount attribute belongs with that code,
        /// and that the amount stays below the payroll's perceptions plus other-payments total.
        /// </summary>
        private void ValidatePayrollEmitter(XmlNode payroll, int index)
        {
            string[] array = new string[]
            {
                StringTable.GetString2(62336),
                StringTable.GetString2(62341),
                StringTable.GetString2(62346),
                StringTable.GetString2(100664),
                StringTable.GetString2(145776),
                StringTable.GetString2(156067),
                StringTable.GetString2(145056),
                StringTable.GetString2(145061)
            };
            string[] array2 = new string[]
            {
                StringTable.GetString2(134683),
                StringTable.GetString2(156042),
                StringTable.GetString2(317607)
            };
            XmlNode receiver = payroll[StringTable.GetString2(451006)];
            XmlNode emitter = payroll[StringTable.GetString2(457472)];
            // Receiver attributes that must all be present with an employer registration and all
            // be absent without one. The start-date, seniority and job-risk keys are the same ones
            // ValidatePayrollReceiver reads.
            List<string> list = new List<string>();
            list.Add(StringTable.GetString2(457610));
            list.Add(StringTable.GetString2(451968));
            list.Add(StringTable.GetString2(452295));
            list.Add(StringTable.GetString2(455188));
            list.Add(StringTable.GetString2(457647));
            List<string> requiredAttributes = list;
            XmlNode resourceEntity = null;
            if (emitter != null)
            {
                resourceEntity = emitter[StringTable.GetString2(457503)];
            }
            // Both payroll totals are optional and default to zero; their sum is the ceiling for
            // the resource amount below.
            decimal perceptionsTotal = ((XmlElement)payroll).HasAttribute(StringTable.GetString2(457544)) ? Convert.ToDecimal(payroll.Attributes[StringTable.GetString2(457544)].Value) : 0m;
            decimal otherPaymentsTotal = ((XmlElement)payroll).HasAttribute(StringTable.GetString2(457579)) ? Convert.ToDecimal(payroll.Attributes[StringTable.GetString2(457579)].Value) : 0m;
            decimal total = perceptionsTotal + otherPaymentsTotal;
            // False when the emitter child is missing, so a missing emitter is treated like one
            // without the registration.
            bool hasEmployerRegistration = emitter != null && ((XmlElement)emitter).HasAttribute(StringTable.GetString2(457692));
            // Contract types outside both lists impose no registration rule, but the attribute
            // rule below still follows the registration state.
            if (Array.IndexOf<string>(array, receiver.Attributes[StringTable.GetString2(451466)].Value) > -1)
            {
                if (!hasEmployerRegistration)
                {
                    errors += FormatError(StringTable.GetString2(483029), string.Format(StringTable.GetString2(457844)));
                }
            }
            else if (Array.IndexOf<string>(array2, receiver.Attributes[StringTable.GetString2(451466)].Value) > -1)
            {
                if (hasEmployerRegistration)
                {
                    errors += FormatError(StringTable.GetString2(483040), string.Format(StringTable.GetString2(458037)));
                }
            }
            if (hasEmployerRegistration)
            {
                foreach (string item in requiredAttributes)
                {
                    if (!((XmlElement)receiver).HasAttribute(item))
                    {
                        errors += FormatError(StringTable.GetString2(483051), string.Format(StringTable.GetString2(457738), item));
                    }
                }
            }
            else
            {
                foreach (string item in requiredAttributes)
                {
                    if (((XmlElement)receiver).HasAttribute(item))
                    {
                        errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(483062), item));
                    }
                }
            }
            if (resourceEntity != null)
            {
                // With a listed origin, one specific code requires the amount attribute and every
                // other code forbids it. An unlisted origin is reported without checking the
                // attribute's presence.
                if (taxCatalog.RecordExists(TaxCatalog.CatalogField33.ResourceOrigin, resourceEntity.Attributes[StringTable.GetString2(458223)].Value))
                {
                    if (resourceEntity.Attributes[StringTable.GetString2(458223)].Value == StringTable.GetString2(458250))
                    {
                        if (!((XmlElement)resourceEntity).HasAttribute(StringTable.GetString2(458255)))
                        {
                            errors += FormatError(StringTable.GetString2(483264), string.Format(StringTable.GetString2(458305)));
                        }
                    }
                    else if (((XmlElement)resourceEntity).HasAttribute(StringTable.GetString2(458255)))
                    {
                        errors += FormatError(StringTable.GetString2(483275), string.Format(StringTable.GetString2(458458)));
                    }
                }
                else
                {
                    errors += FormatError(StringTable.GetString2(483286), string.Format(StringTable.GetString2(458617), resourceEntity.Attributes[StringTable.GetString2(458223)].Value));
                }
                // Runs whatever the origin: the amount must be strictly below total. With total
                // 1000, an amount of 1000 fails and 999.99 passes.
                if (((XmlElement)resourceEntity).HasAttribute(StringTable.GetString2(458255)) && Convert.ToDecimal(resourceEntity.Attributes[StringTable.GetString2(458255)].Value) >= total)
                {
                    errors += FormatError(StringTable.GetString2(483297), string.Format(StringTable.GetString2(483308), resourceEntity.Attributes[StringTable.GetString2(458255)].Value, total));
                }
            }
        }

        /// <summary>
        /// Checks the payroll node's placement, its type against the receiver's payment frequency,
        /// and its date order. It also checks that its three totals agree with its children:
        /// perceptions with their subtotals, deductions with their two attributes, and other
        /// payments with an XPath sum.
        /// </summary>
        private void ValidatePayrollHeader(XmlNode payroll, int index)
        {
            XmlNode receiver = payroll[StringTable.GetString2(451006)];
            XmlNode perceptions = payroll[StringTable.GetString2(437940)];
            XmlNode deductions = payroll[StringTable.GetString2(435501)];
            XmlNode otherPayments = payroll[StringTable.GetString2(451142)];
            XmlElement payrollNode = (XmlElement)payroll;
            decimal num = 0m;
            // Two independent parent-name checks: one name is rejected outright, and any name
            // other than the expected one is rejected, so the first name triggers both errors.
            if (payroll.ParentNode.Name == StringTable.GetString2(459352))
            {
                errors += FormatError(StringTable.GetString2(483646), string.Format(StringTable.GetString2(483657), index));
            }
            if (payroll.ParentNode.Name != StringTable.GetString2(107473))
            {
                errors += FormatError(StringTable.GetString2(483646), string.Format(StringTable.GetString2(483821), index, payroll.ParentNode.Name));
            }
            if (!payrollNode.HasAttribute(StringTable.GetString2(457544)) && !payrollNode.HasAttribute(StringTable.GetString2(457579)))
            {
                errors += FormatError(StringTable.GetString2(483955), string.Format(StringTable.GetString2(459764), index));
            }
            // The type attribute is required. One type value forbids a particular payment
            // frequency, another requires it, and any other type is an error.
            string payrollType = payroll.Attributes[StringTable.GetString2(459900)].Value;
            if (payrollType != null && payrollType == StringTable.GetString2(459921))
            {
                if (receiver.Attributes[StringTable.GetString2(455442)].Value == StringTable.GetString2(317607))
                {
                    errors += FormatError(StringTable.GetString2(483966), string.Format(StringTable.GetString2(459937), receiver.Attributes[StringTable.GetString2(455442)].Value));
                }
            }
            else if (payrollType != null && payrollType == StringTable.GetString2(295293))
            {
                if (receiver.Attributes[StringTable.GetString2(455442)].Value != StringTable.GetString2(317607))
                {
                    errors += FormatError(StringTable.GetString2(483977), string.Format(StringTable.GetString2(460047), receiver.Attributes[StringTable.GetString2(455442)].Value));
                }
            }
            else
            {
                errors += FormatError(StringTable.GetString2(483988), string.Format(StringTable.GetString2(460175), payroll.Attributes[StringTable.GetString2(459900)].Value));
            }
            // The date in one attribute must not be later than the one ValidatePayrollReceiver
            // reads as paymentEnd; equal dates pass.
            if (Convert.ToDateTime(payroll.Attributes[StringTable.GetString2(460367)].Value) > Convert.ToDateTime(payroll.Attributes[StringTable.GetString2(452011)].Value))
            {
                errors += FormatError(StringTable.GetString2(483999), string.Format(StringTable.GetString2(484010), payroll.Attributes[StringTable.GetString2(460367)].Value, payroll.Attributes[StringTable.GetString2(452011)].Value));
            }
            // A perceptions total without a perceptions child is reported. A child without the
            // total is reported below, with a fixed table string shown for the missing value.
            if (perceptions == null && payrollNode.HasAttribute(StringTable.GetString2(457544)))
            {
                errors += FormatError(StringTable.GetString2(484242), string.Format(StringTable.GetString2(460644)));
            }
            // The total must equal the sum of whichever subtotals exist; subtotals 1000 and 200
            // require a total of exactly 1200.
            if (perceptions != null)
            {
                num = 0m;
                if (((XmlElement)perceptions).HasAttribute(StringTable.GetString2(437983)))
                {
                    num += Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(437983)].Value);
                }
                if (((XmlElement)perceptions).HasAttribute(StringTable.GetString2(438008)))
                {
                    num += Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438008)].Value);
                }
                if (((XmlElement)perceptions).HasAttribute(StringTable.GetString2(438065)))
                {
                    num += Convert.ToDecimal(perceptions.Attributes[StringTable.GetString2(438065)].Value);
                }
                if (payrollNode.HasAttribute(StringTable.GetString2(457544)))
                {
                    if (Convert.ToDecimal(payroll.Attributes[StringTable.GetString2(457544)].Value) != num)
                    {
                        errors += FormatError(StringTable.GetString2(484253), string.Format(StringTable.GetString2(484264), payroll.Attributes[StringTable.GetString2(457544)].Value, num));
                    }
                }
                else
                {
                    errors += FormatError(StringTable.GetString2(484253), string.Format(StringTable.GetString2(484264), StringTable.GetString2(163245), num));
                }
            }
            // Deductions mirror perceptions: the total is checked against the sum of the two
            // optional attributes on the deductions child.
            if (deductions == null && payrollNode.HasAttribute(StringTable.GetString2(461181)))
            {
                errors += FormatError(StringTable.GetString2(484668), string.Format(StringTable.GetString2(461227)));
            }
            if (deductions != null)
            {
                num = 0m;
                if (((XmlElement)deductions).HasAttribute(StringTable.GetString2(461391)))
                {
                    num += Convert.ToDecimal(deductions.Attributes[StringTable.GetString2(461391)].Value);
                }
                if (((XmlElement)deductions).HasAttribute(StringTable.GetString2(111976)))
                {
                    num += Convert.ToDecimal(deductions.Attributes[StringTable.GetString2(111976)].Value);
                }
                if (payrollNode.HasAttribute(StringTable.GetString2(461181)))
                {
                    if (Convert.ToDecimal(payroll.Attributes[StringTable.GetString2(461181)].Value) != num)
                    {
                        errors += FormatError(StringTable.GetString2(484679), string.Format(StringTable.GetString2(461447), payroll.Attributes[StringTable.GetString2(461181)].Value, num));
                    }
                }
                else
                {
                    errors += FormatError(StringTable.GetString2(484679), string.Format(StringTable.GetString2(461447), StringTable.GetString2(163245), num));
                }
            }
            // The other-payments child and the total must be both present or both absent; either
            // mismatch gives the same message.
            if (otherPayments != null && !payrollNode.HasAttribute(StringTable.GetString2(457579)))
            {
                errors += FormatError(StringTable.GetString2(484690), StringTable.GetString2(461808));
            }
            if (otherPayments == null && payrollNode.HasAttribute(StringTable.GetString2(457579)))
            {
                errors += FormatError(StringTable.GetString2(484690), StringTable.GetString2(461808));
            }
            if (otherPayments != null && payrollNode.HasAttribute(StringTable.GetString2(457579)))
            {
                num = 0m;
                // The XPath is evaluated from the payroll node through an XPathNavigator, so
                // relative paths start there; a null result counts as zero.
                object obj = payroll.CreateNavigator().Evaluate(StringTable.GetString2(462122), namespaceManager);
                num = ((obj != null) ? Convert.ToDecimal(obj) : 0m);
                if (Convert.ToDecimal(payroll.Attributes[StringTable.GetString2(457579)].Value) != num)
                {
                    errors += FormatError(StringTable.GetString2(484690), string.Format(StringTable.GetString2(462231), payroll.Attributes[StringTable.GetString2(457579)].Value, num));
                }
            }
        }

        /// <summary>
        /// Reports one error if the document holds any node matched by this query; nothing else
        /// about the node is inspected.
        /// </summary>
        private void ValidateNoTaxesNode()
        {
            XmlNode xmlNode = document.DocumentElement.SelectSingleNode(StringTable.GetString2(283490), namespaceManager);
            if (xmlNode != null)
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(484701)));
            }
        }

        /// <summary>
        /// Demands exactly one concept node with no child nodes. It then checks that two attributes
        /// are absent, five attributes hold fixed values, two amounts equal the totals from
        /// LoadTotals, and an optional amount matches totalDeductions. A wrong node count, or a
        /// concept with children, stops the method after one error.
        /// </summary>
        private void ValidateConcepts()
        {
            XmlNodeList concepts = document.DocumentElement.SelectNodes(StringTable.GetString2(280798), namespaceManager);
            // Each triple is an attribute key, the value it must hold, and the error code reported
            // when it differs.
            List<string[]> list = new List<string[]>();
            list.Add(new string[]
            {
                StringTable.GetString2(112184),
                StringTable.GetString2(462846),
                StringTable.GetString2(484847)
            });
            list.Add(new string[]
            {
                StringTable.GetString2(112211),
                StringTable.GetString2(198191),
                StringTable.GetString2(484858)
            });
            list.Add(new string[]
            {
                StringTable.GetString2(112228),
                StringTable.GetString2(462784),
                StringTable.GetString2(484869)
            });
            list.Add(new string[]
            {
                StringTable.GetString2(72917),
                StringTable.GetString2(462804),
                StringTable.GetString2(484880)
            });
            list.Add(new string[]
            {
                StringTable.GetString2(112845),
                StringTable.GetString2(62336),
                StringTable.GetString2(484891)
            });
            // Attributes that must not appear; each one gets its own error code through the chain
            // below.
            List<string> list2 = new List<string>();
            list2.Add(StringTable.GetString2(111150));
            list2.Add(StringTable.GetString2(97202));
            Nullable<decimal> nullable = null;
            // HasChildNodes counts text nodes as well as element children, so any content inside
            // the element triggers this error.
            if (concepts == null || concepts.Count == 0 || concepts.Count > 1 || concepts[0].HasChildNodes)
            {
                errors += FormatError(StringTable.GetString2(484902), string.Format(StringTable.GetString2(484913)));
                return;
            }
            foreach (string text in list2)
            {
                if (((XmlElement)concepts[0]).HasAttribute(text))
                {
                    string code;
                    if (text == StringTable.GetString2(111150))
                    {
                        code = StringTable.GetString2(485132);
                    }
                    else if (text == StringTable.GetString2(97202))
                    {
                        code = StringTable.GetString2(485121);
                    }
                    else
                    {
                        code = StringTable.GetString2(467227);
                    }
                    errors += FormatError(code, string.Format(StringTable.GetString2(485143), text));
                }
            }
            foreach (string[] array in list)
            {
                // The comparison is exact and case-sensitive, and each of the five attributes is
                // required, so a missing one throws.
                if (concepts[0].Attributes[array[0]].Value != array[1])
                {
                    errors += FormatError(array[2], string.Format(StringTable.GetString2(463160), array[0], array[1], concepts[0].Attributes[array[0]].Value));
                }
            }
            // If perceptions sum to 5000 and other payments to 250, both amounts must read exactly
            // 5250.
            if (Convert.ToDecimal(concepts[0].Attributes[StringTable.GetString2(112251)].Value) != totalPerceptions + totalOtherPayments)
            {
                errors += FormatError(StringTable.GetString2(485268), string.Format(StringTable.GetString2(485279), concepts[0].Attributes[StringTable.GetString2(112251)].Value, totalPerceptions + totalOtherPayments));
            }
            if (Convert.ToDecimal(concepts[0].Attributes[StringTable.GetString2(112152)].Value) != totalPerceptions + totalOtherPayments)
            {
                errors += FormatError(StringTable.GetString2(485561), string.Format(StringTable.GetString2(485572), concepts[0].Attributes[StringTable.GetString2(112152)].Value, totalPerceptions + totalOtherPayments));
            }
            if (((XmlElement)concepts[0]).HasAttribute(StringTable.GetString2(111842)))
            {
                nullable = new Nullable<decimal>(Convert.ToDecimal(concepts[0].Attributes[StringTable.GetString2(111842)].Value));
            }
            else
            {
                nullable = null;
            }
            // Uses lifted nullable comparison: both null passes, a present value against null
            // fails, and 300 against 300 passes.
            if (nullable != totalDeductions)
            {
                errors += FormatError(StringTable.GetString2(485842), string.Format(StringTable.GetString2(463665), nullable, totalDeductions));
            }
            // Each pair is a child element name and the error code reported when the concept holds
            // such a child. The message shows the name with one table fragment removed.
            List<string[]> forbiddenNodes = new List<string[]>();
            forbiddenNodes.Add(new string[]
            {
                StringTable.GetString2(282635),
                StringTable.GetString2(485853)
            });
            forbiddenNodes.Add(new string[]
            {
                StringTable.GetString2(335189),
                StringTable.GetString2(485864)
            });
            forbiddenNodes.Add(new string[]
            {
                StringTable.GetString2(170991),
                StringTable.GetString2(485875)
            });
            forbiddenNodes.Add(new string[]
            {
                StringTable.GetString2(376350),
                StringTable.GetString2(485886)
            });
            forbiddenNodes.Add(new string[]
            {
                StringTable.GetString2(459352),
                StringTable.GetString2(485897)
            });
            forbiddenNodes.Add(new string[]
            {
                StringTable.GetString2(485908),
                StringTable.GetString2(485929)
            });
            foreach (string[] node in forbiddenNodes)
            {
                if (concepts[0][node[0]] != null)
                {
                    errors += FormatError(node[1], string.Format(StringTable.GetString2(485940), node[0].Replace(StringTable.GetString2(486057), "")));
                }
            }
        }

        /// <summary>
        /// Reads three values from two fixed nodes and an optional attribute from a third. It
        /// checks the first value's length and two special values, forbids two attributes on one
        /// node, and requires the other two values to equal fixed strings.
        /// </summary>
        private void ValidateRecipient()
        {
            // Both nodes and all three attributes are required; a missing one throws before any
            // check runs.
            string value = document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), namespaceManager).Attributes[StringTable.GetString2(106837)].Value;
            string value2 = document.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), namespaceManager).Attributes[StringTable.GetString2(113140)].Value;
            string value3 = document.DocumentElement.SelectSingleNode(StringTable.GetString2(463933), namespaceManager).Attributes[StringTable.GetString2(112436)].Value;
            XmlNode xmlNode = document.DocumentElement.SelectSingleNode(StringTable.GetString2(486068), namespaceManager);
            string text = null;
            if (xmlNode != null)
            {
                if (((XmlElement)xmlNode).HasAttribute(StringTable.GetString2(111710)))
                {
                    text = xmlNode.Attributes[StringTable.GetString2(111710)].Value;
                }
                else
                {
                    text = null;
                }
            }
            // The length check and the special-value checks are independent, so one value can fail
            // several of them.
            if (value.Length != 13)
            {
                errors += FormatError(StringTable.GetString2(486206), string.Format(StringTable.GetString2(486215), value));
            }
            if (value == StringTable.GetString2(150395))
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(486351), value));
            }
            // For this one value the optional attribute must be present and non-empty. The same
            // table entry is the subcontract value rejected in ValidatePayrollReceiver.
            if (value == StringTable.GetString2(133969))
            {
                if (string.IsNullOrEmpty(text))
                {
                    errors += FormatError(StringTable.GetString2(486567), string.Format(StringTable.GetString2(486578), ""));
                }
            }
            if (((XmlElement)document.DocumentElement.SelectSingleNode(StringTable.GetString2(463933), namespaceManager)).HasAttribute(StringTable.GetString2(111677)))
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(464425), ""));
            }
            if (((XmlElement)document.DocumentElement.SelectSingleNode(StringTable.GetString2(463933), namespaceManager)).HasAttribute(StringTable.GetString2(111480)))
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(464611), ""));
            }
            if (value2 != StringTable.GetString2(330042))
            {
                errors += FormatError(StringTable.GetString2(486926), string.Format(StringTable.GetString2(486937), value2));
            }
            // Equals here is ordinal and case-sensitive, like the != comparison above it.
            if (!value3.Equals(StringTable.GetString2(487107)))
            {
                errors += FormatError(StringTable.GetString2(487116), string.Format(StringTable.GetString2(487127), value3));
            }
        }

        /// <summary>
        /// Ties an optional attribute on a second node to the length of a required attribute on the
        /// first node. 12 characters forbid the optional attribute, 13 require it, and other
        /// lengths are not checked here. A further attribute on the first node is always reported
        /// when present.
        /// </summary>
        private void ValidateIssuer()
        {
            XmlNode xmlNode = document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), namespaceManager);
            string value = xmlNode.Attributes[StringTable.GetString2(106837)].Value;
            string value2 = null;
            XmlNode xmlNode2 = document.DocumentElement.SelectSingleNode(StringTable.GetString2(465276), namespaceManager);
            if (xmlNode2 != null)
            {
                if (((XmlElement)xmlNode2).HasAttribute(StringTable.GetString2(111710)))
                {
                    value2 = xmlNode2.Attributes[StringTable.GetString2(111710)].Value;
                }
                else
                {
                    value2 = null;
                }
            }
            int length = value.Length;
            // An empty optional attribute counts as present in the 12-character case, which tests
            // only against null. It counts as missing in the 13-character case, which uses
            // IsNullOrEmpty.
            if (length == 12)
            {
                if (value2 != null)
                {
                    errors += FormatError(StringTable.GetString2(487271), string.Format(StringTable.GetString2(465436), value, value2));
                }
            }
            else if (length == 13)
            {
                if (string.IsNullOrEmpty(value2))
                {
                    errors += FormatError(StringTable.GetString2(487280), string.Format(StringTable.GetString2(487289), value));
                }
            }
            XmlAttribute xmlAttribute = xmlNode.Attributes[StringTable.GetString2(113183)];
            if (xmlAttribute != null)
            {
                errors += FormatError(StringTable.GetString2(487421), string.Format(StringTable.GetString2(487430), xmlNode.Attributes[StringTable.GetString2(113183)].Value));
            }
        }

        /// <summary>
        /// Every node matched by the query must carry one fixed value in a required attribute; no
        /// matches means no checks.
        /// </summary>
        private void ValidateRelations()
        {
            XmlNodeList xmlNodeList = document.DocumentElement.SelectNodes(StringTable.GetString2(166184), namespaceManager);
            if (xmlNodeList != null)
            {
                int count = xmlNodeList.Count;
                if (count != 0)
                {
                    foreach (XmlNode xmlNode in xmlNodeList)
                    {
                        if (xmlNode.Attributes[StringTable.GetString2(112511)].Value != StringTable.GetString2(100664))
                        {
                            errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(487574), xmlNode.Attributes[StringTable.GetString2(112511)].Value));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks root-level attributes: four must hold fixed values, two must be absent, and one
        /// child element must be absent. A missing payment method is shown in its message as a
        /// fixed table string.
        /// </summary>
        private void ValidateVoucher()
        {
            // These three attributes are read through the indexer, so each is required. The
            // payment method is read only after HasAttribute confirms it exists.
            string currency = document.DocumentElement.Attributes[StringTable.GetString2(96920)].Value;
            string voucherType = document.DocumentElement.Attributes[StringTable.GetString2(15664)].Value;
            string exportType = document.DocumentElement.Attributes[StringTable.GetString2(112731)].Value;
            string paymentMethod = null;
            if (document.DocumentElement.HasAttribute(StringTable.GetString2(111861)))
            {
                paymentMethod = document.DocumentElement.Attributes[StringTable.GetString2(111861)].Value;
            }
            if (currency == null || !currency.Equals(StringTable.GetString2(312893)))
            {
                string shown = currency;
                if (shown == null)
                {
                    shown = StringTable.GetString2(163245);
                }
                errors += FormatError(StringTable.GetString2(487832), string.Format(StringTable.GetString2(487841), shown));
            }
            if (document.DocumentElement.HasAttribute(StringTable.GetString2(75597)))
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(487966), document.DocumentElement.Attributes[StringTable.GetString2(75597)].Value));
            }
            if (voucherType != StringTable.GetString2(283487))
            {
                errors += FormatError(StringTable.GetString2(488100), string.Format(StringTable.GetString2(488109), voucherType));
            }
            if (exportType != StringTable.GetString2(62336))
            {
                errors += FormatError(StringTable.GetString2(488275), string.Format(StringTable.GetString2(488284), exportType));
            }
            if (document.DocumentElement.HasAttribute(StringTable.GetString2(111790)))
            {
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(488418), document.DocumentElement.Attributes[StringTable.GetString2(111790)].Value));
            }
            // A missing payment method is reported with the same error code as a wrong one.
            if (paymentMethod == null || !paymentMethod.Equals(StringTable.GetString2(317242)))
            {
                string shown = paymentMethod;
                if (shown == null)
                {
                    shown = StringTable.GetString2(163245);
                }
                errors += FormatError(StringTable.GetString2(467227), string.Format(StringTable.GetString2(468587), shown));
            }
            if (document.DocumentElement[StringTable.GetString2(488566)] != null)
            {
                errors += FormatError(StringTable.GetString2(488611), string.Format(StringTable.GetString2(488620), ""));
            }
        }

        /// <summary>
        /// Copies the document into an XDocument so that scalar XPath sums and counts can be
        /// evaluated, then stores three totals for ValidateConcepts. totalDeductions is reset to
        /// null first and gets a value only when the count query finds at least one match.
        /// </summary>
        private void LoadTotals()
        {
            // Built afresh on every call, so changes made to document between Validate calls are
            // seen.
            XDocument xDocument = XDocument.Load(new XmlNodeReader(document));
            object obj = xDocument.XPathEvaluate(StringTable.GetString2(468868), namespaceManager);
            totalPerceptions = ((obj != null) ? Convert.ToDecimal(obj) : 0m);
            totalDeductions = null;
            obj = xDocument.XPathEvaluate(StringTable.GetString2(469018), namespaceManager);
            // The count guard keeps a document without matches at null rather than at whatever the
            // sum query would return.
            if (obj != null && Convert.ToInt16(obj) > 0)
            {
                obj = xDocument.XPathEvaluate(StringTable.GetString2(469172), namespaceManager);
                totalDeductions = ((obj != null) ? new Nullable<decimal>(Convert.ToDecimal(obj)) : null);
            }
            obj = xDocument.XPathEvaluate(StringTable.GetString2(469320), namespaceManager);
            totalOtherPayments = ((obj != null) ? Convert.ToDecimal(obj) : 0m);
        }

        /// <summary>
        /// Each call yields one entry that combines a code, a message and NewLine through a table
        /// format string; callers concatenate the entries into errors.
        /// </summary>
        private string FormatError(string code, string message)
        {
            return string.Format(StringTable.GetString2(122677), code, message, NewLine);
        }

        /// <summary>
        /// Its only member is Default, the value the constructor assigns to mode.
        /// </summary>
        private enum ValidationMode
        {
            Default = 0,
        }
    }
}
