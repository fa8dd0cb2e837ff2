/*
 * Checks the root element of the loaded XML document against its own data and against outside
 * sources, adding one BuildLabel entry to report for each rule that fails. The checks draw on
 * values computed by XPath over linqDocument, on catalog lookups through checker, and on the
 * embedded certificate. First, all declared and computed values are gathered into locals, with
 * every XPath result passing through the shared xpathResult field. Then the checks run in a fixed
 * order, mostly split by mode. Two flags set by the earlier range checks, positionenJaNein and
 * sumBruttoGesamtIstZahl, are read again by the final check.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.XPath;

namespace Validation {

    internal sealed partial class InvoiceValidator {
        /// <summary>
        /// Reads document, linqDocument, namespaceManager, mode, currency, currencyDecimals,
        /// checker, hasComercioExterior and hasIvaFronterizo, and writes report and xpathResult.
        /// Problems never stop the run: each one is appended to report and checking goes on.
        /// </summary>
        private void ValidateComprobante() {
            // formaPago is null when the attribute is absent, and several later checks compare
            // against it. An empty attribute yields an empty string, not null.
            string formaPago = (document.DocumentElement.HasAttribute(StringTable.GetString2(111744))) ? document.DocumentElement.Attributes[StringTable.GetString2(111744)].Value : null;
            X509Certificate2 certTmp;
            string checkedValue = null;
            // The timestamp is parsed here, before the timestamp format check below runs. The
            // parsed value is later used for the certificate validity test.
            DateTime transactionTimestamp = System.Xml.XmlConvert.ToDateTime(document.DocumentElement.Attributes[StringTable.GetString2(1619)].Value);
            // transactionNumber comes from an attribute of a child node chosen by XPath, not from
            // the root element. It is later compared with the value that
            // CertificateHelper.CheckRfc derives from the certificate.
            string transactionNumber = document.DocumentElement.SelectSingleNode(StringTable.GetString2(178419), namespaceManager).Attributes[StringTable.GetString2(106837)].Value;
            // Starts empty and is filled only by CheckRfc through its ref parameter. It is shown
            // in the message when that check fails.
            string transactionNumberCalculated = "";
            string sumBrutto = document.DocumentElement.Attributes[StringTable.GetString2(111825)].Value.ToString();
            decimal sumBruttoCalculated = 0;
            // xpathResult is a shared field that every XPathEvaluate call overwrites, so each read
            // must come right after its own evaluation.
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(306981), namespaceManager);
            // The raw XPath result is turned into text with a format string before being parsed as
            // a decimal. A null result counts as zero.
            sumBruttoCalculated = (xpathResult != null) ? System.Convert.ToDecimal(string.Format(StringTable.GetString2(320288), xpathResult))
                                                        : 0;
            // Rounding happens before the comparison with the declared sumBrutto in the mode
            // switch. A calculated value that differs only beyond the rounding step then still
            // matches.
            sumBruttoCalculated = RoundValue(sumBruttoCalculated);
            string shop_Online_SignaturenGesamt = (document.DocumentElement.HasAttribute(StringTable.GetString2(111842))) ? document.DocumentElement.Attributes[StringTable.GetString2(111842)].Value : null;
            bool anzahlBestellungen;
            decimal sumSigCount;
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(307102), namespaceManager);
            // A positive numeric result sets anzahlBestellungen, and only in that case is the
            // second expression evaluated for sumSigCount. Otherwise the flag is false and the sum
            // is zero, which the later signature-total rules depend on.
            if (xpathResult != null && System.Convert.ToInt16(xpathResult) > 0)
            {
                anzahlBestellungen = true;
                this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(307232), namespaceManager);
                sumSigCount = (xpathResult != null) ? System.Convert.ToDecimal(xpathResult)
                                                    : 0;
            }
            else
            {
                anzahlBestellungen = false;
                sumSigCount = 0;
            }
            // summe stays null when the attribute is absent. The currency rules and
            // positionenBetrag treat null as "no value", not as zero.
            string summe = (document.DocumentElement.HasAttribute(StringTable.GetString2(75597))) ? document.DocumentElement.Attributes[StringTable.GetString2(75597)].Value : null;
            decimal sumPositionenBrutto = 0;
            decimal sumPositionenTransfergebuehren = 0;
            // Both flags start false and are set by the range checks further down. The final check
            // needs both to be true.
            bool positionenJaNein = false;
            bool sumBruttoGesamtIstZahl = false;
            // positionenAnzahl is read without a presence check. The precision, zero and
            // expected-value checks all parse this same text.
            string positionenAnzahl = document.DocumentElement.Attributes[StringTable.GetString2(106884)].Value.ToString();
            // anzahlDownloads is the declared shop_Online_SignaturenGesamt as a number, or 0 when
            // that attribute is absent or empty. It is subtracted in the expected-value formula.
            decimal anzahlDownloads = (!string.IsNullOrEmpty(shop_Online_SignaturenGesamt)) ? System.Convert.ToDecimal(shop_Online_SignaturenGesamt) : 0;
            // sum and downloadsSumme are two more XPath totals, each 0 on a null result. Both feed
            // only erwartetePositionen.
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(307357), namespaceManager);
            decimal sum = (this.xpathResult != null) ? System.Convert.ToDecimal(this.xpathResult)
                                                     : 0;
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(307482), namespaceManager);
            decimal downloadsSumme = (this.xpathResult != null) ? System.Convert.ToDecimal(this.xpathResult)
                                                                : 0;
            decimal shop_Gesamtwert = 0;
            decimal downloadsGesamtwert = 0;
            // Both totals are evaluated only when the node-set query finds at least one node.
            // Otherwise they stay 0 and drop out of erwartetePositionen.
            if (document.DocumentElement.SelectNodes(StringTable.GetString2(308335), namespaceManager).Count > 0)
            {
                this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(308456), namespaceManager);
                if (this.xpathResult != null)
                    downloadsGesamtwert = RoundValue(System.Convert.ToDecimal(this.xpathResult));
                this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(308628), namespaceManager);
                if (this.xpathResult != null)
                    shop_Gesamtwert = RoundValue(System.Convert.ToDecimal(this.xpathResult));
            }
            //Transaktion Timestamp prüfen
            if (!DataValidator.IsValidTimestamp(document.DocumentElement.Attributes[StringTable.GetString2(1619)].Value))
                report += BuildLabel(
                        StringTable.GetString2(320313)
                        , string.Format(StringTable.GetString2(309503), document.DocumentElement.Attributes[StringTable.GetString2(1619)].Value, StringTable.GetString2(155321)));
            // Options 3, 4 and 5 must not carry this attribute, while every other mode must carry
            // it. A document therefore gets exactly one of these two entries or none.
            if (mode == ReportKind.Option3 || mode == ReportKind.Option4 || mode == ReportKind.Option5)
            {
                if (HasAttribute(document.DocumentElement, StringTable.GetString2(111744)))
                    report += BuildLabel(StringTable.GetString2(320332), StringTable.GetString2(320351));
            }
            else
            {
                if (!HasAttribute(document.DocumentElement, StringTable.GetString2(111744)))
                    report += BuildLabel(StringTable.GetString2(320507), StringTable.GetString2(320526));
            }
            // The formaPago value is looked up in catalog Table01 only when the attribute is
            // present. An absent attribute was already handled by the mode check above.
            if (HasAttribute(document.DocumentElement, StringTable.GetString2(111744)))
                if (!checker.RecordExists(CatalogRepository.CatalogTable.Table01, formaPago))
                    report += BuildLabel(StringTable.GetString2(320716), string.Format(StringTable.GetString2(310034), formaPago)); //ProdukKennung prüfen
            // When the attribute 111861 holds the one specific value, formaPago must equal a fixed
            // value. The same pairing is checked again further down, once the 111861 value has
            // passed its catalog lookup.
            if (HasAttribute(document.DocumentElement, StringTable.GetString2(111861)))
                if (GetAttributeValue(document.DocumentElement, StringTable.GetString2(111861)) == StringTable.GetString2(317836))
                    if (formaPago != StringTable.GetString2(317607))
                        report += BuildLabel(StringTable.GetString2(320735), string.Format(StringTable.GetString2(320754), formaPago));
            // The certificate checks are skipped entirely when attribute 111763 holds the fixed
            // value.
            if (GetAttributeValue(document.DocumentElement, StringTable.GetString2(111763)) != StringTable.GetString2(320904))
            {
                // Both catch branches add the same label with the exception message and leave
                // certTmp null. A null certTmp skips every certificate test below.
                try
                {
                    certTmp = new X509Certificate2(Convert.FromBase64String(document.DocumentElement.Attributes[StringTable.GetString2(107820)].Value));
                }
                catch (CryptographicException oEx)
                {
                    report += BuildLabel(
                        StringTable.GetString2(320945)
                        , string.Format(StringTable.GetString2(153845), oEx.Message));
                    certTmp = null;
                }
                catch (Exception e)
                {
                    report += BuildLabel(
                        StringTable.GetString2(320945)
                        , string.Format(StringTable.GetString2(153845), e.Message));
                    certTmp = null;
                }
                if (certTmp != null)
                {

                    //Alle Serial Numbers in einen string packen und auf gleichheit pruefen
                    checkedValue = CertificateHelper.GetNoCertificado(certTmp);
                    // An empty serial string from the helper is reported even when the attribute
                    // is also empty, because the empty test comes first.
                    if (checkedValue == "" || checkedValue != GetAttributeValue(document.DocumentElement, StringTable.GetString2(111763)))
                        report += BuildLabel(
                            StringTable.GetString2(320945)
                            , string.Format(StringTable.GetString2(154085), checkedValue, GetAttributeValue(document.DocumentElement, StringTable.GetString2(111763))));
                    //Ist das zertifikat überhaupt gültig
                    if (!CertificateHelper.IsValidAt(certTmp, transactionTimestamp))
                        report += BuildLabel(
                            StringTable.GetString2(320945)
                            , string.Format(StringTable.GetString2(154449), transactionTimestamp));
                    // CheckRfc compares transactionNumber with a value taken from the certificate.
                    // It writes that value into transactionNumberCalculated so the message can
                    // show both.
                    if (!CertificateHelper.CheckRfc(certTmp, transactionNumber, ref transactionNumberCalculated))
                        report += BuildLabel(
                            StringTable.GetString2(320945)
                            , string.Format(StringTable.GetString2(154695), transactionNumber, transactionNumberCalculated));
                    // Any status other than Valid is reported, with an empty argument in the
                    // message.
                    if (CertificateHelper.GetKeyUsageStatus(certTmp) != CertificateHelper.CertificateStatus.Valid)
                        report += BuildLabel(
                            StringTable.GetString2(320945)
                            , string.Format(StringTable.GetString2(154919), ""));
                }
            }
            // The message passes currency and currencyDecimals, which suggests precision is judged
            // per currency. That judgement is made inside IsSecondPartWithinPrecision.
            if (!IsSecondPartWithinPrecision(sumBrutto))
                report += BuildLabel(
                    StringTable.GetString2(320964)
                    , string.Format(StringTable.GetString2(310214),
                        currency, currencyDecimals, sumBrutto));
            // Options 1, 2 and 5 compare the declared total with the rounded calculated one.
            // Options 3 and 4 require it to be zero. Any other mode is reported outright.
            switch (mode)
            {
                case ReportKind.Option1:
                case ReportKind.Option2:
                case ReportKind.Option5:
                    // The comparison is between decimals, so trailing zeros do not matter. A
                    // declared "100.00" equals a calculated 100, but against 99.99 it is reported.
                    if (System.Convert.ToDecimal(sumBrutto) != sumBruttoCalculated)
                        report += BuildLabel(
                            StringTable.GetString2(320983)
                            , string.Format(StringTable.GetString2(321002), GetKindName(), sumBrutto, sumBruttoCalculated));
                    break;
                case ReportKind.Option3:
                case ReportKind.Option4:
                    if (System.Convert.ToDecimal(sumBrutto) != 0)
                        report += BuildLabel(
                            StringTable.GetString2(321358)
                            , string.Format(StringTable.GetString2(310786), GetKindName(), sumBrutto));
                    break;
                default:
                    report += BuildLabel(
                        StringTable.GetString2(320507)
                        , string.Format(StringTable.GetString2(321377), GetKindName()));
                    break;
            }
            // These checks run only when the attribute exists. It must not exceed sumBrutto, for
            // example 120 against 100 is reported, and it must meet the same precision rule as
            // sumBrutto.
            if (shop_Online_SignaturenGesamt != null)
            {
                if (System.Convert.ToDecimal(shop_Online_SignaturenGesamt) > System.Convert.ToDecimal(sumBrutto))
                    report += BuildLabel(
                        StringTable.GetString2(321492)
                        , string.Format(StringTable.GetString2(311401), shop_Online_SignaturenGesamt, sumBrutto));
                if (!IsSecondPartWithinPrecision(shop_Online_SignaturenGesamt))
                    report += BuildLabel(
                        StringTable.GetString2(321511)
                        , string.Format(StringTable.GetString2(311178), shop_Online_SignaturenGesamt, currency, currencyDecimals));
            }
            // In Options 1, 2 and 5, the XPath flag and the attribute must agree. If the flag is
            // set, the attribute must be present and equal the rounded sumSigCount. If not, it
            // must be absent. Every other mode allows neither.
            switch (mode)
            {
                case ReportKind.Option1:
                case ReportKind.Option2:
                case ReportKind.Option5:
                    // The first else binds to the inner null test and the second to the
                    // anzahlBestellungen test, as C# pairs each else with the nearest if.
                    if (anzahlBestellungen)
                        if (shop_Online_SignaturenGesamt == null)
                            report += BuildLabel(
                                StringTable.GetString2(321530)
                                , string.Format(StringTable.GetString2(321549), GetKindName()));
                        else
                        {
                            // sumSigCount is rounded only here, just before the equality check, so
                            // an unrounded 15.004 is compared as its rounded value.
                            sumSigCount = RoundValue(sumSigCount);
                            if (System.Convert.ToDecimal(shop_Online_SignaturenGesamt) != sumSigCount)
                                report += BuildLabel(
                                    StringTable.GetString2(321530)
                                    , string.Format(StringTable.GetString2(321791), shop_Online_SignaturenGesamt, sumSigCount, GetKindName()));
                        }
                    else
                    {
                        if (shop_Online_SignaturenGesamt != null)
                            report += BuildLabel(
                                StringTable.GetString2(321530)
                                , string.Format(StringTable.GetString2(322193), GetKindName(), shop_Online_SignaturenGesamt));
                    }
                    break;
                default:
                    if (anzahlBestellungen || shop_Online_SignaturenGesamt != null)
                        report += BuildLabel(
                            StringTable.GetString2(321530)
                            , string.Format(StringTable.GetString2(322523), GetKindName()));
                    break;
            }
            // The currency code must exist in catalog Table02, checked independently of the summe
            // rules that follow.
            if (!checker.RecordExists(CatalogRepository.CatalogTable.Table02, currency))
                report += BuildLabel(
                    StringTable.GetString2(322691)
                    , string.Format(StringTable.GetString2(312763), currency));
            // These are three currency cases. One currency allows summe to be absent or equal to
            // one fixed value. A second currency forbids summe. Every other currency requires it.
            if (currency == StringTable.GetString2(312893))
            {
                if (summe != null && summe != StringTable.GetString2(198191))
                    report += BuildLabel(
                        StringTable.GetString2(322710)
                        , string.Format(StringTable.GetString2(313126), summe));
            }
            else if (currency == StringTable.GetString2(165449))
            {
                if (summe != null)
                    report += BuildLabel(
                        StringTable.GetString2(322729)
                        , string.Format(StringTable.GetString2(322748), summe));
            }
            else
            {
                if (summe == null)
                    report += BuildLabel(
                        StringTable.GetString2(322930)
                        , string.Format(StringTable.GetString2(313301), currency));
            }
            // When summe is present, its format is checked first. For the four listed currencies
            // it must then fall within bounds that checker.GetExchangeRate writes into the two ref
            // locals.
            if (summe != null)
            {
                if (!DataValidator.IsValidDecimal(summe))
                    report += BuildLabel(
                        StringTable.GetString2(322949)
                        , string.Format(StringTable.GetString2(313734), summe, StringTable.GetString2(322968)));
                if (currency == StringTable.GetString2(306953) ||
                    currency == StringTable.GetString2(306960) ||
                    currency == StringTable.GetString2(306967) ||
                    currency == StringTable.GetString2(306974)
                    )
                {
                    checker.GetExchangeRate(currency, ref sumPositionenBrutto, ref sumPositionenTransfergebuehren);
                    // sumPositionenTransfergebuehren is the lower bound and sumPositionenBrutto
                    // the upper one. With bounds 17 and 21, a summe of 22 fails and clears
                    // positionenJaNein. The entry is suppressed when the root carries attribute
                    // 111913.
                    if ((System.Convert.ToDecimal(summe) < sumPositionenTransfergebuehren) || (System.Convert.ToDecimal(summe) > sumPositionenBrutto))
                    {
                        // When summe is present but the currency is not one of the four,
                        // positionenJaNein keeps its initial false. In that case the final check
                        // cannot fire.
                        positionenJaNein = false;
                        if (!document.DocumentElement.HasAttribute(StringTable.GetString2(111913)))
                            report += BuildLabel(StringTable.GetString2(323019), string.Format(StringTable.GetString2(313940), summe, sumPositionenTransfergebuehren, sumPositionenBrutto));
                    }
                    else positionenJaNein = true;
                }
            }
            else positionenJaNein = true;
            // positionenAnzahl gets the same per-currency precision test as the other amounts.
            if (!IsSecondPartWithinPrecision(positionenAnzahl))
                report += BuildLabel(
                    StringTable.GetString2(320507)
                    , string.Format(StringTable.GetString2(323038), positionenAnzahl, currency, currencyDecimals));
            // Options 3 and 4 require positionenAnzahl to be zero, on top of the expected-value
            // check below.
            if (mode == ReportKind.Option3 || mode == ReportKind.Option4)
            {
                if (System.Convert.ToDecimal(positionenAnzahl) != 0)
                    report += BuildLabel(
                        StringTable.GetString2(320507)
                        , string.Format(StringTable.GetString2(323266), positionenAnzahl));
            }
            // The expected value combines the declared and XPath totals. With sumBrutto 100,
            // anzahlDownloads 10, downloadsSumme 5, shop_Gesamtwert 0, sum 3 and
            // downloadsGesamtwert 0, it is 100 - 10 + 5 + 0 - 3 - 0 = 92.
            decimal erwartetePositionen = System.Convert.ToDecimal(sumBrutto) - anzahlDownloads + downloadsSumme + shop_Gesamtwert - sum - downloadsGesamtwert;
            if (System.Convert.ToDecimal(positionenAnzahl) != erwartetePositionen)
                report += BuildLabel(
                    StringTable.GetString2(323528)
                    , string.Format(StringTable.GetString2(314737), positionenAnzahl, erwartetePositionen));
            // Three XPath counts each become a flag that is true only for a positive result.
            // GetMaxTotal uses them to pick the upper limit.
            decimal positionenBetrag = 0;
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(307612), namespaceManager);
            bool ersteBedingung = xpathResult != null && System.Convert.ToInt16(xpathResult) > 0;
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(307800), namespaceManager);
            bool zweiteBedingung = xpathResult != null && System.Convert.ToInt16(xpathResult) > 0;
            this.xpathResult = linqDocument.XPathEvaluate(StringTable.GetString2(308020), namespaceManager);
            bool dritteBedingung = xpathResult != null && System.Convert.ToInt16(xpathResult) > 0;
            // With summe present, the amount is positionenAnzahl times summe, for example 92 × 20
            // = 1840. Without summe, positionenAnzahl is used as is.
            positionenBetrag = (summe != null) ? System.Convert.ToDecimal(positionenAnzahl) * System.Convert.ToDecimal(summe)
                                               : System.Convert.ToDecimal(positionenAnzahl);
            switch (mode)
            {
                case ReportKind.Option1:
                case ReportKind.Option2:
                case ReportKind.Option5:
                    // Only Options 1, 2 and 5 apply the limit. Going over it clears
                    // sumBruttoGesamtIstZahl, and the entry is suppressed when attribute 111913 is
                    // present. All other modes count as within the limit.
                    decimal maxBetrag = GetMaxTotal(ersteBedingung, zweiteBedingung, dritteBedingung);
                    if (positionenBetrag > maxBetrag)
                    {
                        sumBruttoGesamtIstZahl = false;
                        if (!HasAttribute(document.DocumentElement, StringTable.GetString2(111913)))
                            report += BuildLabel(
                                StringTable.GetString2(323547)
                                , string.Format(StringTable.GetString2(315376), positionenBetrag, maxBetrag));
                    }
                    else sumBruttoGesamtIstZahl = true;
                    break;
                default:
                    sumBruttoGesamtIstZahl = true;
                    break;
            }
            // The kind name returned by GetKindName must exist in catalog Table03.
            if (!checker.RecordExists(CatalogRepository.CatalogTable.Table03, GetKindName()))
                report += BuildLabel(
                    StringTable.GetString2(323566)
                    , string.Format(StringTable.GetString2(315667), GetKindName()));

            // Options 3, 4 and 5 must carry neither attribute 111790 nor the node matched by the
            // XPath. Other modes skip both checks.
            switch (mode)
            {
                case ReportKind.Option3:
                case ReportKind.Option4:
                case ReportKind.Option5:
                    if (document.DocumentElement.HasAttribute(StringTable.GetString2(111790)))
                        report += BuildLabel(
                            StringTable.GetString2(320507)
                            , string.Format(StringTable.GetString2(323585), ""));
                    if (document.DocumentElement.SelectSingleNode(StringTable.GetString2(283490), namespaceManager) != null)
                        report += BuildLabel(
                            StringTable.GetString2(320507)
                            , string.Format(StringTable.GetString2(323799), ""));
                    break;
            }
            // Option 5 gets a further entry when attribute 111744 is present. This adds to the
            // entry from the mode check near the top.
            switch (mode)
            {
                case ReportKind.Option5:
                    if (document.DocumentElement.HasAttribute(StringTable.GetString2(111744)))
                        report += BuildLabel(
                            StringTable.GetString2(320507)
                            , string.Format(StringTable.GetString2(323997), ""));
                    break;
            }
            // Options 3 and 4 must not have a positive count from the anzahlBestellungen query,
            // nor either of the two attributes. The two attributes share one entry.
            switch (mode)
            {
                case ReportKind.Option3:
                case ReportKind.Option4:
                    if (anzahlBestellungen)
                        report += BuildLabel(
                            StringTable.GetString2(320507)
                            , string.Format(StringTable.GetString2(324211), ""));
                    if (document.DocumentElement.HasAttribute(StringTable.GetString2(111744)) ||
                        document.DocumentElement.HasAttribute(StringTable.GetString2(111861)))
                        report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(324437), ""));
                    break;
            }
            // code must exist in catalog Table04. Two of its values are then tied to
            // hasComercioExterior: one requires it, and two others forbid it.
            string code = GetAttributeValue(document.DocumentElement, StringTable.GetString2(112731));
            if (!checker.RecordExists(CatalogRepository.CatalogTable.Table04, code))
                report += BuildLabel(StringTable.GetString2(324659), string.Format(StringTable.GetString2(324678), code));
            if (code == StringTable.GetString2(62341) && !hasComercioExterior)
                report += BuildLabel(StringTable.GetString2(324828), StringTable.GetString2(324847));
            if (code == StringTable.GetString2(62336) || code == StringTable.GetString2(62346))
                if (hasComercioExterior)
                    report += BuildLabel(StringTable.GetString2(325059), StringTable.GetString2(325078));
            // code is reused for the 111861 value. The formaPago pairing is checked only when that
            // value is found in Table05, because of the else-if.
            if (HasAttribute(document.DocumentElement, StringTable.GetString2(111861)))
            {
                code = GetAttributeValue(document.DocumentElement, StringTable.GetString2(111861));
                if (!checker.RecordExists(CatalogRepository.CatalogTable.Table05, code))
                    report += BuildLabel(StringTable.GetString2(325388), string.Format(StringTable.GetString2(317096), code));
                else if (code == StringTable.GetString2(317836) && formaPago != StringTable.GetString2(317607))
                    report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(325407), ""));
            }
            // Options 3 and 4 forbid attribute 111861, and every other mode requires it. This
            // mirrors the formaPago presence rule near the top.
            switch (mode)
            {
                case ReportKind.Option3:
                case ReportKind.Option4:
                    if (HasAttribute(document.DocumentElement, StringTable.GetString2(111861)))
                        report += BuildLabel(StringTable.GetString2(325985), string.Format(StringTable.GetString2(319013), GetKindName()));
                    break;
                default:
                    if (!HasAttribute(document.DocumentElement, StringTable.GetString2(111861)))
                        report += BuildLabel(StringTable.GetString2(320507), string.Format(StringTable.GetString2(326004), GetKindName()));
                    break;
            }
            // checkedValue is reused for attribute 111882, replacing the certificate serial. The
            // border-zone test runs only when the value is found in Table06 and hasIvaFronterizo
            // is set.
            checkedValue = GetAttributeValue(document.DocumentElement, StringTable.GetString2(111882));
            if (!checker.RecordExists(CatalogRepository.CatalogTable.Table06, checkedValue))
                report += BuildLabel(StringTable.GetString2(326268), string.Format(StringTable.GetString2(319188), checkedValue));
            else if (hasIvaFronterizo && !checker.IsBorderZonePostalCode(checkedValue))
                report += BuildLabel(
                    StringTable.GetString2(320507)
                    , string.Format(StringTable.GetString2(326287), checkedValue));
            // Attribute 111913 suppresses the out-of-range entries above. When both range flags
            // stayed true, its presence is reported here instead.
            if (sumBruttoGesamtIstZahl && positionenJaNein && document.DocumentElement.HasAttribute(StringTable.GetString2(111913)))
                report += BuildLabel(
                    StringTable.GetString2(326447)
                    , string.Format(StringTable.GetString2(319531), ""));

        }
    }
}
