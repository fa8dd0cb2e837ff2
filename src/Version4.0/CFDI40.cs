using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using static MiteRia.csEnums;
using MiteRia.Version3_3;
using MiteRia.Utils;
using MiteRia.Returns;
using Validation;

namespace MiteRia.Version4_0
{
    /// <summary>
    /// Builds a CFDI 4.0 on top of the 3.3 Comprobante model. The 4.0-only data goes into infCfdi,
    /// and both are combined when generaXml runs.
    /// </summary>
    public sealed class CFDI40
    {
        #region "VARIABLES PRIVADAS"
        /// <summary>
        /// Becomes true once generaXml or sellaComprobante has checked that the Bralador
        /// identification is set. After that, sellaComprobante skips the check.
        /// </summary>
        bool flagSellado = false;

        /// <summary>
        /// Set only by setIdentificacionBralador. timbraComprobante and depositaFacturaGlobal send
        /// to whatever environment it holds.
        /// </summary>
        ServiceEndpoints.EndpointEnvironment ambiente;

        internal Comprobante comprobante;

        InformacionCfdi40 infCfdi;

        TaxCatalog oCatImpuestos;
        CatalogRepository oCatalogos;

        string usuarioBralador = "";
        string passwordBralador = "";
        string codigoAplicacionBralador = "";
        #endregion

        public CFDI40(string connString, string pSerie, string pFolio, DateTime pFecha, string pFormaPago, string pCondPago, decimal pSubtotal, decimal? pDescuento, string pMoneda, decimal? pTipoCambio, decimal pTotal, string pTipoCompr, string pExportacion, string pMetodoPago, string pLugarEped, string pConfirmacion, string rutaCert)
        {
            // Switches the calling thread to en-US and never restores it. Decimal ToString calls,
            // such as the one in addImpTraslado, then print '.' as the separator, e.g. "1234.56".
            CultureInfo _culture = new CultureInfo("en-US", false);
            Thread.CurrentThread.CurrentCulture = _culture;

            // The Comprobante is created before Exportacion is checked. pExportacion is not passed
            // to it and lives only in infCfdi.
            comprobante = new Comprobante(connString, pSerie, pFolio, pFecha, pFormaPago, pCondPago, pSubtotal, pDescuento, pMoneda, pTipoCambio, pTotal, pTipoCompr, pMetodoPago, pLugarEped, pConfirmacion, rutaCert, "4.0");

            // With no connection string both catalogs stay null, and every later SAT catalog
            // lookup in this class is skipped. The empty-value checks still apply.
            if (string.IsNullOrEmpty(connString))
            {
                oCatImpuestos = null;
                oCatalogos = null;
            }
            else
            {
                oCatImpuestos = new TaxCatalog(connString, pFecha);
                oCatalogos = new CatalogRepository(connString, pFecha);
            }

            infCfdi = new InformacionCfdi40();

            #region "PARSEO DE DATOS"
            // This runs with or without catalogs, so an empty Exportacion is always rejected.
            if (string.IsNullOrEmpty(pExportacion)) { throw new Exception("El campo Exportacion no puede ir vacio."); }
            if (oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table04, pExportacion))
                throw new ArgumentException(string.Format("El valor '{0}' para Exportacion, no se encuentra en los catálogos del SAT.", pExportacion), "pExportacion");
            infCfdi.Exportacion = pExportacion;
            #endregion
        }

