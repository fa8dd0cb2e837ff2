/*
 * Builds SAT withholding receipts in two schema versions, 1.0 and 2.0, plus a platform-services
 * complement. It does this by filling an in-memory object model one checked section at a time and
 * then serializing that model to XML. A caller constructs the class with a connection string and
 * gives credentials through setIdentificacionBralador. It then starts a receipt with
 * Reten_Define_Retenciones or Reten20_Define_Retenciones, adds emisor, receptor, period, totals
 * and withheld taxes, and calls the matching GeneraXML method. Each setter checks its inputs
 * against catalogs and DataValidator rules and throws on the first bad value, whereas the
 * GeneraXML methods report most failures inside the returned ReturnXML. Sealing and stamping go to
 * XmlHelper and InvoiceStamper, which reuse the stored credentials, environment and receipt
 * objects.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Collections.Generic;
using MiteRia.Utils;
using MiteRia.Returns;
using Validation;
using System.IO;

namespace MiteRia.ClasesRetenciones
{
    /// <summary>
    /// Keeps mutable state between calls: the two receipt objects, the complement, the credentials,
    /// the extra namespaces and gXmlCreado. Calls for different receipts on one instance therefore
    /// overwrite each other, and each Define method replaces whatever its version had built before.
    /// </summary>
    public sealed class retencion
    {
        /// <summary>
        /// One-way gate for the credential check. It is set to true by Reten_GeneraXML,
        /// sellaRetencion, sellaRetencion20 and Plat_generaComplemento, and after that those
        /// methods skip the gUsuarioBralador test. Only the default branch of
        /// setIdentificacionBralador sets it back to false.
        /// </summary>
        private bool gXmlCreado = false;
        /// <summary>
        /// The version 1.0 receipt being built. It stays null until Reten_Define_Retenciones runs.
        /// Every Reten_ setter except Reten_AddComplementoComprobante and Reten_AddNamespace first
        /// checks it for null and throws.
        /// </summary>
        internal Retenciones Comprobante10;
        /// <summary>
        /// The version 2.0 receipt being built, created by Reten20_Define_Retenciones. It is passed
        /// by ref to XmlHelper.sellaRetencion20, so the helper can replace the object this field
        /// points to.
        /// </summary>
        internal MiteRia.ClasesRetenciones.Ver20.Retenciones Comprobante20;
        /// <summary>
        /// Kept so that the rule validators used at XML generation
        /// (PlataformasTecnologicasValidator and UtilsXMLRetenciones20) can open their own catalog
        /// lookups.
        /// </summary>
        private string gConexionSql = null;
        /// <summary>
        /// Catalog used for the 1.0 retention key and for every platform-services field
        /// (periodicity, payment form, service type, subtype, paying entity).
        /// </summary>
        private TaxCatalog gCatalogoGeneral = null;
        /// <summary>
        /// Catalog used only by the 2.0 path. Each field is looked up in its own numbered table,
        /// for example Table06 for the place of issue and Table26 for the payment type.
        /// </summary>
        private CatalogRepository gCatalogoRetenciones = null;
        /// <summary>
        /// The complement under construction. Plat_Define_ServiciosPlataformasTecnologicas creates
        /// it, Plat_Add_DetallesDelServicio appends to it, and Plat_generaComplemento sets it back
        /// to null after a successful serialization.
        /// </summary>
        internal ServiciosPlataformasTecnologicas PlatformServices = null;

        /// <summary>
        /// Empty strings mean "not given". Reten_GeneraXML, Reten20_GeneraXML and the first seal or
        /// complement call throw while the user is still empty.
        /// </summary>
        private string gUsuarioBralador = "";
        private string gPasswordBralador = "";
        /// <summary>
        /// Until setIdentificacionBralador runs, timbraRetencion uses this Local environment with
        /// empty credentials.
        /// </summary>
        private ServiceEndpoints.EndpointEnvironment gAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Local;

        /// <summary>
        /// Root namespace of each version: prefix, namespace URI and XSD location. The matching
        /// GeneraXML puts it first in the namespace list, ahead of the xsi entries and the
        /// user-added ones.
        /// </summary>
        private namespaces nsInternog10 = new namespaces("retenciones", "http://www.sat.gob.mx/esquemas/retencionpago/1", "http://www.sat.gob.mx/esquemas/retencionpago/1/retencionpagov1.xsd");
        private namespaces nsInternog20 = new namespaces("retenciones", "http://www.sat.gob.mx/esquemas/retencionpago/2", "http://www.sat.gob.mx/esquemas/retencionpago/2/retencionpagov2.xsd");
        /// <summary>
        /// Extra namespaces from Reten_AddNamespace or Reten20_AddNamespace, appended after the
        /// fixed entries at serialization. Reten20_Define_Retenciones replaces this list with an
        /// empty one.
        /// </summary>
        private List<namespaces> nsAdicionales = new List<namespaces>();
        

        /// <summary>
        /// Its schema-location text holds a namespace URI and an XSD path separated by a space.
        /// That is the pair form that Reten_AddNamespace appends to the receipt's schemaLocation.
        /// </summary>
        private namespaces nsPlataformasTecnologicas10 = new namespaces("plataformasTecnologicas", "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10", "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10 http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10/ServiciosPlataformasTecnologicas10.xsd");
        /// <summary>
        /// Maps in Reten_Add_ImpRetenidos to the 1.0 TipoPagoRet values Pagodefinitivo and
        /// Pagoprovisional.
        /// </summary>
        public enum tipoPago { Definitivo, Provisional }
        /// <summary>
        /// Chooses the rate written by getImpuestosTrasladadosdelServicio: IVA_16 gives 0.160000
        /// and IVA_8 gives 0.080000.
        /// </summary>
        public enum tipoTasaOCuota { IVA_16, IVA_8}

        /// <summary>
        /// Maps to ServiceEndpoints environments: Productivo to Production, Pruebas to Development,
        /// PruebasInternas to Local.
        /// </summary>
        public enum tipoTimbrado { Productivo, Pruebas, PruebasInternas}

        /// <summary>
        /// pFecha only reaches the two catalog objects. An empty or null connString throws before
        /// either catalog is created.
        /// </summary>
        public retencion(string connString, DateTime pFecha)
        {

            // The culture is set on the whole current thread and stays after the constructor
            // returns. It affects how the decimal ToString calls format amounts before
            // DataValidator checks them, and it applies to any other code that runs later on the
            // same thread.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-mx", false);

            if (string.IsNullOrEmpty(connString))
                throw new ArgumentException("Cadena de conexión vacia.", "connString");
            gConexionSql = connString;
            // Both catalogs get the same connection string and date, so every later RecordExists
            // check uses them.
            gCatalogoGeneral = new TaxCatalog(connString, pFecha);
            gCatalogoRetenciones = new CatalogRepository(connString, pFecha);

        }


        /// <summary>
        /// Both values must be non-empty. They are stored before the environment switch, so the
        /// default branch has to clear them again.
        /// </summary>
        public void setIdentificacionBralador(string pUsuarioBralador, string pPasswordBralador, tipoTimbrado pTipo)
        {
            if (string.IsNullOrEmpty(pUsuarioBralador))
                throw new ArgumentException("Usuario vacio.", "UsuarioBralador");

            if (string.IsNullOrEmpty(pPasswordBralador))
                throw new ArgumentException("Password vacio.", "PasswordBralador");

            gUsuarioBralador = pUsuarioBralador;
            gPasswordBralador = pPasswordBralador;

            // Translates the public enum into the environment later used by timbraRetencion.
            switch (pTipo)
            {
                case tipoTimbrado.Productivo:
                    gAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Production;
                    break;
                case tipoTimbrado.Pruebas:
                    gAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Development;
                    break;
                case tipoTimbrado.PruebasInternas:
                    gAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Local;
                    break;
                default:
                    {
                        // Only reachable when an integer outside the three names is cast to
                        // tipoTimbrado. It clears the credentials that were already stored above,
                        // so that a bad call leaves no half-set identity.
                        gXmlCreado = false;
                        gUsuarioBralador = "";
                        gPasswordBralador = "";
                        throw new ArgumentException("El parámetro pTipo no tiene un valor correcto.", "pTipo");
                    }
            }
        }

        /// <summary>
        /// Starts a new 1.0 receipt. Call it before any other Reten_ method: it replaces
        /// Comprobante10, which drops any emisor, receptor, period, totals and complements set
        /// earlier.
        /// </summary>
        public void Reten_Define_Retenciones(string pRutaCert, string pFolioInt, DateTime pFechaExp, string pCveRetenc, string pDescRetenc)
        {


            // The certificate path is checked before anything is replaced, so a bad path leaves
            // the previous receipt intact.
            if (!CertificateChecks.IsValid(pRutaCert, "Test"))
                throw new Exception(string.Format("Ruta del certificado [{0}] no válida.", pRutaCert));

            // From here on, a failed check still leaves this new, partly filled object in
            // Comprobante10. The previous receipt is lost even when the call throws.
            Comprobante10 = new Retenciones();

            // The folio is optional. When it is given it may have at most 20 characters, for
            // example 20 is accepted and 21 is rejected.
            if (!string.IsNullOrEmpty(pFolioInt))
            {
                if (pFolioInt.Length > 20)
                    throw new Exception("El folio interno del comprobante debe de tener máximo 20 carácteres.");
                Comprobante10.FolioInt = pFolioInt;
            }


            // The seal is left empty at this point. The certificate number and content are read
            // from the certificate file at pRutaCert.
            Comprobante10.Sello = "";
            Comprobante10.NumCert = CertificateHelper.GetCertificateNumber(pRutaCert);
            Comprobante10.Cert = CertificateHelper.GetCertificateContent(pRutaCert);
            Comprobante10.Version = "1.0";
            // Rejects any emission date earlier than the fixed cutoff built on this line.
            if (pFechaExp < new DateTime(2014, 01, 01))
                throw new Exception("La fecha de emisión debe ser anterior al año 2014");
            // Copies the date without its fractional seconds but keeps its Kind, for example
            // 10:15:30.750 becomes 10:15:30.
            Comprobante10.FechaExp = new DateTime(pFechaExp.Year, pFechaExp.Month, pFechaExp.Day, pFechaExp.Hour, pFechaExp.Minute, pFechaExp.Second, pFechaExp.Kind);
            // The retention key must exist in the general catalog's SAT_c_CveRetenc field.
            if (!gCatalogoGeneral.RecordExists(TaxCatalog.CatalogField33.SAT_c_CveRetenc, pCveRetenc))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pCveRetenc), "pCveRetenc");

            Comprobante10.CveRetenc = pCveRetenc;
            // The description is optional, up to 100 characters.
            if (!string.IsNullOrEmpty(pDescRetenc))
            {
                if (pDescRetenc.Length > 100)
                    throw new ArgumentException("La descripción no debe contener más de 100 caracteres.");
                Comprobante10.DescRetenc = pDescRetenc;
            }

        }

        /// <summary>
        /// Replaces the emisor of the 1.0 receipt. The RFC is required, while the name (up to 300
        /// characters) and the CURP are optional.
        /// </summary>
        public void Reten_Set_Emisor(string pRFCEmisor, string pNombDenRazSocE, string pCURPE)
        {
            if (Comprobante10 == null)
                throw new Exception("Primero debe utilizar [Reten_Define_Retenciones].");

            // The old emisor is cleared first, so a failed check below leaves Emisor null, and
            // Reten_GeneraXML then reports it as missing instead of keeping stale data.
            Comprobante10.Emisor = null;
            RetencionesEmisor re = new RetencionesEmisor();


            // Checked with DataValidator.IsValidRfc before it is stored. The name and CURP below
            // are only checked when they are non-empty.
            if (!DataValidator.IsValidRfc(pRFCEmisor))
                throw new Exception(string.Format("El RFC: [{0}] asignado al Emisor no cumple con el patrón solucionado al SAT!", pRFCEmisor));
            re.RFCEmisor = pRFCEmisor;

            if (!string.IsNullOrEmpty(pNombDenRazSocE))
            {
                if (pNombDenRazSocE.Length > 300)
                    throw new ArgumentException("Longitud maxixa de nombre o denominación social del emisor es de 300 caracteres.");
                re.NomDenRazSocE = pNombDenRazSocE;
            }

            if (!string.IsNullOrEmpty(pCURPE))
            {
                if (!DataValidator.IsValidCurp(pCURPE))
                    throw new Exception(string.Format("El CURP: [{0}] asignado al Emisor no cumple con el patrón solucionado al SAT!", pCURPE));
                re.CURPE = pCURPE;
            }


            // The emisor is attached only after every check has passed.
            Comprobante10.Emisor = re;
        }

        /// <summary>
        /// Sets a domestic receptor. Receptor is cleared first, so a failed check leaves it null.
        /// The RFC is required, the name (up to 300 characters) and the CURP are optional.
        /// </summary>
        public void Reten_Set_ReceptorNacional(string pRFCRecep, string pNombDenRazSocR, string pCURPR)
        {
            if (Comprobante10 == null)
                throw new Exception("Primero debe utilizar [Reten_Define_Retenciones].");

            Comprobante10.Receptor = null;
            RetencionesReceptor rr = new RetencionesReceptor();
            RetencionesReceptorNacional rpn = new RetencionesReceptorNacional();



            // Nacionalidad must match the type of object stored in Item. Here both say domestic.
            rr.Nacionalidad = RetencionesReceptorNacionalidad.Nacional;

            if (!DataValidator.IsValidRfc(pRFCRecep))
                throw new Exception(string.Format("El RFC: [{0}] asignado al Receptor no cumple con el patrón solucionado al SAT!", pRFCRecep));
            rpn.RFCRecep = pRFCRecep;

            if (!string.IsNullOrEmpty(pNombDenRazSocR))
            {
                if (pNombDenRazSocR.Length > 300)
                    throw new ArgumentException("Longitud maxixa de nombre o denominación social del receptor es de 300 caracteres.");
                rpn.NomDenRazSocR = pNombDenRazSocR;
            }


            if (!string.IsNullOrEmpty(pCURPR))
            {
                if (!DataValidator.IsValidCurp(pCURPR))
                    throw new Exception(string.Format("El CURP: [{0}] asignado al Receptor no cumple con el patrón solucionado al SAT!", pCURPR));
                rpn.CURPR = pCURPR;
            }
            // Item holds either a domestic or a foreign receptor object, and the last Set_Receptor
            // call decides which one.
            rr.Item = rpn;

            Comprobante10.Receptor = rr;
        }

        /// <summary>
        /// Sets a foreign receptor in place of any domestic one. The tax registration number is
        /// optional (up to 20 characters); the name is required (up to 300 characters).
        /// </summary>
        public void Reten_Set_ReceptorExtranjero(string pNumRegIdTrib, string pNomDenRazSocR)
        {
            if (Comprobante10 == null)
                throw new Exception("Primero debe utilizar [Reten_Define_Retenciones].");

            Comprobante10.Receptor = null;
            RetencionesReceptor rr = new RetencionesReceptor();
            RetencionesReceptorExtranjero rpe = new RetencionesReceptorExtranjero();

            rr.Nacionalidad = RetencionesReceptorNacionalidad.Extranjero;

            // An empty registration number leaves NumRegIdTrib unset.
            if (!string.IsNullOrEmpty(pNumRegIdTrib))
            {
                if (pNumRegIdTrib.Length > 20)
                    throw new ArgumentException("Longitud maxima del número de registro de identidad del receptor es de 20 caracteres.");
                rpe.NumRegIdTrib = pNumRegIdTrib;
            }

            // Unlike the domestic setter, this one throws when the name is missing.
            if (string.IsNullOrEmpty(pNomDenRazSocR))
                throw new ArgumentException("Debe especificar un nombre o denominación social de el receptor.");
            if (pNomDenRazSocR.Length > 300)
                throw new ArgumentException("Longitud maxixa de nombre o denominación social del receptor es de 300 caracteres.");
            rpe.NomDenRazSocR = pNomDenRazSocR;
            rr.Item = rpe;
            Comprobante10.Receptor = rr;
        }

        /// <summary>
        /// Replaces the period. The fields are checked one at a time and Periodo is attached only
        /// at the end, so any failure leaves it null.
        /// </summary>
        public void Reten_Set_Periodo(int pMesIni, int pMesFin, int pEjerc)
        {
            if (Comprobante10 == null)
                throw new Exception("Primero debe utilizar [Reten_Define_Retenciones].");

            Comprobante10.Periodo = null;
            RetencionesPeriodo rp = new RetencionesPeriodo();
            // Each month must be in 1..12 inclusive, for example 12 is accepted and 13 or 0 are
            // rejected.
            if (pMesIni < 1 || pMesIni > 12)
                throw new ArgumentException(string.Format("El mes inicial debe de estár entre 1 y 12, revise el dato [{0}].", pMesIni));
            rp.MesIni = pMesIni;
            if (pMesFin < 1 || pMesFin > 12)
                throw new ArgumentException(string.Format("El mes final debe de estár entre 1 y 12, revise el dato [{0}].", pMesFin));
            rp.MesFin = pMesFin;
            // The fiscal year must be in 2004..2024 inclusive.
            if (pEjerc < 2004 || pEjerc > 2024)
                throw new ArgumentException(string.Format("El ejercicio fiscal debe de estár entre 2004 y 2024, revise el dato [{0}].", pEjerc));
            rp.Ejerc = pEjerc;

            Comprobante10.Periodo = rp;
        }

        /// <summary>
        /// Replaces the totals. Setting a new RetencionesTotales drops any withheld taxes added
        /// before, so call this before Reten_Add_ImpRetenidos.
        /// </summary>
        public void Reten_Set_Totales(decimal pmontoTotOperacion, decimal pmontoTotGrav, decimal pmontoTotExent, decimal pmontoTotRet)
        {
            if (Comprobante10 == null)
                throw new Exception("Primero debe utilizar [Reten_Define_Retenciones].");

            // Clearing first means a failed amount check leaves Totales null, and
            // Reten_Add_ImpRetenidos then refuses to run.
            Comprobante10.Totales = null;
            RetencionesTotales rt = new RetencionesTotales();

            // Each amount is turned into text with the culture set in the constructor and checked
            // by DataValidator.IsValidAmount. The first failure throws.
            if (!DataValidator.IsValidAmount(pmontoTotOperacion.ToString()))
                throw new Exception(string.Format("El monto total de la operación [{0}] excede el número de decimales permitido (6).", pmontoTotOperacion));
            rt.montoTotOperacion = pmontoTotOperacion;

            if (!DataValidator.IsValidAmount(pmontoTotGrav.ToString()))
                throw new Exception(string.Format("El monto total gravado [{0}] excede el número de decimales permitido (6).", pmontoTotGrav));
            rt.montoTotGrav = pmontoTotGrav;

            if (!DataValidator.IsValidAmount(pmontoTotExent.ToString()))
                throw new Exception(string.Format("El monto total exento [{0}] excede el número de decimales permitido (6).", pmontoTotExent));
            rt.montoTotExent = pmontoTotExent;

            if (!DataValidator.IsValidAmount(pmontoTotRet.ToString()))
                throw new Exception(string.Format("El monto total retenido [{0}] excede el número de decimales permitido (6).", pmontoTotRet));
            rt.montoTotRet = pmontoTotRet;

            Comprobante10.Totales = rt;


        }

        /// <summary>
        /// Appends one withheld tax to the totals. The base and the tax code are optional; the
        /// amount and the payment type are required.
        /// </summary>
        public void Reten_Add_ImpRetenidos(Nullable<decimal> pBaseRet, string pImpuesto, decimal pmontoRet, tipoPago pTipoPagoRet)
        {
            if (Comprobante10 == null)
                throw new Exception("Primero debe utilizar [Reten_Define_Retenciones].");
            // The tax list lives inside Totales, so it must exist first.
            if (Comprobante10.Totales == null)
                throw new Exception("Primero debe utilizar [Reten_Set_Totales].");

            RetencionesTotalesImpRetenidos imp = new RetencionesTotalesImpRetenidos();

            // A null base leaves BaseRetSpecified false, so the XML serializer leaves the BaseRet
            // attribute out.
            if (pBaseRet != null)
            {
                if (!DataValidator.IsValidAmount(pBaseRet.Value.ToString()))
                    throw new Exception(string.Format("El impuesto de la base de la retención [{0}] excede el número de decimales permitido (6).", pBaseRet.Value));
                imp.BaseRet = (decimal)pBaseRet;
                imp.BaseRetSpecified = true;
            }

            // A null or empty code leaves ImpuestoSpecified false and the attribute is left out.
            // Only the exact strings "01", "02" and "03" are accepted; any other string throws.
            if (!string.IsNullOrEmpty(pImpuesto))
                switch (pImpuesto)
                {
                    case "01":
                        imp.Impuesto = RetencionesTotalesImpRetenidosImpuesto.Item01;
                        imp.ImpuestoSpecified = true;
                        break;
                    case "02":
                        imp.Impuesto = RetencionesTotalesImpRetenidosImpuesto.Item02;
                        imp.ImpuestoSpecified = true;
                        break;
                    case "03":
                        imp.Impuesto = RetencionesTotalesImpRetenidosImpuesto.Item03;
                        imp.ImpuestoSpecified = true;
                        break;


                    default:
                        throw new Exception(string.Format("[{0}] no es un valor válido para el impuesto de la retención.", pImpuesto));
                }

            if (!DataValidator.IsValidAmount(pmontoRet.ToString()))
                throw new Exception(string.Format("El monto de la retención [{0}] excede el número de decimales permitido (6).", pmontoRet));
            imp.montoRet = pmontoRet;

            switch (pTipoPagoRet)
            {
                case tipoPago.Definitivo:
                    imp.TipoPagoRet = RetencionesTotalesImpRetenidosTipoPagoRet.Pagodefinitivo;
                    break;
                case tipoPago.Provisional:
                    imp.TipoPagoRet = RetencionesTotalesImpRetenidosTipoPagoRet.Pagoprovisional;
                    break;
                // Only reachable when an integer outside the enum's names is cast to tipoPago.
                default:
                    throw new Exception("Tipo de pago en retención no valido! [Definitivo o Provisional].");
            }

            // The array grows by one on each call. With no taxes yet, Array.Resize on null creates
            // a one-element array and the tax goes in at index 0. With two taxes already present,
            // the array becomes length 3 and the new tax goes in at index 2.
            RetencionesTotalesImpRetenidos[] cp = Comprobante10.Totales.ImpRetenidos;
            if (cp == null)
                Array.Resize(ref cp, 1);
            else
                Array.Resize(ref cp, cp.Length + 1);
            cp[cp.Length - 1] = imp;

            // The resized array is a new instance, so it has to be written back to Totales.
            Comprobante10.Totales.ImpRetenidos = cp;
        }



        /// <summary>
        /// Serializes Comprobante10, validates it against the local 1.0 XSD, and, if
        /// aplicaValidacionesMatrizSat is true, may also run rule checks with the given rounding
        /// mode. The result and any error text come back in ReturnXML.
        /// </summary>
        public ReturnXML Reten_GeneraXML(bool aplicaValidacionesMatrizSat = true, MidpointRounding pTipoRedondeo = MidpointRounding.AwayFromZero)
        {
            // This check and the required-section checks run before the try block, so a failure
            // throws to the caller instead of coming back in ReturnXML.
            if (string.IsNullOrEmpty(this.gUsuarioBralador))
                throw new Exception("No ha proporcionado el usuario de BRALADOR.");

            #region Verificamos requeridos retenciones
            // Emisor, receptor, period and totals are all required; withheld taxes and complements
            // are not.
            if (Comprobante10 == null)
                throw new Exception(string.Format("Requerido: [{0}]", ""));
            else
            {
                if (Comprobante10.Emisor == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
                if (Comprobante10.Receptor == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
                if (Comprobante10.Periodo == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
                if (Comprobante10.Totales == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
            }

            #endregion

            // The 1.0 XSD is read from the directory given by XmlHelper.GetLocalPath, so the file
            // must be deployed there.
            string archivoXsd = Path.Combine(XmlHelper.GetLocalPath(), "RetencionPagoV1.xsd");

            List<namespaces> nsAllNameSpaces = new List<namespaces>();

            ReturnXML lReturnXML = new ReturnXML();
            bool lResultado = false;
            bool lEsValido = false;
            string lRaizXML = "";

            try
            {
                #region Agregrando namspaces que se añadiran al Texto
                // The order is root namespace, the two xsi entries, then the user-added
                // namespaces.
                nsAllNameSpaces.Add(nsInternog10);
                nsAllNameSpaces.Add(new namespaces(MiteRia.Utils.Constantes.wXsi, MiteRia.Utils.Constantes.wSchemaInstance, ""));
                nsAllNameSpaces.Add(new namespaces(MiteRia.Utils.Constantes.wXsi, MiteRia.Utils.Constantes.wSchemaLocation, ""));

                #region agregando namespaces que añadio el usuario
                nsAllNameSpaces.AddRange(nsAdicionales);
                #endregion

                #endregion

                // On failure the helper returns null and leaves its error text in lRaizXML, which
                // is passed by ref.
                XmlDocument lDocumento =
                       XmlHelper.SerializaAXML(this.Comprobante10, nsAllNameSpaces.ToArray(),
                                                                                 typeof(Retenciones), ref lRaizXML);
                // Serialization failed, so the error text from the helper is returned and nothing
                // else runs.
                if (lDocumento == null)
                {
                    lReturnXML.ErrorDetalle = lRaizXML;
                    lReturnXML.IsXMLCreated = false;
                    return lReturnXML;
                }
                else
                {
                    // lRaizXML is reused for each helper's error output, so it is cleared before
                    // each reuse.
                    lRaizXML = "";
                    lResultado = XmlHelper.AsignaDeclaracionXml(ref lDocumento, Constantes.XmlVersion, Constantes.XmlEncoding);
                    // The flag is set as soon as serialization succeeds, even if the schema check
                    // or the rule checks fail afterwards.
                    gXmlCreado = true;
                    lReturnXML.XML = lDocumento;
                    lReturnXML.IsXMLCreated = true;

                }

                lRaizXML = "";
                // Valida el documento obtenido contra el xsd del sat
                if (!XmlHelper.ValidateSchema(lDocumento, ref lRaizXML, archivoXsd))
                {
                    // On a schema failure the document stays in lReturnXML.XML, but IsXMLCreated
                    // is false. Callers should check the flag rather than whether XML is null.
                    lReturnXML.ErrorDetalle = StringTable.GetString2(13774) + lRaizXML;
                    lReturnXML.IsXMLCreated = false;
                    return lReturnXML;
                }

                // With the rule checks turned off, a schema-valid document is returned as it is.
                if (!aplicaValidacionesMatrizSat)
                    return lReturnXML;

                // Validamos las reglas del sat para los comprobantes
                lRaizXML = "";
                // Crear un manejador de espacios de nombres.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(lDocumento.NameTable);
                // Agregar el espacio de nombres que ya conocemos
                nsmgr.AddNamespace(nsInternog10.Prefijo, nsInternog10.UrlNS);
                // The prefix mappings are needed by the XPath query below. The tfd mapping lets it
                // find a stamp inside the document.
                nsmgr.AddNamespace(nsPlataformasTecnologicas10.Prefijo, nsPlataformasTecnologicas10.UrlNS);
                nsmgr.AddNamespace("tfd", "http://www.sat.gob.mx/TimbreFiscalDigital");
                // Guardamos la raiz de nuestro XML.
                string lSchemaLocation = lDocumento.DocumentElement.Attributes["xsi:schemaLocation"].Value.ToString();

                // True when the document already carries at least one TimbreFiscalDigital element
                // anywhere below the root.
                bool existeTimbre = lDocumento.DocumentElement.SelectNodes(@"//tfd:TimbreFiscalDigital", nsmgr).Count > 0;


                // The rule validator runs only when the schemaLocation text equals a StringTable
                // entry or a stamp is present. Otherwise the document counts as valid without it.
                if (lSchemaLocation == StringTable.GetString2(63891) || existeTimbre)
                {
                    // The validator gets the document, the connection string and the caller's
                    // rounding mode, and it writes its messages to lRaizXML.
                    PlataformasTecnologicasValidator lValidador = new PlataformasTecnologicasValidator(lDocumento, this.gConexionSql, pTipoRedondeo);
                    lRaizXML = "";
                    if (!lValidador.Validate(ref lRaizXML))
                    {
                        // Rule messages are added to any earlier ErrorDetalle text under a fixed
                        // heading.
                        lReturnXML.ErrorDetalle = lReturnXML.ErrorDetalle + "\r\nNo se cumplieron las siguientes reglas: \r\n" + lRaizXML;
                        lEsValido = false;
                    }
                    else
                    {
                        lEsValido = true;
                    }
                }
                else
                {
                    lEsValido = true;
                }
                // The document stays attached either way. Only IsXMLCreated tells whether the
                // rules passed.
                lReturnXML.IsXMLCreated = lEsValido;

                return lReturnXML;
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including a missing schemaLocation attribute, ends
                // up here. The inner exception message is added on a new line.
                lReturnXML.ErrorDetalle = ex.Message;
                if (ex.InnerException != null)
                    lReturnXML.ErrorDetalle = lReturnXML.ErrorDetalle + "\r\n" + ex.InnerException.Message;

                // The same ReturnXML object is returned, so XML may already hold the serialized
                // document from before the exception.
                lReturnXML.IsXMLCreated = false;
                return lReturnXML;
            }

        }

        /// <summary>
        /// Appends a complement element, such as one built by Plat_generaComplemento, to the 1.0
        /// receipt. It has no null check, so calling it before Reten_Define_Retenciones throws
        /// NullReferenceException.
        /// </summary>
        public void Reten_AddComplementoComprobante(XmlElement pComplemento)
        {
            if (Comprobante10.Complemento == null)
                Comprobante10.Complemento = new RetencionesComplemento();

            // With no complements yet, lPos stays 1 and the element goes in at index 0. With three
            // already present, the array grows to 4 and the element goes in at index 3.
            XmlElement[] lListaComplementos = Comprobante10.Complemento.Any;
            int lPos = 1;
            if (lListaComplementos != null)
                lPos = lListaComplementos.Length + 1;
            Array.Resize(ref lListaComplementos, lPos);
            lListaComplementos[lPos - 1] = pComplemento;
            Comprobante10.Complemento.Any = lListaComplementos;
        }

        /// <summary>
        /// Adds a namespace for serialization and appends its schema location to the receipt,
        /// separated by one space. Calling it twice with the same namespace adds it twice.
        /// </summary>
        public void Reten_AddNamespace(namespaces ns)
        {
            nsAdicionales.Add(ns);
            // Comprobante10 must already exist, or this line throws NullReferenceException after
            // the namespace has already been added to the list.
            Comprobante10.schemaLocation = Comprobante10.schemaLocation + " " + ns.SchemaLocation;
        }

        /// <summary>
        /// Metodo que permite firmar un CFD
        /// </summary>
        /// <param name="xml">XML que se va a fimar</param>
        /// <param name="rutaCert">Ruta del certificado del SAT</param>
        /// <param name="rutaKey">Ruta del archivo llave del SAT</param>
        /// <param name="pwdCert">Password del archivo de la llave</param>
        /// <param name="asignaFechaEmisionActual">Asignar Fecha de Emisión Actual a CFD</param>
        /// <param name="validaXsds">Valida Xsd´s para CFD</param>
        public MiteRia.Returns.ReturnXML sellaRetencion(XmlDocument xml, string rutaCert, string rutaKey,
                                                string pwdCert, bool asignaFechaEmisionActual, bool validaXsds)
        {
            // The credential check runs only the first time. Once gXmlCreado is true, this method
            // seals without looking at gUsuarioBralador.
            if (!gXmlCreado)
            {
                if (string.IsNullOrEmpty(this.gUsuarioBralador))
                    throw new Exception("No ha proporcionado el usuario de BRALADOR.");
                gXmlCreado = true;
            }

            // Comprobante10 is passed by ref, so the helper can replace the receipt that this
            // instance holds.
            return XmlHelper.sellaRetencion(xml, rutaCert, rutaKey,
                                               pwdCert, asignaFechaEmisionActual, validaXsds, ref Comprobante10);


        }

        /// <summary>
        /// Metodo que permite timbrar un CFD
        /// </summary>
        public ReturnTimbre timbraRetencion(string serie, string idEquipo, XmlDocument retencion)
        {
            // Uses the environment and credentials stored by setIdentificacionBralador. If that
            // was never called, it uses Local with empty credentials. lStrError is filled by the
            // stamper but not returned.
            string lStrError = "";

            InvoiceStamper timbradoBralador = new InvoiceStamper();

            return timbradoBralador.StampRetention(this.gAmbienteTimbrado, retencion, this.gUsuarioBralador, this.gPasswordBralador, serie, idEquipo, ref lStrError);

        }

        /// <summary>
        /// Metodo que permite recuperear los datos del timbre de un CFD
        /// </summary>
        /// <param name="usuario">Usuario Bralador</param>
        /// <param name="password">Password Bralador</param>
        /// <param name="xml">XML timbrado</param>
        /// <param name="TipoTimbrado"> Especifica el tipo de timbrado para la recuperación (Productio, pruebas, pruebasInterno)</param>
        /// <returns>Datos del CTimbreFiscal del SAT</returns>
        public static ReturnTimbre recuperaTimbreRetencion(string usuario, string password, XmlDocument xml, tipoTimbrado TipoTimbrado)
        {
            // Static, so it uses only the credentials and environment passed in, never the ones
            // stored on an instance.
            string lStrError = "";

            InvoiceStamper timbradoBralador = new InvoiceStamper();
            // Production is the starting value, so a value outside the three names falls through
            // the default branch and stays on Production.
            ServiceEndpoints.EndpointEnvironment lAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Production;

            switch (TipoTimbrado)
            {
                case tipoTimbrado.Productivo:
                    lAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Production;
                    break;
                case tipoTimbrado.Pruebas:
                    lAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Development;
                    break;
                case tipoTimbrado.PruebasInternas:
                    lAmbienteTimbrado = ServiceEndpoints.EndpointEnvironment.Local;
                    break;
                default:
                    break;
            }

            // Any error text written to lStrError is discarded; only the ReturnTimbre from the
            // stamper is returned.
            return timbradoBralador.RecoverRetentionStamp(lAmbienteTimbrado, xml, usuario, password, ref lStrError);
        }

        #region Elementos de la retención e pagos 2.0

        /// <summary>
        /// Starts a new 2.0 receipt and resets the extra namespaces. The place of issue and the key
        /// are required and checked against their catalog tables; the folio (up to 20 characters)
        /// and the description (up to 100 characters) are optional.
        /// </summary>
        public void Reten20_Define_Retenciones(string pRutaCert, string pFolioInt, DateTime pFechaExp, string pLugarExpRetenc, string pCveRetenc, string pDescRetenc)
        {
            if (!CertificateChecks.IsValid(pRutaCert, "Test"))
                throw new Exception(string.Format("Ruta del certificado [{0}] no válida.", pRutaCert));

            // Once the certificate check has passed, any later failure leaves this new, partly
            // filled receipt in Comprobante20.
            Comprobante20 = new MiteRia.ClasesRetenciones.Ver20.Retenciones();
            // Namespaces added for an earlier 2.0 receipt are dropped. Those added for a 1.0
            // receipt are dropped too, because both versions share this list.
            nsAdicionales = new List<namespaces>();

            if (!string.IsNullOrEmpty(pFolioInt))
            {
                if (pFolioInt.Length > 20)
                    throw new Exception("El folio interno del comprobante debe de tener máximo 20 carácteres.");
                Comprobante20.FolioInt = pFolioInt;
            }
            Comprobante20.Sello = "";
            Comprobante20.NoCertificado = CertificateHelper.GetCertificateNumber(pRutaCert);
            Comprobante20.Certificado = CertificateHelper.GetCertificateContent(pRutaCert);
            Comprobante20.Version = "2.0";
            // Copies the date without its fractional seconds. This constructor does not pass Kind,
            // so the stored value has an unspecified Kind.
            Comprobante20.FechaExp = new DateTime(pFechaExp.Year, pFechaExp.Month, pFechaExp.Day, pFechaExp.Hour, pFechaExp.Minute, pFechaExp.Second);

            if (string.IsNullOrEmpty(pLugarExpRetenc))
                throw new ArgumentException("EL lugar de expedición es requerido.");

            // The place of issue must exist in Table06, and the key on the next check must exist
            // in Table23.
            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table06, pLugarExpRetenc))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pLugarExpRetenc), "pLugarExpRetenc");
            Comprobante20.LugarExpRetenc = pLugarExpRetenc;

            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table23, pCveRetenc))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pCveRetenc), "pCveRetenc");
            Comprobante20.CveRetenc = pCveRetenc;

            if (!string.IsNullOrEmpty(pDescRetenc))
            {
                if (pDescRetenc.Length > 100)
                    throw new ArgumentException("La descripción no debe contener más de 100 caracteres.");
                Comprobante20.DescRetenc = pDescRetenc;
            }
        }

        /// <summary>
        /// Sets the single related receipt. Each call replaces the previous relation, and both
        /// arguments are required.
        /// </summary>
        public void Reten20_Define_CfdiRetenRelacionados(string pTipoRelacion, string pUUID)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            if (string.IsNullOrEmpty(pTipoRelacion) || string.IsNullOrEmpty(pUUID))
                throw new ArgumentException("Los campos pTipoRelacion y pUUID son requeridos.");

            // The relation type must exist in Table09.
            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table09, pTipoRelacion))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pTipoRelacion),
                                            "pTipoRelacion");

            // The new relation object is attached before the UUID is checked. An invalid UUID
            // therefore leaves a relation with only its type set in place of any earlier one.
            Comprobante20.CfdiRetenRelacionados = new Ver20.RetencionesCfdiRetenRelacionados();

            Comprobante20.CfdiRetenRelacionados.TipoRelacion = pTipoRelacion;

            if (!DataValidator.IsValidUuid(pUUID))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pUUID), "pUUID");

            Comprobante20.CfdiRetenRelacionados.UUID = pUUID;
        }

        /// <summary>
        /// Replaces the 2.0 emisor. The RFC, the name (up to 254 characters) and the fiscal regime
        /// (Table10) are all required, and Emisor stays null if any of them fails.
        /// </summary>
        public void Reten20_Set_Emisor(string pRfcE, string pNomDenRazSocE, string pRegimenFiscalE)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            Comprobante20.Emisor = null;
            Ver20.RetencionesEmisor re = new Ver20.RetencionesEmisor();

            if (!DataValidator.IsValidRfc(pRfcE))
                throw new Exception(string.Format("El RFC: [{0}] asignado al Emisor no cumple con el patrón solucionado al SAT.",
                                                    pRfcE));
            re.RfcE = pRfcE;

            // Unlike version 1.0, an empty name throws here.
            if (string.IsNullOrEmpty(pNomDenRazSocE))
                throw new Exception("Debe especificar el nombre o denominación social del Emisor.");

            if (pNomDenRazSocE.Length > 254)
                throw new ArgumentException("Longitud maxixa de nombre o denominación social del emisor es de 254 caracteres.");
            re.NomDenRazSocE = pNomDenRazSocE;

            if (string.IsNullOrEmpty(pRegimenFiscalE))
                throw new Exception("Debe especificar el régimen fiscal del emisor");

            // The error message names the regime catalog, but the lookup is done against Table10
            // of the retention catalog.
            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table10, pRegimenFiscalE))
                throw new Exception(string.Format("[{0}] no es un valor válido del catálogo c_RegimenFiscal para RegimenFiscalE",
                                                pRegimenFiscalE));
            re.RegimenFiscalE = pRegimenFiscalE;

            Comprobante20.Emisor = re;
        }

        /// <summary>
        /// Sets a domestic receptor for 2.0. The RFC, the name (up to 254 characters) and the
        /// fiscal postal code are required; the CURP is optional.
        /// </summary>
        public void Reten20_Set_ReceptorNacional(string pRfcR, string pNomDenRazSocR, string pCurpR, string pDomicilioFiscalR)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            Comprobante20.Receptor = null;
            Ver20.RetencionesReceptor rr = new Ver20.RetencionesReceptor();
            // Version 2.0 stores the nationality as the literal strings "Nacional" or "Extranjero"
            // instead of an enum.
            rr.NacionalidadR = "Nacional";

            Ver20.RetencionesReceptorNacional rpn = new Ver20.RetencionesReceptorNacional();

            if (!DataValidator.IsValidRfc(pRfcR))
                throw new Exception(string.Format("El RFC: [{0}] asignado al Receptor no cumple con el patrón solucionado al SAT.",
                                                            pRfcR));
            rpn.RfcR = pRfcR;

            if (string.IsNullOrEmpty(pNomDenRazSocR))
                throw new Exception("Debe especificar el nombre o denominación del receptor.");

            if (pNomDenRazSocR.Length > 254)
                throw new ArgumentException("Longitud maxixa de nombre o denominación social del receptor es de 254 caracteres.");
            rpn.NomDenRazSocR = pNomDenRazSocR;

            if (!string.IsNullOrEmpty(pCurpR))
            {
                if (!DataValidator.IsValidCurp(pCurpR))
                    throw new Exception(string.Format("El CURP: [{0}] asignado al Receptor no cumple con el patrón solucionado al SAT!", pCurpR));
                rpn.CurpR = pCurpR;
            }
            // The fiscal address must be non-empty and then pass DataValidator.IsValidPostalCode.
            if (string.IsNullOrEmpty(pDomicilioFiscalR))
                throw new Exception("El domicilio fiscal del receptor es requerido.");

            if(!DataValidator.IsValidPostalCode(pDomicilioFiscalR))
                throw new Exception(string.Format("El domiclio fiscal [{0}] no es valido de acuerdo a las validaciones del SAT.",
                                                    pDomicilioFiscalR));
            rpn.DomicilioFiscalR = pDomicilioFiscalR;
            rr.Item = rpn;

            Comprobante20.Receptor = rr;
        }

        /// <summary>
        /// Sets a foreign receptor for 2.0. The registration number is optional (up to 20
        /// characters); the name is required (up to 300 characters).
        /// </summary>
        public void Reten20_Set_ReceptorExtranjero(string pNumRegIdTribR, string pNomDenRazSocR)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            Comprobante20.Receptor = null;
            Ver20.RetencionesReceptor rr = new Ver20.RetencionesReceptor();
            Ver20.RetencionesReceptorExtranjero rpe = new Ver20.RetencionesReceptorExtranjero();

            rr.NacionalidadR = "Extranjero";

            if (!string.IsNullOrEmpty(pNumRegIdTribR))
            {
                if (pNumRegIdTribR.Length > 20)
                    throw new ArgumentException("Longitud maxima del número de registro de identidad del receptor es de 20 caracteres.");
                rpe.NumRegIdTribR = pNumRegIdTribR;
            }
            if (string.IsNullOrEmpty(pNomDenRazSocR))
                throw new ArgumentException("Debe especificar un nombre o denominación social de el receptor.");
            // This limit is 300 characters, while the domestic 2.0 name allows 254.
            if (pNomDenRazSocR.Length > 300)
                throw new ArgumentException("Longitud maxixa de nombre o denominación social del receptor es de 300 caracteres.");
            rpe.NomDenRazSocR = pNomDenRazSocR;

            rr.Item = rpe;
            Comprobante20.Receptor = rr;
        }

        /// <summary>
        /// The period values are strings checked against catalogs instead of numeric ranges. Both
        /// months are looked up in Table24 and the year in Table25.
        /// </summary>
        public void Reten20_Set_Periodo(string pMesIni, string pMesFin, string pEjercicio)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            Comprobante20.Periodo = null;
            Ver20.RetencionesPeriodo rp = new Ver20.RetencionesPeriodo();

            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table24, pMesIni))
                throw new ArgumentException(string.Format("[{0}] No es un valor valido para el mes inicial", pMesIni));
            rp.MesIni = pMesIni;

            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table24, pMesFin))
                throw new ArgumentException(string.Format("[{0}] No es un valor valido para el mes final", pMesFin));
            rp.MesFin = pMesFin;

            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table25, pEjercicio))
                throw new ArgumentException(string.Format("[{0}] No es un valor valido para el ejercicio fiscal", pEjercicio));
            rp.Ejercicio = pEjercicio;

            Comprobante20.Periodo = rp;
        }

        /// <summary>
        /// Replaces the 2.0 totals, which drops any withheld taxes added before. The four main
        /// amounts are required; the bimonthly profit and its matching ISR are optional.
        /// </summary>
        public void Reten20_Set_Totales(decimal pMontoTotOperacion, decimal pMontoTotGrav, decimal pMontoTotExent, decimal pMontoTotRet,
                                        Nullable<decimal> pUtilidadBimestral, Nullable<decimal> pISRCorrespondiente)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            // Clearing first means a failed amount check leaves Totales null, and
            // Reten20_Add_ImpRetenidos then refuses to run.
            Comprobante20.Totales = null;
            Ver20.RetencionesTotales rt = new Ver20.RetencionesTotales();

            if (!DataValidator.IsValidAmount(pMontoTotOperacion.ToString()))
                throw new Exception(string.Format("El monto total de la operación [{0}] excede el número de decimales permitido (6).",
                                                    pMontoTotOperacion));
            rt.MontoTotOperacion = pMontoTotOperacion;

            if (!DataValidator.IsValidAmount(pMontoTotGrav.ToString()))
                throw new Exception(string.Format("El monto total gravado [{0}] excede el número de decimales permitido (6).",
                                                    pMontoTotGrav));
            rt.MontoTotGrav = pMontoTotGrav;

            if (!DataValidator.IsValidAmount(pMontoTotExent.ToString()))
                throw new Exception(string.Format("El monto total exento [{0}] excede el número de decimales permitido (6).",
                                                    pMontoTotExent));
            rt.MontoTotExent = pMontoTotExent;

            if (!DataValidator.IsValidAmount(pMontoTotRet.ToString()))
                throw new Exception(string.Format("El monto total retenido [{0}] excede el número de decimales permitido (6).",
                                                    pMontoTotRet));
            rt.MontoTotRet = pMontoTotRet;

            // Each optional amount sets its own Specified flag only when it is given, so a null
            // value leaves that attribute out of the XML.
            if (pUtilidadBimestral != null)
            {
                if (!DataValidator.IsValidAmount(pUtilidadBimestral.Value.ToString()))
                    throw new Exception(string.Format("El monto del UtilidadBimestral [{0}] excede el número de decimales permitido (6).",
                                                        pUtilidadBimestral.Value));

                rt.UtilidadBimestral = pUtilidadBimestral.Value;
                rt.UtilidadBimestralSpecified = true;
            }
            if (pISRCorrespondiente != null)
            {
                if (!DataValidator.IsValidAmount(pISRCorrespondiente.Value.ToString()))
                    throw new Exception(string.Format("El monto del ISRCorrespondiente [{0}] excede el número de decimales permitido (6).",
                                                        pISRCorrespondiente.Value));

                rt.ISRCorrespondiente = pISRCorrespondiente.Value;
                rt.ISRCorrespondienteSpecified = true;
            }

            Comprobante20.Totales = rt;
        }

        /// <summary>
        /// Appends one 2.0 withheld tax to Totales.ImpRetenidos. The base and the tax code are
        /// optional; the amount and the payment type (Table26) are required.
        /// </summary>
        public void Reten20_Add_ImpRetenidos(Nullable<decimal> pBaseRet, string pImpuestoRet, 
                                            decimal pMontoRet, string pTipoPagoRet)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            // The tax list lives inside Totales, so Reten20_Set_Totales must run first.
            if (Comprobante20.Totales == null)
                throw new Exception("Primero debe utilizar [Reten20_Set_Totales].");

            Ver20.RetencionesTotalesImpRetenidos imp = new Ver20.RetencionesTotalesImpRetenidos();

            if (pBaseRet != null)
            {
                if (!DataValidator.IsValidAmount(pBaseRet.Value.ToString()))
                    throw new Exception(string.Format("El impuesto de la base de la retención [{0}] excede el número de decimales permitido (6).",
                                                pBaseRet.Value));
                imp.BaseRet = pBaseRet.Value;
                imp.BaseRetSpecified = true;

            }
            // Version 2.0 uses three-digit codes. Only "001", "002" and "003" are accepted,
            // compared with exact, case-sensitive Equals.
            if (!string.IsNullOrEmpty(pImpuestoRet))
            {
                if (!pImpuestoRet.Equals("001") && !pImpuestoRet.Equals("002") && !pImpuestoRet.Equals("003"))
                    throw new Exception(string.Format("[{0}] no es un valor válido para el impuesto de la retención.",
                                            pImpuestoRet));
                else
                {
                    imp.ImpuestoRet = pImpuestoRet;
                    imp.ImpuestoRetSpecified = true;
                }     
            }

            if (!DataValidator.IsValidAmount(pMontoRet.ToString()))
                throw new Exception(string.Format("El monto de la retención [{0}] excede el número de decimales permitido (6).",
                                                    pMontoRet));
            imp.MontoRet = pMontoRet;

            // The payment type has no enum here; it must be a key that exists in Table26.
            if (!gCatalogoRetenciones.RecordExists(CatalogRepository.CatalogTable.Table26, pTipoPagoRet))
                throw new Exception(string.Format("[{0}] no es un valor válido del catálogo c_TipoPagoRetDIOT para TipoPagoRet",
                                                        pTipoPagoRet));
            imp.TipoPagoRet = pTipoPagoRet;

            // Grows by one element per call in the same way as the 1.0 list, with the new tax
            // always written to the last index.
            Ver20.RetencionesTotalesImpRetenidos[] cp = Comprobante20.Totales.ImpRetenidos;

            if (cp == null)
                Array.Resize(ref cp, 1);
            else
                Array.Resize(ref cp, cp.Length + 1);

            cp[cp.Length - 1] = imp;

            Comprobante20.Totales.ImpRetenidos = cp;
        }

        /// <summary>
        /// Appends a complement element to the 2.0 receipt. Unlike the 1.0 version, it checks that
        /// the receipt exists first.
        /// </summary>
        public void Reten20_AddComplementoComprobante(XmlElement pComplemento)
        {
            if (Comprobante20 == null)
                throw new Exception("Primero debe utilizar [Reten20_Define_Retenciones].");

            if (Comprobante20.Complemento == null)
                Comprobante20.Complemento = new Ver20.RetencionesComplemento();

            // lPos is 1 when the list is empty, otherwise the current length plus one, and the
            // element goes in at lPos - 1.
            XmlElement[] lListaComplementos = Comprobante20.Complemento.Any;
            int lPos = 1;
            if (lListaComplementos != null)
                lPos = lListaComplementos.Length + 1;
            Array.Resize(ref lListaComplementos, lPos);
            lListaComplementos[lPos - 1] = pComplemento;
            Comprobante20.Complemento.Any = lListaComplementos;
        }

        /// <summary>
        /// Adds a namespace to the shared list and appends its schema location to Comprobante20. It
        /// throws NullReferenceException if Reten20_Define_Retenciones has not run.
        /// </summary>
        public void Reten20_AddNamespace(namespaces ns)
        {
            nsAdicionales.Add(ns);
            Comprobante20.schemaLocation = Comprobante20.schemaLocation + " " + ns.SchemaLocation;
        }

        /// <summary>
        /// Checks the required sections, then hands serialization, validation against the 2.0 XSD
        /// and the optional rule checks to UtilsXMLRetenciones20.generaXml. gXmlCreado is not set
        /// on this path.
        /// </summary>
        public ReturnXML Reten20_GeneraXML(bool aplicaValidacionesMatrizSat = true, MidpointRounding pTipoRedondeo = MidpointRounding.AwayFromZero)
        {
            // Like the 1.0 path, these checks run outside the try, so a missing user or a missing
            // section throws to the caller.
            if (string.IsNullOrEmpty(this.gUsuarioBralador))
                throw new Exception("No ha proporcionado el usuario de BRALADOR.");

            #region Verificamos requeridos retenciones
            if (Comprobante20 == null)
                throw new Exception(string.Format("Requerido: [{0}]", ""));
            else
            {
                if (Comprobante20.Emisor == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
                if (Comprobante20.Receptor == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
                if (Comprobante20.Periodo == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
                if (Comprobante20.Totales == null)
                    throw new Exception(string.Format("Requerido: [{0}]", ""));
            }

            #endregion

            MiteRia.ClasesRetenciones.Ver20.UtilsXMLRetenciones20 utilsXML = new MiteRia.ClasesRetenciones.Ver20.UtilsXMLRetenciones20();

            // The 2.0 XSD file must sit in the directory returned by XmlHelper.GetLocalPath.
            string archivoXsd = Path.Combine(XmlHelper.GetLocalPath(), "RetencionesPagos20.xsd");

            List<namespaces> nsAllNameSpaces = new List<namespaces>();
            MiteRia.Returns.ReturnXML lReturnXML = new ReturnXML();

            try
            {
                // Same namespace order as version 1.0: root, xsi instance, xsi schemaLocation,
                // then the user-added entries.
                nsAllNameSpaces.Add(nsInternog20);
                nsAllNameSpaces.Add(new namespaces(MiteRia.Utils.Constantes.wXsi, MiteRia.Utils.Constantes.wSchemaInstance, ""));
                nsAllNameSpaces.Add(new namespaces(MiteRia.Utils.Constantes.wXsi, MiteRia.Utils.Constantes.wSchemaLocation, ""));

                nsAllNameSpaces.AddRange(nsAdicionales);

                // The helper gets the XSD path, the connection string, the rounding mode, the
                // receipt, the namespaces and the rule switch, and its ReturnXML is returned
                // unchanged.
                lReturnXML = utilsXML.generaXml(archivoXsd, this.gConexionSql, pTipoRedondeo, this.Comprobante20, nsAllNameSpaces, aplicaValidacionesMatrizSat);
                return lReturnXML;

            }
            catch(Exception ex)
            {
                // A fresh ReturnXML is built on error, so no partial document from the helper is
                // returned.
                lReturnXML = new ReturnXML();
                lReturnXML.ErrorDetalle = ex.Message;
                if (ex.InnerException != null)
                    lReturnXML.ErrorDetalle = lReturnXML.ErrorDetalle + "\r\n" + ex.InnerException.Message;

                lReturnXML.IsXMLCreated = false;
                return lReturnXML;
            }
        }

        /// <summary>
        /// Metodo que permite firmar un ComprobanteRetenciones20
        /// </summary>
        /// <param name="xml">XML que se va a fimar</param>
        /// <param name="rutaCert">Ruta del certificado del SAT</param>
        /// <param name="rutaKey">Ruta del archivo llave del SAT</param>
        /// <param name="pwdCert">Password del archivo de la llave</param>
        /// <param name="asignaFechaEmisionActual">Asignar Fecha de Emisión Actual a CFD</param>
        /// <param name="validaXsds">Valida Xsd´s para CFD</param>
        public MiteRia.Returns.ReturnXML sellaRetencion20(XmlDocument xml, string rutaCert, string rutaKey,
                                                string pwdCert, bool asignaFechaEmisionActual, bool validaXsds)
        {
            // Same once-only credential gate as sellaRetencion. gXmlCreado is shared, so an
            // earlier 1.0 call or a complement call also lets this one skip the check.
            if (!gXmlCreado)
            {
                if (string.IsNullOrEmpty(this.gUsuarioBralador))
                    throw new Exception("No ha proporcionado el usuario de BRALADOR.");
                gXmlCreado = true;
            }

            // Comprobante20 is passed by ref, so the helper can replace the object this instance
            // holds.
            return XmlHelper.sellaRetencion20(xml, rutaCert, rutaKey,
                                               pwdCert, asignaFechaEmisionActual, validaXsds, ref Comprobante20);


        }

        #endregion

        #region Elementos de complemento servicios plataformas tecnologicas

        #region Obtener namespaces que corresponden al complemento
        /// <summary>
        /// Returns the complement's namespace, which a caller can hand to Reten_AddNamespace or
        /// Reten20_AddNamespace so that its prefix and schema location reach the receipt.
        /// </summary>
        public namespaces getNsPlataformasTecnologicas10()
        {
            return nsPlataformasTecnologicas10;
        }

        #endregion

        /// <summary>
        /// Creates a new complement header. Every argument is checked before PlatformServices is
        /// replaced, so a failed call keeps the previous complement and its services.
        /// </summary>
        public void Plat_Define_ServiciosPlataformasTecnologicas(string pPeriodicidad, int pNumServ, decimal pMonTotServSIVA, decimal pTotalIVATrasladado,
                                                                decimal pTotalIVARetenido, decimal pTotalISRRetenido, decimal pDifIVAEntregadoPrestServ,
                                                                decimal pMonTotalporUsoPlataforma, Nullable<decimal> pMonTotalContribucionGubernamental)
        {
            // The periodicity must exist in the general catalog's SAT_c_Periodicidad_Servicio
            // field.
            if (!gCatalogoGeneral.RecordExists(TaxCatalog.CatalogField33.SAT_c_Periodicidad_Servicio, pPeriodicidad))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pPeriodicidad), "pPeriodicidad");

            // At least one service is required. Zero and negative values throw.
            if(pNumServ < 1)
                throw new ArgumentException(string.Format("[{0}] no es un número de servicios válido.", pNumServ), "pNumServ");

            if(!DataValidator.IsValidAmount(pMonTotServSIVA.ToString()))
                throw new Exception(string.Format("El monto total del servicio sin IVA [{0}] excede el número de decimales permitido (6).",
                                                    pMonTotServSIVA));

            if (!DataValidator.IsValidAmount(pTotalIVATrasladado.ToString()))
                throw new Exception(string.Format("El monto total del IVA trasladado [{0}] excede el número de decimales permitido (6).",
                                                    pTotalIVATrasladado));

            if (!DataValidator.IsValidAmount(pTotalIVARetenido.ToString()))
                throw new Exception(string.Format("El monto total del IVA retenido [{0}] excede el número de decimales permitido (6).",
                                                    pTotalIVARetenido));

            if (!DataValidator.IsValidAmount(pTotalISRRetenido.ToString()))
                throw new Exception(string.Format("El monto total del ISR retenido [{0}] excede el número de decimales permitido (6).",
                                                    pTotalISRRetenido));

            if (!DataValidator.IsValidAmount(pDifIVAEntregadoPrestServ.ToString()))
                throw new Exception(string.Format("El monto de la diferencia entre el IVA tanto entregado como prestado excede el número de decimales permitido (6).",
                                                    pDifIVAEntregadoPrestServ));

            if (!DataValidator.IsValidAmount(pMonTotalporUsoPlataforma.ToString()))
                throw new Exception(string.Format("El monto total por el uso de la plataforma [{0}] excede el número de decimales permitido (6).",
                                                    pMonTotalporUsoPlataforma));

            // The government contribution total is optional and is only checked when it is given.
            if(pMonTotalContribucionGubernamental != null)
                if(!DataValidator.IsValidAmount(pMonTotalContribucionGubernamental.ToString()))
                    throw new Exception(string.Format("El monto total de la contribución gubernamental [{0}] excede el número de decimales permitido (6).",
                                                    pMonTotalContribucionGubernamental));

            // Replacing the object drops any services added to an earlier complement.
            PlatformServices = new ServiciosPlataformasTecnologicas();

            PlatformServices.Version = "1.0";

            PlatformServices.Periodicidad = pPeriodicidad;

            // The count is stored as text, so for example 3 becomes "3".
            PlatformServices.NumServ = pNumServ.ToString();

            PlatformServices.MonTotServSIVA = pMonTotServSIVA;

            PlatformServices.TotalIVATrasladado = pTotalIVATrasladado;

            PlatformServices.TotalIVARetenido = pTotalIVARetenido;

            PlatformServices.TotalISRRetenido = pTotalISRRetenido;

            PlatformServices.DifIVAEntregadoPrestServ = pDifIVAEntregadoPrestServ;

            PlatformServices.MonTotalporUsoPlataforma = pMonTotalporUsoPlataforma;

            // MonTotalContribucionGubernamentalSpecified stays false when the value is null, so
            // the attribute is left out.
            if(pMonTotalContribucionGubernamental != null)
            {
                PlatformServices.MonTotalContribucionGubernamental = pMonTotalContribucionGubernamental.Value;
                PlatformServices.MonTotalContribucionGubernamentalSpecified = true;
            }
        }


        /// <summary>
        /// Appends one service detail to PlatformServices. Each of the three optional sub-elements
        /// is built only when its integra flag is true; otherwise the matching arguments are
        /// ignored.
        /// </summary>
        public void Plat_Add_DetallesDelServicio(string pFormaPagoServ, string pTipoDeServ, string pSubTipServ,
                                                string pRFCTerceroAutorizado, DateTime pFechaServ, decimal pPrecioServSinIVA, 
                                                bool integraImpTrasServ,
                                                decimal pImpTras_Base, string pImpTras_Impuesto,
                                                tipoTasaOCuota pImpTras_TasaCuota, decimal pImpTras_Importe,
                                                bool integraComServ,
                                                Nullable<decimal> pComServ_Base, Nullable<decimal> pComServ_Porcentaje, decimal pComServ_Importe,
                                                bool integraContribucionGubernamental,
                                                Nullable<decimal> pContrGub_ImpContrib, string pContrGub_EntidadDondePaga)

        {
            ServiciosPlataformasTecnologicasDetallesDelServicio lServicioDetalle = new ServiciosPlataformasTecnologicasDetallesDelServicio();

            // Plat_Define_ServiciosPlataformasTecnologicas must run first.
            if (PlatformServices == null)
                throw new Exception("Debe crear los servicios de plataformas tecnologicas con el metodo: Plat_Define_ServiciosPlataformasTecnologicas");

            // The payment form and the service type are required catalog keys. The subtype and the
            // third-party RFC are optional and only checked when they are non-empty.
            if(!gCatalogoGeneral.RecordExists(TaxCatalog.CatalogField33.SAT_c_FormaPago, pFormaPagoServ))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pFormaPagoServ), "pFormaPagoServ");
            lServicioDetalle.FormaPagoServ = pFormaPagoServ;

            if(!gCatalogoGeneral.RecordExists(TaxCatalog.CatalogField33.SAT_c_Tipo_De_Servicio, pTipoDeServ))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pTipoDeServ), "pTipoDeServ");
            lServicioDetalle.TipoDeServ = pTipoDeServ;

            if (!string.IsNullOrEmpty(pSubTipServ))
            {
                if (!gCatalogoGeneral.RecordExists(TaxCatalog.CatalogField33.SAT_c_Sub_Tipo_De_Servicio, pSubTipServ))
                    throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pSubTipServ), "pSubTipServ");
                lServicioDetalle.SubTipServ = pSubTipServ;
                lServicioDetalle.SubTipServSpecified = true;
            }

            if (!string.IsNullOrEmpty(pRFCTerceroAutorizado))
            {
                if(!DataValidator.IsValidRfc(pRFCTerceroAutorizado))
                    throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pRFCTerceroAutorizado),
                                                    "pRFCTerceroAutorizado");
                lServicioDetalle.RFCTerceroAutorizado = pRFCTerceroAutorizado;
            }

            // The service date is stored as given, with no range or format check here.
            lServicioDetalle.FechaServ = pFechaServ;

            if (!DataValidator.IsValidAmount(pPrecioServSinIVA.ToString()))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                            pPrecioServSinIVA), "pPrecioServSinIVA");
            lServicioDetalle.PrecioServSinIVA = pPrecioServSinIVA;

            // The tax helper throws on a bad argument, and the detail is then never appended.
            if (integraImpTrasServ)
                lServicioDetalle.ImpuestosTrasladadosdelServicio = getImpuestosTrasladadosdelServicio(pImpTras_Base, pImpTras_Impuesto,
                                                                                pImpTras_TasaCuota, pImpTras_Importe);

            if(integraComServ)
                lServicioDetalle.ComisionDelServicio = getComisionDelServicio(pComServ_Base, pComServ_Porcentaje, pComServ_Importe);

            // When the contribution is requested its amount must not be null, and the paying
            // entity is checked inside the helper.
            if (integraContribucionGubernamental)
            {
                if (pContrGub_ImpContrib == null)
                    throw new ArgumentException(string.Format("[{0}] no es un valor valido para el importe de la contribución gubernamental.",
                                                               ""), "pContrGub_ImpContrib");
                lServicioDetalle.ContribucionGubernamental = getContribucionGubernamental(pContrGub_ImpContrib.Value, pContrGub_EntidadDondePaga);
            }

            // The first service goes in at index 0. After that each call grows the array by one
            // and writes to the new last index; for example, a length of 2 becomes 3 and the
            // service goes in at index 2.
            int lPos = 0;
            ServiciosPlataformasTecnologicasDetallesDelServicio[] lServicios = PlatformServices.Servicios;
            if (lServicios == null)
            {
                Array.Resize(ref lServicios, 1);
                lPos = 0;
            }
            else
            {
                Array.Resize(ref lServicios, lServicios.Length + 1);
                lPos = lServicios.Length - 1;
            }
            lServicios[lPos] = lServicioDetalle;
            // The resized array is a new instance, so it has to be stored back on
            // PlatformServices.
            PlatformServices.Servicios = lServicios;
        }

        /// <summary>
        /// Builds the government contribution. The amount must pass IsValidAmount, and the paying
        /// entity must be non-empty and exist in SAT_c_EntidadDondePaga.
        /// </summary>
        private ServiciosPlataformasTecnologicasDetallesDelServicioContribucionGubernamental getContribucionGubernamental(
                                                                        decimal pImpContrib, string pEntidad)
        {
            ServiciosPlataformasTecnologicasDetallesDelServicioContribucionGubernamental lContribucion = new ServiciosPlataformasTecnologicasDetallesDelServicioContribucionGubernamental();

            if (!DataValidator.IsValidAmount(pImpContrib.ToString()))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                            pImpContrib), "pContrGub_ImpContrib");
            lContribucion.ImpContrib = pImpContrib;

            // An empty entity throws before the catalog lookup runs.
            if(string.IsNullOrEmpty(pEntidad))
                    throw new ArgumentException(string.Format("[{0}] no es un valor valido para la entidad donde se paga la contribución.",
                                                               ""), "pContrGub_EntidadDondePaga");
            if (!gCatalogoGeneral.RecordExists(TaxCatalog.CatalogField33.SAT_c_EntidadDondePaga, pEntidad))
                    throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                                pEntidad), "pContrGub_EntidadDondePaga");
            lContribucion.EntidadDondePagaLaContribucion = pEntidad;

            return lContribucion;
        }

        /// <summary>
        /// Builds the service commission. The base and the percentage are optional, each with its
        /// own Specified flag; the amount is required.
        /// </summary>
        private ServiciosPlataformasTecnologicasDetallesDelServicioComisionDelServicio getComisionDelServicio(
                                                                        Nullable<decimal> pBase, Nullable<decimal> pPorcentaje, decimal pImporte)
        {
            ServiciosPlataformasTecnologicasDetallesDelServicioComisionDelServicio lComie = new ServiciosPlataformasTecnologicasDetallesDelServicioComisionDelServicio();

            if (pBase != null)
            {
                if(!DataValidator.IsValidAmount(pBase.Value.ToString()))
                        throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                                    pBase.Value), "pComServ_Base");
                // The base must be at least 0.000001, so zero and negative bases throw.
                if (pBase.Value < 0.000001m)
                        throw new ArgumentException(string.Format("El valor de la base [{0}] no es valido.",
                                                                    pBase.Value), "pComServ_Base");
                lComie.Base = pBase.Value;
                lComie.BaseSpecified = true;

            }
            if (pPorcentaje != null)
            {
                // The percentage must lie between 0.001 and 1.0 inclusive, for example 0.0005 and
                // 1.5 are rejected. A value such as 0.1255 is in range, so the decimal-count check
                // below decides whether it is accepted.
                if ((pPorcentaje.Value < 0.001m) || (pPorcentaje.Value > 1.0m))
                        throw new ArgumentException(string.Format("el porcentaje de la comisión del servicio [{0}] es invalido.",
                                                                    pPorcentaje.Value), "pComServ_Porcentaje");

                // DataValidator.CountDecimals on the value's text must return at most 3.
                if(DataValidator.CountDecimals(pPorcentaje.Value.ToString()) > 3)
                        throw new ArgumentException(string.Format("el porcentaje de la comisión del servicio [{0}] excede el número de decimales permitido (3).",
                                                                    pPorcentaje.Value), "pComServ_Porcentaje");
                lComie.Porcentaje = pPorcentaje.Value;
                lComie.PorcentajeSpecified = true;
            }

            // The amount is always set, even when neither the base nor the percentage is given.
            if (!DataValidator.IsValidAmount(pImporte.ToString()))
                    throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                                pImporte), "pComServ_Importe");
            lComie.Importe = pImporte;

            return lComie;
        }

        /// <summary>
        /// Builds the transferred tax of a service. The base, the tax code, the rate and the amount
        /// are all required.
        /// </summary>
        private ServiciosPlataformasTecnologicasDetallesDelServicioImpuestosTrasladadosdelServicio getImpuestosTrasladadosdelServicio(
                                                                        decimal pBase, string pImpuesto, tipoTasaOCuota pTasaOCuota, decimal pImporte)
        {
            ServiciosPlataformasTecnologicasDetallesDelServicioImpuestosTrasladadosdelServicio impTrasServicio =
                            new ServiciosPlataformasTecnologicasDetallesDelServicioImpuestosTrasladadosdelServicio();

            if (!DataValidator.IsValidAmount(pBase.ToString()))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                            pBase), "pImpTras_Base");
            // As with the commission, the base must be at least 0.000001.
            if (pBase < 0.000001m)
                throw new ArgumentException(string.Format("El valor de la base [{0}] no es valido.",
                                                            pBase), "pImpTras_Base");
            impTrasServicio.Base = pBase;

            // Only "01", "02" and "03" are accepted. A null code matches no case, reaches the
            // default branch and throws.
            switch(pImpuesto)
            {
                case "01":
                    impTrasServicio.Impuesto = c_TipoImpuesto.Item01;
                    break;
                case "02":
                    impTrasServicio.Impuesto = c_TipoImpuesto.Item02;
                    break;
                case "03":
                    impTrasServicio.Impuesto = c_TipoImpuesto.Item03;
                    break;
                default:
                    throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pImpuesto), "pImpTras_Impuesto");
            }

            switch(pTasaOCuota)
            {
                case tipoTasaOCuota.IVA_16:
                    // The rates carry six decimal places, so they serialize as 0.160000 and
                    // 0.080000.
                    impTrasServicio.TasaCuota = 0.160000m;
                    break;
                case tipoTasaOCuota.IVA_8:
                    impTrasServicio.TasaCuota = 0.080000m;
                    break;
                // Only reachable when an integer outside the two names is cast to tipoTasaOCuota.
                default:
                    throw new ArgumentException(string.Format("[{0}] no es un valor válido.", pTasaOCuota),
                                                "pImpTras_TasaCuota");
            }

            if (!DataValidator.IsValidAmount(pImporte.ToString()))
                throw new ArgumentException(string.Format("[{0}] no es un valor válido.",
                                                            pImporte), "pImpTras_Importe");
            impTrasServicio.Importe = pImporte;

            return impTrasServicio;
        }

        /// <summary>
        /// Serializes PlatformServices into a standalone complement element that can be attached
        /// with Reten_AddComplementoComprobante or Reten20_AddComplementoComprobante.
        /// </summary>
        public ReturnXmlComplemento Plat_generaComplemento()
        {
            string lStrError = "";

            // A complement with no services, an empty array or a null first entry is rejected.
            // Plat_Add_DetallesDelServicio always stores a new object, so a null first entry can
            // only come from outside this class.
            if(this.PlatformServices == null)
                throw new Exception(string.Format("No se ha creado un servicio valido de plataformas tecnologicas: [{0}]", ""));

            if(this.PlatformServices.Servicios == null)
                throw new Exception(string.Format("No se ha creado un servicio valido de plataformas tecnologicas: [{0}]", ""));
            else if (this.PlatformServices.Servicios.Length == 0)
                throw new Exception(string.Format("No se ha creado un servicio valido de plataformas tecnologicas: [{0}]", ""));
            else if(this.PlatformServices.Servicios[0] == null)
                throw new Exception(string.Format("No se ha creado un servicio valido de plataformas tecnologicas: [{0}]", ""));

            // Same once-only credential gate as the seal methods, and it sets the shared
            // gXmlCreado flag for them too.
            if (!gXmlCreado)
            {
                if (string.IsNullOrEmpty(this.gUsuarioBralador))
                    throw new Exception("No ha proporcionado el usuario de BRALADOR.");
                lStrError = "";
                gXmlCreado = true;
            }

            // Los totales se escriben con dos decimales al menos: PlataformasTecnologicasValidator compara su texto con 0.00.
            this.PlatformServices.TotalIVATrasladado += 0.00m;
            // Adding 0.00m keeps the value but raises its scale to at least two decimals. For
            // example 5 becomes 5.00 and 1.5 becomes 1.50, while 2.125 stays 2.125.
            this.PlatformServices.TotalIVARetenido += 0.00m;
            this.PlatformServices.TotalISRRetenido += 0.00m;
            this.PlatformServices.DifIVAEntregadoPrestServ += 0.00m;

            ReturnXmlComplemento lReturnXmlComplemento = new ReturnXmlComplemento();
            // The element is built with the complement's own prefix and namespace. On failure the
            // helper returns null and leaves its error text in lStrError.
            XmlElement elemento = XmlHelper.CreaComplementoXmlFromObject(this.PlatformServices,
                                        nsPlataformasTecnologicas10.Prefijo,
                                        nsPlataformasTecnologicas10.UrlNS,
                                        typeof(ServiciosPlataformasTecnologicas),
                                        ref lStrError);

            // On failure PlatformServices is kept, so the caller can correct it and call this
            // method again.
            if (elemento == null)
            {
                lReturnXmlComplemento.ErrorDetalle = lStrError;
                lReturnXmlComplemento.IsXmlComplementoCreated = false;
            }
            else
            {
                // The boolean result of adding the declaration is not checked.
                bool lResultado = XmlHelper.AsignaDeclaracionXml(ref elemento, Constantes.XmlVersion, Constantes.XmlEncoding);
                lReturnXmlComplemento.IsXmlComplementoCreated = true;
                lReturnXmlComplemento.XMLComplemento = elemento;
                // After success the complement is cleared, so the next complement must start again
                // with Plat_Define_ServiciosPlataformasTecnologicas.
                this.PlatformServices = null;
            }

            return lReturnXmlComplemento;
        }

        #endregion
    }
}
