using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using MiteRia.Utils;

namespace Validation
{
    /// <summary>
    /// Utilerías para construir, normalizar y validar los documentos Xml.
    /// </summary>
    internal static class XmlHelper
    {
        /// <summary>
        /// Carpeta de los recursos (XSD, XSLT) que se distribuyen junto al ensamblado.
        /// </summary>
        public static string GetLocalPath()
        {
            return Path.Combine(Path.GetDirectoryName(typeof(XmlHelper).Assembly.Location), "Resources");
        }

        /// <summary>
        /// Quita de cada nodo nombreNodo la declaración de namespace atributoXmlns cuando la raíz ya la declara igual.
        /// </summary>
        /// <param name="documento">Documento Xml.</param>
        /// <param name="nombreNodo">Nombre con prefijo del nodo, p. ej. pago20:Pagos.</param>
        /// <param name="atributoXmlns">Declaración del namespace, p. ej. xmlns:pago20.</param>
        public static void NormalizeNode(ref XmlDocument documento, string nombreNodo, string atributoXmlns)
        {
            XmlElement raiz = documento.DocumentElement;
            foreach (XmlElement nodo in documento.GetElementsByTagName(nombreNodo))
            {
                if (nodo != raiz && nodo.HasAttribute(atributoXmlns) && raiz.GetAttribute(atributoXmlns) == nodo.GetAttribute(atributoXmlns))
                    nodo.RemoveAttribute(atributoXmlns);
            }
        }

        /// <summary>
        /// Valida el documento contra el esquema XSD. Los esquemas que importa o que nombra su xsi:schemaLocation
        /// se buscan, por nombre de archivo, en la carpeta del esquema.
        /// </summary>
        /// <param name="documento">Documento Xml.</param>
        /// <param name="error">Texto de los errores de validación.</param>
        /// <param name="rutaXsd">Ruta del esquema XSD.</param>
        public static bool ValidateSchema(XmlDocument documento, ref string error, string rutaXsd)
        {
            StringBuilder errores = new StringBuilder();
            try
            {
                XmlResolver resolvedor = new ResolvedorLocal(Path.GetDirectoryName(Path.GetFullPath(rutaXsd)));
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = resolvedor;
                settings.Schemas.XmlResolver = resolvedor;
                settings.Schemas.Add(null, rutaXsd);
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                settings.ValidationEventHandler += (sender, e) =>
                {
                    if (e.Severity == XmlSeverityType.Error)
                        errores.AppendLine(e.Message);
                };

                using (XmlReader lector = XmlReader.Create(new XmlNodeReader(documento), settings))
                {
                    while (lector.Read()) { }
                }
            }
            catch (Exception ex)
            {
                errores.AppendLine(ex.Message);
            }

            error = errores.ToString().Trim();
            return error.Length == 0;
        }

        /// <summary>
        /// Valida el nodo de un complemento contra el esquema XSD de su namespace que se distribuye en GetLocalPath().
        /// </summary>
        /// <param name="nodo">Nodo del complemento.</param>
        /// <param name="nombreNodo">Nombre con prefijo que debe tener el nodo, p. ej. pago20:Pagos.</param>
        /// <param name="atributoXmlns">Declaración del namespace en el nodo, p. ej. xmlns:pago20.</param>
        public static bool validateXmlNodeWithXSD(ref XmlElement nodo, string nombreNodo, string atributoXmlns)
        {
            if (nodo == null || nodo.Name != nombreNodo)
                return false;

            string rutaXsd = ObtenerXsdDeNamespace(nodo.GetAttribute(atributoXmlns));
            if (rutaXsd == null)
                return false;

            string error = "";
            XmlDocument documento = new XmlDocument();
            documento.LoadXml(nodo.OuterXml);
            return ValidateSchema(documento, ref error, rutaXsd);
        }

        /// <summary>
        /// Indica si el elemento pertenece al namespace del servicio del SAT y es válido contra su esquema XSD.
        /// </summary>
        /// <param name="elemento">Elemento del complemento.</param>
        /// <param name="urlNS">Namespace del servicio (TablasRef.ServiciosSAT).</param>
        /// <param name="fechaPublicacion">Fecha de publicación del esquema.</param>
        public static bool EsArchivoXMLValido(ref XmlElement elemento, string urlNS, string fechaPublicacion)
        {
            if (elemento == null || elemento.NamespaceURI != urlNS)
                return false;

            return validateXmlNodeWithXSD(ref elemento, elemento.Name, "xmlns:" + elemento.Prefix);
        }

