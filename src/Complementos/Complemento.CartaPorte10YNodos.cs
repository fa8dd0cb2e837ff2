/*
 * Builds and serializes two complement documents kept as shared state on the partial Complemento
 * class: a CartaPorte 1.0 object in CartaPorteDoc and a Pagos 2.0 object in pagos. On the carta
 * porte side, CP10_SET_CartaPorte_FiguraTransporte has to run first, because every CP10_ADD method
 * throws while FiguraTransporte is null; each ADD call then grows one of its arrays by one
 * element. On the pagos side, the private Add helpers always work on the last Pago and its last
 * DoctoRelacionado. That means a payment must be added before its related documents, and a related
 * document before its DR taxes. The two generaComplemento methods turn each object into an
 * XmlElement through XmlHelper and report the outcome in a ReturnXmlComplemento.
 */
using System;
using System.Xml;
using Validation;

namespace MiteRia.Complementos
{
    public sealed partial class Complemento
    {
        #region METODOS PARA LA CARTA PORTE 1.0
        /// <summary>
        /// Replaces any existing FiguraTransporte with a new one that holds only the key.
        /// Operators, owners, lessees and notified parties added earlier are dropped, so call it
        /// once, before the ADD methods.
        /// </summary>
        public void CP10_SET_CartaPorte_FiguraTransporte(string CveTransporte)
        {
            // CartaPorteDoc is not created here; when it is absent the method throws, formatting
            // the message template with an empty argument.
            if (CartaPorteDoc == null)
                throw new Exception(string.Format(StringTable.GetString2(47668), ""));

            CartaPorteDoc.FiguraTransporte = new cartaporte10.CartaPorteFiguraTransporte()
            {
                CveTransporte = CveTransporte
            };
        }

        /// <summary>
        /// Appends one operator to FiguraTransporte.Operadores. Example: with two operators already
        /// stored, n is 3, the array is resized to length 3 and index 2 receives the new entry.
        /// </summary>
        public void CP10_ADD_CartaPorte_FiguraTransporte_Operador(
            string RFCOperador,
            string NumLicencia,
            string NombreOperador,
            string NumRegIdTribOperador,
            string ResidenciaFiscalOperador,
            CartaPorte10_Domicilio domicilio)
        {
            if (CartaPorteDoc == null)
                throw new Exception(string.Format(StringTable.GetString2(47668), ""));

            if (CartaPorteDoc.FiguraTransporte == null)
                throw new Exception(string.Format(StringTable.GetString2(48632), ""));

            cartaporte10.CartaPorteFiguraTransporteOperadoresOperador[] __ = CartaPorteDoc.FiguraTransporte.Operadores;

            // A null array means no operators yet, so n becomes 1; Array.Resize on a null
            // reference allocates a new array of that length.
            int n = __ == null ? 1 : __.Length + 1;
            // Array.Resize copies into a new array, so the local __ stops referring to the stored
            // array until the assignment at the end writes it back.
            Array.Resize(ref __, n);
            __[n - 1] = new cartaporte10.CartaPorteFiguraTransporteOperadoresOperador();
            __[n - 1].RFCOperador = RFCOperador;
            __[n - 1].NumLicencia = NumLicencia;
            __[n - 1].NombreOperador = NombreOperador;
            __[n - 1].NumRegIdTribOperador = NumRegIdTribOperador;
            __[n - 1].ResidenciaFiscalOperador = ResidenciaFiscalOperador;
            // The Specified flag tells XmlSerializer whether to write the residence attribute.
            // Null or empty input leaves the attribute out, even though the string itself is
            // stored.
            __[n - 1].ResidenciaFiscalOperadorSpecified = !string.IsNullOrEmpty(ResidenciaFiscalOperador);

            // Without a domicilio the operator gets no Domicilio element. The ten address fields
            // are copied one by one because the target is a separate generated type.
            if (domicilio != null)
            {
                cartaporte10.CartaPorteFiguraTransporteOperadoresOperador __t = __[n - 1];

                __t.Domicilio = new cartaporte10.CartaPorteFiguraTransporteOperadoresOperadorDomicilio()
                {
                    Calle = domicilio.Calle,
                    NumeroExterior = domicilio.NumeroExterior,
                    NumeroInterior = domicilio.NumeroInterior,
                    Colonia = domicilio.Colonia,
                    Localidad = domicilio.Localidad,
                    Referencia = domicilio.Referencia,
                    Municipio = domicilio.Municipio,
                    Estado = domicilio.Estado,
                    Pais = domicilio.Pais,
                    CodigoPostal = domicilio.CodigoPostal
                };
            }
            // This write-back is required; without it the resized array, and with it the new
            // operator, would be lost.
            CartaPorteDoc.FiguraTransporte.Operadores = __;
        }

