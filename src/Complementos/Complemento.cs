/*
 * Builds a payment-complement object tree of totals, payment entries and related documents,
 * checking every input before it is stored. The constructor sets the thread culture and, only when
 * given a connection string, opens the two catalog lookups that the later checks consult. Calls
 * must follow a fixed order: PAGOS20_SET_Pagos creates the root node in the shared pagos field,
 * PAGOS20_ADD_Pagos_Pago then appends payments, and
 * PAGOS20_ADD_Pagos_Pago_DoctoRelacionado_UltimoPago needs at least one payment already present.
 * Each check throws on the first bad value, so nothing is appended for a rejected call.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using MiteRia.Complementos.Pagos20;
using Validation;

namespace MiteRia.Complementos
{
    public sealed partial class Complemento
    {
        /// <summary>
        /// Stays null until PAGOS20_SET_Pagos runs, and both ADD methods throw while it is null.
        /// Calling SET again replaces the whole node, so any payments added earlier are dropped.
        /// </summary>
        private MiteRia.Complementos.Pagos20.Pagos pagos;
        private cartaporte10.CartaPorte CartaPorteDoc = new cartaporte10.CartaPorte();
        /// <summary>
        /// Null when the constructor got a null or empty connection string. Every catalog check
        /// below tests for null first, so in that case only the format checks run.
        /// </summary>
        private CatalogRepository catalogs;
        /// <summary>
        /// A separate lookup used only for the TipoCadPago check. It is null under the same
        /// condition as catalogs.
        /// </summary>
        private TaxCatalog paymentChainCatalog;
        private MiteRia.Utils.namespaces nsPagos20 = new MiteRia.Utils.namespaces("pago20", "http://www.sat.gob.mx/Pagos20", "http://www.sat.gob.mx/Pagos20 http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd");
        private MiteRia.Utils.namespaces nsDonat11 = new MiteRia.Utils.namespaces("donat", "http://www.sat.gob.mx/donat", "http://www.sat.gob.mx/sitio_internet/cfd/donat/donat11.xsd");

        /// <summary>
        /// pFecha is passed unchanged to both catalog objects. It has no other use in the code
        /// here.
        /// </summary>
        public Complemento(string connString, DateTime pFecha)
        {
            // This changes the culture of the calling thread, not only of this object, and the
            // change lasts after the constructor returns. The later checks turn decimals into
            // strings with the current culture, so under en-US 1234.5m becomes "1234.5" with a dot
            // separator.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

            // An empty or null string leaves both catalogs null. That turns off every catalog
            // check in the ADD methods, while the emptiness checks for required codes still apply.
            if (!string.IsNullOrEmpty(connString))
            {
                catalogs = new CatalogRepository(connString, pFecha);
                paymentChainCatalog = new TaxCatalog(connString, pFecha);
            }
        }

        #region Complemento PAGOS20...

        /// <summary>
        /// Replaces pagos with a new node and fills its Totales. Each nullable total is validated
        /// and, only when it has a value, copied together with its Specified flag. XmlSerializer
        /// leaves out members whose Specified flag is false, so a null argument means the attribute
        /// is omitted from the output rather than written as zero.
        /// </summary>
        public void PAGOS20_SET_Pagos(
decimal? pTotalRetencionesIVA, 
decimal? pTotalRetencionesISR, 
decimal? pTotalRetencionesIEPS, 
decimal? pTotalTrasladosBaseIVA16, 
decimal? pTotalTrasladosImpuestoIVA16, 
decimal? pTotalTrasladosBaseIVA8, 
decimal? pTotalTrasladosImpuestoIVA8, 
decimal? pTotalTrasladosBaseIVA0, 
decimal? pTotalTrasladosImpuestoIVA0, 
decimal? pTotalTrasladosBaseIVAExento, 
decimal pMontoTotalPagos)
        {
            // The node is replaced before any validation runs. If a later check throws, this.pagos
            // holds the new, partly filled node, not the one from before the call.
            this.pagos = new MiteRia.Complementos.Pagos20.Pagos();
            this.pagos.Totales = new MiteRia.Complementos.Pagos20.PagosTotales();

            //TotalRetencionesIVA...
            ValidateAmountNotNegative(pTotalRetencionesIVA, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            // For a null argument, the validator above still receives the null with false as its
            // last argument. No assignment follows, and TotalRetencionesIVASpecified keeps its
            // default.
            if (pTotalRetencionesIVA.HasValue)
            {
                this.pagos.Totales.TotalRetencionesIVA = pTotalRetencionesIVA.Value;
                // Without this flag the value assigned on the line above would not be serialized.
                this.pagos.Totales.TotalRetencionesIVASpecified = true;
            }

            //TotalRetencionesISR...
            ValidateAmountNotNegative(pTotalRetencionesISR, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalRetencionesISR.HasValue)
            {
                this.pagos.Totales.TotalRetencionesISR = pTotalRetencionesISR.Value;
                this.pagos.Totales.TotalRetencionesISRSpecified = true;
            }

            //TotalRetencionesIEPS...
            ValidateAmountNotNegative(pTotalRetencionesIEPS, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalRetencionesIEPS.HasValue)
            {
                this.pagos.Totales.TotalRetencionesIEPS = pTotalRetencionesIEPS.Value;
                this.pagos.Totales.TotalRetencionesIEPSSpecified = true;
            }

            //TotalTrasladosBaseIVA16...
            ValidateAmountNotNegative(pTotalTrasladosBaseIVA16, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosBaseIVA16.HasValue)
            {
                this.pagos.Totales.TotalTrasladosBaseIVA16 = pTotalTrasladosBaseIVA16.Value;
                this.pagos.Totales.TotalTrasladosBaseIVA16Specified = true;
            }

            //TotalTrasladosImpuestoIVA16...
            ValidateAmountNotNegative(pTotalTrasladosImpuestoIVA16, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosImpuestoIVA16.HasValue)
            {
                this.pagos.Totales.TotalTrasladosImpuestoIVA16 = pTotalTrasladosImpuestoIVA16.Value;
                this.pagos.Totales.TotalTrasladosImpuestoIVA16Specified = true;
            }

            //TotalTrasladosBaseIVA8...
            ValidateAmountNotNegative(pTotalTrasladosBaseIVA8, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosBaseIVA8.HasValue)
            {
                this.pagos.Totales.TotalTrasladosBaseIVA8 = pTotalTrasladosBaseIVA8.Value;
                this.pagos.Totales.TotalTrasladosBaseIVA8Specified = true;
            }

            //TotalTrasladosImpuestoIVA8...
            ValidateAmountNotNegative(pTotalTrasladosImpuestoIVA8, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosImpuestoIVA8.HasValue)
            {
                this.pagos.Totales.TotalTrasladosImpuestoIVA8 = pTotalTrasladosImpuestoIVA8.Value;
                this.pagos.Totales.TotalTrasladosImpuestoIVA8Specified = true;
            }

            //TotalTrasladosBaseIVA0...
            ValidateAmountNotNegative(pTotalTrasladosBaseIVA0, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosBaseIVA0.HasValue)
            {
                this.pagos.Totales.TotalTrasladosBaseIVA0 = pTotalTrasladosBaseIVA0.Value;
                this.pagos.Totales.TotalTrasladosBaseIVA0Specified = true;
            }

            //TotalTrasladosImpuestoIVA0...
            ValidateAmountNotNegative(pTotalTrasladosImpuestoIVA0, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosImpuestoIVA0.HasValue)
            {
                this.pagos.Totales.TotalTrasladosImpuestoIVA0 = pTotalTrasladosImpuestoIVA0.Value;
                this.pagos.Totales.TotalTrasladosImpuestoIVA0Specified = true;
            }

            //TotalTrasladosBaseIVAExento...
            ValidateAmountNotNegative(pTotalTrasladosBaseIVAExento, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, false);
            if (pTotalTrasladosBaseIVAExento.HasValue)
            {
                this.pagos.Totales.TotalTrasladosBaseIVAExento = pTotalTrasladosBaseIVAExento.Value;
                this.pagos.Totales.TotalTrasladosBaseIVAExentoSpecified = true;
            }

            //MontoTotalPagos...
            ValidateAmountNotNegative(pMontoTotalPagos, MethodBase.GetCurrentMethod().DeclaringType.Name + "." + MethodBase.GetCurrentMethod().Name, true);
            // MontoTotalPagos is the only non-nullable total and has no Specified flag, so it is
            // always assigned. Its validation call is the only one in this method that passes true
            // as the last argument.
            this.pagos.Totales.MontoTotalPagos = pMontoTotalPagos;
        }

        /// <summary>
        /// Requires PAGOS20_SET_Pagos to have run first. The method builds a PagosPago from the
        /// arguments, checking them in parameter order, and hands it to AddPago only as the last
        /// step, so a failed check adds nothing. FormaDePago, Moneda and Monto are always checked.
        /// The remaining strings and byte arrays are optional and are skipped when they are null or
        /// empty.
        /// </summary>
        public void PAGOS20_ADD_Pagos_Pago(
DateTime pFechaPago, 
string pFormaDePago, 
string pMoneda, 
decimal? pTipoCambio, 
decimal pMonto, 
string pNumOperacion, 
string pRfcEmisorCtaOrd, 
string pNomBancoOrdExt, 
string pCtaOrdenante, 
string pRfcEmisorCtaBen, 
string pCtaBeneficiario, 
string pTipoCadPago, 
byte[] pCertPago, 
string pCadPago, 
byte[] pSelloPago)
        {
            //Valida que el nodo principal exista...
            if (this.pagos == null)
                throw new Exception(string.Format("El nodo 'Complemento.Pagos20' no existe. {0}.", ""));

            //Se crea el nodo Pago...
            PagosPago p = new PagosPago();

            //Verifica la asignación del elemento FechaPago....
            p.FechaPago = pFechaPago;

            //Verifica la asignación del elemento FormaDePagoP....
            if (string.IsNullOrEmpty(pFormaDePago))
                throw new Exception(string.Format("El valor FormaDePagoP es inválido. {0}", pFormaDePago));

            // The emptiness check above runs regardless of catalogs, while this lookup runs only
            // when catalogs exist. A code missing from the catalog raises ArgumentException naming
            // the element, whereas format failures raise a plain Exception.
            if (this.catalogs != null && !this.catalogs.RecordExists(CatalogRepository.CatalogTable.Table01, pFormaDePago))
                throw new ArgumentException(string.Format("El valor {0} del elemento FormaDePagoP del Complemento Pagos no existe en el catalogo de FormaPago. (PAGOS20)", pFormaDePago), "FormaDePagoP");

            p.FormaDePagoP = pFormaDePago;

            //Verifica la asignación del elemento MonedaP....
            if (string.IsNullOrEmpty(pMoneda))
                throw new Exception(string.Format("El valor MonedaP es inválido. {0}", pMoneda));

            // Uses the same catalog table as the MonedaDR check in the related-document method.
            if (this.catalogs != null && !this.catalogs.RecordExists(CatalogRepository.CatalogTable.Table02, pMoneda))
                throw new ArgumentException(string.Format("El valor {0} del elemento MonedaP del Complemento Pagos no existe en el catalogo de Moneda. (PAGOS20)", pMoneda), "MonedaP");

            p.MonedaP = pMoneda;

            //Verifica la asignación del elemento TipoCambioP....
            if (pTipoCambio != null)
            {
                // Rejects any exchange rate below 0.000001, which includes zero and negative
                // values. For example, 0 throws, while 0.000001 and 17.25 pass. A null argument
                // skips the block and leaves TipoCambioPSpecified false.
                if (pTipoCambio < Convert.ToDecimal(0.000001))
                    throw new Exception(string.Format("El valor del atributo TipoCambioP es incorrecto o no tiene el numero minimo de decimales permitidos. {0}.", pTipoCambio));
                p.TipoCambioP = pTipoCambio.Value;
                p.TipoCambioPSpecified = true;
            }

            //Verifica la asignación del elemento Monto....
            if (!DataValidator.IsValidAmount(pMonto.ToString()))
                throw new Exception(string.Format("El valor Monto es inválido. {0}", pMonto));
            // The validator above receives pMonto as a string formatted with the culture set in
            // the constructor, for example 1500.00m as "1500.00".
            p.Monto = pMonto;

            //Verifica la asignación del elemento NumOperacion....
            if (!string.IsNullOrEmpty(pNumOperacion))
            {
                // Runs only for a non-empty value. A null or empty pNumOperacion leaves
                // NumOperacion unset and does not throw.
                if (!DataValidator.IsValidOperationNumber(pNumOperacion))
                    throw new Exception(string.Format("El valor de la variable 'pNumOperacion' es inválido. Debe contener entre 1 y 100 alfanuméricos. {0}", pNumOperacion));
                p.NumOperacion = pNumOperacion;
            }

            //Verifica la asignación del elemento RfcEmisorCtaOrd....
            if (!string.IsNullOrEmpty(pRfcEmisorCtaOrd))
            {
                // Optional like the other account fields. A non-empty value must pass the
                // ordering-RFC validator.
                if (!DataValidator.IsValidOrderingRfc(pRfcEmisorCtaOrd))
                    throw new Exception(string.Format("El valor de la variable 'pRfcEmisorCtaOrd' es inválido. {0}", pRfcEmisorCtaOrd));
                p.RfcEmisorCtaOrd = pRfcEmisorCtaOrd;
            }

            //Verifica la asignación del elemento NomBancoOrdExt....
            if (!string.IsNullOrEmpty(pNomBancoOrdExt))
            {
                // Optional. A non-empty value must pass the foreign-bank-name validator before it
                // is stored.
                if (!DataValidator.IsValidForeignBankName(pNomBancoOrdExt))
                    throw new Exception(string.Format("El valor de la variable 'pNomBancoOrdExt' es inválido. Debe contener solo caracteres alfabéticos. {0}", pNomBancoOrdExt));
                p.NomBancoOrdExt = pNomBancoOrdExt;
            }

            //Verifica la asignación del elemento CtaOrdenante....
            if (!string.IsNullOrEmpty(pCtaOrdenante))
            {
                // Optional. A non-empty value must pass the ordering-account validator.
                if (!DataValidator.IsValidOrderingAccount(pCtaOrdenante))
                    throw new Exception(string.Format("El valor de la variable 'pCtaOrdenante' es inválido. {0}", pCtaOrdenante));
                p.CtaOrdenante = pCtaOrdenante;
            }

            //Verifica la asignación del elemento RfcEmisorCtaBen....
            if (!string.IsNullOrEmpty(pRfcEmisorCtaBen))
            {
                // Optional. A non-empty value is checked with the beneficiary-RFC validator, which
                // differs from the one used for RfcEmisorCtaOrd.
                if (!DataValidator.IsValidBeneficiaryRfc(pRfcEmisorCtaBen))
                    throw new Exception(string.Format("El valor de la variable 'pRfcEmisorCtaBen' es inválido. {0}", pRfcEmisorCtaBen));
                p.RfcEmisorCtaBen = pRfcEmisorCtaBen;
            }

            //Verifica la asignación del elemento CtaBeneficiario....
            if (!string.IsNullOrEmpty(pCtaBeneficiario))
            {
                // The beneficiary account goes through the same IsValidOrderingAccount validator
                // as CtaOrdenante.
                if (!DataValidator.IsValidOrderingAccount(pCtaBeneficiario))
                    throw new Exception(string.Format("El valor de la variable 'pCtaBeneficiario' es inválido. {0}", pCtaBeneficiario));
                p.CtaBeneficiario = pCtaBeneficiario;
            }

            //Verifica la asignación del elemento TipoCadPago....
            if (!string.IsNullOrEmpty(pTipoCadPago))
            {
                // Checked against paymentChainCatalog, not catalogs, so each lookup can be absent
                // on its own terms. Only a non-empty value gets here, and it also sets
                // TipoCadPagoSpecified.
                if (this.paymentChainCatalog != null && !this.paymentChainCatalog.RecordExists(TaxCatalog.CatalogField33.TipoCadenaPago, pTipoCadPago))
                    throw new ArgumentException(string.Format("El valor {0} del elemento TipoCadPago del Complemento Pagos no existe en el catalogo de TipoCadenaPago. (PAGOS20)", pTipoCadPago), "TipoCadPago");

                p.TipoCadPago = pTipoCadPago;
                p.TipoCadPagoSpecified = true;
            }

            //Verifica la asignación del elemento CertPago....
            if (pCertPago != null)
                p.CertPago = pCertPago;

            //Verifica la asignación del elemento CadPago....
            if (!string.IsNullOrEmpty(pCadPago))
            {
                // The limit counts characters. A string of exactly 8192 characters passes, and one
                // of 8193 throws.
                if (pCadPago.Length > 8192)
                    throw new Exception(string.Format("El valor de la variable 'pCadPago' es inválido. {0}", pCadPago));
                p.CadPago = pCadPago;
            }

            //Verifica la asignación del elemento SelloPago....
            if (pSelloPago != null)
                p.SelloPago = pSelloPago;

            //Agrega el nodo a la coleción...
            this.AddPago(p);
        }

        /// <summary>
        /// Needs pagos to exist and the Pago array to hold at least one non-null entry. It builds a
        /// PagosPagoDoctoRelacionado from the arguments and hands it to AddDoctoRelacionado only
        /// after every check passes. IdDocumento, MonedaDR, NumParcialidad, the three amounts and
        /// ObjetoImpDR are required, while Serie, Folio and EquivalenciaDR are optional.
        /// </summary>
        public void PAGOS20_ADD_Pagos_Pago_DoctoRelacionado_UltimoPago(
string pIdDocumento,
string pSerie,
string pFolio,
string pMonedaDR,
decimal? pEquivalenciaDR,
int pNumParcialidad,
decimal pImpSaldoAnt,
decimal pImpPagado,
decimal pImpSaldoInsoluto,
string pObjetoImpDR)
        {
            //Valida que el nodo principal exista...
            if (this.pagos == null)
                throw new Exception(string.Format("El nodo 'Complemento.Pagos20' no existe. {0}.", ""));
            // The null and Length checks come first, so indexing the last element never runs on a
            // null or empty array. For an array of length 2, the last slot checked is Pago[1].
            if (this.pagos.Pago == null || this.pagos.Pago.Length == 0 || this.pagos.Pago[this.pagos.Pago.Length - 1] == null)
                throw new Exception(string.Format("El nodo 'Pagos20.Pago' no existe. {0}.", ""));

            //Se crea el nodo DoctoRelacionado...
            PagosPagoDoctoRelacionado dr = new PagosPagoDoctoRelacionado();

            //Verifica la asignación del elemento IdDocumento....
            if (!DataValidator.IsValidDocumentId(pIdDocumento))
                throw new Exception(string.Format("El valor de la variable 'pIdDocumento' es inválido. {0}", pIdDocumento));
            // Unlike Serie and Folio, there is no emptiness shortcut here. Every value, null or
            // empty included, goes to IsValidDocumentId, and a rejected value throws.
            dr.IdDocumento = pIdDocumento;

            //Verifica la asignación del elemento Serie....
            if (!string.IsNullOrEmpty(pSerie))
            {
                if (!DataValidator.IsValidSerie(pSerie))
                    throw new Exception(string.Format("El valor de la variable 'pSerie' es inválido. {0}", pSerie));
                dr.Serie = pSerie;
            }

            //Verifica la asignación del elemento Folio....
            if (!string.IsNullOrEmpty(pFolio))
            {
                if (!DataValidator.IsValidFolio(pFolio))
                    throw new Exception(string.Format("El valor de la variable 'pFolio' es inválido. {0}", pFolio));
                dr.Folio = pFolio;
            }

            //Verifica la asignación del elemento MonedaDR....
            if (string.IsNullOrEmpty(pMonedaDR))
                throw new Exception(string.Format("El valor MonedaDR es inválido. {0}", pMonedaDR));

            // Like MonedaP, the emptiness check always runs and the catalog lookup runs only when
            // catalogs exist.
            if (this.catalogs != null && !this.catalogs.RecordExists(CatalogRepository.CatalogTable.Table02, pMonedaDR))
                throw new ArgumentException(string.Format("El valor {0} del elemento MonedaDR del Complemento Pagos no existe en el catalogo de Moneda. (PAGOS20)", pMonedaDR), "MonedaDR");

            dr.MonedaDR = pMonedaDR;

            //Verifica la asignación del elemento EquivalenciaDR....
            if (pEquivalenciaDR != null)
            {
                // Uses the same lower bound as TipoCambioP: values below 0.000001 throw, and a
                // null leaves EquivalenciaDRSpecified false.
                if (pEquivalenciaDR < Convert.ToDecimal(0.000001))
                    throw new Exception(string.Format("El valor del atributo EquivalenciaDR es incorrecto o no tiene el numero minimo de decimales permitidos. {0}.", pEquivalenciaDR));
                dr.EquivalenciaDR = pEquivalenciaDR.Value;
                dr.EquivalenciaDRSpecified = true;
            }

            //Verifica la asignación del elemento NumParcialidad....
            if (!DataValidator.IsValidInstallmentNumber(pNumParcialidad.ToString()))
                throw new Exception(string.Format("El valor NumParcialidad es inválido. {0}", pNumParcialidad.ToString()));
            // The int is validated and stored as its string form, so 3 becomes "3".
            dr.NumParcialidad = pNumParcialidad.ToString();

            //Verifica la asignación del elemento ImpSaldoAnt....
            if (!DataValidator.IsValidAmount(pImpSaldoAnt.ToString()))
                throw new Exception(string.Format("El valor ImpSaldoAnt es inválido. {0}", pImpSaldoAnt.ToString()));
            // The three amounts are each validated on their own. This method never compares them,
            // so 1000, 400, 600 and 1000, 400, 0 both pass here.
            dr.ImpSaldoAnt = pImpSaldoAnt;

            //Verifica la asignación del elemento ImpPagado....
            if (!DataValidator.IsValidAmount(pImpPagado.ToString()))
                throw new Exception(string.Format("El valor ImpPagado es inválido. {0}", pImpPagado.ToString()));
            dr.ImpPagado = pImpPagado;

            //Verifica la asignación del elemento ImpSaldoInsoluto....
            if (!DataValidator.IsValidAmount(pImpSaldoInsoluto.ToString()))
                throw new Exception(string.Format("El valor ImpSaldoInsoluto es inválido. {0}", pImpSaldoInsoluto.ToString()));
            dr.ImpSaldoInsoluto = pImpSaldoInsoluto;

            //Verifica la asignación del elemento ObjetoImpDR....
            if (string.IsNullOrEmpty(pObjetoImpDR))
                throw new Exception(string.Format("El valor ObjetoImpDR es inválido. {0}", pObjetoImpDR));

            // ObjetoImpDR is required. The empty check always runs, and the catalog lookup runs
            // only when catalogs exist.
            if (this.catalogs != null && !this.catalogs.RecordExists(CatalogRepository.CatalogTable.Table15, pObjetoImpDR))
                throw new ArgumentException(string.Format("El valor {0} del elemento ObjetoImpDR del Complemento Pagos no existe en el catalogo de ObjetoImp. (PAGOS20)", pObjetoImpDR), "ObjetoImpDR");

            dr.ObjetoImpDR = pObjetoImpDR;

            //Agrega el nodo a la coleción...
            this.AddDoctoRelacionado(dr);
        }

        #endregion Complemento PAGOS20...
    }
}