        #region "METODOS PUBLICOS"
        /// <summary>
        /// Acción: Establece el usuario y contraseña que otorga BRALADOR y el tipo de equipo, mismos para timbrado.
        /// </summary>
        /// <param name="pUsuarioBralador"></param>
        /// <param name="pPasswordBralador"></param>
        /// <param name="pTipo"></param>
        /// <param name="codigoAplicacionBralador"></param>
        public void setIdentificacionBralador(string pUsuarioBralador, string pPasswordBralador, tipoTimbrado pTipo, string codigoAplicacionBralador = "")
        {
            // Both credentials are checked before anything is stored, so a rejected call leaves
            // the previous identification untouched.
            if (string.IsNullOrEmpty(pUsuarioBralador))
                throw new ArgumentException("UsuarioBralador no debe de ir vacío.", "pUsuarioBralador");
            if (string.IsNullOrEmpty(pPasswordBralador))
                throw new ArgumentException("PasswordBralador no debe de ir vacío.", "pPasswordBralador");

            usuarioBralador = pUsuarioBralador;
            passwordBralador = pPasswordBralador;
            this.codigoAplicacionBralador = codigoAplicacionBralador;

            switch (pTipo)
            {
                case tipoTimbrado.Productivo:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Production;
                    break;
                case tipoTimbrado.Pruebas:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Development;
                    break;
                case tipoTimbrado.PruebasInternas:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Local;
                    break;
                // An unknown pTipo clears the credentials, so generaXml, timbraComprobante and
                // depositaFacturaGlobal throw until a valid call is made. ambiente and
                // codigoAplicacionBralador keep their earlier values.
                default:
                    flagSellado = false;
                    usuarioBralador = "";
                    passwordBralador = "";
                    throw new ArgumentException("Error de parámetro externo. El parámetro pTipo '" + pTipo.ToString() + "' no es válido.", "pTipo");
            }
        }