        /// <summary>
        /// Same append pattern as the operator method, applied to the Propietario array. The
        /// residence Specified flag and the optional address are handled the same way, and the
        /// grown array is assigned back at the end.
        /// </summary>
        public void CP10_ADD_CartaPorte_FiguraTransporte_Propietario(
            string RFCPropietario,
            string NombrePropietario,
            string NumRegIdTribPropietario,
            string ResidenciaFiscalPropietario,
            CartaPorte10_Domicilio domic)
        {
            if (CartaPorteDoc == null)
                throw new Exception(string.Format(StringTable.GetString2(47668), ""));

            if (CartaPorteDoc.FiguraTransporte == null)
                throw new Exception(string.Format(StringTable.GetString2(48632), ""));

            cartaporte10.CartaPorteFiguraTransportePropietario[] __ = CartaPorteDoc.FiguraTransporte.Propietario;

            int n = __ == null ? 1 : __.Length + 1;
            Array.Resize(ref __, n);
            __[n - 1] = new cartaporte10.CartaPorteFiguraTransportePropietario();
            __[n - 1].RFCPropietario = RFCPropietario;
            __[n - 1].NombrePropietario = NombrePropietario;
            __[n - 1].NumRegIdTribPropietario = NumRegIdTribPropietario;
            __[n - 1].ResidenciaFiscalPropietario = ResidenciaFiscalPropietario;
            __[n - 1].ResidenciaFiscalPropietarioSpecified = !string.IsNullOrEmpty(ResidenciaFiscalPropietario);

            if (domic != null)
            {
                cartaporte10.CartaPorteFiguraTransportePropietario __t = __[n - 1];

                __t.Domicilio = new cartaporte10.CartaPorteFiguraTransportePropietarioDomicilio()
                {
                    Calle = domic.Calle,
                    NumeroExterior = domic.NumeroExterior,
                    NumeroInterior = domic.NumeroInterior,
                    Colonia = domic.Colonia,
                    Localidad = domic.Localidad,
                    Referencia = domic.Referencia,
                    Municipio = domic.Municipio,
                    Estado = domic.Estado,
                    Pais = domic.Pais,
                    CodigoPostal = domic.CodigoPostal
                };
            }
            CartaPorteDoc.FiguraTransporte.Propietario = __;
        }

        /// <summary>
        /// Same append pattern, applied to the Arrendatario array. A null domic leaves the new
        /// lessee without an address, and an empty residence string leaves its Specified flag
        /// false.
        /// </summary>
        public void CP10_ADD_CartaPorte_FiguraTransporte_Arrendatario(
            string RFCArrendatario,
            string NombreArrendatario,
            string NumRegIdTribArrendatario,
            string ResidenciaFiscalArrendatario,
            CartaPorte10_Domicilio domic)
        {
            if (CartaPorteDoc == null)
                throw new Exception(string.Format(StringTable.GetString2(47668), ""));

            if (CartaPorteDoc.FiguraTransporte == null)
                throw new Exception(string.Format(StringTable.GetString2(48632), ""));

            cartaporte10.CartaPorteFiguraTransporteArrendatario[] __ = CartaPorteDoc.FiguraTransporte.Arrendatario;

            int n = __ == null ? 1 : __.Length + 1;
            Array.Resize(ref __, n);
            __[n - 1] = new cartaporte10.CartaPorteFiguraTransporteArrendatario();
            __[n - 1].RFCArrendatario = RFCArrendatario;
            __[n - 1].NombreArrendatario = NombreArrendatario;
            __[n - 1].NumRegIdTribArrendatario = NumRegIdTribArrendatario;
            __[n - 1].ResidenciaFiscalArrendatario = ResidenciaFiscalArrendatario;
            __[n - 1].ResidenciaFiscalArrendatarioSpecified = !string.IsNullOrEmpty(ResidenciaFiscalArrendatario);

            if (domic != null)
            {
                cartaporte10.CartaPorteFiguraTransporteArrendatario __t = __[n - 1];

                __t.Domicilio = new cartaporte10.CartaPorteFiguraTransporteArrendatarioDomicilio()
                {
                    Calle = domic.Calle,
                    NumeroExterior = domic.NumeroExterior,
                    NumeroInterior = domic.NumeroInterior,
                    Colonia = domic.Colonia,
                    Localidad = domic.Localidad,
                    Referencia = domic.Referencia,
                    Municipio = domic.Municipio,
                    Estado = domic.Estado,
                    Pais = domic.Pais,
                    CodigoPostal = domic.CodigoPostal
                };
            }
            CartaPorteDoc.FiguraTransporte.Arrendatario = __;
        }

