using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Xsl;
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
            // The folder is taken from the assembly file's location, so it does not depend on the
            // process working directory.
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
                // The root keeps its declaration. A nested node loses its declaration only when
                // the value equals the root's, so a node that binds the prefix to another
                // namespace keeps it. Removing an attribute does not change the element list being
                // iterated.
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
            // Every validation error is collected, not only the first.
            StringBuilder errores = new StringBuilder();
            try
            {
                // Imports are resolved beside the main schema, from the absolute path, whether
                // rutaXsd is relative or not.
                XmlResolver resolvedor = new ResolvedorLocal(Path.GetDirectoryName(Path.GetFullPath(rutaXsd)));
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = resolvedor;
                // The schema set uses its resolver for xs:import and xs:include when Add compiles
                // the schema. The reader uses its own for schemaLocation hints in the document, so
                // both need the local resolver.
                settings.Schemas.XmlResolver = resolvedor;
                settings.Schemas.Add(null, rutaXsd);
                settings.ValidationType = ValidationType.Schema;
                // Schemas named by xsi:schemaLocation in the document are also loaded, through the
                // same local resolver.
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                settings.ValidationEventHandler += (sender, e) =>
                {
                    // Warnings are not counted. Only errors make the result false.
                    if (e.Severity == XmlSeverityType.Error)
                        errores.AppendLine(e.Message);
                };

                using (XmlReader lector = XmlReader.Create(new XmlNodeReader(documento), settings))
                {
                    // Reading to the end is what drives validation, and each error arrives through
                    // the handler above.
                    while (lector.Read()) { }
                }
            }
            catch (Exception ex)
            {
                // A missing or malformed XSD becomes error text, so the method returns false
                // instead of throwing.
                errores.AppendLine(ex.Message);
            }

            // Trim drops the trailing newline of AppendLine, so an empty text means no errors.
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
            // The comparison includes the prefix, so the same element under another prefix returns
            // false.
            if (nodo == null || nodo.Name != nombreNodo)
                return false;

            // The schema is chosen by namespace URI. A namespace with no distributed XSD returns
            // false.
            string rutaXsd = ObtenerXsdDeNamespace(nodo.NamespaceURI);
            if (rutaXsd == null)
                return false;

            string error = "";
            XmlDocument documento = new XmlDocument();
            // A separate copy is validated, so the caller's node and document are not modified.
            // The error text is discarded, and only the bool reaches the caller.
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

            // Because the element's own name is passed, the name check always passes and the
            // result depends on the schema alone.
            return validateXmlNodeWithXSD(ref elemento, elemento.Name, "xmlns:" + elemento.Prefix);
        }

        /// <summary>
        /// Asigna al documento la declaración Xml con la versión y la codificación indicadas.
        /// </summary>
        public static bool AsignaDeclaracionXml(ref XmlDocument documento, string version, string codificacion)
        {
            if (documento == null || documento.DocumentElement == null)
                return false;

            XmlDeclaration declaracion = documento.CreateXmlDeclaration(version, codificacion, null);
            // XmlDocument allows a single declaration, which must come first. An existing one is
            // replaced, otherwise the new one is inserted before every other child.
            // CreateXmlDeclaration throws ArgumentException unless version is "1.0".
            if (documento.FirstChild is XmlDeclaration)
                documento.ReplaceChild(declaracion, documento.FirstChild);
            else
                documento.InsertBefore(declaracion, documento.FirstChild);
            return true;
        }

        /// <summary>
        /// Asigna al documento del elemento (del que es raíz) la declaración Xml con la versión y la codificación indicadas.
        /// </summary>
        public static bool AsignaDeclaracionXml(ref XmlElement elemento, string version, string codificacion)
        {
            XmlDocument documento = elemento == null ? null : elemento.OwnerDocument;
            // A declaration belongs to the document, so only the root element qualifies. Nested or
            // detached elements return false.
            if (documento == null || documento.DocumentElement != elemento)
                return false;

            return AsignaDeclaracionXml(ref documento, version, codificacion);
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
            // urlNS is also the serializer's default namespace, so elements without an explicit
            // namespace go in urlNS and take prefijo.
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
            // With no default namespace, the type's own Xml attributes decide the namespaces.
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
                    // Null entries and empty urls are skipped, and a null prefix means the default
                    // namespace. HashSet.Add is false for a repeated prefix, so for [(pago20, A),
                    // (pago20, B)] only pago20=A is declared.
                    if (ns != null && !string.IsNullOrEmpty(ns.UrlNS) && prefijos.Add(ns.Prefijo ?? ""))
                        xmlns.Add(ns.Prefijo ?? "", ns.UrlNS);
                }

                XmlSerializer serializer = new XmlSerializer(tipo, urlDefault);
                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.Serialize(ms, objeto, xmlns);
                    // Rewinding is needed because after Serialize the position is at the end and
                    // Load would read nothing.
                    ms.Position = 0;
                    XmlDocument documento = new XmlDocument();
                    documento.Load(ms);
                    return documento;
                }
            }
            catch (Exception ex)
            {
                // XmlSerializer wraps the real cause in an InvalidOperationException with a
                // general message, so the inner message is appended.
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
        public static string ObtenerAtributo(XmlDocument documento, string elemento, string atributo, string prefijo)
        {
            // The match is by prefixed name, so the element under another prefix is not found.
            // Only the first occurrence is read.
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

            // The first file in GetFiles order whose targetNamespace matches wins. Each call opens
            // every XSD, but reads only up to its root element.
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
                // File URIs, which include relative schemaLocation values already resolved against
                // the schema, load as they are. Any other url is mapped by file name, so an http
                // url ending in /catCFDI.xsd reads carpeta\catCFDI.xsd.
                if (!absoluteUri.IsFile)
                    absoluteUri = new Uri(Path.Combine(carpeta, Path.GetFileName(absoluteUri.AbsolutePath)));
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
        }

        /// <summary>
        /// Sella el comprobante (CFDI 4.0 o 3.3, según su Version) con el certificado de sello digital del emisor:
        /// asigna NoCertificado y Certificado, calcula la cadena original con la transformación del SAT y la firma
        /// SHA-256 con RSA usando la llave privada; el resultado, en base64, va en Sello.
        /// </summary>
        /// <param name="xml">Comprobante a sellar; no se modifica, el sellado se devuelve en ReturnXML.XML.</param>
        /// <param name="rutaCert">Ruta del certificado (.cer).</param>
        /// <param name="rutaKey">Ruta de la llave privada (.key, PKCS#8 DER cifrada).</param>
        /// <param name="pwdCert">Contraseña de la llave privada.</param>
        /// <param name="asignaFechaEmisionActual">Asigna a Fecha la fecha y hora actuales antes de sellar.</param>
        /// <param name="validaXsds">Valida el comprobante sellado contra su esquema XSD.</param>
        /// <param name="comprobante">Recibe la Fecha, NoCertificado, Certificado y Sello del comprobante sellado.</param>
        public static MiteRia.Returns.ReturnXML SellaComprobante(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.Version3_3.Comprobante comprobante)
        {
            // A null document or one without a root gives "", which falls into the
            // unsupported-version branch.
            string version = xml == null || xml.DocumentElement == null ? "" : xml.DocumentElement.GetAttribute("Version");
            int idXslt, idXsd;
            // Each version has its own cadena original transformation and schema, whose file names
            // come from StringTable by id.
            if (version == "4.0")
            {
                idXslt = 108037;
                idXsd = 16029;
            }
            else if (version == "3.3")
            {
                idXslt = 105895;
                idXsd = 12825;
            }
            else
            {
                MiteRia.Returns.ReturnXML returnXML = new MiteRia.Returns.ReturnXML();
                returnXML.errorGeneracionXML(MiteRia.Returns.ReturnXML.tipoErrorGeneracionXML.ErrorConstruccionXML, string.Format("La versión del comprobante ({0}) no se puede sellar.", version));
                return returnXML;
            }

            MiteRia.Returns.ReturnXML sellado = SellaDocumento(xml, rutaCert, rutaKey, pwdCert, asignaFechaEmisionActual, validaXsds, "Fecha", "Rfc", "NoCertificado", "Certificado", StringTable.GetString2(idXslt), StringTable.GetString2(idXsd));
            // The XML is also set when the later XSD validation fails, so comprobante receives the
            // sealed values in that case too.
            if (sellado.XML != null && comprobante != null)
            {
                XmlElement raiz = sellado.XML.DocumentElement;
                // Here Fecha must have exactly the form yyyy-MM-ddTHH:mm:ss, otherwise ParseExact
                // throws FormatException.
                comprobante.Fecha = DateTime.ParseExact(raiz.GetAttribute("Fecha"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                comprobante.NoCertificado = raiz.GetAttribute("NoCertificado");
                comprobante.Certificado = raiz.GetAttribute("Certificado");
                comprobante.Sello = raiz.GetAttribute("Sello");
            }
            return sellado;
        }

        /// <summary>
        /// Sella el documento (CFDI o Retenciones) con el certificado de sello digital del emisor: asigna el número
        /// y el contenido del certificado, calcula la cadena original con la transformación XSLT y la firma SHA-256 con RSA usando
        /// la llave privada; el resultado, en base64, va en Sello.
        /// </summary>
        /// <param name="atributoFecha">Atributo de la raíz con la fecha del documento (Fecha, FechaExp).</param>
        /// <param name="atributoRfc">Atributo del nodo Emisor con el RFC del emisor (Rfc, RfcE, RFCEmisor).</param>
        /// <param name="atributoNoCertificado">Atributo de la raíz con el número del certificado (NoCertificado, NumCert).</param>
        /// <param name="atributoCertificado">Atributo de la raíz con el certificado en base64 (Certificado, Cert).</param>
        /// <param name="archivoXslt">Archivo de la transformación de la cadena original en GetLocalPath().</param>
        /// <param name="archivoXsd">Archivo del esquema XSD en GetLocalPath().</param>
        private static MiteRia.Returns.ReturnXML SellaDocumento(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, string atributoFecha, string atributoRfc, string atributoNoCertificado, string atributoCertificado, string archivoXslt, string archivoXsd)
        {
            MiteRia.Returns.ReturnXML returnXML = new MiteRia.Returns.ReturnXML();
            MiteRia.Returns.ReturnXML.tipoErrorGeneracionXML errorSello = MiteRia.Returns.ReturnXML.tipoErrorGeneracionXML.ErrorConstruccionXML;
            try
            {
                // The clone keeps the caller's document untouched. A null xml throws here and is
                // reported as Excepcion.
                XmlDocument documento = (XmlDocument)xml.Clone();
                XmlElement raiz = documento.DocumentElement;

                using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(rutaCert))
                using (RSA llave = RSA.Create())
                {
                    try
                    {
                        // A wrong password or a key file that is not encrypted PKCS#8 DER throws
                        // CryptographicException, which is reported with its own message.
                        llave.ImportEncryptedPkcs8PrivateKey(pwdCert, File.ReadAllBytes(rutaKey), out _);
                    }
                    catch (CryptographicException ex)
                    {
                        returnXML.errorGeneracionXML(errorSello, "No fue posible abrir la llave privada con la contraseña indicada: " + ex.Message);
                        return returnXML;
                    }

                    string noCertificado = CertificateHelper.GetNoCertificado(cert);
                    using (RSA llavePublica = cert.GetRSAPublicKey())
                    {
                        // The pair matches only when the SubjectPublicKeyInfo bytes are identical.
                        // A certificate without an RSA key gives null and fails.
                        if (llavePublica == null || !llavePublica.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(llave.ExportSubjectPublicKeyInfo()))
                        {
                            returnXML.errorGeneracionXML(errorSello, string.Format("La llave privada no corresponde al certificado {0}.", noCertificado));
                            return returnXML;
                        }
                    }

                    // Fecha is set before the validity check and before the cadena original, so
                    // both use the date that is sealed. It is local time with no zone.
                    if (asignaFechaEmisionActual)
                        raiz.SetAttribute(atributoFecha, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    // Unspecified keeps the clock time as written, without conversion. A missing
                    // or malformed attribute throws and is reported as Excepcion.
                    DateTime fecha = XmlConvert.ToDateTime(raiz.GetAttribute(atributoFecha), XmlDateTimeSerializationMode.Unspecified);
                    if (!CertificateHelper.IsValidAt(cert, fecha))
                    {
                        returnXML.errorGeneracionXML(errorSello, string.Format("El certificado {0} no está vigente en la fecha del comprobante ({1:s}): vigente del {2:s} al {3:s}.", noCertificado, fecha, cert.NotBefore, cert.NotAfter));
                        return returnXML;
                    }

                    // Emisor is searched in the root's namespace. The indexer of an empty
                    // XmlNodeList returns null, which leads to an empty RFC.
                    XmlElement emisor = (XmlElement)documento.GetElementsByTagName("Emisor", raiz.NamespaceURI)[0];
                    string rfcEmisor = emisor == null ? "" : emisor.GetAttribute(atributoRfc);
                    string rfcCertificado = "";
                    if (!CertificateHelper.CheckRfc(cert, rfcEmisor, ref rfcCertificado))
                    {
                        returnXML.errorGeneracionXML(errorSello, string.Format("El RFC del emisor ({0}) no corresponde al del certificado {1} ({2}).", rfcEmisor, noCertificado, rfcCertificado));
                        return returnXML;
                    }

                    // These are set before the transformation, so the cadena original comes from
                    // the document as it is delivered.
                    raiz.SetAttribute(atributoNoCertificado, noCertificado);
                    raiz.SetAttribute(atributoCertificado, Convert.ToBase64String(cert.RawData));

                    string error = "";
                    string cadenaOriginal = ObtenerCadenaOriginal(ref error, documento, Path.Combine(GetLocalPath(), archivoXslt));
                    // "|||" is what the transformation gives for a document it does not recognize,
                    // and "" is what an error gives; both stop the sealing.
                    if (cadenaOriginal == "" || cadenaOriginal == "|||")
                    {
                        returnXML.errorGeneracionXML(errorSello, "No fue posible obtener la cadena original del comprobante. " + error);
                        return returnXML;
                    }

                    // Sello is the last change to the document, and any later edit to the signed
                    // attributes invalidates it. The scheme is UTF-8 bytes, SHA-256 and PKCS#1
                    // v1.5, the same one VerificaSello checks.
                    raiz.SetAttribute("Sello", Convert.ToBase64String(llave.SignData(Encoding.UTF8.GetBytes(cadenaOriginal), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

                    // The sealed document is returned even when the XSD validation below fails,
                    // together with the XSD error.
                    returnXML.XML = documento;
                    returnXML.IsXMLCreated = true;

                    if (validaXsds && !ValidateSchema(documento, ref error, Path.Combine(GetLocalPath(), archivoXsd)))
                        returnXML.errorGeneracionXML(MiteRia.Returns.ReturnXML.tipoErrorGeneracionXML.ErrorValidacionXSD, "El comprobante sellado no es válido contra el esquema XSD: " + error);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable certificate or a bad date, becomes an
                // Excepcion error with its message.
                returnXML.errorGeneracionXML(MiteRia.Returns.ReturnXML.tipoErrorGeneracionXML.Excepcion, ex.Message);
            }
            return returnXML;
        }

        /// <summary>
        /// Cadena original del documento: el resultado de aplicarle la transformación XSLT del SAT.
        /// Un documento que la transformación no reconoce da |||; un error, cadena vacía y su texto en error.
        /// </summary>
        /// <param name="error">Texto del error cuando no se pudo aplicar la transformación.</param>
        /// <param name="documento">Documento Xml.</param>
        /// <param name="rutaXslt">Ruta de la transformación XSLT de la cadena original.</param>
        public static string ObtenerCadenaOriginal(ref string error, XmlDocument documento, string rutaXslt)
        {
            try
            {
                // The XSLT is loaded and compiled on every call.
                XslCompiledTransform transformacion = new XslCompiledTransform();
                transformacion.Load(rutaXslt);
                using (StringWriter salida = new StringWriter())
                {
                    transformacion.Transform(documento, null, salida);
                    return salida.ToString();
                }
            }
            catch (Exception ex)
            {
                // A failed load or transform returns "" with the reason in error, which is the
                // convention that SellaDocumento checks.
                error = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Cadena original del complemento de certificación digital del SAT (TimbreFiscalDigital 1.1).
        /// </summary>
        /// <param name="timbre">Nodo tfd:TimbreFiscalDigital.</param>
        /// <param name="error">Texto del error cuando no se pudo obtener.</param>
        public static string ObtenerCadenaOriginal(XmlNode timbre, ref string error)
        {
            if (timbre == null)
            {
                error = "El documento no tiene el nodo TimbreFiscalDigital.";
                return "";
            }

            XmlDocument documento = new XmlDocument();
            // The deep import leaves the source intact. The timbre becomes the root of its own
            // document, so the transformation sees it at the top level wherever it was in the
            // comprobante.
            documento.AppendChild(documento.ImportNode(timbre, true));
            return ObtenerCadenaOriginal(ref error, documento, Path.Combine(GetLocalPath(), "cadenaoriginal_TFD_1_1.xslt"));
        }

        /// <summary>
        /// Indica si el sello (base64) es la firma SHA-256 con RSA de la cadena original hecha con la llave del certificado (base64 DER).
        /// </summary>
        public static bool VerificaSello(string sello, string cadenaOriginal, string certificado)
        {
            try
            {
                // Bad base64, an unreadable certificate or any other failure returns false, so
                // false does not tell a wrong signature from malformed input.
                using (X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificado)))
                using (RSA llavePublica = cert.GetRSAPublicKey())
                {
                    return llavePublica != null && llavePublica.VerifyData(Encoding.UTF8.GetBytes(cadenaOriginal), Convert.FromBase64String(sello), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deja en el comprobante timbrado la declaración Xml de los documentos que se generan (versión 1.0, UTF-8),
        /// en lugar de la que trae del PAC (standalone="no").
        /// </summary>
        public static void NormalizaDeclaracionXml(ref XmlDocument documento)
        {
            // An existing declaration is replaced instead of a second one being added. A document
            // without a root is left as it is, because the result is ignored.
            AsignaDeclaracionXml(ref documento, Constantes.XmlVersion, Constantes.XmlEncoding);
        }

        /// <summary>
        /// Sella el comprobante de Retenciones 1.0 con el certificado de sello digital del emisor, como SellaComprobante el CFDI.
        /// </summary>
        /// <param name="retenciones">Recibe la FechaExp, NumCert, Cert y Sello del comprobante sellado.</param>
        public static MiteRia.Returns.ReturnXML sellaRetencion(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.ClasesRetenciones.Retenciones retenciones)
        {
            // Retenciones 1.0 names its attributes FechaExp, RFCEmisor, NumCert and Cert.
            MiteRia.Returns.ReturnXML sellado = SellaDocumento(xml, rutaCert, rutaKey, pwdCert, asignaFechaEmisionActual, validaXsds, "FechaExp", "RFCEmisor", "NumCert", "Cert", StringTable.GetString2(109512), "RetencionPagoV1.xsd");
            if (sellado.XML != null && retenciones != null)
            {
                XmlElement raiz = sellado.XML.DocumentElement;
                // XmlConvert with RoundtripKind accepts and keeps a zone suffix, unlike the exact
                // format required for 2.0 below.
                retenciones.FechaExp = XmlConvert.ToDateTime(raiz.GetAttribute("FechaExp"), XmlDateTimeSerializationMode.RoundtripKind);
                retenciones.NumCert = raiz.GetAttribute("NumCert");
                retenciones.Cert = raiz.GetAttribute("Cert");
                retenciones.Sello = raiz.GetAttribute("Sello");
            }
            return sellado;
        }

        /// <summary>
        /// Sella el comprobante de Retenciones 2.0 con el certificado de sello digital del emisor, como SellaComprobante el CFDI.
        /// </summary>
        /// <param name="retenciones">Recibe la FechaExp, NoCertificado, Certificado y Sello del comprobante sellado.</param>
        public static MiteRia.Returns.ReturnXML sellaRetencion20(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref MiteRia.ClasesRetenciones.Ver20.Retenciones retenciones)
        {
            MiteRia.Returns.ReturnXML sellado = SellaDocumento(xml, rutaCert, rutaKey, pwdCert, asignaFechaEmisionActual, validaXsds, "FechaExp", "RfcE", "NoCertificado", "Certificado", StringTable.GetString2(108662), "RetencionesPagos20.xsd");
            if (sellado.XML != null && retenciones != null)
            {
                XmlElement raiz = sellado.XML.DocumentElement;
                // FechaExp must have exactly the form yyyy-MM-ddTHH:mm:ss, otherwise ParseExact
                // throws FormatException.
                retenciones.FechaExp = DateTime.ParseExact(raiz.GetAttribute("FechaExp"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                retenciones.NoCertificado = raiz.GetAttribute("NoCertificado");
                retenciones.Certificado = raiz.GetAttribute("Certificado");
                retenciones.Sello = raiz.GetAttribute("Sello");
            }
            return sellado;
        }
    }
}
