/*
 * Checks an XML voucher document against structural and catalog rules and collects each failure as
 * one formatted code/message entry in the shared res string. The constructor loads the document
 * into an XmlDocument and an XDocument copy, builds the namespace manager, and opens two catalog
 * objects dated by a root attribute. Validate runs the header checks on every document and the
 * body checks only when a complement node is found. Each check appends to res instead of stopping,
 * so one call reports every failure it finds; only validateMainNode cuts its own remaining checks
 * short on a structural failure. Node queries run on SourceDocument, numeric XPath results such as
 * counts and sums come from the XDocument copy, and rounding helpers at the end turn decimal text
 * into tolerance intervals for the amount checks.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Validation
{
    /// <summary>
    /// Holds one document and the catalogs for its issue date. Validate may be called again on the
    /// same instance because it resets res at the start of each call.
    /// </summary>
    internal sealed class ComercioExteriorValidator
    {
        /// <summary>
        /// Source for all node queries; each query here passes NamespaceResolver so prefixed names
        /// resolve.
        /// </summary>
        XmlDocument SourceDocument;
        /// <summary>
        /// XDocument built from SourceDocument through an XmlNodeReader and used only for
        /// XPathEvaluate calls whose results are numbers. It is a separate tree, so it does not see
        /// changes made to SourceDocument after construction.
        /// </summary>
        XDocument _XDocumrnt;
        /// <summary>
        /// Built on SourceDocument's name table and passed both to XmlNode queries and to XDocument
        /// XPathEvaluate, since an XmlNamespaceManager serves as a prefix resolver for both APIs.
        /// </summary>
        XmlNamespaceManager NamespaceResolver;
        /// <summary>
        /// Opened with the connection string and the issue date; backs the IsCodeValid,
        /// MatchesPattern, MatchesRule, IsValidAt, IsCompatible and RecordExists lookups.
        /// </summary>
        TaxCatalog taxCatalog;
        /// <summary>
        /// Opened with the same connection string and date; backs the country, state, place, postal
        /// code and currency-decimals lookups.
        /// </summary>
        CatalogRepository catalogRepository;
        /// <summary>
        /// Root attribute read once in the constructor; most rules branch on comparing it with
        /// string-table entries 165167, 295293 and 22118.
        /// </summary>
        string voucherType;
        /// <summary>
        /// Accumulator of formatted failure entries; empty means no rule failed, which is what
        /// Validate reports as true.
        /// </summary>
        string res = "";
        /// <summary>
        /// Overwritten in the constructor with the root date attribute; passed to IsValidAt when
        /// line tax codes are checked.
        /// </summary>
        DateTime _issueDate=DateTime.Now;

        //初始化
        public ComercioExteriorValidator(XmlDocument document ,string connectionString)
        {
           res = "";
           // Rejects a null document, one whose InnerXml is empty, and a null or empty connection
           // string before any other field is set, throwing a plain Exception with a string-table
           // message.
           if ((document == null) || (document.InnerXml.Length == 0) || (string.IsNullOrEmpty(connectionString)))
               throw new System.Exception(StringTable.GetString2(232168));
           SourceDocument = document;
           // Builds the XDocument copy used for numeric XPath results; SourceDocument stays the
           // tree that node queries run on.
           _XDocumrnt = XDocument.Load(new XmlNodeReader(SourceDocument));
           // The root attribute under entry 1619 is parsed with Convert.ToDateTime, which follows
           // the current culture. The root must carry it and entry 15664: the attribute indexer
           // returns null for an absent attribute and reading .Value on that throws
           // NullReferenceException.
           taxCatalog = new TaxCatalog(connectionString, Convert.ToDateTime(document.DocumentElement.Attributes[StringTable.GetString2(1619)].Value));
           catalogRepository = new CatalogRepository(connectionString, Convert.ToDateTime(document.DocumentElement.Attributes[StringTable.GetString2(1619)].Value));
           // voucherType is read once here and not refreshed, so every check sees the value the
           // document had at construction.
           voucherType = SourceDocument.DocumentElement.Attributes[StringTable.GetString2(15664)].Value;
           _issueDate = Convert.ToDateTime(SourceDocument.DocumentElement.Attributes[StringTable.GetString2(1619)].Value);
           // Runs last because it needs SourceDocument set, and must run before Validate because
           // every query passes NamespaceResolver.
           _freshNameSpaceManager();
        }
        /// <summary>
        /// Passed as the third argument of the result template so each failure entry can end with a
        /// line break.
        /// </summary>
        internal static readonly string NewLine = Environment.NewLine;
        //初始化命名空间
        void _freshNameSpaceManager() {

            // Uses SourceDocument's NameTable so prefix atoms match those of the loaded document,
            // then registers three prefix-to-URI pairs from the string table. An XPath using a
            // prefix not registered here throws XPathException when it is evaluated.
            NamespaceResolver = new XmlNamespaceManager(SourceDocument.NameTable);
            NamespaceResolver.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(16179));
            NamespaceResolver.AddNamespace(StringTable.GetString2(14055), StringTable.GetString2(14066));
            NamespaceResolver.AddNamespace(StringTable.GetString2(14437), StringTable.GetString2(14462));
        }

        //验证结果==>返回值
        string createStringValidateResult(string code, string message) {

            // Formats one failure from its code and message through a string-table template;
            // callers append the result to res, so entries appear in the order the checks run.
            return string.Format(StringTable.GetString2(122677), code, message, NewLine);
       
        }

        //工作模块
        public bool Validate(ref string ret) {
            // Clears earlier results so a second call on the same instance does not repeat old
            // failures.
            res = "";
            // Header rules run for every document, whether or not the complement node exists.
            validateHeader();
            // Body rules run only when the node at XPath 339225 exists, which lets
            // validateMainNode's count check deal only with more than one match.
            XmlNode complementNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(339225), NamespaceResolver);
            if (complementNode != null)
                validateBody();
            // Hands all collected entries to the caller; the return value is true exactly when no
            // rule appended anything.
            ret = res;
            return res == "";
        }

        void validateHeader()
        {
            // Five independent checks run in sequence; none returns a value or stops the others,
            // so their order only fixes the order of messages in res.
            validateVoucherType();
            validateForbiddenNodes();
            validateForbiddenAttribute();
            validateReceptorRfc();
            validateItems();
        }

        /// <summary>
        /// Cross-checks voucherType against the transfer attribute (entry 110783) and the child
        /// element (entry 378267) of the node at 14531. That node may be absent, which is why later
        /// conditions use ?. wherever it is not already known to exist.
        /// </summary>
        void validateVoucherType()
        {
            XmlNode complementNode = null;
            string transferReason = null;
            complementNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(14531), NamespaceResolver);
            if (complementNode != null && complementNode.Attributes[StringTable.GetString2(110783)] != null)
                transferReason = complementNode.Attributes[StringTable.GetString2(110783)].Value;

            // voucherType must equal one of entries 165167, 295293 or 22118; any other value,
            // including an empty one, gives one message that names it.
            if (voucherType != StringTable.GetString2(165167)
                && voucherType != StringTable.GetString2(295293)
                && voucherType != StringTable.GetString2(22118))
                res += createStringValidateResult(StringTable.GetString2(396504), string.Format(StringTable.GetString2(377774), voucherType));

            // For voucherType 22118 the transfer attribute is required, and an empty value counts
            // as missing.
            if (voucherType == StringTable.GetString2(22118) && string.IsNullOrEmpty(transferReason))
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(396647), ""));

            // complementNode is non-null here because a non-empty transferReason could only have
            // been read from it; reason 145776 then requires child 378267.
            if (voucherType == StringTable.GetString2(22118) && !string.IsNullOrEmpty(transferReason)
                && transferReason == StringTable.GetString2(145776) && complementNode[StringTable.GetString2(378267)] == null)
                res += createStringValidateResult(StringTable.GetString2(392779), string.Format(StringTable.GetString2(378315), ""));

            // The converse rule: child 378267 is allowed only for voucherType 22118 with reason
            // 145776. For example, voucherType 295293 with the child present gives this message,
            // with entry 303471 shown when no reason was found.
            if ((voucherType != StringTable.GetString2(22118) || transferReason != StringTable.GetString2(145776))
                && complementNode?[StringTable.GetString2(378267)] != null)
                res += createStringValidateResult(StringTable.GetString2(392919), string.Format(StringTable.GetString2(378624), voucherType, string.IsNullOrEmpty(transferReason) ? StringTable.GetString2(303471) : transferReason));

            // For voucherType 165167 neither the reason nor the child may appear; either one
            // alone, or both, triggers a single message.
            if (voucherType == StringTable.GetString2(165167)
                && (!string.IsNullOrEmpty(transferReason) || complementNode?[StringTable.GetString2(378267)] != null))
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(396927), ""));

            // When root attribute 112731 equals entry 62341, at least one node at 14531 must
            // exist. The root must carry 112731, since its Value is read without a null test.
            if (SourceDocument.DocumentElement.Attributes[StringTable.GetString2(112731)].Value == StringTable.GetString2(62341)
                && SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(14531), NamespaceResolver).Count == 0)
                res += createStringValidateResult(StringTable.GetString2(393174), string.Format(StringTable.GetString2(397187), ""));
        }

        void validateForbiddenNodes()
        {
            // Any number of matches, one or many, adds a single message.
            if (SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(326466), NamespaceResolver).Count > 0)
                res += createStringValidateResult(StringTable.GetString2(393294), string.Format(StringTable.GetString2(397437), ""));
        }

        void validateForbiddenAttribute()
        {
            // The node at 178419 must exist; only the presence of attribute 113183 is tested, not
            // its value.
            XmlNode emisorNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), NamespaceResolver);
            if (emisorNode.Attributes[StringTable.GetString2(113183)] != null)
                res += createStringValidateResult(StringTable.GetString2(393493), string.Format(StringTable.GetString2(397597), ""));
        }

        void validateReceptorRfc()
        {
            // Both the receptor node and the node at 178419 must exist and carry attribute 106837;
            // the emisor value is read once and reused in the comparison below.
            XmlNode receptorNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(167310), NamespaceResolver);
            string emisorRfc = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), NamespaceResolver).Attributes[StringTable.GetString2(106837)].Value;

            // For voucherType 165167 a receptor value equal to entry 133969 is rejected.
            if (voucherType == StringTable.GetString2(165167)
                && receptorNode.Attributes[StringTable.GetString2(106837)].Value == StringTable.GetString2(133969))
                res += createStringValidateResult(StringTable.GetString2(393664), string.Format(StringTable.GetString2(397765), receptorNode.Attributes[StringTable.GetString2(106837)].Value));

            // For voucherType 22118 the receptor value must equal the emisor value exactly, using
            // ordinal, case-sensitive string comparison.
            if (voucherType == StringTable.GetString2(22118)
                && receptorNode.Attributes[StringTable.GetString2(106837)].Value != emisorRfc)
                res += createStringValidateResult(StringTable.GetString2(393965), string.Format(StringTable.GetString2(398133), receptorNode.Attributes[StringTable.GetString2(106837)].Value, emisorRfc));
        }

        void validateItems()
        {
            // Selects from the document node rather than DocumentElement. Every matched item must
            // carry attribute 112845, since its Value is read without a test, and messages are
            // added per item, so two failing items give two messages.
            foreach (XmlNode itemNode in SourceDocument.SelectNodes(StringTable.GetString2(280798), NamespaceResolver))
            {
                // A 112845 value equal to entry 62341 requires child element 282635.
                if (itemNode.Attributes[StringTable.GetString2(112845)].Value == StringTable.GetString2(62341)
                    && itemNode[StringTable.GetString2(282635)] == null)
                    res += createStringValidateResult(StringTable.GetString2(394437), string.Format(StringTable.GetString2(398449), ""));

                // For voucherType 22118 the 112845 value must be entry 62336; the message shows
                // the value actually found.
                if (voucherType == StringTable.GetString2(22118)
                    && itemNode.Attributes[StringTable.GetString2(112845)].Value != StringTable.GetString2(62336))
                    res += createStringValidateResult(StringTable.GetString2(394650), string.Format(StringTable.GetString2(398695), itemNode.Attributes[StringTable.GetString2(112845)].Value));

                // Children 335189, 376350 and 170991 are each forbidden; every one that is present
                // adds its own message.
                if (itemNode[StringTable.GetString2(335189)] != null)
                    res += createStringValidateResult(StringTable.GetString2(394887), string.Format(StringTable.GetString2(398929), ""));

                if (itemNode[StringTable.GetString2(376350)] != null)
                    res += createStringValidateResult(StringTable.GetString2(395186), string.Format(StringTable.GetString2(399067), ""));

                if (itemNode[StringTable.GetString2(170991)] != null)
                    res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(376198), ""));
            }
        }

        void validateBody()
        {
            // Body rules run in a fixed order: the main node, emisor and receptor rules run every
            // time, while the propietarios and destinatarios rules are skipped when their nodes
            // are absent.
            validateMainNode();
            validateEmisor();
            if (SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339274), NamespaceResolver).Count > 0)
                validatePropietarios();
            validateReceptor();
            if (SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339426), NamespaceResolver).Count > 0)
                validateDestinatarios();

            // At least one item must have a non-empty attribute 111150 whose key gets a positive
            // count from XPath 342419. Items without a key are skipped and the loop stops at the
            // first hit. Example: keys "", "A" and "B" with counts skipped, 0 and 2 stop at "B",
            // so no message is added.
            bool found = false;
            foreach (XmlNode itemNode in SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(280798), NamespaceResolver))
            {
                string key = itemNode.Attributes[StringTable.GetString2(111150)] != null ? itemNode.Attributes[StringTable.GetString2(111150)].Value : null;
                if (string.IsNullOrEmpty(key))
                    continue;
                // The result is treated as a number and converted with Convert.ToInt16, which
                // rounds a double and throws OverflowException outside the Int16 range.
                object count = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(342419), key), NamespaceResolver);
                if (count != null && Convert.ToInt16(count) > 0)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(399201), ""));

            // Line rules run only when node 339580 exists; validateLines and validateLineAmounts
            // each re-select the lines and run independently of each other.
            if (SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339580), NamespaceResolver).Count > 0)
            {
                validateLines();
                validateLineAmounts();
            }
        }

        /// <summary>
        /// Checks the main node. The first two checks return early: with more than one 339225 node,
        /// or a parent other than entry 107473, none of the remaining rules run, because they rely
        /// on a single, correctly placed complement.
        /// </summary>
        void validateMainNode()
        {
            object result;
            string prefixes = "";
            string transferReason = null;
            string operationType;
            string originCertificate = null;
            XmlNode complementNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(339225), NamespaceResolver);
            XmlNode mainNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(14531), NamespaceResolver);
            XmlNode referenceNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(371748), NamespaceResolver);
            XmlNode linesNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(339580), NamespaceResolver);
            // Attributes required only when operationType equals entry 373955; each missing one
            // gets its own message.
            List<string> requiredAttributes = new List<string> {
                StringTable.GetString2(110839),
                StringTable.GetString2(110872),
                StringTable.GetString2(110999),
                StringTable.GetString2(111016),
                StringTable.GetString2(111066),
                StringTable.GetString2(111093) };
            string declaredText = null;
            decimal? declaredValue = null;
            decimal? computedValue = null;

            // Validate has already found one match before calling this, so in practice this
            // condition catches duplicates.
            if (SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339225), NamespaceResolver).Count != 1)
            {
                res += createStringValidateResult(StringTable.GetString2(395433), string.Format(StringTable.GetString2(399511), ""));
                return;
            }
            // Compares the parent's qualified Name, prefix included, with entry 107473.
            if (complementNode.ParentNode.Name != StringTable.GetString2(107473))
            {
                res += createStringValidateResult(StringTable.GetString2(395778), string.Format(StringTable.GetString2(372099), complementNode.ParentNode.Name));
                return;
            }

            if (mainNode.Attributes[StringTable.GetString2(110783)] != null)
                transferReason = mainNode.Attributes[StringTable.GetString2(110783)].Value;
            // mainNode is taken to exist from here on, and attribute 110812 is mandatory because
            // its Value is read without a test.
            operationType = mainNode.Attributes[StringTable.GetString2(110812)].Value;
            if (mainNode.Attributes[StringTable.GetString2(110872)] != null)
                originCertificate = mainNode.Attributes[StringTable.GetString2(110872)].Value;
            // declaredText keeps the raw text for the decimal-places check, while declaredValue
            // holds the parsed amount; Convert.ToDecimal throws FormatException on text that is
            // not numeric.
            declaredText = mainNode.Attributes[StringTable.GetString2(111093)] != null ? mainNode.Attributes[StringTable.GetString2(111093)].Value : null;
            declaredValue = mainNode.Attributes[StringTable.GetString2(111093)] != null ? (decimal?)Convert.ToDecimal(mainNode.Attributes[StringTable.GetString2(111093)].Value) : null;
            // computedValue comes from XPath 372441 on the XDocument only when child 372408
            // exists; otherwise it stays null.
            if (mainNode[StringTable.GetString2(372408)] != null)
            {
                result = _XDocumrnt.XPathEvaluate(StringTable.GetString2(372441), NamespaceResolver);
                computedValue = result != null ? (decimal?)Convert.ToDecimal(result) : null;
            }
            else
                computedValue = null;

            // Tests the Prefix of every child node of node 168230, not only elements, against six
            // allowed entries. Each other prefix is appended with separator entry 132180, once per
            // occurrence, so repeated prefixes appear repeatedly in the message.
            foreach (XmlNode childNode in SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(168230), NamespaceResolver).ChildNodes)
            {
                if (childNode.Prefix == StringTable.GetString2(106934)
                    || childNode.Prefix == StringTable.GetString2(56783)
                    || childNode.Prefix == StringTable.GetString2(115122)
                    || childNode.Prefix == StringTable.GetString2(372661)
                    || childNode.Prefix == StringTable.GetString2(14437)
                    || childNode.Prefix == StringTable.GetString2(14055))
                    continue;
                prefixes = prefixes + childNode.Prefix + StringTable.GetString2(132180);
            }
            if (prefixes != "")
            {
                // Remove(Length - 2) drops the last two characters, which removes exactly the
                // trailing separator when entry 132180 is two characters long.
                prefixes = prefixes.Remove(prefixes.Length - 2);
                res += createStringValidateResult(StringTable.GetString2(396295), string.Format(StringTable.GetString2(399645), prefixes));
            }

            // A transfer reason is accepted only with voucherType 22118, the same relation
            // validateVoucherType checks, reported here at main-node level.
            if (!string.IsNullOrEmpty(transferReason) && voucherType != StringTable.GetString2(22118))
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(400037), ""));

            // Reason 62336 requires node 371748.
            if (transferReason == StringTable.GetString2(62336) && referenceNode == null)
                res += createStringValidateResult(StringTable.GetString2(385876), string.Format(StringTable.GetString2(400279), ""));

            // Reason 145776 requires at least one 400723 node under mainNode, and any other
            // reason, including none, forbids them. With no reason the message is formatted with
            // null, which string.Format renders as empty.
            bool hasPropietario = mainNode.SelectNodes(StringTable.GetString2(400723), NamespaceResolver).Count > 0;
            if (transferReason == StringTable.GetString2(145776))
            {
                if (!hasPropietario)
                    res += createStringValidateResult(StringTable.GetString2(388995), string.Format(StringTable.GetString2(400762), ""));
            }
            else if (hasPropietario)
                res += createStringValidateResult(StringTable.GetString2(388995), string.Format(StringTable.GetString2(401032), transferReason));

            if (operationType == StringTable.GetString2(373955))
            {
                // The as-cast assumes mainNode is an XmlElement; HasAttribute then tests each
                // required name, and each missing name adds its own message.
                foreach (string attributeName in requiredAttributes)
                {
                    if (!(mainNode as XmlElement).HasAttribute(attributeName))
                        res += createStringValidateResult(StringTable.GetString2(386067), string.Format(StringTable.GetString2(401292), attributeName));
                }
                // The lines node is required for the same operation type and is reported through
                // the same template, with entry 401770 as the name.
                if (linesNode == null)
                    res += createStringValidateResult(StringTable.GetString2(386067), string.Format(StringTable.GetString2(401292), StringTable.GetString2(401770)));
            }

            // Certificate value 198564 excludes attribute 110907.
            if (originCertificate == StringTable.GetString2(198564) && mainNode.Attributes[StringTable.GetString2(110907)] != null)
                res += createStringValidateResult(StringTable.GetString2(389176), string.Format(StringTable.GetString2(401801), mainNode.Attributes[StringTable.GetString2(110907)].Value));

            // When attribute 110948 is present, the value at 372331 (if that node exists) and
            // attribute 73245 of each 402569 node must pass IsEuropeanUnionCountry; each failing
            // value adds its own message.
            if (mainNode.Attributes[StringTable.GetString2(110948)] != null)
            {
                XmlNode flagNode = mainNode.SelectSingleNode(StringTable.GetString2(372331), NamespaceResolver);
                if (flagNode != null && !catalogRepository.IsEuropeanUnionCountry(flagNode.Value))
                    res += createStringValidateResult(StringTable.GetString2(386408), string.Format(StringTable.GetString2(402075), mainNode.Attributes[StringTable.GetString2(110948)].Value, flagNode.Value));

                foreach (XmlNode entryNode in mainNode.SelectNodes(StringTable.GetString2(402569), NamespaceResolver))
                {
                    string entryKind = entryNode.Attributes[StringTable.GetString2(73245)].Value;
                    if (!catalogRepository.IsEuropeanUnionCountry(entryKind))
                        res += createStringValidateResult(StringTable.GetString2(386408), string.Format(StringTable.GetString2(402642), mainNode.Attributes[StringTable.GetString2(110948)].Value, entryKind));
                }
            }

            // Compares nullable decimals: two nulls count as equal and a single null as different.
            // Decimal equality ignores scale, so a declared "100.00" matches a computed 100; the
            // scale is checked separately below.
            if (declaredValue != computedValue)
                res += createStringValidateResult(StringTable.GetString2(386923), string.Format(StringTable.GetString2(403130), declaredValue, computedValue));

            // declaredText must have exactly two digits after the first '.'. "1500.50" gives 2 and
            // passes, while "1500.5" gives 1 and "1500" gives 0, and both fail.
            if (declaredText != null && getDecimalPlaces(declaredText) != 2)
                res += createStringValidateResult(StringTable.GetString2(390012), string.Format(StringTable.GetString2(403358), declaredText));

            // A present attribute 110999 is looked up in the Primary catalog field; an absent one
            // is not checked.
            if (mainNode.Attributes[StringTable.GetString2(110999)] != null
                && !taxCatalog.RecordExists(TaxCatalog.CatalogField33.Primary, mainNode.Attributes[StringTable.GetString2(110999)].Value))
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(403548), mainNode.Attributes[StringTable.GetString2(110999)].Value));

            // When present, attribute 111016 must equal entry 198564.
            if (mainNode.Attributes[StringTable.GetString2(111016)] != null
                && mainNode.Attributes[StringTable.GetString2(111016)].Value != StringTable.GetString2(198564))
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(403742), mainNode.Attributes[StringTable.GetString2(111016)].Value));
        }

        void validateEmisor()
        {
            // partyNode may be absent, while the node at 360457 is searched from the document node
            // and must exist because its Value is read directly.
            XmlNode partyNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(367448), NamespaceResolver);
            string emisorRfc = SourceDocument.SelectSingleNode(StringTable.GetString2(360457), NamespaceResolver).Value;
            // The rule depends on the value's length: at 12 characters attribute 111710 is
            // forbidden, at 13 it is required, and other lengths get no check here.
            switch (emisorRfc.Length)
            {
                case 12:
                    if (partyNode != null && partyNode.Attributes[StringTable.GetString2(111710)] != null)
                        res += createStringValidateResult(StringTable.GetString2(387440), string.Format(StringTable.GetString2(403894), partyNode.Attributes[StringTable.GetString2(111710)].Value, emisorRfc));
                    break;
                case 13:
                    if (partyNode == null || partyNode.Attributes[StringTable.GetString2(111710)] == null)
                        res += createStringValidateResult(StringTable.GetString2(390519), string.Format(StringTable.GetString2(404192), emisorRfc));
                    break;
                default:
                    break;
            }

            // Child 355507 is required on partyNode, and validateEmisorDomicilio is called only
            // when that child is present.
            if (partyNode == null || partyNode[StringTable.GetString2(355507)] == null)
                res += createStringValidateResult(StringTable.GetString2(387955), string.Format(StringTable.GetString2(404446), ""));
            else
                validateEmisorDomicilio();
        }

        void validateEmisorDomicilio()
        {
            // The node at 368678 must exist and carry attributes 73245, 73690 and 111629, which
            // are read without tests; codes 97026, 96901 and 111593 are optional.
            XmlNode detailNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(368678), NamespaceResolver);

            // Attribute 73245 must equal entry 175765.
            if (detailNode.Attributes[StringTable.GetString2(73245)].Value != StringTable.GetString2(175765))
                res += createStringValidateResult(StringTable.GetString2(391024), string.Format(StringTable.GetString2(404630), detailNode.Attributes[StringTable.GetString2(73245)].Value));

            if (!catalogRepository.IsMexicanState(detailNode.Attributes[StringTable.GetString2(73690)].Value))
                res += createStringValidateResult(StringTable.GetString2(392023), string.Format(StringTable.GetString2(404830), detailNode.Attributes[StringTable.GetString2(73690)].Value));

            // Each optional code is looked up only when present, with attribute 73690 as the
            // second key.
            if (detailNode.Attributes[StringTable.GetString2(97026)] != null
                && !catalogRepository.LocalidadExists(detailNode.Attributes[StringTable.GetString2(97026)].Value, detailNode.Attributes[StringTable.GetString2(73690)].Value))
                res += createStringValidateResult(StringTable.GetString2(392200), string.Format(StringTable.GetString2(405166), detailNode.Attributes[StringTable.GetString2(97026)].Value, detailNode.Attributes[StringTable.GetString2(73690)].Value));

            if (detailNode.Attributes[StringTable.GetString2(96901)] != null
                && !catalogRepository.MunicipioExists(detailNode.Attributes[StringTable.GetString2(96901)].Value, detailNode.Attributes[StringTable.GetString2(73690)].Value))
                res += createStringValidateResult(StringTable.GetString2(379272), string.Format(StringTable.GetString2(405624), detailNode.Attributes[StringTable.GetString2(96901)].Value, detailNode.Attributes[StringTable.GetString2(73690)].Value));

            // Attribute 111593 is looked up only when it is present and DataValidator.IsNumber
            // accepts it, so a non-numeric value passes here unreported. The second key is 111629,
            // not 73690.
            if (detailNode.Attributes[StringTable.GetString2(111593)] != null
                && DataValidator.IsNumber(detailNode.Attributes[StringTable.GetString2(111593)].Value)
                && !catalogRepository.ColoniaExists(detailNode.Attributes[StringTable.GetString2(111593)].Value, detailNode.Attributes[StringTable.GetString2(111629)].Value))
                res += createStringValidateResult(StringTable.GetString2(406082), string.Format(StringTable.GetString2(406095), detailNode.Attributes[StringTable.GetString2(111593)].Value, detailNode.Attributes[StringTable.GetString2(111629)].Value));

            // Absent optional codes are passed to CodigoPostalExists as null, and the message
            // shows entry 303471 in their place.
            string nonZeroCode = detailNode.Attributes[StringTable.GetString2(97026)] != null ? detailNode.Attributes[StringTable.GetString2(97026)].Value : null;
            string catalogCode = detailNode.Attributes[StringTable.GetString2(96901)] != null ? detailNode.Attributes[StringTable.GetString2(96901)].Value : null;
            if (!catalogRepository.CodigoPostalExists(detailNode.Attributes[StringTable.GetString2(111629)].Value, detailNode.Attributes[StringTable.GetString2(73690)].Value, nonZeroCode, catalogCode))
                res += createStringValidateResult(StringTable.GetString2(379681), string.Format(StringTable.GetString2(406555),
                    detailNode.Attributes[StringTable.GetString2(111629)].Value,
                    detailNode.Attributes[StringTable.GetString2(73690)].Value,
                    nonZeroCode ?? StringTable.GetString2(303471),
                    catalogCode ?? StringTable.GetString2(303471)));
        }

        void validatePropietarios()
        {
            // Every node at 339274 must carry attributes 111480 and 111677. IsCodeValid and
            // MatchesPattern are separate checks, so one node can add two messages; MatchesPattern
            // fills expected through ref for use in the message.
            foreach (XmlNode codeNode in SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339274), NamespaceResolver))
            {
                string code = codeNode.Attributes[StringTable.GetString2(111480)].Value;
                string kind = codeNode.Attributes[StringTable.GetString2(111677)].Value;
                string expected = "";
                if (!taxCatalog.IsCodeValid(code, kind))
                    res += createStringValidateResult(StringTable.GetString2(379848), string.Format(StringTable.GetString2(407503), code, kind));
                if (!taxCatalog.MatchesPattern(code, kind, ref expected))
                    res += createStringValidateResult(StringTable.GetString2(380006), string.Format(StringTable.GetString2(366970), code, expected, kind));
            }
        }

        void validateReceptor()
        {
            // partyNode may be absent, but the nodes at 360457 and 360526 must exist because their
            // Value is read directly.
            XmlNode partyNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(360206), NamespaceResolver);
            XmlNode sellerNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(360457), NamespaceResolver);
            XmlNode buyerNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(360526), NamespaceResolver);
            string expected = "";

            // Equal seller and buyer values are rejected only when partyNode exists.
            if (sellerNode.Value == buyerNode.Value && partyNode != null)
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(360612), sellerNode.Value, buyerNode.Value));

            // A buyer value equal to entry 150395 requires attribute 111480 on partyNode, and any
            // other buyer value forbids it. For example, another buyer value with 111480 present
            // gives a message naming both values.
            if (buyerNode.Value == StringTable.GetString2(150395))
            {
                if (partyNode == null || partyNode.Attributes[StringTable.GetString2(111480)] == null)
                    res += createStringValidateResult(StringTable.GetString2(380567), string.Format(StringTable.GetString2(407931), buyerNode.Value));
            }
            else if (partyNode != null && partyNode.Attributes[StringTable.GetString2(111480)] != null)
                res += createStringValidateResult(StringTable.GetString2(380567), string.Format(StringTable.GetString2(408163), buyerNode.Value, partyNode.Attributes[StringTable.GetString2(111480)].Value));

            // A partyNode without child 355507 gets a message, and the domicile check at the end
            // is then skipped.
            if (partyNode != null && partyNode[StringTable.GetString2(355507)] == null)
                res += createStringValidateResult(StringTable.GetString2(361547), string.Format(StringTable.GetString2(408449), ""));

            // kind is attribute 73245 of child 355507, or "" when that child is missing, in which
            // case IsCodeValid and MatchesPattern receive "" as kind. A kind equal to entry 175765
            // is rejected for a party carrying 111480.
            if (partyNode != null && partyNode.Attributes[StringTable.GetString2(111480)] != null)
            {
                string code = partyNode.Attributes[StringTable.GetString2(111480)].Value;
                string kind = "";
                if (partyNode[StringTable.GetString2(355507)] != null)
                    kind = partyNode[StringTable.GetString2(355507)].Attributes[StringTable.GetString2(73245)].Value;
                if (kind == StringTable.GetString2(175765))
                    res += createStringValidateResult(StringTable.GetString2(381256), string.Format(StringTable.GetString2(408739), kind));
                if (!taxCatalog.IsCodeValid(code, kind))
                    res += createStringValidateResult(StringTable.GetString2(381947), string.Format(StringTable.GetString2(409051), code, kind));
                if (!taxCatalog.MatchesPattern(code, kind, ref expected))
                    res += createStringValidateResult(StringTable.GetString2(381947), string.Format(StringTable.GetString2(409611), code, expected, kind));
            }

            // The domicile rules run only when the child exists, since validateReceptorDomicilio
            // reads its attributes without null tests.
            if (partyNode != null && partyNode[StringTable.GetString2(355507)] != null)
                validateReceptorDomicilio();
        }

        void validateReceptorDomicilio()
        {
            // The node at 362644 must exist with attributes 73245, 111629 and 73690. The rules
            // split on kind: for entry 175765 the optional codes and the postal code go through
            // catalogRepository, and for any other kind the postal code goes through
            // taxCatalog.MatchesRule.
            XmlNode detailNode = SourceDocument.DocumentElement.SelectSingleNode(StringTable.GetString2(362644), NamespaceResolver);
            string kind = detailNode.Attributes[StringTable.GetString2(73245)].Value;
            string code = detailNode.Attributes[StringTable.GetString2(111629)].Value;
            string category = detailNode.Attributes[StringTable.GetString2(73690)].Value;
            string nonZeroCode = null;
            string catalogCode = null;
            string valueCode = null;
            string expected = "";

            valueCode = detailNode.Attributes[StringTable.GetString2(111593)] != null ? detailNode.Attributes[StringTable.GetString2(111593)].Value : null;
            catalogCode = detailNode.Attributes[StringTable.GetString2(96901)] != null ? detailNode.Attributes[StringTable.GetString2(96901)].Value : null;
            nonZeroCode = detailNode.Attributes[StringTable.GetString2(97026)] != null ? detailNode.Attributes[StringTable.GetString2(97026)].Value : null;

            // Here a non-numeric 111593 is itself a failure, unlike the emisor check, which skips
            // non-numeric values; the lookup pairs the value with the postal code.
            if (kind == StringTable.GetString2(175765) && valueCode != null
                && (!DataValidator.IsNumber(valueCode) || !catalogRepository.ColoniaExists(valueCode, code)))
                res += createStringValidateResult(StringTable.GetString2(382636), string.Format(StringTable.GetString2(410187), valueCode, code));

            if (kind == StringTable.GetString2(175765) && catalogCode != null && !catalogRepository.MunicipioExists(catalogCode, category))
                res += createStringValidateResult(StringTable.GetString2(383819), string.Format(StringTable.GetString2(410827), catalogCode, category));

            if (kind == StringTable.GetString2(175765) && nonZeroCode != null && !catalogRepository.LocalidadExists(nonZeroCode, category))
                res += createStringValidateResult(StringTable.GetString2(384276), string.Format(StringTable.GetString2(411381), nonZeroCode, category));

            // EstadoExists runs for every kind, with the state value and the kind as keys.
            if (!catalogRepository.EstadoExists(category, kind))
                res += createStringValidateResult(StringTable.GetString2(384731), string.Format(StringTable.GetString2(411925), category, kind));

            if (kind != StringTable.GetString2(175765) && !taxCatalog.MatchesRule(code, kind, ref expected))
                res += createStringValidateResult(StringTable.GetString2(385176), string.Format(StringTable.GetString2(412399), code, expected, kind));

            if (kind == StringTable.GetString2(175765) && !catalogRepository.CodigoPostalExists(code, category, nonZeroCode, catalogCode))
                res += createStringValidateResult(StringTable.GetString2(377761), string.Format(StringTable.GetString2(412967),
                    code,
                    category,
                    nonZeroCode ?? StringTable.GetString2(303471),
                    catalogCode ?? StringTable.GetString2(303471)));
        }

        void validateDestinatarios()
        {
            // voucherType 22118 allows at most one group node at 339426; more than one gives a
            // single message regardless of how many there are.
            if (voucherType == StringTable.GetString2(22118)
                && SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339426), NamespaceResolver).Count > 1)
                res += createStringValidateResult(StringTable.GetString2(378018), string.Format(StringTable.GetString2(413835), voucherType));

            foreach (XmlNode groupNode in SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(339426), NamespaceResolver))
            {
                string expected = "";
                // With code attribute 111480, every child node must carry 73245 not equal to entry
                // 175765, and the code must pass IsCodeValid and catalogRepository.MatchesPattern
                // for each child. A group with two failing children can therefore add six
                // messages.
                string code = groupNode.Attributes[StringTable.GetString2(111480)] != null ? groupNode.Attributes[StringTable.GetString2(111480)].Value : null;
                if (code != null)
                {
                    foreach (XmlNode childNode in groupNode.ChildNodes)
                    {
                        string kind = childNode.Attributes[StringTable.GetString2(73245)].Value;
                        if (kind == StringTable.GetString2(175765))
                            res += createStringValidateResult(StringTable.GetString2(378302), string.Format(StringTable.GetString2(413971), code, kind));
                        if (!taxCatalog.IsCodeValid(code, kind))
                            res += createStringValidateResult(StringTable.GetString2(378611), string.Format(StringTable.GetString2(414385), code, kind));
                        if (!catalogRepository.MatchesPattern(code, kind, ref expected))
                            res += createStringValidateResult(StringTable.GetString2(378611), string.Format(StringTable.GetString2(415025), code, expected, kind));
                    }
                }
                else
                {
                    // Without the code, every child's 73245 must equal entry 175765; the message
                    // receives the null code, which renders as empty.
                    foreach (XmlNode childNode in groupNode.ChildNodes)
                    {
                        string kind = childNode.Attributes[StringTable.GetString2(73245)].Value;
                        if (kind != StringTable.GetString2(175765))
                            res += createStringValidateResult(StringTable.GetString2(378302), string.Format(StringTable.GetString2(413971), code, kind));
                    }
                }

                // Each address node found under the group by the relative XPath 356480 is checked
                // on its own.
                foreach (XmlNode entryNode in groupNode.SelectNodes(StringTable.GetString2(356480), NamespaceResolver))
                    validateDestinatarioDomicilio(entryNode);
            }
        }

        void validateDestinatarioDomicilio(XmlNode entryNode)
        {
            // Applies the receptor domicile rules to one address node, except that EstadoExists is
            // skipped when kind equals entry 358202. The node must carry 73690, 73245 and 111629.
            string category = entryNode.Attributes[StringTable.GetString2(73690)].Value;
            string kind = entryNode.Attributes[StringTable.GetString2(73245)].Value;
            string code = entryNode.Attributes[StringTable.GetString2(111629)].Value;
            string expected = "";
            string valueCode = entryNode.Attributes[StringTable.GetString2(111593)] != null ? entryNode.Attributes[StringTable.GetString2(111593)].Value : null;
            string catalogCode = entryNode.Attributes[StringTable.GetString2(96901)] != null ? entryNode.Attributes[StringTable.GetString2(96901)].Value : null;
            string nonZeroCode = entryNode.Attributes[StringTable.GetString2(97026)] != null ? entryNode.Attributes[StringTable.GetString2(97026)].Value : null;

            if (valueCode != null && kind == StringTable.GetString2(175765)
                && (!DataValidator.IsNumber(valueCode) || !catalogRepository.ColoniaExists(valueCode, code)))
                res += createStringValidateResult(StringTable.GetString2(377627), string.Format(StringTable.GetString2(415677), valueCode, code));

            if (kind == StringTable.GetString2(175765) && catalogCode != null && !catalogRepository.MunicipioExists(catalogCode, category))
                res += createStringValidateResult(StringTable.GetString2(376527), string.Format(StringTable.GetString2(416321), catalogCode, category));

            if (kind == StringTable.GetString2(175765) && nonZeroCode != null && !catalogRepository.LocalidadExists(nonZeroCode, category))
                res += createStringValidateResult(StringTable.GetString2(376920), string.Format(StringTable.GetString2(416885), nonZeroCode, category));

            if (kind != StringTable.GetString2(358202) && !catalogRepository.EstadoExists(category, kind))
                res += createStringValidateResult(StringTable.GetString2(377309), string.Format(StringTable.GetString2(417437), category, kind));

            if (kind != StringTable.GetString2(175765) && !taxCatalog.MatchesRule(code, kind, ref expected))
                res += createStringValidateResult(StringTable.GetString2(371939), string.Format(StringTable.GetString2(417919), code, expected, kind));

            if (kind == StringTable.GetString2(175765) && !catalogRepository.CodigoPostalExists(code, category, nonZeroCode, catalogCode))
                res += createStringValidateResult(StringTable.GetString2(372086), string.Format(StringTable.GetString2(418501),
                    code,
                    category,
                    nonZeroCode ?? StringTable.GetString2(303471),
                    catalogCode ?? StringTable.GetString2(303471)));
        }

        void validateLines()
        {
            // currencyDecimals comes from the catalog for root attribute 96920, which is required;
            // a negative value turns off the scale check further down. rate and baseValue are
            // optional and are read once for all lines.
            short currencyDecimals = catalogRepository.GetCurrencyDecimals(SourceDocument.DocumentElement.Attributes[StringTable.GetString2(96920)].Value);
            string rate = SourceDocument.DocumentElement.Attributes[StringTable.GetString2(75597)] != null ? SourceDocument.DocumentElement.Attributes[StringTable.GetString2(75597)].Value : null;
            string baseValue = null;
            XmlNode baseNode = SourceDocument.SelectSingleNode(StringTable.GetString2(339821), NamespaceResolver);
            baseValue = baseNode != null ? baseNode.Value : null;

            // Any number of 419377 nodes adds one message.
            if (SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(419377), NamespaceResolver).Count > 0)
                res += createStringValidateResult(StringTable.GetString2(372690), string.Format(StringTable.GetString2(419519), ""));

            foreach (XmlNode lineNode in SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(340283), NamespaceResolver))
            {
                string filter = "";
                string taxCode = null;
                // Each line must carry attribute 111150; its value is formatted into every
                // per-line XPath below.
                string lineId = lineNode.Attributes[StringTable.GetString2(111150)].Value;
                string lineMode = null;

                object result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(419821), lineId), NamespaceResolver);
                int lineCount = result != null ? Convert.ToInt16(result) : 0;

                taxCode = lineNode.Attributes[StringTable.GetString2(111183)] != null ? lineNode.Attributes[StringTable.GetString2(111183)].Value : null;
                // The filter is built only when a tax code exists and fills the second placeholder
                // of 351917. Without a code that placeholder gets "", so matchCount is counted by
                // id alone.
                if (taxCode != null)
                    filter = string.Format(StringTable.GetString2(351850), taxCode);

                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(351917), lineId, filter), NamespaceResolver);
                int matchCount = result != null ? Convert.ToInt16(result) : 0;

                XmlNodeList detailNodes = SourceDocument.DocumentElement.SelectNodes(string.Format(StringTable.GetString2(419983), lineId), NamespaceResolver);

                lineMode = lineNode.Attributes[StringTable.GetString2(111251)] != null ? lineNode.Attributes[StringTable.GetString2(111251)].Value : null;

                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(420129), lineId), NamespaceResolver);
                int exemptCount = result != null ? Convert.ToInt16(result) : 0;

                // A zero count for the line id adds one message, and more than one match for id
                // plus filter adds another.
                if (lineCount == 0)
                    res += createStringValidateResult(StringTable.GetString2(373376), string.Format(StringTable.GetString2(420339), lineId));

                if (matchCount > 1)
                    res += createStringValidateResult(StringTable.GetString2(373613), string.Format(StringTable.GetString2(420735), lineId, taxCode));

                // Mode 317607 or a positive exemptCount forbids a tax code. In the else branch a
                // non-negative exemptCount is already 0, so the test comes down to a missing code.
                // Example: no mode, exemptCount 0 and no code add message 367973 with an empty
                // mode.
                if (lineMode == StringTable.GetString2(317607) || exemptCount > 0)
                {
                    if (taxCode != null)
                        res += createStringValidateResult(StringTable.GetString2(367660), string.Format(StringTable.GetString2(420991), taxCode));
                }
                else if ((!string.IsNullOrEmpty(lineMode) || exemptCount == 0) && taxCode == null)
                    res += createStringValidateResult(StringTable.GetString2(367973), string.Format(StringTable.GetString2(421549), lineMode));

                if (!string.IsNullOrEmpty(taxCode))
                {
                    // The code must be valid on the document's issue date.
                    if (!taxCatalog.IsValidAt(taxCode, _issueDate))
                        res += createStringValidateResult(StringTable.GetString2(368268), string.Format(StringTable.GetString2(422135), taxCode));

                    // With a mode, mode and code must be compatible. Without one, each 423399 node
                    // must carry a 97202 value compatible with the code, and each failing node
                    // adds a message showing entry 303471 when 97202 is absent.
                    if (lineNode.Attributes[StringTable.GetString2(111251)] != null)
                    {
                        if (!taxCatalog.IsCompatible(lineNode.Attributes[StringTable.GetString2(111251)].Value, lineNode.Attributes[StringTable.GetString2(111183)].Value))
                            res += createStringValidateResult(StringTable.GetString2(368268), string.Format(StringTable.GetString2(422761), lineNode.Attributes[StringTable.GetString2(111183)].Value, lineNode.Attributes[StringTable.GetString2(111251)].Value));
                    }
                    else
                    {
                        foreach (XmlNode relatedNode in SourceDocument.DocumentElement.SelectNodes(string.Format(StringTable.GetString2(423399), lineId), NamespaceResolver))
                        {
                            if (relatedNode.Attributes[StringTable.GetString2(97202)] != null
                                && taxCatalog.IsCompatible(relatedNode.Attributes[StringTable.GetString2(97202)].Value, lineNode.Attributes[StringTable.GetString2(111183)].Value))
                                continue;
                            string relatedCode = relatedNode.Attributes[StringTable.GetString2(97202)] != null ? relatedNode.Attributes[StringTable.GetString2(97202)].Value : StringTable.GetString2(303471);
                            res += createStringValidateResult(StringTable.GetString2(368475), string.Format(StringTable.GetString2(423547), relatedCode, lineNode.Attributes[StringTable.GetString2(111183)].Value));
                        }
                    }

                    // For tax code 346386 the discount sum must reach dollarTotal * baseValue /
                    // rate. The guard requires positive dollarTotal, rate and baseValue, so the
                    // division never sees zero. Example: dollarTotal 10, baseValue 1 and rate 20
                    // give a minimum of 0.5, and a sum of 0.4 adds a message.
                    if (taxCode == StringTable.GetString2(346386))
                    {
                        result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(341749), lineId), NamespaceResolver);
                        decimal discountTotal = result != null ? Convert.ToDecimal(result) : 0m;
                        result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(341929), lineId), NamespaceResolver);
                        decimal dollarTotal = result != null ? Convert.ToDecimal(result) : 0m;
                        if (dollarTotal > 0 && rate != null && Convert.ToDecimal(rate) > 0
                            && baseValue != null && Convert.ToDecimal(baseValue) > 0)
                        {
                            decimal product = dollarTotal * Convert.ToDecimal(baseValue);
                            decimal minimum = product / Convert.ToDecimal(rate);
                            if (discountTotal < minimum)
                                res += createStringValidateResult(StringTable.GetString2(369043), string.Format(StringTable.GetString2(424095), discountTotal, lineNode.Attributes[StringTable.GetString2(111150)].Value, dollarTotal));
                        }
                    }
                }

                // For voucherType 22118, a line without attribute 111222 requires each of its
                // detail nodes, selected earlier by lineId, to pass three checks.
                if (voucherType == StringTable.GetString2(22118) && lineNode.Attributes[StringTable.GetString2(111222)] == null)
                {
                    foreach (XmlNode detailNode in detailNodes)
                    {
                        // && short-circuits, so Convert.ToDecimal runs only on text that
                        // IsQuantity accepts; 0.001 itself passes. Each detail node must carry
                        // 112211.
                        if (!(DataValidator.IsQuantity(detailNode.Attributes[StringTable.GetString2(112211)].Value)
                            && Convert.ToDecimal(detailNode.Attributes[StringTable.GetString2(112211)].Value) >= 0.001m))
                            res += createStringValidateResult(StringTable.GetString2(373958), string.Format(StringTable.GetString2(424511), detailNode.Attributes[StringTable.GetString2(112211)].Value));

                        // A missing 97202 and a value not found in the Secondary catalog field
                        // give the same message, which shows entry 303471 when the attribute is
                        // missing.
                        if (detailNode.Attributes[StringTable.GetString2(97202)] == null
                            || !taxCatalog.RecordExists(TaxCatalog.CatalogField33.Secondary, detailNode.Attributes[StringTable.GetString2(97202)].Value))
                        {
                            string detailCode = detailNode.Attributes[StringTable.GetString2(97202)] != null ? detailNode.Attributes[StringTable.GetString2(97202)].Value : StringTable.GetString2(303471);
                            res += createStringValidateResult(StringTable.GetString2(374335), string.Format(StringTable.GetString2(425067), detailCode));
                        }

                        // A valid, non-negative amount is then checked for scale, while an invalid
                        // or negative one gets the same message directly. With currencyDecimals 2,
                        // "10.125" has 3 places and fails, and "10.1" passes.
                        if (DataValidator.IsValidAmount(detailNode.Attributes[StringTable.GetString2(112251)].Value)
                            && Convert.ToDecimal(detailNode.Attributes[StringTable.GetString2(112251)].Value) >= 0m)
                        {
                            if (currencyDecimals >= 0 && getDecimalPlaces(detailNode.Attributes[StringTable.GetString2(112251)].Value) > currencyDecimals)
                                res += createStringValidateResult(StringTable.GetString2(374754), string.Format(StringTable.GetString2(425673), detailNode.Attributes[StringTable.GetString2(112251)].Value));
                        }
                        else
                            res += createStringValidateResult(StringTable.GetString2(374754), string.Format(StringTable.GetString2(425673), detailNode.Attributes[StringTable.GetString2(112251)].Value));
                    }
                }
            }
        }

        void validateLineAmounts()
        {
            object result;
            int linesWithoutCustomsQuantity = 0;
            int lineTotal = 0;
            string rate = SourceDocument.DocumentElement.Attributes[StringTable.GetString2(75597)] != null ? SourceDocument.DocumentElement.Attributes[StringTable.GetString2(75597)].Value : null;
            string baseValue = null;

            // Counts the lines matched by 339967; at the end this number is compared with the
            // total from 340283, which is selected from the document node.
            result = _XDocumrnt.XPathEvaluate(StringTable.GetString2(339967), NamespaceResolver);
            linesWithoutCustomsQuantity = result != null ? Convert.ToInt16(result) : 0;
            lineTotal = SourceDocument.SelectNodes(StringTable.GetString2(340283), NamespaceResolver).Count;
            XmlNode baseNode = SourceDocument.SelectSingleNode(StringTable.GetString2(339821), NamespaceResolver);
            baseValue = baseNode != null ? baseNode.Value : null;

            foreach (XmlNode lineNode in SourceDocument.DocumentElement.SelectNodes(StringTable.GetString2(340283), NamespaceResolver))
            {
                string lineId = lineNode.Attributes[StringTable.GetString2(111150)].Value;
                // Every line must carry 111315 as a decimal value, since it is parsed without a
                // test.
                decimal dollarValue = Convert.ToDecimal(lineNode.Attributes[StringTable.GetString2(111315)].Value);
                bool hasQuantity = lineNode.Attributes[StringTable.GetString2(111222)] != null;
                bool hasMode = lineNode.Attributes[StringTable.GetString2(111251)] != null;
                bool hasPrice = lineNode.Attributes[StringTable.GetString2(111276)] != null;

                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(419821), lineId), NamespaceResolver);
                int lineCount = result != null ? Convert.ToInt16(result) : 0;
                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(342419), lineId), NamespaceResolver);
                int itemCount = result != null ? Convert.ToInt16(result) : 0;
                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(342669), lineId), NamespaceResolver);
                int extraCount = result != null ? Convert.ToInt16(result) : 0;
                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(426249), lineId), NamespaceResolver);
                decimal amount = result != null ? Convert.ToDecimal(result) : 0m;
                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(426425), lineId), NamespaceResolver);
                int exemptCount = result != null ? Convert.ToInt16(result) : 0;
                result = _XDocumrnt.XPathEvaluate(string.Format(StringTable.GetString2(340843), lineId), NamespaceResolver);
                decimal declaredAmount = result != null ? Convert.ToDecimal(result) : 0m;

                // The bounds stay 0 unless rate and baseValue are both positive, and in that case
                // only a declaredAmount of exactly 0 fits the interval [0, 0].
                decimal lowerBound = 0m;
                decimal upperBound = 0m;
                if (rate != null && Convert.ToDecimal(rate) > 0 && baseValue != null && Convert.ToDecimal(baseValue) > 0)
                {
                    lowerBound = getLowerQuotient(amount, rate, baseValue);
                    upperBound = getUpperQuotient(amount, rate, baseValue);
                }

                // For voucherType 165167 or 295293, any dollarValue other than 0 and 1 requires
                // declaredAmount to lie inside the quotient interval. With amount 100, rate "20.5"
                // and base "1" that interval is [1937.88, 2173.98], as the helper examples trace.
                if (dollarValue != 0 && dollarValue != 1
                    && (voucherType == StringTable.GetString2(165167) || voucherType == StringTable.GetString2(295293))
                    && !(lowerBound <= declaredAmount && declaredAmount <= upperBound))
                    res += createStringValidateResult(StringTable.GetString2(375774), string.Format(StringTable.GetString2(426637), amount, lowerBound, upperBound, dollarValue, lineId));

                // Extra nodes counted by 342669 are not allowed on a line that has quantity, mode
                // or price, or whose line or item count is above one. A single such node is enough
                // for the message.
                if ((hasQuantity || hasMode || hasPrice || lineCount > 1 || itemCount > 1) && extraCount > 0)
                    res += createStringValidateResult(StringTable.GetString2(369390), string.Format(StringTable.GetString2(428505), lineId));

                // With both mode and price present, a mode other than entry 317607 requires a
                // price above 0; the price must parse as a decimal.
                if (hasMode && hasPrice
                    && lineNode.Attributes[StringTable.GetString2(111251)].Value != StringTable.GetString2(317607)
                    && !(Convert.ToDecimal(lineNode.Attributes[StringTable.GetString2(111276)].Value) > 0))
                    res += createStringValidateResult(StringTable.GetString2(370795), string.Format(StringTable.GetString2(428863), lineNode.Attributes[StringTable.GetString2(111276)].Value, lineNode.Attributes[StringTable.GetString2(111251)].Value));

                // Mode 317607 excludes attribute 111183 on the same line.
                if (hasMode
                    && lineNode.Attributes[StringTable.GetString2(111251)].Value == StringTable.GetString2(317607)
                    && lineNode.Attributes[StringTable.GetString2(111183)] != null)
                    res += createStringValidateResult(StringTable.GetString2(366957), string.Format(StringTable.GetString2(429265), lineNode.Attributes[StringTable.GetString2(111251)].Value, lineNode.Attributes[StringTable.GetString2(111183)].Value));

                // Checks dollarValue against the product interval with 2 digits; quantity "2.5"
                // and price "10.00" give [24.48, 25.52]. The first check fires for any
                // out-of-range value except 1, including 0, while the second also exempts 0, so an
                // out-of-range value other than 0 and 1 adds both messages.
                if (hasQuantity && hasPrice)
                {
                    string quantity = lineNode.Attributes[StringTable.GetString2(111222)].Value;
                    string price = lineNode.Attributes[StringTable.GetString2(111276)].Value;
                    decimal lowerProduct = getLowerProduct(quantity, price, 2);
                    decimal upperProduct = getUpperProduct(quantity, price, 2);

                    if (!(dollarValue >= lowerProduct && dollarValue <= upperProduct) && dollarValue != 1)
                        res += createStringValidateResult(StringTable.GetString2(366578), string.Format(StringTable.GetString2(348948), dollarValue, lowerProduct, upperProduct));

                    if (dollarValue != 0 && dollarValue != 1 && !(dollarValue >= lowerProduct && dollarValue <= upperProduct))
                        res += createStringValidateResult(StringTable.GetString2(360886), string.Format(StringTable.GetString2(429655), dollarValue, lowerProduct, upperProduct));
                }

                // Applies only to a line without quantity, with positive rate and base and exactly
                // one line and one item: dollarValue must then lie within the same quotient
                // interval. An exempt line (mode 317607 or a positive exemptCount) with
                // dollarValue 0 is accepted.
                if (!hasQuantity && rate != null && Convert.ToDecimal(rate) > 0
                    && baseValue != null && Convert.ToDecimal(baseValue) > 0
                    && lineCount == 1 && itemCount == 1
                    && !(dollarValue >= lowerBound && dollarValue <= upperBound)
                    && dollarValue != 1)
                {
                    bool exempt = (hasMode && lineNode.Attributes[StringTable.GetString2(111251)].Value == StringTable.GetString2(317607)) || exemptCount > 0;
                    if (!(exempt && dollarValue == 0))
                        res += createStringValidateResult(StringTable.GetString2(361328), string.Format(StringTable.GetString2(430133), dollarValue, lineId));
                }
            }

            // Fires when some but not all lines are counted: 1 of 3 lines adds the message, while
            // 0 or all 3 add none.
            if (linesWithoutCustomsQuantity >= 1 && lineTotal > linesWithoutCustomsQuantity)
                res += createStringValidateResult(StringTable.GetString2(369859), string.Format(StringTable.GetString2(431243), ""));
        }

        /// <summary>
        /// Counts the characters after the first '.': "12.345" gives 3, "7" gives 0, and "1.2.3"
        /// gives 1, because only parts[1] is measured.
        /// </summary>
        int getDecimalPlaces(string value)
        {
            string[] parts = value.Split(new[] { '.' });
            if (parts.Length > 1)
                return parts[1].Length;
            return 0;
        }

        /// <summary>
        /// Upper bound of a product of two rounded numbers: each factor grows by half its
        /// last-digit unit minus 1e-12, and the result is rounded up to the given digits. "2.5" and
        /// "10.00" have units 0.1 and 0.01, giving (2.55-ε)(10.005-ε) ≈ 25.51275, which rounds up
        /// to 25.52.
        /// </summary>
        decimal getUpperProduct(string first, string second, int digits)
        {
            decimal firstValue = Convert.ToDecimal(first);
            decimal secondValue = Convert.ToDecimal(second);
            decimal firstUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(first) * -1));
            decimal secondUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(second) * -1));
            decimal epsilon = Convert.ToDecimal(Math.Pow(10d, -12d));
            return ceilingDecimal((firstValue + firstUnit / 2 - epsilon) * (secondValue + secondUnit / 2 - epsilon), digits);
        }

        /// <summary>
        /// Lower bound: each factor shrinks by half its unit, with no epsilon, and the result is
        /// truncated. The same inputs give 2.45 × 9.995 = 24.48775, which truncates to 24.48.
        /// </summary>
        decimal getLowerProduct(string first, string second, int digits)
        {
            decimal firstValue = Convert.ToDecimal(first);
            decimal secondValue = Convert.ToDecimal(second);
            decimal firstUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(first) * -1));
            decimal secondUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(second) * -1));
            return truncateDecimal((firstValue - firstUnit / 2) * (secondValue - secondUnit / 2), digits);
        }

        /// <summary>
        /// Upper bound of amount × rate / base: the numerator factors grow by half a unit, the
        /// divisor is base minus half the rate's unit, and the result is rounded up to 2 places.
        /// amount's unit comes from its ToString. Example: amount 100, rate "20.5" and base "1"
        /// give 100.5 × 20.55 / 0.95 ≈ 2173.9737, which becomes 2173.98.
        /// </summary>
        decimal getUpperQuotient(decimal amount, string rate, string baseValue)
        {
            decimal rateValue = Convert.ToDecimal(rate);
            decimal baseNumber = Convert.ToDecimal(baseValue);
            decimal amountUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(amount.ToString()) * -1));
            decimal rateUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(rate) * -1));
            decimal epsilon = Convert.ToDecimal(Math.Pow(10d, -12d));
            decimal upper = (amount + amountUnit / 2 - epsilon) * (rateValue + rateUnit / 2 - epsilon) / (baseNumber - rateUnit / 2);
            upper = ceilingDecimal(upper, 2);
            return upper;
        }

        /// <summary>
        /// Lower bound: the numerator factors shrink by half a unit, the divisor grows by half the
        /// rate's unit minus 1e-12, and the result is truncated. The same inputs give 99.5 × 20.45
        /// / 1.05 ≈ 1937.8810, which becomes 1937.88.
        /// </summary>
        decimal getLowerQuotient(decimal amount, string rate, string baseValue)
        {
            decimal rateValue = Convert.ToDecimal(rate);
            decimal baseNumber = Convert.ToDecimal(baseValue);
            decimal amountUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(amount.ToString()) * -1));
            decimal rateUnit = Convert.ToDecimal(Math.Pow(10d, getDecimalPlaces(rate) * -1));
            decimal epsilon = Convert.ToDecimal(Math.Pow(10d, -12d));
            return truncateDecimal((amount - amountUnit / 2) * (rateValue - rateUnit / 2) / (baseNumber + rateUnit / 2 - epsilon), 2);
        }

        /// <summary>
        /// Cuts toward zero at the given number of decimal places: 24.48775 with 2 becomes
        /// Truncate(2448.775) = 2448, or 24.48, and -1.239 becomes -1.23. Negative digits throw,
        /// and a zero value returns 0 without any arithmetic.
        /// </summary>
        decimal truncateDecimal(decimal value, int digits)
        {
            decimal result = 0m;
            if (digits < 0)
                throw new ArgumentOutOfRangeException(StringTable.GetString2(113405));
            if (value != 0)
            {
                decimal factor = (decimal)Math.Pow(10d, digits);
                result = Math.Truncate(factor * value) / factor;
            }
            return result;
        }

        /// <summary>
        /// Rounds toward positive infinity at the given number of places: 25.51275 becomes 25.52,
        /// while -1.231 becomes Ceiling(-123.1) = -123, or -1.23. Negative digits throw, and a zero
        /// value returns 0.
        /// </summary>
        decimal ceilingDecimal(decimal value, int digits)
        {
            decimal result = 0m;
            if (digits < 0)
                throw new ArgumentOutOfRangeException(StringTable.GetString2(113405));
            if (value != 0)
            {
                decimal factor = (decimal)Math.Pow(10d, digits);
                result = Math.Ceiling(factor * value) / factor;
            }
            return result;
        }
    }
}