        /// <summary>
        /// Same append pattern, applied to the Notificado array. Each call adds exactly one entry
        /// and never replaces existing ones, so duplicates are kept as separate elements.
        /// </summary>
        public void CP10_ADD_CartaPorte_FiguraTransporte_Notificado(
            string RFCNotificado,
            string NombreNotificado,
            string NumRegIdTribNotificado,
            string ResidenciaFiscalNotificado,
            CartaPorte10_Domicilio domic)
        {
            if (CartaPorteDoc == null)
                throw new Exception(string.Format(StringTable.GetString2(47668), ""));

            if (CartaPorteDoc.FiguraTransporte == null)
                throw new Exception(string.Format(StringTable.GetString2(48632), ""));

            cartaporte10.CartaPorteFiguraTransporteNotificado[] __ = CartaPorteDoc.FiguraTransporte.Notificado;

            int n = __ == null ? 1 : __.Length + 1;
            Array.Resize(ref __, n);
            __[n - 1] = new cartaporte10.CartaPorteFiguraTransporteNotificado();
            __[n - 1].RFCNotificado = RFCNotificado;
            __[n - 1].NombreNotificado = NombreNotificado;
            __[n - 1].NumRegIdTribNotificado = NumRegIdTribNotificado;
            __[n - 1].ResidenciaFiscalNotificado = ResidenciaFiscalNotificado;
            __[n - 1].ResidenciaFiscalNotificadoSpecified = !string.IsNullOrEmpty(ResidenciaFiscalNotificado);

            if (domic != null)
            {
                cartaporte10.CartaPorteFiguraTransporteNotificado __t = __[n - 1];

                __t.Domicilio = new cartaporte10.CartaPorteFiguraTransporteNotificadoDomicilio()
                {
                    Calle = domic.Calle,
                    NumeroExterior = domic.NumeroExterior,
                    NumeroInterior = domic.NumeroInterior,
                    Colonia = domic.Colonia,
                    Localidad = domic.Localidad,
                    Referencia = domic.Referencia,
                    Municipio = domic.Municipio,
                    Estado = domic.Estado,
                    Pais = domic.Pais,
                    CodigoPostal = domic.CodigoPostal
                };
            }
            CartaPorteDoc.FiguraTransporte.Notificado = __;
        }

        #endregion METODOS PARA LA CARTA PORTE 1.0

        /// <summary>
        /// Exposes nsPagos20, whose Prefijo and UrlNS name the pagos node when
        /// Pagos20_generaComplemento serializes it.
        /// </summary>
        public Utils.namespaces NsPagos20
        {
            get
            {
                return nsPagos20;
            }
        }


