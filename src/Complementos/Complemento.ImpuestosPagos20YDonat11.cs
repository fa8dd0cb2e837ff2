using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Schema;
using MiteRia.Returns;
using MiteRia.Utils;
using System.ServiceModel;
using MiteRia.Complementos.Pagos20;
using System.Runtime.CompilerServices;
using MiteRia.Complementos.Donat11;
using Validation;


namespace MiteRia.Complementos
{
    public sealed partial class Complemento
    {

        #region CFDI40_PAGOS20_METHODS

        /// <summary>
        /// Agrega un Documento Relacionado a una retención existente del complemento de Pagos (Obligatorio tener minimo una cuenta de Pago agregada y una retencion agregada)
        /// </summary>
        /// <param name="pBaseDR">Monto del documento (NO puede contener más de 6 decimales)</param>
        /// <param name="pImpuestoDR">Clave del impuestos utilizado en el documento</param>
        /// <param name="pTipoFactorDR">Tipo de factor que se aplica a la base del impuesto</param>
        /// <param name="pTasaOCuotaDR">Tasa or cuota del impuesto que se aplica a la base. Es requerido cuando el factor sea Tasa o Cuota</param>
        /// <param name="pImporteDR">Importe del impuesto</param>
        public void PAGOS20_ADD_Pagos_Pago_DoctoRelacionado_RetencionDR_UltimoDoctoRelacionado(decimal pBaseDR, string pImpuestoDR, string pTipoFactorDR, decimal pTasaOCuotaDR, decimal pImporteDR) //Ejecutar 3ra (Ultimo doctoRelacionado)
        {
            if (pagos == null)
                throw new Exception(String.Format(UtilsValidacionesDefault.Pagos20BaseNulo, ""));

            if (pagos.Pago == null || pagos.Pago.Length == 0 || (pagos.Pago[pagos.Pago.Length - 1] == null))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosSinPagoParaDoctoRelacionado, ""));

            // The retention attaches to the last DoctoRelacionado of the last Pago. The call order
            // is therefore PAGOS20_SET_Pagos, PAGOS20_ADD_Pagos_Pago, the DoctoRelacionado method,
            // then this one. A null trailing slot in either array counts as missing.
            if (pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado == null || pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length == 0 ||
                pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length - 1] == null)
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosSinNodoDoctoRelacionadoParaRetencionDR, ""));

            Pagos20.PagosPagoDoctoRelacionadoImpuestosDRRetencionDR retDR = new Pagos20.PagosPagoDoctoRelacionadoImpuestosDRRetencionDR();

            if (!DataValidator.IsValidDecimal(pBaseDR.ToString()))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, pBaseDR));

            // The base must be at least 0.000001, so zero is rejected here. The payment-level
            // TrasladoP base only rejects negatives.
            if (pBaseDR < 0.000001M)
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosValorPorDebajoDelMinimo, pBaseDR));

            retDR.BaseDR = pBaseDR;

            if (string.IsNullOrEmpty(pImpuestoDR))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pImpuestoDR));

            // When no connection string was given, catalogs is null and the lookup is skipped, so
            // only the empty-string check applies.
            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table16, pImpuestoDR))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pImpuestoDR), TablasRef.Pagos.c_Impuesto);

            retDR.ImpuestoDR = pImpuestoDR;

            if (string.IsNullOrEmpty(pTipoFactorDR))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pTipoFactorDR));

            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table17, pTipoFactorDR))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pTipoFactorDR), TablasRef.Pagos.c_TipoFactor);

            retDR.TipoFactorDR = pTipoFactorDR;

            // Rate and amount are not nullable in this method, so RetencionDR always carries both.
            // Only a negative rate is rejected; zero passes.
            if (pTasaOCuotaDR < 0M)
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosValorPorDebajoDelMinimo, pTasaOCuotaDR));

            // Rounds to six decimal places by formatting and parsing again. Both steps use the
            // thread culture the constructor sets, so the separator matches. For example,
            // 0.1234567 becomes "0.123457" and then 0.123457, and 0.16 becomes 0.160000, which
            // keeps a scale of six digits.
            retDR.TasaOCuotaDR = decimal.Parse(pTasaOCuotaDR.ToString("0.000000"));

            if (!DataValidator.IsValidDecimal(pImporteDR.ToString()))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, pImporteDR));

            retDR.ImporteDR = pImporteDR;

            AddRetencionDR(retDR);
        }

        /// <summary>
        /// Agrega un Documento Relacionado a un Traslado de Pago existente del complemento de Pagos (Obligatorio tener minimo una Pago  y un Traslado de Pago agregado).
        /// </summary>
        /// <param name="pBaseDR">Monto del documento (NO puede contener más de 6 decimales)</param>
        /// <param name="pImpuestoDR">Clave del impuestos utilizado en el documento</param>
        /// <param name="pTipoFactorDR">Tipo de factor que se aplica a la base del impuesto</param>
        /// <param name="pTasaOCuotaDR">Tasa or cuota del impuesto que se aplica a la base. Es requerido cuando el factor sea Tasa o Cuota</param>
        /// <param name="pImporteDR">Importe del impuesto</param>
        public void PAGOS20_ADD_Pagos_Pago_DoctoRelacionado_TrasladoDR_UltimoDoctoRelacionado(decimal pBaseDR, string pImpuestoDR, string pTipoFactorDR,
                                                                                                Nullable<decimal> pTasaOCuotaDR, Nullable<decimal> pImporteDR) //Ejecutar 3ra (Ultimo doctoRelacionado)
        {
            if (pagos == null)
                throw new Exception(String.Format(UtilsValidacionesDefault.Pagos20BaseNulo, ""));

            if (pagos.Pago == null || pagos.Pago.Length == 0 || (pagos.Pago[pagos.Pago.Length - 1] == null))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosSinPagoParaDoctoRelacionado, ""));

            // Same precondition as the retention method above, including the same error message.
            if (pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado == null || pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length == 0 ||
                pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length - 1] == null)
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosSinNodoDoctoRelacionadoParaRetencionDR, ""));

            Pagos20.PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR trasDR = new Pagos20.PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR();

            if (!DataValidator.IsValidDecimal(pBaseDR.ToString()))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, pBaseDR));

            if (pBaseDR < 0.000001M)
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosValorPorDebajoDelMinimo, pBaseDR));

            trasDR.BaseDR = pBaseDR;

            if (string.IsNullOrEmpty(pImpuestoDR))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pImpuestoDR));

            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table16, pImpuestoDR))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pImpuestoDR), TablasRef.Pagos.c_Impuesto);

            trasDR.ImpuestoDR = pImpuestoDR;

            if (string.IsNullOrEmpty(pTipoFactorDR))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pTipoFactorDR));

            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table17, pTipoFactorDR))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pTipoFactorDR), TablasRef.Pagos.c_TipoFactor);

            trasDR.TipoFactorDR = pTipoFactorDR;

            // A null rate leaves TasaOCuotaDR unset and unflagged, so the attribute is omitted.
            // Zero is accepted and emitted.
            if (pTasaOCuotaDR.HasValue)
            {
                if (pTasaOCuotaDR.Value < 0M)
                    throw new Exception(String.Format(UtilsValidacionesDefault.PagosValorPorDebajoDelMinimo, pTasaOCuotaDR.Value));

                trasDR.TasaOCuotaDR = decimal.Parse(pTasaOCuotaDR.Value.ToString("0.000000"));
                // The Specified flag is what makes XmlSerializer emit this optional value-type
                // attribute. Setting TasaOCuotaDR alone would leave it out of the XML.
                trasDR.TasaOCuotaDRSpecified = true;
            }

            // A null amount likewise omits ImporteDR. Only a supplied value goes through the
            // decimal check.
            if (pImporteDR.HasValue)
            {
                if (!DataValidator.IsValidDecimal(pImporteDR.ToString()))
                    throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, pImporteDR));

                trasDR.ImporteDR = pImporteDR.Value;
                trasDR.ImporteDRSpecified = true;
            }

            AddTrasladoDR(trasDR);
        }

        /// <summary>
        /// Agrega Retención P al ultimo Pago existente. (Obligatorio tener minimo un Pago agregado)
        /// </summary>
        /// <param name="pImpuestoP">Clave del impuestos utilizado en el pago</param>
        /// <param name="ImporteP">Importe del impuesto</param>
        public void PAGOS20_ADD_Pagos_Pago_RetencionP_UltimoPago(string pImpuestoP, decimal ImporteP) //Ejecutar 2da (Debe agregarse despues de un metodo PAGOS20_ADD_Pagos_Pago_UltimoPago)
        {
            if (pagos == null)
                throw new Exception(String.Format(UtilsValidacionesDefault.Pagos20BaseNulo, ""));

            // Only a last Pago is checked here; this method does not check for any
            // DoctoRelacionado.
            if (pagos.Pago == null || pagos.Pago.Length == 0 || (pagos.Pago[pagos.Pago.Length - 1] == null))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosSinPago, ""));

            Pagos20.PagosPagoImpuestosPRetencionP retP = new Pagos20.PagosPagoImpuestosPRetencionP();

            if (string.IsNullOrEmpty(pImpuestoP))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pImpuestoP));

            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table16, pImpuestoP))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pImpuestoP), TablasRef.Pagos.c_Impuesto);

            retP.ImpuestoP = pImpuestoP;

            // ImporteP goes through the decimal-format check only; there is no sign check.
            if (!DataValidator.IsValidDecimal(ImporteP.ToString()))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, ImporteP));

            retP.ImporteP = ImporteP;

            AddRetencionP(retP);
        }

        /// <summary>
        /// Agrega Traslado P al ultimo pago existente. (Obligatorio tener minimo un Pago agregado)
        /// </summary>
        /// <param name="pBaseP">Monto del documento (NO puede contener más de 6 decimales)</param>
        /// <param name="pImpuestoP">Clave del impuestos utilizado en el pago</param>
        /// <param name="pTipoFactorP">Tipo de factor que se aplica a la base del impuesto</param>
        /// <param name="pTasaOCuotaP">Tasa o cuota del impuesto que se aplica a la base. Es requerido cuando el factor sea Tasa o Cuota</param>
        /// <param name="pImporteP">Importe del impuesto</param>
        public void PAGOS20_ADD_Pagos_Pago_TrasladoP_UltimoPago(decimal pBaseP, string pImpuestoP,
                                                                       string pTipoFactorP, Nullable<decimal> pTasaOCuotaP,
                                                                       Nullable<decimal> pImporteP) //Ejecutar 2da (Debe agregarse despues de un metodo PAGOS20_ADD_Pagos_Pago_UltimoPago)
        {

            if (pagos == null)
                throw new Exception(String.Format(UtilsValidacionesDefault.Pagos20BaseNulo, ""));

            if (pagos.Pago == null || pagos.Pago.Length == 0 || (pagos.Pago[pagos.Pago.Length - 1] == null))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosSinPago, ""));

            Pagos20.PagosPagoImpuestosPTrasladoP trasP = new Pagos20.PagosPagoImpuestosPTrasladoP();

            if (!DataValidator.IsValidDecimal(pBaseP.ToString()))
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, pBaseP));

            // Zero is allowed for the payment-level base; only negatives fail.
            if (pBaseP < 0M)
                throw new Exception(String.Format(UtilsValidacionesDefault.PagosValorPorDebajoDelMinimo, pBaseP));

            trasP.BaseP = pBaseP;

            if (string.IsNullOrEmpty(pImpuestoP))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pImpuestoP));

            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table16, pImpuestoP))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pImpuestoP), TablasRef.Pagos.c_Impuesto);

            trasP.ImpuestoP = pImpuestoP;

            if (string.IsNullOrEmpty(pTipoFactorP))
                throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, pTipoFactorP));

            if (catalogs != null && !catalogs.RecordExists(CatalogRepository.CatalogTable.Table17, pTipoFactorP))
                throw new ArgumentException(string.Format(UtilsValidacionesDefault.ValorNoEncontradoEnTabla, pTipoFactorP), TablasRef.Pagos.c_TipoFactor);

            trasP.TipoFactorP = pTipoFactorP;

            if (pTasaOCuotaP.HasValue)
            {
                if (pTasaOCuotaP.Value < 0M)
                    throw new Exception(String.Format(UtilsValidacionesDefault.PagosValorPorDebajoDelMinimo, pTasaOCuotaP.Value));

                trasP.TasaOCuotaP = decimal.Parse(pTasaOCuotaP.Value.ToString("0.000000"));
                trasP.TasaOCuotaPSpecified = true;
            }

            if (pImporteP.HasValue)
            {
                if (!DataValidator.IsValidDecimal(pImporteP.ToString()))
                    throw new Exception(String.Format(UtilsValidacionesDefault.PagosDecimal, pImporteP));

                trasP.ImporteP = pImporteP.Value;
                trasP.ImportePSpecified = true;
            }

            AddTrasladoP(trasP);
        }

        /// <summary>
        /// Null is an error only when esRequerido is true. Zero passes, and nodoValidacion only
        /// feeds the message text.
        /// </summary>
        private void ValidateAmountNotNegative(Nullable<decimal> aux, string nodoValidacion, bool esRequerido)
        {
            if (!aux.HasValue && esRequerido)
                throw new Exception(String.Format(UtilsValidacionesDefault.ObjetoNoDefinido, nodoValidacion));

            if (aux.HasValue && aux.Value < 0)
                throw new Exception(String.Format(UtilsValidacionesDefault.ValorPorDebajoDe, nodoValidacion, aux.Value));
        }

        #endregion

        /// <summary>
        /// Selecciona el prefijo y el namespace a utilizar en el complemento de donatarias Donat11
        /// </summary>
        public namespaces NsDonat11 { get { return nsDonat11; } }

        /// <summary>
        /// Builds the donat 1.1 complement. An empty authorization number or legend throws. A
        /// serialization failure does not throw; it returns ErrorDetalle with
        /// IsXmlComplementoCreated set to false.
        /// </summary>
        public Returns.ReturnXmlComplemento Donat11_generaComplemento(string noAutorizacion, DateTime fechaAutorizacion, string leyenda)
        {
            string error = "";
            ReturnXmlComplemento retorna = new ReturnXmlComplemento();
            XmlElement ele = null;

            try
            {
                Donat11.Donatarias donatarias = new Donat11.Donatarias { version = "1.1" };

                if (string.IsNullOrEmpty(noAutorizacion))
                    throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, noAutorizacion));

                donatarias.noAutorizacion = noAutorizacion;
                // fechaAutorizacion is copied without any check.
                donatarias.fechaAutorizacion = fechaAutorizacion;

                if (string.IsNullOrEmpty(leyenda))
                    throw new Exception(String.Format(UtilsValidacionesDefault.CadenaIncompleta, leyenda));

                donatarias.leyenda = leyenda;

                // The helper fills error through ref, and error is read only when no element comes
                // back.
                ele = XmlHelper.CreaComplementoXmlFromObject(donatarias, nsDonat11.Prefijo, nsDonat11.UrlNS, typeof(Donat11.Donatarias), ref error);
                if (ele == null)
                {
                    retorna.ErrorDetalle = error;
                    retorna.IsXmlComplementoCreated = false;
                    return retorna;
                }

                // ele is passed by ref, so the helper may replace it; the returned element is
                // whatever ele holds after this call.
                XmlHelper.EsArchivoXMLValido(ref ele, TablasRef.ServiciosSAT.Donativos, "2015-04-10");

                retorna.IsXmlComplementoCreated = true;
                retorna.XMLComplemento = ele;

                return retorna;
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so validation exceptions reach the
                // caller unchanged.
                throw;
            }
        }
        public enum Nomina12_pSiNoNoEspecificado
        {
            SI,
            NO,
            NoEspecificado
        }
        /// <summary>
        /// Maps an empty string to null, so a string attribute set from it is left out by
        /// XmlSerializer rather than written as empty.
        /// </summary>
        private string NullIfEmpty(string aux)
        {
            if (string.IsNullOrEmpty(aux))
                return null;
            return aux;
        }
    }
}
