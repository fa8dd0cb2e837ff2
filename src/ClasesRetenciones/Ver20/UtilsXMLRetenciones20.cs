using System;
using System.Collections.Generic;
using System.Xml;
using MiteRia.Returns;
using MiteRia.Utils;
using MiteRia.ValidacionesRetenciones;
using Validation;

namespace MiteRia.ClasesRetenciones.Ver20
{
    /// <summary>
    /// Mutates the comprobante it receives: its decimal amounts are rescaled before serialization,
    /// and the caller sees the change.
    /// </summary>
    internal sealed class UtilsXMLRetenciones20
    {
        /// <summary>
        /// Serializa el comprobante de Retenciones 2.0, lo valida contra el esquema XSD y, si se pide, contra las reglas del SAT (ValidaRetenciones20).
        /// </summary>
        /// <param name="archivoXsd">Ruta del esquema XSD de Retenciones 2.0.</param>
        /// <param name="connString">Cadena de conexión a los catálogos del SAT.</param>
        /// <param name="tipoRedondeo">Tipo de redondeo.</param>
        /// <param name="comprobante">Comprobante de Retenciones 2.0.</param>
        /// <param name="lsNamespaces">Namespaces que se declaran en la raíz.</param>
        /// <param name="aplicaValidacionesMatrizSat">Aplica las reglas del SAT al comprobante.</param>
        public ReturnXML generaXml(string archivoXsd, string connString, MidpointRounding tipoRedondeo, Retenciones comprobante, List<namespaces> lsNamespaces, bool aplicaValidacionesMatrizSat)
        {
            ReturnXML lReturnXML = new ReturnXML();
            string lError = "";

            // Los importes se escriben con dos decimales al menos, como los expresa el SAT.
            RetencionesTotales lTotales = comprobante.Totales;
            // Adding 0.00m raises the decimal scale to at least two without changing the value.
            // For example, 1500m becomes 1500.00m and 12.345m stays 12.345m.
            lTotales.MontoTotOperacion += 0.00m;
            lTotales.MontoTotGrav += 0.00m;
            lTotales.MontoTotExent += 0.00m;
            lTotales.MontoTotRet += 0.00m;
            // These two are padded even when their Specified flag is false; in that case they are
            // still left out of the XML.
            lTotales.UtilidadBimestral += 0.00m;
            lTotales.ISRCorrespondiente += 0.00m;
            if (lTotales.ImpRetenidos != null)
                foreach (RetencionesTotalesImpRetenidos imp in lTotales.ImpRetenidos)
                {
                    imp.BaseRet += 0.00m;
                    imp.MontoRet += 0.00m;
                }

            // Namespace declarations follow the order of lsNamespaces.
            XmlDocument lDocumento = XmlHelper.SerializaAXML(comprobante, lsNamespaces.ToArray(), typeof(Retenciones), ref lError);
            if (lDocumento == null)
            {
                lReturnXML.ErrorDetalle = lError;
                lReturnXML.IsXMLCreated = false;
                return lReturnXML;
            }

            XmlHelper.AsignaDeclaracionXml(ref lDocumento, Constantes.XmlVersion, Constantes.XmlEncoding);
            lReturnXML.XML = lDocumento;
            // The XML is kept in the result even when a later check fails. Only IsXMLCreated and
            // ErrorDetalle report the failure.
            lReturnXML.IsXMLCreated = true;

            // Valida el documento obtenido contra el xsd del sat
            lError = "";
            if (!XmlHelper.ValidateSchema(lDocumento, ref lError, archivoXsd))
            {
                lReturnXML.ErrorDetalle = StringTable.GetString2(13774) + lError;
                lReturnXML.IsXMLCreated = false;
                return lReturnXML;
            }

            if (!aplicaValidacionesMatrizSat)
                return lReturnXML;

            // Validamos las reglas del sat para los comprobantes de retenciones 2.0
            lError = "";
            // A rule failure does not stop here. The plataformas check below still runs and
            // appends its errors to the same ErrorDetalle.
            ValidaRetenciones20 lValidador = new ValidaRetenciones20(lDocumento, connString);
            if (!lValidador.esComprobanteRetencion20ValidoReglasSAT(ref lError))
            {
                lReturnXML.ErrorDetalle = lReturnXML.ErrorDetalle + "\r\nNo se cumplieron las siguientes reglas: \r\n" + lError;
                lReturnXML.IsXMLCreated = false;
            }

            // Con el complemento de servicios de plataformas tecnológicas, sus reglas (PlataformasTecnologicasValidator)
            if (lDocumento.GetElementsByTagName(StringTable.GetString2(138274), StringTable.GetString2(63514)).Count > 0)
            {
                lError = "";
                PlataformasTecnologicasValidator lValidadorPlataformas = new PlataformasTecnologicasValidator(lDocumento, connString, tipoRedondeo);
                if (!lValidadorPlataformas.Validate(ref lError))
                {
                    lReturnXML.ErrorDetalle = lReturnXML.ErrorDetalle + "\r\nNo se cumplieron las siguientes reglas: \r\n" + lError;
                    lReturnXML.IsXMLCreated = false;
                }
            }

            return lReturnXML;
        }
    }
}