        #region GENERA_NODE_COMPLEMENTOS
        /// <summary>
        /// Serializes pagos into an XmlElement and then checks it against a schema. A missing pagos
        /// object, a null Pago array or an empty one throws instead of returning an error result.
        /// </summary>
        public Returns.ReturnXmlComplemento Pagos20_generaComplemento()
        {
            string error = "";

            if (pagos == null || pagos.Pago == null || pagos.Pago.Length == 0)
                throw new Exception(string.Format(StringTable.GetString2(45197), ""));

            Returns.ReturnXmlComplemento ret = new Returns.ReturnXmlComplemento();
            XmlElement nodeCP = XmlHelper.CreaComplementoXmlFromObject(pagos, nsPagos20.Prefijo, nsPagos20.UrlNS, typeof(Pagos20.Pagos), ref error);
            // A null element means serialization failed. The error text filled in through the ref
            // parameter is returned, and no node is attached.
            if (nodeCP == null)
            {
                ret.ErrorDetalle = error;
                ret.IsXmlComplementoCreated = false;
                return ret;
            }

            //validar el nodo
            bool isValid = XmlHelper.validateXmlNodeWithXSD(ref nodeCP, StringTable.GetString2(16129), StringTable.GetString2(16154));

            // The node is returned even when validation fails, so callers must check
            // IsXmlComplementoCreated rather than only testing XMLComplemento for null. Because
            // validateXmlNodeWithXSD takes the node by ref, the returned element is whatever that
            // call leaves in nodeCP.
            ret.IsXmlComplementoCreated = isValid;
            ret.XMLComplemento = nodeCP;

            return ret;
        }

        /// <summary>
        /// Serializes CartaPorteDoc under a fixed prefix and namespace and requires
        /// FiguraTransporte to be set. Unlike the pagos path, it runs no schema check, so any
        /// non-null node is reported as created.
        /// </summary>
        public Returns.ReturnXmlComplemento CP10_generaComplemento()
        {
            string error = "";

            if (CartaPorteDoc == null)
                throw new Exception(string.Format(StringTable.GetString2(47668), ""));

            if (CartaPorteDoc.FiguraTransporte == null)
                throw new Exception(string.Format(StringTable.GetString2(48632), ""));

            Returns.ReturnXmlComplemento ret = new Returns.ReturnXmlComplemento();
            XmlElement nodeCP = XmlHelper.CreaComplementoXmlFromObject(CartaPorteDoc, "cartaporte", "http://www.sat.gob.mx/CartaPorte", typeof(cartaporte10.CartaPorte), ref error);
            if (nodeCP == null)
            {
                ret.ErrorDetalle = error;
                ret.IsXmlComplementoCreated = false;
                return ret;
            }

            ret.IsXmlComplementoCreated = true;
            ret.XMLComplemento = nodeCP;

            return ret;
        }

        /// <summary>
        /// Appends a payment. Later helpers attach to whichever Pago is last, so the order of
        /// AddPago calls decides where subsequent documents and taxes go. Coalescing null to an
        /// empty array gives length 0, so the first call produces a one-element array.
        /// </summary>
        private void AddPago(Complementos.Pagos20.PagosPago p)
        {
            Complementos.Pagos20.PagosPago[] __ = pagos.Pago;
            Array.Resize(ref __, (__ ?? new Complementos.Pagos20.PagosPago[] { }).Length + 1);
            __[__.Length - 1] = p;
            pagos.Pago = __;
        }

        /// <summary>
        /// Attaches a related document to the last payment. Example: with a Pago array of length 3,
        /// the document is appended to Pago[2].DoctoRelacionado.
        /// </summary>
        private void AddDoctoRelacionado(Complementos.Pagos20.PagosPagoDoctoRelacionado d)
        {
            // Throws when no payment exists yet or when the last slot is null, since there is
            // nothing to attach to.
            if (pagos.Pago == null || pagos.Pago.Length == 0 || pagos.Pago[pagos.Pago.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48766));

            Complementos.Pagos20.PagosPago __t = pagos.Pago[pagos.Pago.Length - 1];

            Complementos.Pagos20.PagosPagoDoctoRelacionado[] __ = __t.DoctoRelacionado;
            

            Array.Resize(ref __, (__ == null ? 0 : __.Length) + 1);
            __[__.Length - 1] = d;
            pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado = __;
        }

        /// <summary>
        /// Adds a retention to the last related document of the last payment, creating its
        /// ImpuestosDR container on first use.
        /// </summary>
        private void AddRetencionDR(Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDRRetencionDR r)
        {
            if (pagos.Pago == null || pagos.Pago.Length == 0 || pagos.Pago[pagos.Pago.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48766));

            // Requires at least one related document on the last payment, with a non-null last
            // entry; otherwise the retention has no owner and the method throws.
            if (pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado == null || pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length == 0 || pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48847));