        /// <summary>
        /// Asigna al documento la declaración Xml con la versión y la codificación indicadas.
        /// </summary>
        public static bool ValidarDocumentoXSD(ref XmlDocument documento, string version, string codificacion)
        {
            if (documento == null || documento.DocumentElement == null)
                return false;

            XmlDeclaration declaracion = documento.CreateXmlDeclaration(version, codificacion, null);
            if (documento.FirstChild is XmlDeclaration)
                documento.ReplaceChild(declaracion, documento.FirstChild);
            else
                documento.InsertBefore(declaracion, documento.FirstChild);
            return true;
        }

        /// <summary>
        /// Asigna al documento del elemento (del que es raíz) la declaración Xml con la versión y la codificación indicadas.
        /// </summary>
        public static bool ValidarDocumentoXSD(ref XmlElement elemento, string version, string codificacion)
        {
            XmlDocument documento = elemento == null ? null : elemento.OwnerDocument;
            if (documento == null || documento.DocumentElement != elemento)
                return false;

            return ValidarDocumentoXSD(ref documento, version, codificacion);
        }

        /// <summary>
        /// Serializa el objeto de un complemento como elemento con el prefijo ligado al namespace, p. ej.
        /// pago20:Pagos xmlns:pago20="http://www.sat.gob.mx/Pagos20".
        /// </summary>
        /// <param name="objeto">Objeto a serializar.</param>
        /// <param name="prefijo">Prefijo del namespace.</param>
        /// <param name="urlNS">Namespace del complemento.</param>
        /// <param name="tipo">Tipo del objeto.</param>
        /// <param name="error">Texto del error cuando no se pudo serializar.</param>
        public static XmlElement CreaComplementoXmlFromObject(object objeto, string prefijo, string urlNS, Type tipo, ref string error)
        {
            XmlDocument documento = Serializa(objeto, new namespaces[] { new namespaces(prefijo, urlNS, "") }, tipo, urlNS, ref error);
            return documento == null ? null : documento.DocumentElement;
        }

        /// <summary>
        /// Serializa el objeto como documento Xml, con los prefijos de los namespaces indicados declarados en la raíz.
        /// </summary>
        /// <param name="objeto">Objeto a serializar.</param>
        /// <param name="namespaces">Namespaces: prefijo y url; cada prefijo se declara una sola vez (el primero).</param>
        /// <param name="tipo">Tipo del objeto.</param>
        /// <param name="error">Texto del error cuando no se pudo serializar.</param>
        public static XmlDocument SerializaAXML(object objeto, namespaces[] namespaces, Type tipo, ref string error)
        {
            return Serializa(objeto, namespaces, tipo, null, ref error);
        }

        private static XmlDocument Serializa(object objeto, namespaces[] namespaces, Type tipo, string urlDefault, ref string error)
        {
            try
            {
                XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces();
                HashSet<string> prefijos = new HashSet<string>();
                foreach (namespaces ns in namespaces)
                {
                    if (ns != null && !string.IsNullOrEmpty(ns.UrlNS) && prefijos.Add(ns.Prefijo ?? ""))
                        xmlns.Add(ns.Prefijo ?? "", ns.UrlNS);
                }

                XmlSerializer serializer = new XmlSerializer(tipo, urlDefault);
                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.Serialize(ms, objeto, xmlns);
                    ms.Position = 0;
                    XmlDocument documento = new XmlDocument();
                    documento.Load(ms);
                    return documento;
                }
            }
            catch (Exception ex)
            {
                error = ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
                return null;
            }
        }

        /// <summary>
        /// Valor del atributo del primer elemento prefijo:elemento del documento; null si no existe.
        /// </summary>
        /// <param name="documento">Documento Xml.</param>
        /// <param name="elemento">Nombre local del elemento, p. ej. TimbreFiscalDigital.</param>
        /// <param name="atributo">Nombre del atributo, p. ej. UUID.</param>
        /// <param name="prefijo">Prefijo del elemento, p. ej. tfd.</param>
        public static string c90e5dbccc6fde2ed505cf081f2e58c36(XmlDocument documento, string elemento, string atributo, string prefijo)
        {
            XmlNodeList nodos = documento.GetElementsByTagName(prefijo + ":" + elemento);
            if (nodos.Count == 0 || nodos[0].Attributes[atributo] == null)
                return null;
            return nodos[0].Attributes[atributo].Value;
        }