        /// <summary>
        /// Acción: Agrega la información global para agregar el nodo global del CFDI4.0
        /// </summary>
        /// <param name="pPeriodicidad"></param>
        /// <param name="pMeses"></param>
        /// <param name="pAño"></param>
        public void setInformacionGlobal(string pPeriodicidad, string pMeses, short pAño)
        {
            // Each call overwrites the previous global information. The checks are ordered
            // periodicidad, meses, then año, and the first failure throws.
            if (string.IsNullOrEmpty(pPeriodicidad))
                throw new Exception(string.Format("Periodicidad '{0}', información necesaria para global", pPeriodicidad));
            if (oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table07, pPeriodicidad))
                throw new ArgumentException(string.Format("El valor '{0}' para Periocidad, no se encuentra en los catálogos del SAT.", pPeriodicidad), "pPeriodicidad");
            if (string.IsNullOrEmpty(pMeses))
                throw new Exception(string.Format("Meses {0}', información necesaria para global", pMeses));
            if (oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table08, pMeses))
                throw new ArgumentException(string.Format("El valor '{0}' para Mes, no se encuentra en los catálogos del SAT.", pMeses), "pMeses");
            // Only the lower bound is enforced: 2021 is accepted, 2020 throws.
            if (pAño < 2021)
                throw new Exception(string.Format("Anio {0}', información necesaria para global", pAño));

            infCfdi.INFOGLOBAL_Periodicidad = pPeriodicidad;
            infCfdi.INFOGLOBAL_Meses = pMeses;
            infCfdi.INFOGLOBAL_Año = pAño;
        }

        /// <summary>
        /// Acción: Agrega los cfdi relacionados del CFDI4.0
        /// </summary>
        /// <param name="pTipoRelacion"></param>
        /// <param name="pLsUUIDs"></param>
        public void addCfdirelacionados(string pTipoRelacion, params string[] pLsUUIDs)
        {
            // Each call opens a new CfdiRelacionados group for pTipoRelacion. Two calls with the
            // same type produce two groups.
            if (string.IsNullOrEmpty(pTipoRelacion))
                throw new Exception(string.Format("TipoRelacion '{0}'", pTipoRelacion));
            if (oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table09, pTipoRelacion))
                throw new ArgumentException(string.Format("El valor '{0}' para TipoRelacion, no se encuentra en los catálogos del SAT.", pTipoRelacion), "pTipoRelacion");
            if (pLsUUIDs == null || pLsUUIDs.Length == 0)
                throw new Exception(string.Format("UUID´s '{0}'", ""));

            // Validation happens per element. UUIDs before an invalid one are already stored in
            // the group when the exception is thrown.
            for (int i = 0; i < pLsUUIDs.Length; i++)
            {
                if (string.IsNullOrEmpty(pLsUUIDs[i]) || !DataValidator.IsValidUuid(pLsUUIDs[i]))
                    throw new Exception(string.Format("UUID '{0}' incorrecto", pLsUUIDs[i]));

                // The first UUID creates the group, and the rest are appended to it. This relies
                // on no other group being added during the loop.
                if (i == 0)
                    infCfdi.AddNewCfdiRelacionados(pTipoRelacion, pLsUUIDs[i]);
                else
                    infCfdi.AddUuidToLastCfdiRelacionados(pLsUUIDs[i]);
            }
        }

        /// <summary>
        /// Acción: Agrega los datos del emisor del CFDI4.0
        /// </summary>
        /// <param name="pRfc"></param>
        /// <param name="pNombre"></param>
        /// <param name="pRegFiscal"></param>
        public void setEmisor(string pRfc, string pNombre, string pRegFiscal)
        {
            // Only the name is checked here. The other fields go straight to
            // Comprobante.SetEmisor.
            if (string.IsNullOrEmpty(pNombre))
                throw new Exception(string.Format("Nombre emisor '{0}'", pNombre));

            ComprobanteEmisor nEmisor = comprobante.SetEmisor(pRfc, pNombre, pRegFiscal);
        }

        /// <summary>
        /// Acción: Agrega los datos del receptor que emitio el CFDI4.0
        /// </summary>
        /// <param name="pRfc"></param>
        /// <param name="pNombre"></param>
        /// <param name="pDomicilioFiscalReceptor"></param>
        /// <param name="pResidenciaFiscal"></param>
        /// <param name="pNumRegIdTrib"></param>
        /// <param name="pRegimenFiscalReceptor"></param>
        /// <param name="pUsoCfdi"></param>
        public void setReceptor(
            string pRfc,
            string pNombre,
            string pDomicilioFiscalReceptor,
            string pResidenciaFiscal,
            string pNumRegIdTrib,
            string pRegimenFiscalReceptor,
            string pUsoCfdi)
        {
            if (string.IsNullOrEmpty(pNombre))
                throw new Exception(string.Format("Nombre receptor '{0}'", pNombre));

            // The receptor is set on the Comprobante before the 4.0 fields are checked. A failing
            // DomicilioFiscalReceptor or RegimenFiscalReceptor throws after this call has already
            // run.
            ComprobanteReceptor nReceptor = comprobante.SetReceptor(pRfc, pNombre, pResidenciaFiscal, pNumRegIdTrib, pUsoCfdi);

            if (string.IsNullOrEmpty(pDomicilioFiscalReceptor) || !DataValidator.IsValidPostalCode(pDomicilioFiscalReceptor))
                throw new Exception(string.Format("Domicilio fiscal receptor '{0}'", pDomicilioFiscalReceptor));
            // && binds tighter than ||. An empty régimen is always rejected, and the catalog
            // lookup only happens when catalogs exist.
            if (string.IsNullOrEmpty(pRegimenFiscalReceptor) || oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table10, pRegimenFiscalReceptor))
                throw new Exception(string.Format("RegimenFiscalReceptor '{0}'", pRegimenFiscalReceptor));

            infCfdi.RECEPTOR_DomicilioFiscalReceptor = pDomicilioFiscalReceptor;
            infCfdi.RECEPTOR_RegimenFiscalReceptor = pRegimenFiscalReceptor;
        }

        /// <summary>
        /// Acción: Agrega un concepto a la lista de conceptos.
        /// </summary>
        /// <param name="pCveProdServ"></param>
        /// <param name="pNoIdentif"></param>
        /// <param name="pCantidad"></param>
        /// <param name="pCveUnidad"></param>
        /// <param name="pUnidad"></param>
        /// <param name="pDescripcion"></param>
        /// <param name="pValorUnit"></param>
        /// <param name="pImporte"></param>
        /// <param name="pDescuento"></param>
        /// <returns>Regresa un numero que representa la posición del concepto, el cual debe de usar al agregar o consultar los impuestos de este concepto, basado en su indexado que inicia en 0.</returns>
        public int addConcepto(string pCveProdServ, string pNoIdentif, decimal pCantidad, string pCveUnidad, string pUnidad, string pDescripcion, decimal pValorUnit, decimal pImporte, decimal? pDescuento, string pObjetoImp)
        {
            // The concept is added before ObjetoImp is checked. If ObjetoImp is rejected, the
            // concept stays in the Comprobante with no entry in dictConceptosObjetoImp.
            int indexAgregado = comprobante.AddConcepto(pCveProdServ, pNoIdentif, pCantidad, pCveUnidad, pUnidad, pDescripcion, pValorUnit, pImporte, pDescuento, null);

            //Agregamos la información del cfdi 4
            if (indexAgregado <= -1)
                throw new Exception(string.Format("ObjetoImp '{0}' incorrecto", pObjetoImp));
            if (string.IsNullOrEmpty(pObjetoImp) || oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table15, pObjetoImp))
                throw new Exception(string.Format("El objeto de impuesto '{0}' no se encuentran en los catálogos del SAT", pObjetoImp));

            // Keyed by the index returned above. Dictionary.Add throws if the same index ever
            // comes back twice.
            infCfdi.dictConceptosObjetoImp.Add(indexAgregado, pObjetoImp);

            // This zero-based index is the pIndexConc expected by the tax, ACuentaTerceros,
            // aduana, predial and complemento methods.
            return indexAgregado;
        }

        /// <summary>
        /// Acción: Agrega un impuesto de tipo traslado al concepto de indexConcepto, este último se retorna con el metodo addConcepto.
        /// </summary>
        /// <param name="pIndexConc"></param>
        /// <param name="pBase"></param>
        /// <param name="pImpuesto"></param>
        /// <param name="pTipoFactor"></param>
        /// <param name="pTasaOCuota"></param>
        /// <param name="pImporte"></param>
        public void addImpTrasladoToConcepto(int pIndexConc, decimal pBase, string pImpuesto, string pTipoFactor, decimal? pTasaOCuota, decimal? pImporte)
        {
            ComprobanteConceptoImpuestosTraslado impTrasladoConcepto = comprobante.AddConceptoTraslado(pIndexConc, pBase, pImpuesto, pTipoFactor, pTasaOCuota, pImporte);
        }

        /// <summary>
        /// Acción: Agrega un impuesto de tipo retencion al concepto de indexConcepto, este último se retorna con el metodo addConcepto.
        /// </summary>
        /// <param name="pIndexConc"></param>
        /// <param name="pBase"></param>
        /// <param name="pImpuesto"></param>
        /// <param name="pTipoFactor"></param>
        /// <param name="pTasaOCuota"></param>
        /// <param name="pImporte"></param>
        public void addImpRetencionToConcepto(int pIndexConc, decimal pBase, string pImpuesto, string pTipoFactor, decimal pTasaOCuota, decimal pImporte)
        {
            ComprobanteConceptoImpuestosRetencion impRetenConcepto = comprobante.AddConceptoRetencion(pIndexConc, pBase, pImpuesto, pTipoFactor, pTasaOCuota, pImporte);
        }

        /// <summary>
        /// Acción: Agrega un ACuentaTerceros al concepto que corresponda del CFDI 4.0
        /// </summary>
        /// <param name="pIndexConc"></param>
        /// <param name="pRfcACuentaTerceros"></param>
        /// <param name="pNombreACuentaTerceros"></param>
        /// <param name="pRegimenFiscalACuentaTerceros"></param>
        /// <param name="pDomicilioFiscalACuentaTerceros"></param>
        public void setACuentaTercerosToConcepto(int pIndexConc, string pRfcACuentaTerceros, string pNombreACuentaTerceros, string pRegimenFiscalACuentaTerceros, string pDomicilioFiscalACuentaTerceros)
        {
            // Rejects an index past the end of Conceptos, or one pointing at an empty slot.
            if (comprobante.Conceptos == null || pIndexConc >= comprobante.Conceptos.Length || comprobante.Conceptos[pIndexConc] == null)
                throw new Exception(string.Format("El indíce {0} no encontró un concepto en la lista de conceptos.", pIndexConc));

            //Validamos propiedades
            if (!DataValidator.IsValidRfc(pRfcACuentaTerceros))
                throw new Exception(string.Format("El rfc '{0}' no es correcto", pRfcACuentaTerceros));
            if (string.IsNullOrEmpty(pNombreACuentaTerceros) || !DataValidator.IsValidName(pNombreACuentaTerceros))
                throw new Exception(string.Format("El nombre '{0}' no es correcto", pNombreACuentaTerceros));
            if (string.IsNullOrEmpty(pRegimenFiscalACuentaTerceros) || oCatalogos != null && !oCatalogos.RecordExists(CatalogRepository.CatalogTable.Table10, pRegimenFiscalACuentaTerceros))
                throw new Exception(string.Format("RegimenFiscal '{0}' incorrecto", pRegimenFiscalACuentaTerceros));
            if (string.IsNullOrEmpty(pDomicilioFiscalACuentaTerceros) || !DataValidator.IsValidPostalCode(pDomicilioFiscalACuentaTerceros))
                throw new Exception(string.Format("Domicilio '{0}' incorrecto", pDomicilioFiscalACuentaTerceros));

            // Entries are appended without checking for an existing one, so repeated calls for one
            // concept store several entries.
            Cfdi40_Concepto_ACuentaTerceros nCtaTerceros = new Cfdi40_Concepto_ACuentaTerceros();
            nCtaTerceros.RfcACuentaTerceros = pRfcACuentaTerceros;
            nCtaTerceros.NombreACuentaTerceros = pNombreACuentaTerceros;
            nCtaTerceros.RegimenFiscalACuentaTerceros = pRegimenFiscalACuentaTerceros;
            nCtaTerceros.DomicilioFiscalACuentaTerceros = pDomicilioFiscalACuentaTerceros;
            nCtaTerceros.indexConcepto = pIndexConc;

            infCfdi.lsConceptosACuentaTerceros.Add(nCtaTerceros);
        }

        /// <summary>
        /// Acción: Agrega un InformacionAduanera al concepto que corresponda del CFDI 4.0
        /// </summary>
        /// <param name="pIndexConc"></param>
        /// <param name="pNumPedimento"></param>
        public void addInformacionAduaneraToConcepto(int pIndexConc, string pNumPedimento)
        {
            ComprobanteConceptoInformacionAduanera conceptoInfoAduanera = comprobante.AddInformacionAduanera(pIndexConc, pNumPedimento);
        }

        /// <summary>
        /// Acción: Agrega los números de cuenta predial al concepto que corresponda del CFDI 4.0
        /// </summary>
        /// <param name="pIndexConc"></param>
        /// <param name="pLsNumeros"></param>
        public void addCuentaPredialToConcepto(int pIndexConc, params string[] pLsNumeros)
        {
            // Same concept-existence check as setACuentaTercerosToConcepto.
            if (comprobante.Conceptos == null || pIndexConc >= comprobante.Conceptos.Length || comprobante.Conceptos[pIndexConc] == null)
                throw new Exception(string.Format("El indíce {0} no encontró un concepto en la lista de conceptos.", pIndexConc));

            if (pLsNumeros == null || pLsNumeros.Length == 0)
                throw new Exception(string.Format("Lista de números '{0}' incorrecta", ""));

            // Each call starts a new predial list, even for a concept that already has one. The
            // numbers before an invalid one stay stored when it throws.
            for (int i = 0; i < pLsNumeros.Length; i++)
            {
                if (string.IsNullOrEmpty(pLsNumeros[i]) || !DataValidator.IsValidPredialNumber(pLsNumeros[i]))
                    throw new Exception(string.Format("Número '{0}' incorrecto", pLsNumeros[i]));

                if (i == 0)
                    infCfdi.AddNewConceptoPredial(pIndexConc, pLsNumeros[i]);
                else
                    infCfdi.AddNumPredialToLastConcepto(pLsNumeros[i]);
            }
        }

        /// <summary>
        /// Acción: Añade un complemento a un concepto.
        /// </summary>
        /// <param name="indexConcepto"></param>
        /// <param name="complemento"></param>
        /// <returns></returns>
        public bool addComplementoConcepto(int indexConcepto, XmlElement complemento)
        {
            return comprobante.AddConceptoComplemento(indexConcepto, complemento);
        }

        /// <summary>
        /// Acción: Agrega el total de los impuestos al nodo hijo final, si no se han agregado impuestos de retención o de traslado individuales pero sí el total, se crean de manera forzada.
        /// </summary>
        /// <param name="pTotImpRetenidos"></param>
        /// <param name="pTotImpTrasladados"></param>
        public void setTotalImpuestos(decimal? pTotImpRetenidos, decimal? pTotImpTrasladados)
        {
            ComprobanteImpuestos nucImpuestos = comprobante.SetImpuestos(pTotImpRetenidos, pTotImpTrasladados);
        }

        /// <summary>
        /// Acción: Agrega un impuesto al nodo impuestos retenciones
        /// </summary>
        /// <param name="pImpuesto"></param>
        /// <param name="pImporte"></param>
        public void addImpRetencion(string pImpuesto, decimal pImporte)
        {
            ComprobanteImpuestosRetencion nImpuestoRetencion = comprobante.AddImpuestoRetencion(pImpuesto, pImporte);
        }

        /// <summary>
        /// Acción: Agrega un impuesto traslado al nodo impuestos traslados
        /// </summary>
        /// <param name="pBase"></param>
        /// <param name="pImpuesto"></param>
        /// <param name="pTipoFactor"></param>
        /// <param name="pTasaCuota"></param>
        /// <param name="pImporte"></param>
        public void addImpTraslado(decimal pBase, string pImpuesto, string pTipoFactor, decimal? pTasaCuota, decimal? pImporte)
        {
            // The text check runs on pBase formatted under the en-US culture set in the
            // constructor.
            if (!DataValidator.IsValidDecimal(pBase.ToString()))
                throw new Exception(string.Format("Decimal valor {0} no aceptado por Version {1}", pBase, comprobante.Version));

            // Null tasa or importe is passed on as 0.
            ComprobanteImpuestosTraslado nImpuesto = comprobante.AddImpuestoTraslado(pImpuesto, pTipoFactor, pTasaCuota ?? 0, pImporte ?? 0);

            // The key is the position of the traslado just appended, so the third call stores its
            // base under key 2. It depends on AddImpuestoTraslado adding exactly one entry to
            // Traslados.
            infCfdi.dicImpTraslBase.Add(comprobante.Impuestos.Traslados.Length - 1, pBase);
        }

        /// <summary>
        /// Acción: Agrega el complemento que le corresponde a este CFDI.
        /// </summary>
        /// <param name="pComplemento"></param>
        public void addComplementoComprobante(XmlElement pComplemento)
        {
            comprobante.AddComplemento(pComplemento);
        }

        /// <summary>
        /// Acción: Agrega addendas con nodos libres.
        /// </summary>
        /// <param name="pAddenda"></param>
        public void AddAddenda(XmlElement pAddenda)
        {
            comprobante.AddAddenda(pAddenda);
        }

        /// <summary>
        /// Acción: Agrega un namepace extra que no esta dentro de la clase namespaces para CFDI 3.3
        /// </summary>
        /// <param name="ns"></param>
        public void addNamespace(namespaces ns)
        {
            comprobante.AddNamespace(ns);
        }

        /// <summary>
        /// Acción: Obtiene la lista de namespaces colocados manualmente.
        /// </summary>
        /// <returns></returns>
        public List<namespaces> getNamespaces()
        {
            return comprobante.GetNamespaces();
        }

        /// <summary>
        /// Accion: Crea la estructura XML del CFDI 4.0 y realiza validaciones intenas, si pCadConex es vacío o nulo no se realizaran las validación con base de datos en tablas auxiliares.
        /// </summary>
        /// <param name="pCadConex">Cadena de conexión del servidor MySQL donde se encuentran las tablas auxiliares para validación</param>
        /// <param name="aplicaValidacionesMatrizSat"></param>
        /// <param name="pTipoRedondeo"></param>
        /// <returns></returns>
        public MiteRia.Returns.ReturnXML generaXml(string pCadConex, bool aplicaValidacionesMatrizSat = true, MidpointRounding pTipoRedondeo = MidpointRounding.AwayFromZero)
        {
            // pCadConex is independent of the constructor's connection string, which only
            // controlled the catalog checks.
            if (string.IsNullOrEmpty(usuarioBralador))
                throw new Exception("La identificación Bralador no se ha establecido, necesaria para realizar validaciones o estructura final, use el método: setIdentificacionBralador.");

            // Set before building. The flag stays true even if BuildAndValidate40 throws.
            flagSellado = true;

            return comprobante.BuildAndValidate40(infCfdi, pCadConex, aplicaValidacionesMatrizSat, pTipoRedondeo);
        }

        /// <summary>
        /// Accion: Realiza la firma del xml, también tiene la opción de asignar la fechaEmisionActual, muy útil cuando se desea sobreescribir la fecha de Apertura de la sucursal que se introdujo al iniciar la clase, por lo cual automáticamente se asigna la fecha del sistema en el momento de esta acción
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="rutaCert"></param>
        /// <param name="rutaKey"></param>
        /// <param name="pwdCert"></param>
        /// <param name="asignaFechaEmisionActual"></param>
        /// <param name="validaXsds"></param>
        /// <returns></returns>
        public ReturnXML sellaComprobante(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds)
        {
            // Sealing without a prior generaXml still requires the identification. After
            // generaXml, the check is skipped.
            if (!flagSellado)
            {
                if (string.IsNullOrEmpty(usuarioBralador))
                    throw new Exception("La identificación Bralador no se ha establecido, necesaria para realizar validaciones o estructura final, use el método: setIdentificacionBralador.");

                flagSellado = true;
            }

            // Passed by ref, so SellaComprobante may replace this instance's comprobante.
            return comprobante.SellaComprobante(xml, rutaCert, rutaKey, pwdCert, asignaFechaEmisionActual, validaXsds, ref comprobante);
        }

        /// <summary>
        /// Accion: Realiza el timbrado mediante los servicios de BRALADOR que utiliza comprobación de solicitudes redundantes.
        /// </summary>
        /// <param name="serie"></param>
        /// <param name="idEquipo"></param>
        /// <param name="cfdi"></param>
        /// <returns></returns>
        public ReturnTimbre timbraComprobante(string serie, string idEquipo, XmlDocument cfdi)
        {
            // The message filled by StampInvoice is discarded, so callers get results only through
            // ReturnTimbre.
            string mensajeError = "";
            InvoiceStamper t = new InvoiceStamper();

            if (string.IsNullOrEmpty(usuarioBralador))
                throw new Exception("La identificación Bralador no se ha establecido, necesaria para realizar validaciones o estructura final, use el método: setIdentificacionBralador.");

            // codigoAplicacionBralador is not sent here.
            return t.StampInvoice(ambiente, cfdi, usuarioBralador, passwordBralador, serie, idEquipo, ref mensajeError);
        }

        /// <summary>
        /// Accion: Realiza deposito para Facturas globales, lenvanta bandera de congruencia porque la factoras globales tienen otra reversa de datos
        /// </summary>
        /// <param name="serie"></param>
        /// <param name="idEquipo"></param>
        /// <param name="cfdi"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public ReturnTimbre depositaFacturaGlobal(string serie, string idEquipo, XmlDocument cfdi, ref string msg)
        {
            // Cleared before the identification check, so the caller's msg is reset even when this
            // throws.
            msg = "";
            InvoiceStamper operacionesFacGlobal = new InvoiceStamper();

            if (string.IsNullOrEmpty(usuarioBralador))
                throw new Exception("La identificación Bralador no se ha establecido, necesaria para realizar validaciones o estructura final, use el método: setIdentificacionBralador.");

            return operacionesFacGlobal.StampGlobalInvoice(ambiente, cfdi, usuarioBralador, passwordBralador, serie, idEquipo, ref msg);
        }

        /// <summary>
        /// Accion: Este metodo se usa cuando se envia un timbrado con un rango de espera y no responde a tiempo, este metodo recupera mediante una promesa de timbrado el metodo "getFactura" que no envio respuesta por el time out, este metodo es estatico
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="password"></param>
        /// <param name="xml"></param>
        /// <param name="TipoTimbrado"></param>
        /// <returns></returns>
        public static ReturnTimbre recuperaTimbre(string usuario, string password, XmlDocument xml, tipoTimbrado TipoTimbrado)
        {
            // Static and independent of setIdentificacionBralador. The caller supplies credentials
            // and environment.
            string mensajeError = "";
            InvoiceStamper t = new InvoiceStamper();
            // A tipoTimbrado outside the three cases falls back to Production instead of throwing
            // as setIdentificacionBralador does.
            ServiceEndpoints.EndpointEnvironment ambiente = ServiceEndpoints.EndpointEnvironment.Production;
            switch (TipoTimbrado)
            {
                case tipoTimbrado.Productivo:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Production;
                    break;
                case tipoTimbrado.Pruebas:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Development;
                    break;
                case tipoTimbrado.PruebasInternas:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Local;
                    break;
            }

            return t.RecoverInvoiceStamp(ambiente, xml, usuario, password, ref mensajeError);
        }

        /// <summary>
        /// Accion: Este metodo se usa cuando se envia un timbrado de factura global con un rango de espera y no responde a tiempo, este metodo recupera mediante una promesa de timbrado el metodo "getFactura" que no envio respuesta por el time out, este metodo es estatico
        /// </summary>
        /// <param name="usuario"></param>
        /// <param name="password"></param>
        /// <param name="xml"></param>
        /// <param name="idPeticion"></param>
        /// <param name="tipoTimbrado"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static ReturnTimbre recuperaTimbreFacturaGlobal(string usuario, string password, XmlDocument xml, long idPeticion, tipoTimbrado tipoTimbrado, ref string msg)
        {
            // Same environment mapping and Production fallback as recuperaTimbre. The request is
            // identified by idPeticion.
            msg = "";
            InvoiceStamper operacionesFacGlobal = new InvoiceStamper();
            ServiceEndpoints.EndpointEnvironment ambiente = ServiceEndpoints.EndpointEnvironment.Production;
            switch (tipoTimbrado)
            {
                case tipoTimbrado.Productivo:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Production;
                    break;
                case tipoTimbrado.Pruebas:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Development;
                    break;
                case tipoTimbrado.PruebasInternas:
                    ambiente = ServiceEndpoints.EndpointEnvironment.Local;
                    break;
            }

            return operacionesFacGlobal.RecoverGlobalInvoiceStamp(ambiente, idPeticion, usuario, password, ref msg, xml);
        }
        #endregion
    }
}