            // Index of the last related document. Example: with two documents, rdL is 1, and the
            // retention goes to DoctoRelacionado[1].
            int rdL = pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length - 1;
            Complementos.Pagos20.PagosPagoDoctoRelacionado __t = pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL];

            // ImpuestosDR is created lazily so the first retention or transfer has a container.
            // Later calls reuse it, so RetencionesDR and TrasladosDR end up in the same object.
            if (__t.ImpuestosDR == null)
                pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL].ImpuestosDR = new Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDR();

            Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDRRetencionDR[] __r = pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL].ImpuestosDR.RetencionesDR;
            Array.Resize(ref __r, (__r ?? new Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDRRetencionDR[] { }).Length + 1);
            __r[__r.Length - 1] = r;
            pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL].ImpuestosDR.RetencionesDR = __r;
        }

        /// <summary>
        /// Mirror of AddRetencionDR for transfers. It needs the same last payment and last related
        /// document and shares the lazily created ImpuestosDR.
        /// </summary>
        private void AddTrasladoDR(Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR t)
        {
            if (pagos.Pago == null || pagos.Pago.Length == 0 || pagos.Pago[pagos.Pago.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48766));

            if (pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado == null || pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length == 0 || pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48847));

            int rdL = pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado.Length - 1;
            Complementos.Pagos20.PagosPagoDoctoRelacionado __t = pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL];

            if (__t.ImpuestosDR == null)
                pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL].ImpuestosDR = new Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDR();

            Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR[] __r = pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL].ImpuestosDR.TrasladosDR;
            Array.Resize(ref __r, (__r ?? new Complementos.Pagos20.PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR[] { }).Length + 1);
            __r[__r.Length - 1] = t;
            pagos.Pago[pagos.Pago.Length - 1].DoctoRelacionado[rdL].ImpuestosDR.TrasladosDR = __r;

        }

        /// <summary>
        /// Adds a payment-level retention to the last Pago. Only the payment is checked, not
        /// DoctoRelacionado, so payment taxes can be added before any related document.
        /// </summary>
        private void AddRetencionP(Complementos.Pagos20.PagosPagoImpuestosPRetencionP r)
        {
            if (pagos.Pago == null || pagos.Pago.Length == 0 || pagos.Pago[pagos.Pago.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48766));

            int i = pagos.Pago.Length - 1;
            Complementos.Pagos20.PagosPagoImpuestosP __t = pagos.Pago[i].ImpuestosP;

            if (__t == null)
                pagos.Pago[i].ImpuestosP = new Complementos.Pagos20.PagosPagoImpuestosP();

            Complementos.Pagos20.PagosPagoImpuestosPRetencionP[] __r = pagos.Pago[i].ImpuestosP.RetencionesP;
            Array.Resize(ref __r, (__r ?? new Complementos.Pagos20.PagosPagoImpuestosPRetencionP[] { }).Length + 1);
            __r[__r.Length - 1] = r;
            pagos.Pago[i].ImpuestosP.RetencionesP = __r;
        }

        /// <summary>
        /// Mirror of AddRetencionP for payment-level transfers, appended to TrasladosP of the last
        /// payment.
        /// </summary>
        private void AddTrasladoP(Complementos.Pagos20.PagosPagoImpuestosPTrasladoP t)
        {
            if (pagos.Pago == null || pagos.Pago.Length == 0 || pagos.Pago[pagos.Pago.Length - 1] == null)
                throw new Exception(StringTable.GetString2(48766));

            int i = pagos.Pago.Length - 1;
            Complementos.Pagos20.PagosPagoImpuestosP __t = pagos.Pago[i].ImpuestosP;

            // ImpuestosP is created on first use and then shared by RetencionesP and TrasladosP,
            // so whichever tax is added first creates the container for both.
            if (__t == null)
                pagos.Pago[i].ImpuestosP = new Complementos.Pagos20.PagosPagoImpuestosP();

            Complementos.Pagos20.PagosPagoImpuestosPTrasladoP[] __r = pagos.Pago[i].ImpuestosP.TrasladosP;
            Array.Resize(ref __r, (__r ?? new Complementos.Pagos20.PagosPagoImpuestosPTrasladoP[] { }).Length + 1);
            __r[__r.Length - 1] = t;
            pagos.Pago[i].ImpuestosP.TrasladosP = __r;
        }
        #endregion

    }
}
