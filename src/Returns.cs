using System.Xml;

namespace MiteRia.Returns
{
    /// <summary>
    /// Resultado de la generación (o del sellado) de un XML.
    /// </summary>
    public sealed class ReturnXML
    {
        /// <summary>
        /// The member name becomes the prefix of ErrorDetalle, so renaming a member changes the
        /// reported text.
        /// </summary>
        public enum tipoErrorGeneracionXML { ErrorConstruccionXML, ErrorValidacionXSD, ErrorValidacionReglasSAT, Excepcion }

        public XmlDocument XML { get; set; }
        public bool IsXMLCreated { get; set; }
        public string ErrorDetalle { get; set; }

        /// <summary>
        /// Acción: Marca el XML como no creado y deja en ErrorDetalle el tipo de error con su detalle.
        /// </summary>
        public void errorGeneracionXML(tipoErrorGeneracionXML tipoError, string detalle)
        {
            // XML is left untouched, so callers must check IsXMLCreated rather than XML being
            // null.
            IsXMLCreated = false;
            // For example, (ErrorValidacionXSD, "x") gives "ErrorValidacionXSD: x".
            ErrorDetalle = tipoError.ToString() + ": " + detalle;
        }
    }

    /// <summary>
    /// Resultado del timbrado (o de su recuperación) de un comprobante.
    /// </summary>
    public sealed class ReturnTimbre
    {
        public bool IsTimbrado { get; set; }
        public string CodigoError { get; set; }
        public string ErrorDetalle { get; set; }
        public XmlDocument Xml { get; set; }
        public XmlNode NodoTimbre { get; set; }
        public MiteRia.Timbre11.TimbreBE Timbre { get; set; }
        /// <summary>
        /// Código QR (CBB) del comprobante timbrado, imagen PNG.
        /// </summary>
        public byte[] Cbb { get; set; }
        public bool EsFacturaGlobalDepositada { get; set; }
        public long IdPeticionFacturaGlobal { get; set; }
        public int FoliosConsumidosFacturaGlobal { get; set; }
    }

    /// <summary>
    /// Resultado de la generación del nodo de un complemento.
    /// </summary>
    public sealed class ReturnXmlComplemento
    {
        public XmlElement XMLComplemento { get; set; }
        public bool IsXmlComplementoCreated { get; set; }
        public string ErrorDetalle { get; set; }
    }
}
