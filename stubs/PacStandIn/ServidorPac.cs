// Suplente (stand-in) del servicio web del PAC BRALADOR, para pruebas en 127.0.0.1: no es el PAC.
// Habla el contrato de las referencias de servicio de la biblioteca (src/ServiceReferences): SOAP 1.1 por
// HTTP POST, espacio de nombres "urn:bralador:pac", <op> con un elemento por parámetro y <opResponse><opResult>;
// las fallas llevan en detail un <BraladorException> con codigo, error y message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace PacStandIn
{
    /// <summary>
    /// Servidor HTTP del suplente: /DESKTOP33/PAC (getCFDI, getCFDIProcesa, getXMLProceso, getXML) y
    /// /RETENCIONES/PAC (getRetencion, getTimbrePorHash), como las url de pruebas internas de la biblioteca.
    /// </summary>
    public sealed class ServidorPac : IDisposable
    {
        private const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string NsPac = "urn:bralador:pac";

        private readonly HttpListener oyente = new HttpListener();
        private readonly Dictionary<string, string> usuarios = new Dictionary<string, string>();
        private readonly Timbrador timbrador = new Timbrador();

        /// <param name="puerto">Puerto en 127.0.0.1.</param>
        /// <param name="usuarios">Usuarios del servicio: usuario:contraseña, separados por comas.</param>
        public ServidorPac(int puerto, string usuarios)
        {
            foreach (string lcPar in (usuarios ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int lcPos = lcPar.IndexOf(':');
                if (lcPos > 0)
                    this.usuarios[lcPar.Substring(0, lcPos)] = lcPar.Substring(lcPos + 1);
            }
            Url = "http://127.0.0.1:" + puerto + "/";
            oyente.Prefixes.Add(Url);
        }

        /// <summary>Url base del suplente (la que va en MITERIA_PAC_URL).</summary>
        public string Url { get; private set; }

        public void Start()
        {
            oyente.Start();
            Task.Run(Escuchar);
        }

        public void Dispose()
        {
            oyente.Close();
        }

        private async Task Escuchar()
        {
            while (oyente.IsListening)
            {
                HttpListenerContext lcContexto;
                try
                {
                    lcContexto = await oyente.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Atender(lcContexto));
            }
        }

        private void Atender(HttpListenerContext contexto)
        {
            string lcOperacion = "";
            object lcResultado;
            try
            {
                XmlDocument lcPeticion = new XmlDocument();
                lcPeticion.Load(contexto.Request.InputStream);
                XmlNamespaceManager lcNs = new XmlNamespaceManager(lcPeticion.NameTable);
                lcNs.AddNamespace("s", NsSoap);
                XmlElement lcOp = lcPeticion.SelectSingleNode("/s:Envelope/s:Body/*", lcNs) as XmlElement;
                if (lcOp == null)
                    throw new FallaPac("301", "Petición SOAP sin operación", "El cuerpo del mensaje SOAP no trae la operación.");
                lcOperacion = lcOp.LocalName;
                lcResultado = Despachar(contexto.Request.Url.AbsolutePath.TrimEnd('/').ToUpperInvariant(), lcOp);
            }
            catch (FallaPac lcFalla)
            {
                Responder(contexto, 500, w => EscribeFalla(w, lcFalla));
                return;
            }
            catch (Exception lcEx)
            {
                Responder(contexto, 500, w => EscribeFalla(w, new FallaPac("999", "Error interno del servicio de timbrado", lcEx.Message)));
                return;
            }

            Responder(contexto, 200, w =>
            {
                w.WriteStartElement(lcOperacion + "Response", NsPac);
                w.WriteStartElement(lcOperacion + "Result", NsPac);
                if (lcResultado is string[])
                {
                    foreach (string lcLinea in (string[])lcResultado)
                        w.WriteElementString("string", NsPac, lcLinea);
                }
                else if (lcResultado is byte[])
                    w.WriteString(Convert.ToBase64String((byte[])lcResultado));
                else
                    w.WriteString((string)lcResultado);
                w.WriteEndElement();
                w.WriteEndElement();
            });
        }

        private object Despachar(string ruta, XmlElement op)
        {
            string lcClave = ruta + "/" + op.LocalName;
            if (lcClave != "/DESKTOP33/PAC/getCFDI" && lcClave != "/DESKTOP33/PAC/getCFDIProcesa" && lcClave != "/DESKTOP33/PAC/getXMLProceso"
                && lcClave != "/DESKTOP33/PAC/getXML" && lcClave != "/RETENCIONES/PAC/getRetencion" && lcClave != "/RETENCIONES/PAC/getTimbrePorHash")
                throw new FallaPac("999", "Operación no soportada", "El servicio " + ruta + " no tiene la operación " + op.LocalName + ".");

            string lcUsuario = Parametro(op, "usuario");
            string lcPassword;
            if (lcUsuario == null || !usuarios.TryGetValue(lcUsuario, out lcPassword) || lcPassword != Parametro(op, "password"))
                throw new FallaPac("100", "Usuario o contraseña inválidos", "El usuario '" + lcUsuario + "' no existe o su contraseña no es correcta.");

            switch (op.LocalName)
            {
                case "getCFDI":
                    return timbrador.Timbrar(Archivo(op), false);
                case "getRetencion":
                    return timbrador.Timbrar(Archivo(op), true);
                case "getCFDIProcesa":
                    return timbrador.DepositarFacturaGlobal(Archivo(op));
                case "getXMLProceso":
                    return timbrador.ResultadoFacturaGlobal(Convert.ToInt64(Parametro(op, "idPeticion")));
                default:
                    return timbrador.TimbrePorHash(Parametro(op, "hash"));
            }
        }

        private static string Parametro(XmlElement op, string nombre)
        {
            XmlElement lcElemento = op[nombre, NsPac];
            return lcElemento == null ? null : lcElemento.InnerText;
        }

        private static byte[] Archivo(XmlElement op)
        {
            try
            {
                return Convert.FromBase64String(Parametro(op, "archivo") ?? "");
            }
            catch (FormatException lcEx)
            {
                throw new FallaPac("301", "XML mal formado", "El archivo no viene en base64: " + lcEx.Message);
            }
        }

        private static void EscribeFalla(XmlWriter w, FallaPac falla)
        {
            w.WriteStartElement("s", "Fault", NsSoap);
            w.WriteElementString("faultcode", "s:Server");
            w.WriteElementString("faultstring", falla.Error);
            w.WriteStartElement("detail");
            w.WriteStartElement("BraladorException", NsPac);
            w.WriteElementString("codigo", NsPac, falla.Codigo);
            w.WriteElementString("error", NsPac, falla.Error);
            w.WriteElementString("message", NsPac, falla.Message);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void Responder(HttpListenerContext contexto, int estado, Action<XmlWriter> cuerpo)
        {
            MemoryStream lcMs = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(lcMs, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("s", "Envelope", NsSoap);
                w.WriteStartElement("s", "Body", NsSoap);
                cuerpo(w);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            contexto.Response.StatusCode = estado;
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.ContentLength64 = lcMs.Length;
            contexto.Response.OutputStream.Write(lcMs.GetBuffer(), 0, (int)lcMs.Length);
            contexto.Response.Close();
        }
    }

    /// <summary>
    /// Falla del servicio: va al cliente como BraladorException (codigo, error, message).
    /// </summary>
    public sealed class FallaPac : Exception
    {
        public FallaPac(string codigo, string error, string mensaje) : base(mensaje)
        {
            Codigo = codigo;
            Error = error;
        }

        public string Codigo { get; private set; }
        public string Error { get; private set; }
    }
}
