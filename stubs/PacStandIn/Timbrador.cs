// Suplente (stand-in) del servicio web del PAC BRALADOR, para pruebas en 127.0.0.1: no es el PAC.
// El trabajo del PAC: revisa que el comprobante venga sellado (el Sello verifica con su Certificado sobre la cadena
// original, con las hojas XSLT de la biblioteca), le asigna UUID y FechaTimbrado, arma el TimbreFiscalDigital
// firmado con la llave propia del suplente, lo agrega en el Complemento y recuerda el timbre por el hash de la cadena.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Xsl;

namespace PacStandIn
{
    internal sealed class Timbrador
    {
        private const string Encabezado = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>";
        private const string NsTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
        private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";
        private const string NsRetenciones10 = "http://www.sat.gob.mx/esquemas/retencionpago/1";
        /// <summary>
        /// Every TimbreFiscalDigital 1.1 made here carries this same fixed RfcProvCertif. In the
        /// SAT's TimbreFiscalDigital, this attribute holds the RFC of the PAC that certified the
        /// comprobante.
        /// </summary>
        private const string RfcProvCertif = "AAA010101AAA";
        private const string FacturaGlobalRecibida = "La factura global se recibió para su procesamiento";

        private readonly RSA llave = RSA.Create(2048);
        private readonly string noCertificadoSat;
        private readonly ConcurrentDictionary<string, XslCompiledTransform> hojas = new ConcurrentDictionary<string, XslCompiledTransform>();
        private readonly ConcurrentDictionary<string, string> timbres = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<long, string> facturasGlobales = new ConcurrentDictionary<long, string>();
        private long ultimaPeticion;