        /// <summary>
        /// Ruta del esquema XSD de GetLocalPath() cuyo targetNamespace es urlNS; null si no se distribuye.
        /// </summary>
        private static string ObtenerXsdDeNamespace(string urlNS)
        {
            if (string.IsNullOrEmpty(urlNS) || !Directory.Exists(GetLocalPath()))
                return null;

            foreach (string rutaXsd in Directory.GetFiles(GetLocalPath(), "*.xsd"))
            {
                using (XmlReader lector = XmlReader.Create(rutaXsd))
                {
                    if (lector.MoveToContent() == XmlNodeType.Element && lector.GetAttribute("targetNamespace") == urlNS)
                        return rutaXsd;
                }
            }
            return null;
        }

        /// <summary>
        /// Resuelve los esquemas importados o nombrados por url con el archivo del mismo nombre en la carpeta local:
        /// la validación nunca sale a la red.
        /// </summary>
        private sealed class ResolvedorLocal : XmlUrlResolver
        {
            private readonly string carpeta;

            public ResolvedorLocal(string carpeta)
            {
                this.carpeta = carpeta;
            }

            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                if (!absoluteUri.IsFile)
                    absoluteUri = new Uri(Path.Combine(carpeta, Path.GetFileName(absoluteUri.AbsolutePath)));
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
        }

        public static MiteRia.Returns.ReturnXML CheckXmlDocument(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.Version3_3.Comprobante comprobante)
        {
            throw new NotImplementedException("Job: seal a CFDI 4.0 with the issuer's CSD (CFDI40.sellaComprobante)");
        }

        public static MiteRia.Returns.ReturnXML ProcessXmlDocument(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.Version3_3.Comprobante comprobante)
        {
            throw new NotImplementedException("Job: seal a CFDI 4.0 with the issuer's CSD (CFDI40.sellaComprobante)");
        }

        public static string cdbdd5ba6d3b0e06f683baa4b8f9283d1(ref string error, XmlDocument documento, string rutaXslt)
        {
            throw new NotImplementedException("Job: seal a CFDI 4.0 with the issuer's CSD (CFDI40.sellaComprobante)");
        }

        public static string cdbdd5ba6d3b0e06f683baa4b8f9283d1(XmlNode timbre, ref string error)
        {
            throw new NotImplementedException("Job: seal a CFDI 4.0 with the issuer's CSD (CFDI40.sellaComprobante)");
        }

        public static bool c015d1e8ed5467ff3b0ba5d74240bd077(string sello, string cadenaOriginal, string certificado)
        {
            throw new NotImplementedException("Job: seal a CFDI 4.0 with the issuer's CSD (CFDI40.sellaComprobante)");
        }

        public static bool c50178509444adca8eb5a325848859f33(string sello, string cadenaOriginal, string certificado)
        {
            throw new NotImplementedException("Job: seal a CFDI 4.0 with the issuer's CSD (CFDI40.sellaComprobante)");
        }

        /// <summary>
        /// Deja en el comprobante timbrado la declaración Xml de los documentos que se generan (versión 1.0, UTF-8),
        /// en lugar de la que trae del PAC (standalone="no").
        /// </summary>
        public static void c6eef7a979c8127ff64be3f6e0cdf5c75(ref XmlDocument documento)
        {
            ValidarDocumentoXSD(ref documento, Constantes.XmlVersion, Constantes.XmlEncoding);
        }

        public static MiteRia.Returns.ReturnXML sellaRetencion(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.ClasesRetenciones.Retenciones retenciones)
        {
            throw new NotImplementedException("Jobs: Retenciones 1.0 with the Plataformas Tecnológicas complement (TaxReportValidator), seal, and stamp a Retenciones document");
        }

        public static MiteRia.Returns.ReturnXML sellaRetencion20(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.ClasesRetenciones.Ver20.Retenciones retenciones)
        {
            throw new NotImplementedException("Job: Retenciones 2.0 — build, generate with the SAT rules, seal; and ValidaRetenciones20");
        }
    }
}
