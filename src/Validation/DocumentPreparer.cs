using System;
using System.Xml;

namespace Validation
{
    /// <summary>
    /// Prepara los comprobantes (CFDI o retenciones) que se envían al PAC y completa los que regresan timbrados.
    /// </summary>
    internal static class DocumentPreparer
    {
        /// <summary>
        /// Antes de comprimir el comprobante para el PAC: indica si ya lleva su sello (atributo Sello de la raíz, no vacío).
        /// </summary>
        /// <param name="documento">Comprobante a enviar.</param>
        /// <param name="selloAgregado">Se pone en true cuando el comprobante ya lleva su sello.</param>
        /// <param name="esRetencion">El comprobante es un documento de retenciones.</param>
        public static void RevisaSello(ref XmlDocument documento, ref bool selloAgregado, bool esRetencion)
        {
            // selloAgregado becomes true only for a non-empty Sello on the root. A missing
            // attribute reads as empty, and a document without a root gives false.
            selloAgregado = documento.DocumentElement != null && documento.DocumentElement.GetAttribute("Sello").Length > 0;
        }

        /// <summary>
        /// Después del timbrado, cuando no se sabía que el comprobante llevara su sello: le agrega el sello que certificó el PAC,
        /// el SelloCFD del timbre (selloCFD en el TimbreFiscalDigital 1.0 de las retenciones).
        /// </summary>
        /// <param name="documento">Comprobante timbrado.</param>
        /// <param name="esRetencion">El comprobante es un documento de retenciones.</param>
        public static void AgregaSelloDelTimbre(ref XmlDocument documento, bool esRetencion)
        {
            XmlElement timbre = documento.GetElementsByTagName("tfd:TimbreFiscalDigital")[0] as XmlElement;
            // The timbre is matched by its qualified name, so a timbre under another prefix is not
            // found. A document without one, or whose root already has a seal, is left unchanged.
            if (timbre == null || documento.DocumentElement.GetAttribute("Sello").Length > 0)
                return;
            // If neither seal attribute exists on the timbre, Sello is set to an empty string.
            documento.DocumentElement.SetAttribute("Sello", timbre.GetAttribute(esRetencion && !timbre.HasAttribute("SelloCFD") ? "selloCFD" : "SelloCFD"));
        }
    }
}
