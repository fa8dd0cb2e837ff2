/*
 * Validates a versioned tax-withholding XML document against a fixed set of rules. Each failed
 * rule is collected as text, so one pass can report several problems. The constructor rejects bad
 * input and a wrong root version, builds two catalog lookups from a connection string and a date
 * on the root, copies the document into an XDocument, and registers the namespace prefixes that
 * all later XPath queries need. The public entry point clears the shared message buffer, runs the
 * rule groups in a fixed order, and treats an empty buffer as valid. Every rule method appends its
 * messages to _strMsgError through getError.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Validation;

namespace MiteRia.ValidacionesRetenciones
{

    /// <summary>
    /// Not thread-safe per instance, because each validation run reuses the mutable _strMsgError
    /// and dtRet20Fecha fields.
    /// </summary>
    public sealed class ValidaRetenciones20
    {
        /// <summary>
        /// DOM that every SelectSingleNode/SelectNodes call queries, always with _nsmgr, because
        /// the XPath strings use registered prefixes.
        /// </summary>
        private XmlDocument _xml;
        /// <summary>
        /// Separate tree loaded from _xml when the object is built. Edits made to _xml afterwards
        /// do not reach it. Its only use is the XPathEvaluate call in validarTotales.
        /// </summary>
        private XDocument _xdoc;
        private string _version;
        private XmlNamespaceManager _nsmgr;
        private TaxCatalog _catsSAT;
        /// <summary>
        /// Serves every catalog rule in the validation methods (RecordExists, HasCode, IsPresent).
        /// It is bound to the root-element date parsed in the constructor.
        /// </summary>
        private CatalogRepository _catsTablasRel;
        /// <summary>
        /// Set at the start of validarComprobanteRetencion20 and read by validarPeriodo, so
        /// validarPeriodo is only correct after that assignment.
        /// </summary>
        private DateTime dtRet20Fecha;
        /// <summary>
        /// Accumulates formatted rule messages. The entry point empties it first, and an empty
        /// value at the end means the document passed.
        /// </summary>
        private string _strMsgError = "";
        private MidpointRounding _tipoRedondeo = MidpointRounding.AwayFromZero;

        /// <summary>
        /// Passed as the third format argument in getError, so each appended message ends with the
        /// platform line break.
        /// </summary>
        internal static readonly string NewLine = Environment.NewLine;

        // Methods
        public ValidaRetenciones20(XmlDocument xml, string pCadConex)
        {
            // Replaces the culture of the calling thread, and the change outlasts this
            // constructor. Convert.ToDateTime, Convert.ToDecimal and Convert.ToInt16 in this class
            // parse with that culture, and so does any other code on the same thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(StringTable.GetString2(16), false);
            this._strMsgError = "";
            // Rejects a null document, a document with empty InnerXml, or a null/empty connection
            // string before DocumentElement is touched.
            if (((xml == null) || (xml.InnerXml.Length == 0)) || string.IsNullOrEmpty(pCadConex))
            {
                throw new Exception(StringTable.GetString2(164128));
            }
            // The root must carry the version attribute, and its value must equal the expected
            // string exactly (ordinal, case-sensitive Equals). Otherwise construction fails.
            if (!xml.DocumentElement.HasAttribute(StringTable.GetString2(32464)) || !xml.DocumentElement.Attributes[StringTable.GetString2(32464)].Value.Equals(StringTable.GetString2(7595)))
            {
                throw new Exception(StringTable.GetString2(164276));
            }
            this._version = StringTable.GetString2(7595);
            // Both catalogs parse the same root attribute with Convert.ToDateTime under the thread
            // culture. If the attribute is missing, Attributes[...] returns null and .Value throws
            // here.
            this._catsSAT = new TaxCatalog(pCadConex, Convert.ToDateTime(xml.DocumentElement.Attributes[StringTable.GetString2(117292)].Value));
            this._catsTablasRel = new CatalogRepository(pCadConex, Convert.ToDateTime(xml.DocumentElement.Attributes[StringTable.GetString2(117292)].Value));
            this._xml = xml;
            // XmlNodeReader streams the existing DOM into a new XDocument without reparsing text.
            this._xdoc = System.Xml.Linq.XDocument.Load(new XmlNodeReader(this._xml));
            // Must follow the assignment of _xml, because the namespace manager is built on
            // _xml.NameTable.
            this.setNamespacesRetenciones();
        }

        /// <summary>
        /// Fills a string-table template with the rule identifier, the message and NewLine.
        /// Messages therefore appear in the order the rules run.
        /// </summary>
        private string getError(string regla, string mensaje)
        {
            return string.Format(StringTable.GetString2(122677), regla, mensaje, NewLine);
        }

        /// <summary>
        /// Registers fourteen prefix/URI pairs. An XPath in this class that uses a prefix not
        /// registered here throws an XPathException instead of returning an empty match.
        /// </summary>
        private void setNamespacesRetenciones()
        {
            this._nsmgr = new XmlNamespaceManager(this._xml.NameTable);
            this._nsmgr.AddNamespace(StringTable.GetString2(63351), StringTable.GetString2(71663));
            this._nsmgr.AddNamespace(StringTable.GetString2(106934), StringTable.GetString2(107390));
            this._nsmgr.AddNamespace(StringTable.GetString2(151915), StringTable.GetString2(151950));
            this._nsmgr.AddNamespace(StringTable.GetString2(152080), StringTable.GetString2(152123));
            this._nsmgr.AddNamespace(StringTable.GetString2(152261), StringTable.GetString2(152282));
            this._nsmgr.AddNamespace(StringTable.GetString2(152397), StringTable.GetString2(152416));
            this._nsmgr.AddNamespace(StringTable.GetString2(152529), StringTable.GetString2(152582));
            this._nsmgr.AddNamespace(StringTable.GetString2(152730), StringTable.GetString2(152745));
            this._nsmgr.AddNamespace(StringTable.GetString2(152854), StringTable.GetString2(152903));
            this._nsmgr.AddNamespace(StringTable.GetString2(153047), StringTable.GetString2(153080));
            this._nsmgr.AddNamespace(StringTable.GetString2(153207), StringTable.GetString2(153250));
            this._nsmgr.AddNamespace(StringTable.GetString2(153388), StringTable.GetString2(153435));
            this._nsmgr.AddNamespace(StringTable.GetString2(63467), StringTable.GetString2(63514));
            this._nsmgr.AddNamespace(StringTable.GetString2(153577), StringTable.GetString2(153610));
        }
        #region Métodos de validaciones reglas SAT

        /// <summary>
        /// Resetting the buffer first means repeated calls on one instance do not pile up old
        /// messages. Missing nodes or attributes raise exceptions that reach the caller instead of
        /// being reported in strMsgError.
        /// </summary>
        public bool esComprobanteRetencion20ValidoReglasSAT(ref string strMsgError)
        {
            this._strMsgError = "";
            validarComprobanteRetencion20();
            strMsgError = this._strMsgError;
            return (this._strMsgError == "");
        }

        /// <summary>
        /// XmlConvert.ToDateTime expects the XML Schema dateTime form. A value in another form
        /// throws before any rule runs, whereas the constructor parsed the same attribute with the
        /// culture-based Convert.ToDateTime.
        /// </summary>
        private void validarComprobanteRetencion20()
        {
            this.dtRet20Fecha = XmlConvert.ToDateTime(this._xml.DocumentElement.Attributes[StringTable.GetString2(117292)].Value);
            // Rule groups run in this order, so messages from certificate and key checks always
            // come before related-node, issuer, receiver, period and totals messages.
            validarCertificadoYClaveRetencion();
            validarNodoRelacionado();
            validarEmisor();
            validarReceptor();
            validarPeriodo();
            validarTotales();
        }

        /// <summary>
        /// Checks the embedded certificate (decoded from a base64 root attribute) against the
        /// stated certificate number, the document date, the issuer RFC and its key usage. It then
        /// checks the timestamp format and two catalog codes. Finally it uses the strCveRetenc key
        /// to decide which nodes are required, forbidden or must be empty.
        /// </summary>
        private void validarCertificadoYClaveRetencion()
        {
            DateTime dtRetFecha = default(DateTime);
            string strRfcEmisor = "";
            string strValorBuscado = "";
            string strCveRetenc = "";
            bool esExtranjero = false;
            X509Certificate2 cert;
            string strNumCertRef = null;

            dtRetFecha = XmlConvert.ToDateTime(this._xml.DocumentElement.Attributes[StringTable.GetString2(117292)].Value);
            // If the selected node is absent, SelectSingleNode returns null and .Attributes
            // throws; the same holds for the receiver lookup below.
            strRfcEmisor = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(153737), _nsmgr).Attributes[StringTable.GetString2(108828)].Value;
            strCveRetenc = this._xml.DocumentElement.Attributes[StringTable.GetString2(63660)].Value;
            // esExtranjero is true only when the receiver attribute equals this one constant. It
            // decides whether the first key group below requires a node or forbids it.
            if (this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(124867), _nsmgr).Attributes[StringTable.GetString2(108837)].Value == StringTable.GetString2(65740))
            {
                esExtranjero = true;
            }
            // A bad base64 string fails in Convert.FromBase64String (caught by the general catch),
            // and a bad certificate raises CryptographicException. Both produce the same message
            // with the exception text. The null cert then skips every certificate-dependent check.
            try
            {
                cert = new X509Certificate2(Convert.FromBase64String(this._xml.DocumentElement.Attributes[StringTable.GetString2(107820)].Value));
            }
            catch (CryptographicException ex)
            {
                this._strMsgError += getError(StringTable.GetString2(153824), string.Format(StringTable.GetString2(153845), ex.Message));
                cert = null;
            }
            catch (Exception ex)
            {
                this._strMsgError += getError(StringTable.GetString2(153824), string.Format(StringTable.GetString2(153845), ex.Message));
                cert = null;
            }
            if (cert != null)
            {
                strNumCertRef = CertificateHelper.GetNoCertificado(cert);
                // An empty number from the helper is also a failure. For example, a helper result
                // of "" fails even if the root attribute is "" as well.
                if (strNumCertRef == "" || strNumCertRef != this._xml.DocumentElement.Attributes[StringTable.GetString2(111763)].Value.ToString())
                {
                    this._strMsgError += getError(StringTable.GetString2(153824), string.Format(StringTable.GetString2(154085), strNumCertRef, this._xml.DocumentElement.Attributes[StringTable.GetString2(111763)].Value));
                }
                // Validity is tested at the document's own date, not at the current time.
                if (!CertificateHelper.IsValidAt(cert, dtRetFecha))
                {
                    this._strMsgError += getError(StringTable.GetString2(153824), string.Format(StringTable.GetString2(154449), dtRetFecha));
                }
                // The message shows whatever CheckRfc has left in strValorBuscado through the ref
                // parameter.
                if (!CertificateHelper.CheckRfc(cert, strRfcEmisor, ref strValorBuscado))
                {
                    this._strMsgError += getError(StringTable.GetString2(153824), string.Format(StringTable.GetString2(154695), strRfcEmisor, strValorBuscado));
                }
                // Any status other than Valid appends the key-usage message.
                if (CertificateHelper.GetKeyUsageStatus(cert) != CertificateHelper.CertificateStatus.Valid)
                {
                    this._strMsgError += getError(StringTable.GetString2(153824), string.Format(StringTable.GetString2(154919), ""));
                }
            }

            // Format and catalog checks run whether or not the certificate could be read.
            if (!DataValidator.IsValidTimestamp(this._xml.DocumentElement.Attributes[StringTable.GetString2(117292)].Value))
            {
                this._strMsgError += getError(StringTable.GetString2(155173), string.Format(StringTable.GetString2(155194), this._xml.DocumentElement.Attributes[StringTable.GetString2(117292)].Value, StringTable.GetString2(155321)));
            }
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table06, this._xml.DocumentElement.Attributes[StringTable.GetString2(155519)].Value))
            {
                this._strMsgError += getError(StringTable.GetString2(155548), string.Format(StringTable.GetString2(155569), this._xml.DocumentElement.Attributes[StringTable.GetString2(155519)].Value));
            }
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table23, strCveRetenc))
            {
                this._strMsgError += getError(StringTable.GetString2(155729), string.Format(StringTable.GetString2(155750), strCveRetenc));
            }
            // This key is also listed in the "complement must be empty" group below, so a document
            // with it can receive both messages.
            if (strCveRetenc == StringTable.GetString2(155894) && !this._xml.DocumentElement.HasAttribute(StringTable.GetString2(155899)))
            {
                this._strMsgError += getError(StringTable.GetString2(155920), string.Format(StringTable.GetString2(155941), strCveRetenc));
            }

            // First group of four keys: for a foreign receiver the node must exist; otherwise any
            // match at all is an error. Second group of ten keys: the complement node may be
            // absent or empty but may not have children. Each remaining key requires its own node,
            // and a key in none of the branches adds no node rule.
            if (strCveRetenc == StringTable.GetString2(62336) || strCveRetenc == StringTable.GetString2(62341)
                || strCveRetenc == StringTable.GetString2(100664) || strCveRetenc == StringTable.GetString2(145776))
            {
                if (esExtranjero)
                {
                    validarNodoRequerido(StringTable.GetString2(156132), strCveRetenc);
                }
                else
                {
                    // Counts every match, so even one occurrence of the node is reported for a
                    // non-foreign receiver.
                    int count = this._xml.DocumentElement.SelectNodes(StringTable.GetString2(156132), _nsmgr).Count;
                    if (count > 0)
                    {
                        this._strMsgError += getError(StringTable.GetString2(156467), string.Format(StringTable.GetString2(156488), ""));
                    }
                }
            }
            else if (strCveRetenc == StringTable.GetString2(62346) || strCveRetenc == StringTable.GetString2(145056)
                || strCveRetenc == StringTable.GetString2(145061) || strCveRetenc == StringTable.GetString2(134683)
                || strCveRetenc == StringTable.GetString2(156042) || strCveRetenc == StringTable.GetString2(156047)
                || strCveRetenc == StringTable.GetString2(156052) || strCveRetenc == StringTable.GetString2(156057)
                || strCveRetenc == StringTable.GetString2(155894) || strCveRetenc == StringTable.GetString2(156062))
            {
                XmlNode xnComplemento = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(156700), _nsmgr);
                // An absent complement node or one with no child nodes passes.
                if (xnComplemento != null && xnComplemento.ChildNodes.Count > 0)
                {
                    this._strMsgError += getError(StringTable.GetString2(156302), string.Format(StringTable.GetString2(156797), strCveRetenc));
                }
            }
            else if (strCveRetenc == StringTable.GetString2(156067) || strCveRetenc == StringTable.GetString2(156072))
            {
                validarNodoRequerido(StringTable.GetString2(157001), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156077) || strCveRetenc == StringTable.GetString2(156082))
            {
                validarNodoRequerido(StringTable.GetString2(157187), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156087))
            {
                validarNodoRequerido(StringTable.GetString2(157329), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156092))
            {
                validarNodoRequerido(StringTable.GetString2(157467), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156097))
            {
                validarNodoRequerido(StringTable.GetString2(156132), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156102))
            {
                validarNodoRequerido(StringTable.GetString2(157673), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156107))
            {
                validarNodoRequerido(StringTable.GetString2(157803), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156112))
            {
                validarNodoRequerido(StringTable.GetString2(158001), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156117))
            {
                validarNodoRequerido(StringTable.GetString2(158163), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156122))
            {
                validarNodoRequerido(StringTable.GetString2(158349), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(63891))
            {
                validarNodoRequerido(StringTable.GetString2(63679), strCveRetenc);
            }
            else if (strCveRetenc == StringTable.GetString2(156127))
            {
                // Errors only when all three hold: the first path does not match exactly one node
                // (zero or two or more), the complement path matches exactly one node, and that
                // node has children. For example, a complement with children and zero matches
                // fails, while no complement at all passes.
                if (this._xml.DocumentElement.SelectNodes(StringTable.GetString2(158543), _nsmgr).Count != 1
                    && this._xml.DocumentElement.SelectNodes(StringTable.GetString2(156700), _nsmgr).Count == 1
                    && this._xml.DocumentElement.SelectNodes(StringTable.GetString2(156700), _nsmgr).Item(0).HasChildNodes)
                {
                    this._strMsgError += getError(StringTable.GetString2(156467), string.Format(StringTable.GetString2(158709), strCveRetenc));
                }
            }

            // For this key both amounts on the totals node must be zero. They are parsed with
            // Convert.ToDecimal under the thread culture, and validarTotales tests the same two
            // amounts again.
            if (strCveRetenc == StringTable.GetString2(156062))
            {
                XmlNode xnTotales = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(137316), _nsmgr);
                if (Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(137405)].Value) != 0
                    || Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(137430)].Value) != 0)
                {
                    this._strMsgError += getError(StringTable.GetString2(158871), string.Format(StringTable.GetString2(158892), xnTotales.Attributes[StringTable.GetString2(137405)].Value, xnTotales.Attributes[StringTable.GetString2(137430)].Value));
                }
            }
        }

        /// <summary>
        /// Appends one message, naming the key, when the path matches no nodes. One or more matches
        /// pass.
        /// </summary>
        private void validarNodoRequerido(string strXPath, string strCveRetenc)
        {
            int count = this._xml.DocumentElement.SelectNodes(strXPath, _nsmgr).Count;
            if (count == 0)
            {
                this._strMsgError += getError(StringTable.GetString2(156302), string.Format(StringTable.GetString2(156323), strCveRetenc));
            }
        }

        /// <summary>
        /// The related node is optional: absent means no check. If present, its attribute must
        /// exist in Table09, and a missing attribute throws.
        /// </summary>
        private void validarNodoRelacionado()
        {
            XmlNode xn = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(159072), _nsmgr);
            if (xn == null)
            {
                return;
            }
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table09, xn.Attributes[StringTable.GetString2(112511)].Value))
            {
                this._strMsgError += getError(StringTable.GetString2(159189), string.Format(StringTable.GetString2(159210), xn.Attributes[StringTable.GetString2(112511)].Value));
            }
        }

        /// <summary>
        /// The issuer node is queried three times, and all three attributes must exist. The regime
        /// is checked in Table10 and then against the mode chosen by the RFC length.
        /// </summary>
        private void validarEmisor()
        {
            string strRfc = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(153737), _nsmgr).Attributes[StringTable.GetString2(108828)].Value;
            string strNombre = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(153737), _nsmgr).Attributes[StringTable.GetString2(159368)].Value;
            string strRegimen = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(153737), _nsmgr).Attributes[StringTable.GetString2(159395)].Value;
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table10, strRegimen))
            {
                this._strMsgError += getError(StringTable.GetString2(159424), string.Format(StringTable.GetString2(159445), strRegimen));
            }
            switch (strRfc.Length)
            {
                // A 12-character RFC is checked with LookupMode.Secondary and a 13-character one
                // with Primary. Any other length gets no mode check here.
                case 12:
                    if (!this._catsTablasRel.HasCode(strRegimen, CatalogRepository.LookupMode.Secondary))
                    {
                        this._strMsgError += getError(StringTable.GetString2(159605), string.Format(StringTable.GetString2(159626), strRegimen));
                    }
                    break;
                case 13:
                    if (!this._catsTablasRel.HasCode(strRegimen, CatalogRepository.LookupMode.Primary))
                    {
                        this._strMsgError += getError(StringTable.GetString2(159605), string.Format(StringTable.GetString2(159814), strRegimen));
                    }
                    break;
            }
        }

        private void validarReceptor()
        {
            // This value picks which receiver child node must be present. Values other than the
            // two constants require neither node.
            string strNacionalidad = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(124867), _nsmgr).Attributes[StringTable.GetString2(108837)].Value;
            if (strNacionalidad == StringTable.GetString2(64971))
            {
                if (this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(140876), _nsmgr) == null)
                {
                    this._strMsgError += getError(StringTable.GetString2(160004), string.Format(StringTable.GetString2(160023), ""));
                }
            }
            else if (strNacionalidad == StringTable.GetString2(65740))
            {
                if (this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(138339), _nsmgr) == null)
                {
                    this._strMsgError += getError(StringTable.GetString2(160004), string.Format(StringTable.GetString2(160191), ""));
                }
            }

            // Re-queried whatever the receiver value was, so this node is checked whenever it
            // appears.
            XmlNode xn = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(140876), _nsmgr);
            if (xn == null)
            {
                return;
            }
            string strRfc = xn.Attributes[StringTable.GetString2(108869)].Value;
            // A receiver RFC equal to this constant is always reported.
            if (strRfc == StringTable.GetString2(150395))
            {
                this._strMsgError += getError(StringTable.GetString2(160367), string.Format(StringTable.GetString2(160388), strRfc));
            }
            // A 12-character RFC together with this optional attribute is reported; with a
            // 13-character RFC the attribute is allowed.
            if (strRfc.Length == 12 && xn.Attributes[StringTable.GetString2(160566)] != null)
            {
                this._strMsgError += getError(StringTable.GetString2(160577), string.Format(StringTable.GetString2(160598), strRfc, xn.Attributes[StringTable.GetString2(160566)].Value));
            }
        }

        private void validarPeriodo()
        {
            short shMesIni, shMesFin;
            // A missing period node makes the next line throw.
            XmlNode xnPeriodo = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(132414), _nsmgr);
            string strMesIni = xnPeriodo.Attributes[StringTable.GetString2(132503)].Value;
            string strMesFin = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(132414), _nsmgr).Attributes[StringTable.GetString2(132516)].Value;
            string strEjercicio = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(132414), _nsmgr).Attributes[StringTable.GetString2(149901)].Value;
            // Both months are checked against Table24, and a failure does not stop the order
            // checks.
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table24, strMesIni))
            {
                this._strMsgError += getError(StringTable.GetString2(160730), string.Format(StringTable.GetString2(160751), strMesIni));
            }
            // If either month is not a valid short, TryParse fails and the order checks are
            // skipped. Only the catalog checks report it.
            if (short.TryParse(strMesIni, out shMesIni) && short.TryParse(strMesFin, out shMesFin) && shMesIni > shMesFin)
            {
                this._strMsgError += getError(StringTable.GetString2(160883), string.Format(StringTable.GetString2(160904), strMesIni, strMesFin));
            }
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table24, strMesFin))
            {
                this._strMsgError += getError(StringTable.GetString2(161040), string.Format(StringTable.GetString2(161061), strMesFin));
            }
            // Equivalent to the comparison above under a different rule id. For example, start "5"
            // and end "3" gives 5 > 3 and 3 < 5, so one inversion yields two messages.
            if (short.TryParse(strMesIni, out shMesIni) && short.TryParse(strMesFin, out shMesFin) && shMesFin < shMesIni)
            {
                this._strMsgError += getError(StringTable.GetString2(161193), string.Format(StringTable.GetString2(161214), strMesFin, strMesIni));
            }
            if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table25, strEjercicio))
            {
                this._strMsgError += getError(StringTable.GetString2(161350), string.Format(StringTable.GetString2(161371), strEjercicio));
            }
            // The year must equal dtRet20Fecha's year or the year before: if the document year is
            // Y, then Y and Y-1 pass and Y-2 fails. A non-numeric value throws in Convert.ToInt16
            // even after the catalog message was added.
            if (Convert.ToInt16(strEjercicio) != this.dtRet20Fecha.Year && Convert.ToInt16(strEjercicio) != this.dtRet20Fecha.Year - 1)
            {
                this._strMsgError += getError(StringTable.GetString2(161513), string.Format(StringTable.GetString2(161534), strEjercicio));
            }
        }

        private void validarTotales()
        {
            // The four main amounts are required and parsed with Convert.ToDecimal under the
            // thread culture. The two optional amounts stay null when their attributes are absent.
            string strCveRetenc = this._xml.DocumentElement.Attributes[StringTable.GetString2(63660)].Value;
            XmlNode xnTotales = this._xml.DocumentElement.SelectSingleNode(StringTable.GetString2(137316), _nsmgr);
            decimal decMontoTotOperacion = Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(108925)].Value);
            decimal decMontoTotGrav = Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(137405)].Value);
            decimal decMontoTotExent = Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(137430)].Value);
            decimal decMontoTotRet = Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(137457)].Value);

            System.Nullable<decimal> nuPrimerImporte = null;
            System.Nullable<decimal> nuSegundoImporte = null;
            if (xnTotales.Attributes[StringTable.GetString2(161684)] != null)
            {
                nuPrimerImporte = Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(161684)].Value);
            }
            if (xnTotales.Attributes[StringTable.GetString2(161719)] != null)
            {
                nuSegundoImporte = Convert.ToDecimal(xnTotales.Attributes[StringTable.GetString2(161719)].Value);
            }

            // Exact decimal equality with no tolerance: 100.00 against 60.00 + 40.01 = 100.01
            // fails. Trailing zeros do not matter, so 100 equals 100.00.
            if (decMontoTotOperacion != (decMontoTotGrav + decMontoTotExent))
            {
                this._strMsgError += getError(StringTable.GetString2(161756), string.Format(StringTable.GetString2(161777), decMontoTotOperacion, (decMontoTotGrav + decMontoTotExent)));
            }
            // Each part may not exceed the total even when the sum rule above already failed, so
            // one error can produce several messages.
            if (decMontoTotGrav > decMontoTotOperacion)
            {
                this._strMsgError += getError(StringTable.GetString2(161991), string.Format(StringTable.GetString2(162012), decMontoTotGrav, decMontoTotOperacion));
            }
            if (decMontoTotExent > decMontoTotOperacion)
            {
                this._strMsgError += getError(StringTable.GetString2(162184), string.Format(StringTable.GetString2(162205), decMontoTotExent, decMontoTotOperacion));
            }
            // A positive retained total requires child nodes, and the XPath result over _xdoc must
            // equal it exactly. A null result counts as 0, so a total of 15 with no children
            // reports both the missing children and the 15 vs 0 mismatch.
            if (decMontoTotRet > 0)
            {
                if (!xnTotales.HasChildNodes)
                {
                    this._strMsgError += getError(StringTable.GetString2(162379), string.Format(StringTable.GetString2(162400), decMontoTotRet));
                }
                object objSuma = this._xdoc.XPathEvaluate(StringTable.GetString2(162509), _nsmgr);
                decimal decSumaRetenciones = (objSuma != null) ? Convert.ToDecimal(objSuma) : 0;
                if (decMontoTotRet != decSumaRetenciones)
                {
                    this._strMsgError += getError(StringTable.GetString2(162679), string.Format(StringTable.GetString2(162700), decMontoTotRet, decSumaRetenciones));
                }
            }
            else if (xnTotales.HasChildNodes)
            {
                this._strMsgError += getError(StringTable.GetString2(162379), string.Format(StringTable.GetString2(162876), decMontoTotRet));
            }

            // For this key the first optional amount must be present and greater than zero. An
            // absent amount shows a placeholder string in the message.
            if (strCveRetenc == StringTable.GetString2(156062))
            {
                if (!nuPrimerImporte.HasValue || nuPrimerImporte.Value <= 0)
                {
                    this._strMsgError += getError(StringTable.GetString2(163062), string.Format(StringTable.GetString2(163083), (nuPrimerImporte.HasValue) ? nuPrimerImporte.Value.ToString() : StringTable.GetString2(163245)));
                }
                if (decMontoTotGrav != 0 || decMontoTotExent != 0)
                {
                    this._strMsgError += getError(StringTable.GetString2(160004), string.Format(StringTable.GetString2(163254), decMontoTotGrav, decMontoTotExent));
                }
            }
            // Same key again for the second optional amount. The taxed/exempt zero test is
            // appended here as well, so a nonzero taxed amount gives two identical messages in
            // this method.
            if (strCveRetenc == StringTable.GetString2(156062))
            {
                if (!nuSegundoImporte.HasValue || nuSegundoImporte.Value <= 0)
                {
                    this._strMsgError += getError(StringTable.GetString2(163450), string.Format(StringTable.GetString2(163471), (nuSegundoImporte.HasValue) ? nuSegundoImporte.Value.ToString() : StringTable.GetString2(163245)));
                }
                if (decMontoTotGrav != 0 || decMontoTotExent != 0)
                {
                    this._strMsgError += getError(StringTable.GetString2(160004), string.Format(StringTable.GetString2(163254), decMontoTotGrav, decMontoTotExent));
                }
            }

            // The loop visits every child node. The payment-type attribute is required and throws
            // when missing. The tax attribute is optional and defaults to "" before the pairing
            // check.
            if (xnTotales.HasChildNodes)
            {
                foreach (XmlNode xnImpuesto in xnTotales.ChildNodes)
                {
                    string strTipoPago = xnImpuesto.Attributes[StringTable.GetString2(163635)].Value;
                    string strImpuesto = "";
                    if (xnImpuesto.Attributes[StringTable.GetString2(141010)] != null)
                    {
                        strImpuesto = xnImpuesto.Attributes[StringTable.GetString2(141010)].Value;
                    }
                    // The payment type alone must exist in Table26.
                    if (!this._catsTablasRel.RecordExists(CatalogRepository.CatalogTable.Table26, strTipoPago))
                    {
                        this._strMsgError += getError(StringTable.GetString2(163658), string.Format(StringTable.GetString2(163679), strTipoPago));
                    }
                    // The payment type and tax are then checked together as a pair, so an unknown
                    // type can yield two messages for one child.
                    if (!this._catsTablasRel.IsPresent(strTipoPago, strImpuesto))
                    {
                        this._strMsgError += getError(StringTable.GetString2(163829), string.Format(StringTable.GetString2(163850), strTipoPago, strImpuesto));
                    }
                }
            }
        }
        #endregion
    }
}