        public Timbrador()
        {
            // Certificado propio, autofirmado; su número de serie lleva en ASCII los 20 dígitos del NoCertificadoSAT.
            string lcSerie = "30001000000" + RandomNumberGenerator.GetInt32(100000000, 1000000000);
            CertificateRequest lcSolicitud = new CertificateRequest("CN=Suplente del PAC BRALADOR", llave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (X509Certificate2 lcCertificado = lcSolicitud.Create(lcSolicitud.SubjectName, X509SignatureGenerator.CreateForRSA(llave, RSASignaturePadding.Pkcs1),
                DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(4), Encoding.ASCII.GetBytes(lcSerie)))
            {
                // NoCertificadoSAT comes from the serial drawn at random in the constructor, so it
                // changes with each Timbrador instance. In the SAT's TimbreFiscalDigital, it names
                // the SAT certificate whose key produces SelloSAT.
                noCertificadoSat = Encoding.ASCII.GetString(Convert.FromHexString(lcCertificado.SerialNumber));
            }
        }

        /// <summary>
        /// getCFDI / getRetencion: el comprobante timbrado, comprimido en zip.
        /// </summary>
        public byte[] Timbrar(byte[] archivo, bool esRetencion)
        {
            string lcTimbre;
            return Comprimir(Timbrar(Descomprimir(archivo), esRetencion, out lcTimbre));
        }

        /// <summary>
        /// getCFDIProcesa: timbra la factura global y la guarda con un número de petición nuevo.
        /// </summary>
        public string[] DepositarFacturaGlobal(byte[] archivo)
        {
            string lcTimbre;
            Timbrar(Descomprimir(archivo), false, out lcTimbre);
            long lcPeticion = Interlocked.Increment(ref ultimaPeticion);
            facturasGlobales[lcPeticion] = lcTimbre;
            return new string[] { FacturaGlobalRecibida, lcPeticion.ToString(CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// getXMLProceso: el timbre de la factura global de la petición y los folios que consumió (vacío y 0 si no hay).
        /// </summary>
        public string[] ResultadoFacturaGlobal(long peticion)
        {
            string lcTimbre;
            if (!facturasGlobales.TryGetValue(peticion, out lcTimbre))
                return new string[] { "", "0" };
            return new string[] { Encabezado + lcTimbre, "1" };
        }

        /// <summary>
        /// getXML / getTimbrePorHash: el timbre del comprobante cuya cadena original tiene ese SHA-256 (vacío si no se timbró).
        /// </summary>
        public string TimbrePorHash(string hash)
        {
            string lcTimbre;
            return timbres.TryGetValue(hash ?? "", out lcTimbre) ? Encabezado + lcTimbre : "";
        }

        private string Timbrar(XmlDocument documento, bool esRetencion, out string timbre)
        {
            XmlElement lcRaiz = documento.DocumentElement;
            string lcHoja;
            string lcAtributoCertificado = "Certificado";
            switch (esRetencion + "|" + lcRaiz.NamespaceURI + "|" + lcRaiz.LocalName)
            {
                case "False|http://www.sat.gob.mx/cfd/4|Comprobante":
                    lcHoja = "cadenaoriginal_cfdi_4_0_sat.xslt";
                    break;
                case "False|http://www.sat.gob.mx/cfd/3|Comprobante":
                    lcHoja = "cadenaoriginal_cfdi_3_3_sat.xslt";
                    break;
                case "True|" + NsRetenciones10 + "|Retenciones":
                    lcHoja = "cadenaoriginal_retenciones_10_sat.xslt";
                    lcAtributoCertificado = "Cert";
                    break;
                case "True|http://www.sat.gob.mx/esquemas/retencionpago/2|Retenciones":
                    lcHoja = "cadenaoriginal_retenciones_20_sat.xslt";
                    break;
                default:
                    throw new FallaPac("301", "XML mal formado", esRetencion ? "El documento no es un comprobante de retenciones." : "El documento no es un CFDI 3.3 o 4.0.");
            }

            if (documento.GetElementsByTagName("TimbreFiscalDigital", NsTfd).Count > 0)
                throw new FallaPac("307", "El CFDI contiene un timbre previo", "El comprobante ya trae un TimbreFiscalDigital.");

            string lcSello = lcRaiz.GetAttribute("Sello");
            string lcCadena = CadenaOriginal(documento, lcHoja);
            if (!SelloVerifica(lcSello, lcRaiz.GetAttribute(lcAtributoCertificado), lcCadena))
                throw new FallaPac("302", "Sello mal formado o inválido", "El Sello del comprobante no corresponde a su cadena original con el certificado del atributo " + lcAtributoCertificado + ".");

            string lcHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lcCadena))).ToLowerInvariant();
            if (timbres.ContainsKey(lcHash))
                throw new FallaPac("307", "El CFDI contiene un timbre previo", "El comprobante ya fue timbrado; su timbre se recupera por el hash de su cadena original.");

            // Retenciones 1.0 lleva el TimbreFiscalDigital 1.0 (atributos en minúsculas); los demás, el 1.1.
            bool lcTfd10 = lcRaiz.NamespaceURI == NsRetenciones10;
            string lcUuid = Guid.NewGuid().ToString().ToUpperInvariant();
            string lcFecha = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            string[] lcNombres = lcTfd10 ? new string[] { "version", "UUID", "FechaTimbrado", "selloCFD", "noCertificadoSAT" }
                : new string[] { "Version", "UUID", "FechaTimbrado", "RfcProvCertif", "SelloCFD", "NoCertificadoSAT" };
            string[] lcValores = lcTfd10 ? new string[] { "1.0", lcUuid, lcFecha, lcSello, noCertificadoSat }
                : new string[] { "1.1", lcUuid, lcFecha, RfcProvCertif, lcSello, noCertificadoSat };

            XmlDocument lcTimbre = new XmlDocument();
            XmlElement lcTfd = lcTimbre.CreateElement("tfd", "TimbreFiscalDigital", NsTfd);
            lcTimbre.AppendChild(lcTfd);
            lcTfd.SetAttribute("xmlns:tfd", NsTfd);
            lcTfd.SetAttribute("xmlns:xsi", NsXsi);
            XmlAttribute lcUbicacion = lcTfd.Attributes.Append(lcTimbre.CreateAttribute("xsi", "schemaLocation", NsXsi));
            lcUbicacion.Value = NsTfd + " http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigital" + (lcTfd10 ? "" : "v11") + ".xsd";
            for (int i = 0; i < lcNombres.Length; i++)
                lcTfd.SetAttribute(lcNombres[i], lcValores[i]);
            byte[] lcCadenaTfd = Encoding.UTF8.GetBytes("||" + string.Join("|", lcValores) + "||");
            lcTfd.SetAttribute(lcTfd10 ? "selloSAT" : "SelloSAT", Convert.ToBase64String(llave.SignData(lcCadenaTfd, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

            // El timbre va en el Complemento del comprobante (antes de la Addenda), que se crea si no existe.
            XmlElement lcComplemento = lcRaiz["Complemento", lcRaiz.NamespaceURI];
            if (lcComplemento == null)
                lcComplemento = (XmlElement)lcRaiz.InsertBefore(documento.CreateElement(lcRaiz.Prefix, "Complemento", lcRaiz.NamespaceURI), lcRaiz["Addenda", lcRaiz.NamespaceURI]);
            lcComplemento.AppendChild(documento.ImportNode(lcTfd, true));

            timbre = lcTfd.OuterXml;
            timbres[lcHash] = timbre;

            XmlDeclaration lcDeclaracion = documento.CreateXmlDeclaration("1.0", "UTF-8", "no");
            if (documento.FirstChild is XmlDeclaration)
                documento.ReplaceChild(lcDeclaracion, documento.FirstChild);
            else
                documento.InsertBefore(lcDeclaracion, documento.FirstChild);
            return documento.OuterXml;
        }

        private string CadenaOriginal(XmlDocument documento, string hoja)
        {
            XslCompiledTransform lcTransformacion = hojas.GetOrAdd(hoja, h =>
            {
                XslCompiledTransform lcNueva = new XslCompiledTransform();
                lcNueva.Load(Path.Combine(Path.GetDirectoryName(typeof(Timbrador).Assembly.Location), "Resources", h));
                return lcNueva;
            });
            using (StringWriter lcSalida = new StringWriter())
            {
                lcTransformacion.Transform(documento, null, lcSalida);
                return lcSalida.ToString();
            }
        }

        private static bool SelloVerifica(string sello, string certificado, string cadena)
        {
            if (sello.Length == 0 || certificado.Length == 0)
                return false;
            try
            {
                using (X509Certificate2 lcCertificado = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificado)))
                using (RSA lcPublica = lcCertificado.GetRSAPublicKey())
                {
                    return lcPublica != null && lcPublica.VerifyData(Encoding.UTF8.GetBytes(cadena), Convert.FromBase64String(sello), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static XmlDocument Descomprimir(byte[] archivo)
        {
            try
            {
                using (ZipArchive lcZip = new ZipArchive(new MemoryStream(archivo), ZipArchiveMode.Read))
                using (Stream lcEntrada = lcZip.Entries[0].Open())
                {
                    XmlDocument lcDocumento = new XmlDocument();
                    lcDocumento.PreserveWhitespace = true;
                    lcDocumento.Load(lcEntrada);
                    return lcDocumento;
                }
            }
            catch (Exception lcEx)
            {
                throw new FallaPac("301", "XML mal formado", "No se pudo leer el comprobante comprimido: " + lcEx.Message);
            }
        }

        private static byte[] Comprimir(string xml)
        {
            using (MemoryStream lcMs = new MemoryStream())
            {
                using (ZipArchive lcZip = new ZipArchive(lcMs, ZipArchiveMode.Create, true))
                using (Stream lcSalida = lcZip.CreateEntry("comprobante.xml").Open())
                {
                    byte[] lcBytes = new UTF8Encoding(false).GetBytes(xml);
                    lcSalida.Write(lcBytes, 0, lcBytes.Length);
                }
                return lcMs.ToArray();
            }
        }
    }
}
