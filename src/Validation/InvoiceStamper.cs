/*
 * Sends invoice, global-invoice and retention XML documents to a WCF stamping service and turns
 * the replies into ReturnTimbre results. Each public entry point follows the same steps. It
 * validates its arguments and points a generated client at the endpoint for the chosen
 * environment. It prepares and zips the document where needed, calls the service, and closes the
 * channel in a finally block through CerrarCanalComunicacion. When a stamp comes back,
 * CheckTimbrado or CheckTimbradoRetenciones reads the stamped document to build the CBB and the
 * TimbreBE. On one specific fault code, and in the Recover methods, the stamp is fetched by the
 * SHA-256 of the cadena original and grafted into the caller's document. The global-invoice flow
 * needs two calls: StampGlobalInvoice returns a request id, and RecoverGlobalInvoiceStamp uses it
 * later.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using MiteRia.Timbre11;
using MiteRia.Returns;

namespace Validation
{
    /// <summary>
    /// Holds no per-call state; every public method creates and closes its own service client, so
    /// separate calls share only the process-wide ServicePointManager setting changed by the
    /// constructor.
    /// </summary>
    internal sealed class InvoiceStamper
    {
        private const System.Security.Authentication.SslProtocols ProtocoloSsl = System.Security.Authentication.SslProtocols.Tls12;
        private const System.Net.SecurityProtocolType ProtocoloSeguridad = System.Net.SecurityProtocolType.Tls12;

        /// <summary>
        /// Adds TLS 1.2 to the process-wide ServicePointManager.SecurityProtocol with a bitwise OR,
        /// so protocols already enabled stay enabled, and prints the setting before and after.
        /// Because the setting is global, constructing any instance affects every later connection
        /// made through ServicePointManager in the process.
        /// </summary>
        public InvoiceStamper()
        {
            Console.WriteLine(StringTable.GetString2(5376) + System.Net.ServicePointManager.SecurityProtocol);
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            Console.WriteLine(StringTable.GetString2(5376) + System.Net.ServicePointManager.SecurityProtocol);
        }

        /// <summary>
        /// Deposita un documento de factura global para su proceso en el servicio de timbrado
        /// </summary>
        /// <param name="Ambiente">El ambiente en el que deseamos trabajar</param>
        /// <param name="XmlFactura">El documento factura a depositar</param>
        /// <param name="Usuario">El nombre de usuario con el que accedemos a los servicios</param>
        /// <param name="Password">La contraseña de acceso a los servicios</param>
        /// <param name="Serie">La serie del documento</param>
        /// <param name="IdEquipo">El identificador del equipo</param>
        /// <param name="MensajeError">En caso de error se recibe la descripción del error</param>
        /// <returns>Regresa un objeto con el identificador de la petición y un código de error</returns>
        public MiteRia.Returns.ReturnTimbre StampGlobalInvoice(
            ServiceEndpoints.EndpointEnvironment Ambiente
            , System.Xml.XmlDocument XmlFactura
            , string Usuario, string Password
            , string Serie, string IdEquipo
            , ref string MensajeError)
        {
            // Argument checks fail fast by returning null with the reason in MensajeError; no
            // ReturnTimbre is built on these paths, so callers must test for null. Serie is not
            // checked and may be empty or null.
            if ((XmlFactura == null || XmlFactura.InnerXml.Length == 0))
            {
                MensajeError = StringTable.GetString2(103992);
                return null;
            }

            if (string.IsNullOrEmpty(Usuario))
            {
                MensajeError = StringTable.GetString2(104055);
                return null;
            }

            if (string.IsNullOrEmpty(Password))
            {
                MensajeError = StringTable.GetString2(104116);
                return null;
            }

            // IdEquipo is required here because it is sent to getCFDIProcesa together with the
            // zipped document.
            if (string.IsNullOrEmpty(IdEquipo))
            {
                MensajeError = StringTable.GetString2(104163);
                return null;
            }

            // The client is created before the switch; if Ambiente matches none of the three
            // cases, it keeps whatever endpoint its default configuration gives.
            MiteRia.srvBraladorTimbrador.BRALADORClient lcWS = new MiteRia.srvBraladorTimbrador.BRALADORClient();
            byte[] lcCadenaXML = null;
            bool lcSelloAgregado = false;

            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            // For each environment, an address that starts with the string-table prefix in entry
            // 434 gets a new BasicHttpBinding in Transport security mode; any other address keeps
            // the client's configured binding and only the address is replaced.
            switch (Ambiente)
            {
                case ServiceEndpoints.EndpointEnvironment.Production:
                    {
                        if (StringTable.GetString2(341).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                        }
                        break;
                    }
                // Development follows the production pattern with the address in entry 104206.
                case ServiceEndpoints.EndpointEnvironment.Development:
                    {
                        if (StringTable.GetString2(104206).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                        }
                        break;
                    }
                // Local follows the same pattern with the address in entry 104311.
                case ServiceEndpoints.EndpointEnvironment.Local:
                    {
                        if (StringTable.GetString2(104311).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                        }
                        break;
                    }
            }

            // The Console lines around each step print timestamps through format strings, giving a
            // rough timing trace; they do not affect the result.
            Console.WriteLine(string.Format(StringTable.GetString2(104406), DateTime.Now));
            // RevisaSello receives the document and lcSelloAgregado by reference, so the document
            // zipped next is whatever it leaves in XmlFactura; the invoice methods pass false
            // where StampRetention passes true.
            DocumentPreparer.RevisaSello(ref XmlFactura, ref lcSelloAgregado, false);
            // The service receives these compressed bytes rather than the XML text; ZipXml
            // returning null is handled just below.
            lcCadenaXML = XmlZipCodec.ZipXml(XmlFactura);
            Console.WriteLine(string.Format(StringTable.GetString2(104461), DateTime.Now));

            if (lcCadenaXML == null)
            {
                MensajeError = StringTable.GetString2(104518);
                return null;
            }

            try
            {
                //Invoke the web service.
                Console.WriteLine(string.Format(StringTable.GetString2(104621), DateTime.Now));
                // getCFDIProcesa answers with a string array; the checks below expect exactly two
                // entries, a status word and, on success, the numeric request id later passed to
                // RecoverGlobalInvoiceStamp.
                string[] lcRespuestaWS = lcWS.getCFDIProcesa(Usuario, Password, lcCadenaXML, Serie, IdEquipo);
                Console.WriteLine(string.Format(StringTable.GetString2(104694), DateTime.Now));

                // A null reply throws NullReferenceException on this Length check and ends in the
                // general catch, which reports the exception message.
                if (lcRespuestaWS.Length == 2)
                {
                    // The status is compared case-insensitively by upper-casing both sides. On a
                    // match the second entry must parse as Int64; if it does not, Convert.ToInt64
                    // throws, and the general catch turns EsFacturaGlobalDepositada back to false.
                    if (lcRespuestaWS[0].ToUpper() == StringTable.GetString2(104769).ToUpper())
                    {
                        lcRespuesta.EsFacturaGlobalDepositada = true;
                        lcRespuesta.IdPeticionFacturaGlobal = Convert.ToInt64(lcRespuestaWS[1]);
                    }
                    else
                    {
                        // Any other status counts as a rejection: both entries are placed into
                        // ErrorDetalle through the format string, with the generic code from entry
                        // 104870.
                        lcRespuesta.EsFacturaGlobalDepositada = false;
                        lcRespuesta.CodigoError = StringTable.GetString2(104870);
                        lcRespuesta.ErrorDetalle = string.Format(StringTable.GetString2(104879), lcRespuestaWS[0], lcRespuestaWS[1]);
                    }
                }
                else
                {
                    // A reply of any other length is reported with its count followed by every
                    // entry on its own line; for example, a three-entry reply yields the header
                    // line plus three lines.
                    lcRespuesta.EsFacturaGlobalDepositada = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(104898) + lcRespuestaWS.Length + StringTable.GetString2(104997) + System.Environment.NewLine;
                    if (lcRespuestaWS.Length > 0)
                    {
                        foreach (string lcStr in lcRespuestaWS)
                        {
                            lcRespuesta.ErrorDetalle += lcStr + System.Environment.NewLine;
                        }
                    }
                }
                return lcRespuesta;

            }
            catch (System.ServiceModel.FaultException<MiteRia.srvBraladorTimbrador.BraladorException> lcFex)
            {
                // A typed service fault carries its own code and text. The fault's message is
                // appended after separator 629 only when it differs from error ignoring case, so
                // identical texts are not shown twice. This catch must stay above the plain
                // FaultException catch because FaultException<T> derives from it.
                lcRespuesta.EsFacturaGlobalDepositada = false;
                lcRespuesta.CodigoError = lcFex.Detail.codigo;
                lcRespuesta.ErrorDetalle = lcFex.Detail.error;

                if (lcFex.Detail.error.ToUpper() != lcFex.Detail.message.ToUpper())
                    lcRespuesta.ErrorDetalle += StringTable.GetString2(629) + lcFex.Detail.message;

                return lcRespuesta;
            }
            catch (System.ServiceModel.FaultException lcFa)
            {

                // The untyped SOAP fault handler comes next. CommunicationException follows it
                // because it is the base of FaultException and must sit after both fault catches.
                // Timeouts and then any other exception come last. Each maps to the generic code
                // with its own message prefix.
                lcRespuesta.EsFacturaGlobalDepositada = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105000) + lcFa.Message;

                return lcRespuesta;
            }
            catch (System.ServiceModel.CommunicationException lcComEx)
            {
                lcRespuesta.EsFacturaGlobalDepositada = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105083) + lcComEx.Message;
                return lcRespuesta;
            }
            catch (TimeoutException lcToEx)
            {
                lcRespuesta.EsFacturaGlobalDepositada = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105162) + lcToEx.Message;
                return lcRespuesta;
            }
            catch (Exception lcEx)
            {
                lcRespuesta.EsFacturaGlobalDepositada = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = lcEx.Message;
                return lcRespuesta;
            }
            finally
            {
                // Runs on every path once the client exists, including the returns inside the
                // catches, so the channel is always closed or aborted before the method leaves.
                CerrarCanalComunicacion(lcWS);
            }
        }

        /// <summary>
        /// Obtiene el resultado del proceso de una factura global depositada previamente y le agrega el timbre al documento
        /// </summary>
        /// <param name="Ambiente">El ambiente en el que deseamos trabajar</param>
        /// <param name="IdPeticion">El identificador de la petición de factura global</param>
        /// <param name="Usuario">El nombre de usuario con el que accedemos a los servicios</param>
        /// <param name="Password">La contraseña de acceso a los servicios</param>
        /// <param name="MensajeError">En caso de error se recibe la descripción del error</param>
        /// <param name="Documento">El documento al que se agrega el timbre</param>
        /// <returns>Regresa un objeto con los datos del timbrado y un código de error</returns>
        public MiteRia.Returns.ReturnTimbre RecoverGlobalInvoiceStamp(
            ServiceEndpoints.EndpointEnvironment Ambiente,
            long IdPeticion, 
            string Usuario, string Password,
            ref string MensajeError,
            System.Xml.XmlDocument Documento)
        {
            // IdPeticion must be positive, as returned by StampGlobalInvoice; zero or negative ids
            // are rejected before any network call. Documento is the invoice that receives the
            // stamp and is modified in place.
            if (IdPeticion <= 0)
            {
                MensajeError = StringTable.GetString2(105241);
                return null;
            }

            if ((Documento == null || Documento.InnerXml.Length == 0))
            {
                MensajeError = StringTable.GetString2(103992);
                return null;
            }

            if (string.IsNullOrEmpty(Usuario))
            {
                MensajeError = StringTable.GetString2(104055);
                return null;
            }

            if (string.IsNullOrEmpty(Password))
            {
                MensajeError = StringTable.GetString2(104116);
                return null;
            }

            // This result object is replaced by CheckTimbrado's result on success; every other
            // path fills it in directly.
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            System.Xml.XmlDocument lcPrevio = null;

            // lcAuxiliar collects AgregarComprobante's error text for the failure message below.
            string lcAuxiliar = "";
            MiteRia.srvBraladorTimbrador.BRALADORClient lcWS = new MiteRia.srvBraladorTimbrador.BRALADORClient();
            // Endpoint selection repeats the same three-environment, prefix-based binding switch
            // as StampGlobalInvoice.
            switch (Ambiente)
            {
                case ServiceEndpoints.EndpointEnvironment.Production:
                    {
                        if (StringTable.GetString2(341).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                        }
                        break;
                    }
                case ServiceEndpoints.EndpointEnvironment.Development:
                    {
                        if (StringTable.GetString2(104206).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                        }
                        break;
                    }
                case ServiceEndpoints.EndpointEnvironment.Local:
                    {
                        if (StringTable.GetString2(104311).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                        }
                        break;
                    }
            }

            try
            {
                //Invoke the web service.
                Console.WriteLine(string.Format(StringTable.GetString2(105280), DateTime.Now));
                // getXMLProceso returns two entries on success: the stamp XML fragment and a count
                // that becomes FoliosConsumidosFacturaGlobal.
                string[] lcRespuestaStatusWS = lcWS.getXMLProceso(Usuario, Password, IdPeticion);
                
                Console.WriteLine(string.Format(StringTable.GetString2(105351), DateTime.Now));
                if (lcRespuestaStatusWS.Length == 2)
                {
                    // An empty fragment is reported as not stamped, and the document is left
                    // untouched.
                    if (string.IsNullOrEmpty(lcRespuestaStatusWS[0]))
                    {
                        lcRespuesta.IsTimbrado = false;
                        lcRespuesta.CodigoError = StringTable.GetString2(104870);
                        lcRespuesta.ErrorDetalle = StringTable.GetString2(105424);
                        return lcRespuesta;
                    }
                    
                    // AgregarComprobante inserts the fragment into Documento itself and returns
                    // it. It returns null when parsing fails, when the version is unsupported, or
                    // when the inserted stamp's attribute does not match the document's own; in
                    // that last case the node stays in Documento.
                    lcPrevio = AgregarComprobante(Documento, lcRespuestaStatusWS[0], ref lcAuxiliar);
                    if (lcPrevio == null)
                    {
                        lcRespuesta.IsTimbrado = false;
                        lcRespuesta.CodigoError = StringTable.GetString2(104870);
                        lcRespuesta.ErrorDetalle = StringTable.GetString2(105485) + lcAuxiliar;
                        return lcRespuesta;
                    }
                    else
                    {
                        // CheckTimbrado builds a fresh result that replaces lcRespuesta, and
                        // passing false makes it call AgregaSelloDelTimbre. The count is parsed
                        // afterwards, so a non-numeric second entry throws into the general catch.
                        // That catch marks this same result IsTimbrado false while its Xml and
                        // Timbre stay filled in.
                        lcRespuesta = CheckTimbrado(lcPrevio, false, Usuario, Ambiente);
                        lcRespuesta.FoliosConsumidosFacturaGlobal = Convert.ToInt32(lcRespuestaStatusWS[1]);
                        return lcRespuesta;
                    }
                }
                else
                {
                    // Wrong-length replies list their count and every entry, in the same format
                    // StampGlobalInvoice uses.
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(104898) + lcRespuestaStatusWS.Length + StringTable.GetString2(104997) + Environment.NewLine;
                    foreach (string Linea in lcRespuestaStatusWS)
                        lcRespuesta.ErrorDetalle += Linea + Environment.NewLine;

                    return lcRespuesta;
                }
            }
            catch (System.ServiceModel.FaultException<MiteRia.srvBraladorTimbrador.BraladorException> lcFex)
            {

                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = lcFex.Detail.codigo;
                lcRespuesta.ErrorDetalle = lcFex.Detail.error;

                if (lcFex.Detail.error.ToUpper() != lcFex.Detail.message.ToUpper())
                    lcRespuesta.ErrorDetalle += StringTable.GetString2(629) + lcFex.Detail.message;

                return lcRespuesta;
            }
            catch (System.ServiceModel.FaultException lcFa)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105572) + lcFa.Message;
                return lcRespuesta;
            }
            catch (System.ServiceModel.CommunicationException lcComEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105083) + lcComEx.Message;
                return lcRespuesta;
            }
            catch (TimeoutException lcToEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105162) + lcToEx.Message;
                return lcRespuesta;
            }
            catch (Exception lcEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = lcEx.Message;
                return lcRespuesta;
            }
            finally
            {
                CerrarCanalComunicacion(lcWS);
            }
        }

        /// <summary>
        /// Realiza el timbre de un CFDI
        /// </summary>
        /// <param name="Ambiente">El ambiente en el que deseamos trabajar</param>
        /// <param name="XmlFactura">El documento factura a timbrar</param>
        /// <param name="Usuario">El nombre de usuario con el que accedemos a los servicios</param>
        /// <param name="Password">La contraseña de acceso a los servicios</param>
        /// <param name="Serie">La serie del documento</param>
        /// <param name="IdEquipo">El identificador del equipo</param>
        /// <param name="MensajeError">En caso de error se recibe la descripción del error</param>
        /// <returns>Regresa un objeto con los datos del timbrado y un código de error</returns>
        public MiteRia.Returns.ReturnTimbre StampInvoice(
            ServiceEndpoints.EndpointEnvironment Ambiente,
            System.Xml.XmlDocument XmlFactura,
            string Usuario, string Password,
            string Serie, string IdEquipo,
            ref string MensajeError
        )
        {
            // Unlike the other public methods, argument failures here return a populated
            // ReturnTimbre with IsTimbrado false, the code from entry 105689 and the reason copied
            // into both MensajeError and ErrorDetalle. Callers therefore get a result object
            // instead of null on every handled failure.
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            if ((XmlFactura == null || XmlFactura.InnerXml.Length == 0))
            {
                MensajeError = StringTable.GetString2(103992);
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(105689);
                lcRespuesta.ErrorDetalle = MensajeError;
                return lcRespuesta;
            }

            if (string.IsNullOrEmpty(Usuario))
            {
                MensajeError = StringTable.GetString2(104055);
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(105689);
                lcRespuesta.ErrorDetalle = MensajeError;
                return lcRespuesta;
            }

            if (string.IsNullOrEmpty(Password))
            {
                MensajeError = StringTable.GetString2(104116);
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(105689);
                lcRespuesta.ErrorDetalle = MensajeError;
                return lcRespuesta;
            }

            if (string.IsNullOrEmpty(IdEquipo))
            {
                MensajeError = StringTable.GetString2(104163);
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(105689);
                lcRespuesta.ErrorDetalle = MensajeError;
                return lcRespuesta;
            }

            MiteRia.srvBraladorTimbrador.BRALADORClient lcWS = new MiteRia.srvBraladorTimbrador.BRALADORClient();
            byte[] lcCadenaXML = null;
            // lcTimbreResultado stays null unless getCFDI succeeds; every failure inside the try
            // returns before the unzip step is reached.
            byte[] lcTimbreResultado = null;
            System.Xml.XmlDocument lcXMLFinal = null;
            bool lcSelloAgregado = false;

            switch (Ambiente)
            {
                case ServiceEndpoints.EndpointEnvironment.Production:
                    {
                        if (StringTable.GetString2(341).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                        }
                        break;
                    }
                case ServiceEndpoints.EndpointEnvironment.Development:
                    {
                        if (StringTable.GetString2(104206).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                        }
                        break;
                    }
                case ServiceEndpoints.EndpointEnvironment.Local:
                    {
                        if (StringTable.GetString2(104311).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                        }
                        break;
                    }
            }

            Console.WriteLine(string.Format(StringTable.GetString2(104406), DateTime.Now));
            // Same prepare-then-zip sequence as StampGlobalInvoice. The lcSelloAgregado value set
            // here is later handed to CheckTimbrado, which calls AgregaSelloDelTimbre only when
            // the flag is still false.
            DocumentPreparer.RevisaSello(ref XmlFactura, ref lcSelloAgregado, false);
            lcCadenaXML = XmlZipCodec.ZipXml(XmlFactura);
            Console.WriteLine(string.Format(StringTable.GetString2(104461), DateTime.Now));

            // A failed zip returns a result with the 105689 code, like the argument checks, before
            // any network call is made.
            if (lcCadenaXML == null)
            {
                MensajeError = StringTable.GetString2(104518);
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(105689);
                lcRespuesta.ErrorDetalle = MensajeError;
                return lcRespuesta;
            }

            try
            {
                // The inner try maps call failures to results. The outer try/finally makes sure
                // the channel is closed once the call and any hash recovery have finished, and
                // before the reply is unzipped.
                try
                {
                    //Invoke the web service.
                    Console.WriteLine(string.Format(StringTable.GetString2(105698), DateTime.Now));
                    // getCFDI returns the stamped document as compressed bytes, which UnzipXml
                    // turns back into XML below.
                    lcTimbreResultado = lcWS.getCFDI(Usuario, Password, lcCadenaXML, Serie, IdEquipo);
                    Console.WriteLine(string.Format(StringTable.GetString2(105757), DateTime.Now));
                }
                catch (System.ServiceModel.FaultException<MiteRia.srvBraladorTimbrador.BraladorException> lcFex)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = lcFex.Detail.codigo;
                    lcRespuesta.ErrorDetalle = lcFex.Detail.error;

                    if (lcFex.Detail.error.ToUpper() != lcFex.Detail.message.ToUpper())
                        lcRespuesta.ErrorDetalle += StringTable.GetString2(629) + lcFex.Detail.message;

                    // A fault whose code equals entry 734 starts recovery. The cadena original is
                    // rebuilt from the local file chosen by the root's version attribute: entry
                    // 105895 when the version equals entry 7602, otherwise 108037. The stamp is
                    // then fetched by hash instead of the fault being returned.
                    if (lcRespuesta.CodigoError == StringTable.GetString2(734))
                    {
                        Console.WriteLine(string.Format(StringTable.GetString2(105818), DateTime.Now));
                        string lcCadenaOriginal = XmlHelper.ObtenerCadenaOriginal(ref MensajeError, XmlFactura, System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(XmlFactura.DocumentElement.Attributes[StringTable.GetString2(32464)].Value == StringTable.GetString2(7602) ? 105895 : 108037)));
                        Console.WriteLine(string.Format(StringTable.GetString2(105960), DateTime.Now));

                        // An empty result or one equal to entry 106039 counts as failure; the
                        // fault text is kept and the message from ObtenerCadenaOriginal is
                        // appended after text 106046.
                        if (lcCadenaOriginal == "" || lcCadenaOriginal == StringTable.GetString2(106039))
                        {
                            lcRespuesta.ErrorDetalle = lcRespuesta.ErrorDetalle + StringTable.GetString2(106046) + MensajeError;
                        }
                        else
                        {
                            Console.WriteLine(string.Format(StringTable.GetString2(106216), DateTime.Now));
                            // ConsumirTimbradoPorHash reuses lcWS while still inside the try,
                            // before the finally block closes it; its result replaces the fault
                            // result entirely, including the fault's code.
                            lcRespuesta = ConsumirTimbradoPorHash(Usuario, Password, XmlFactura, lcCadenaOriginal, lcWS, lcSelloAgregado, Ambiente);
                            Console.WriteLine(string.Format(StringTable.GetString2(106287), DateTime.Now));
                        }
                    }

                    return lcRespuesta;
                }
                catch (System.ServiceModel.FaultException lcFa)
                {
                    //There was a soap fault.
                    lcRespuesta.IsTimbrado = false;
                    // Untyped faults use prefix 106360, the same prefix ConsumirTimbradoPorHash
                    // uses for its own untyped faults.
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(106360) + lcFa.Message;
                    return lcRespuesta;
                }
                catch (System.ServiceModel.CommunicationException lcComEx)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(105083) + lcComEx.Message;
                    return lcRespuesta;
                }
                catch (TimeoutException lcToEx)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(105162) + lcToEx.Message;
                    return lcRespuesta;
                }
                catch (Exception lcEx)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = lcEx.Message;
                    return lcRespuesta;
                }
            }
            finally
            {
                CerrarCanalComunicacion(lcWS);
            }

            Console.WriteLine(string.Format(StringTable.GetString2(106439), DateTime.Now));
            // UnzipXml writes its error into MensajeError by reference; on null that text is
            // prefixed and returned with code 106724, the same code ConsumirTimbradoPorHash uses
            // when a stamp cannot be attached.
            lcXMLFinal = XmlZipCodec.UnzipXml(lcTimbreResultado, ref MensajeError);
            Console.WriteLine(string.Format(StringTable.GetString2(106536), DateTime.Now));

            if (lcXMLFinal == null)
            {
                MensajeError = StringTable.GetString2(106635) + MensajeError;
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(106724);
                lcRespuesta.ErrorDetalle = MensajeError;
                return lcRespuesta;
            }
            Console.WriteLine(string.Format(StringTable.GetString2(106733), DateTime.Now));
            // This is the normal success path. The lcSelloAgregado value from RevisaSello decides
            // whether CheckTimbrado adds the seal. Exceptions thrown inside CheckTimbrado are not
            // caught here and leave the method.
            return CheckTimbrado(lcXMLFinal, lcSelloAgregado, Usuario, Ambiente);
        }

        /// <summary>
        /// Turns a stamped invoice into a successful ReturnTimbre. It optionally calls
        /// AgregaSelloDelTimbre and normalises the XML declaration. It then reads five attributes
        /// that feed CbbCfdi, plus eight stamp attributes and the stamp node's cadena original that
        /// feed TimbreBE.
        /// </summary>
        private MiteRia.Returns.ReturnTimbre CheckTimbrado(System.Xml.XmlDocument doc, bool SelloAgregado, string Usuario, ServiceEndpoints.EndpointEnvironment Ambiente)
        {
            string lcErrorTemporal = "";
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            // IsTimbrado starts true and nothing below clears it; failures surface only as
            // exceptions, such as Convert.ToDecimal on a non-numeric total, which propagate to the
            // caller's handler if there is one.
            lcRespuesta.IsTimbrado = true;
            lcRespuesta.ErrorDetalle = null;
            lcRespuesta.CodigoError = null;
            if (!SelloAgregado)
            {
                // doc is passed by reference, so AgregaSelloDelTimbre and NormalizaDeclaracionXml
                // may replace the instance; lcRespuesta.Xml is assigned after both so it holds the
                // final one.
                DocumentPreparer.AgregaSelloDelTimbre(ref doc, false);
            }
            XmlHelper.NormalizaDeclaracionXml(ref doc);
            lcRespuesta.Xml = doc;

            // The third argument uses keys 13549 and 106934, the same keys AgregarComprobante
            // registers as namespace prefixes for the document namespace and the stamp namespace;
            // only the UUID lookup uses 106934 here.
            string lcRfcEmisor = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106824), StringTable.GetString2(106837), StringTable.GetString2(13549));
            string lcRfcReceptor = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106844), StringTable.GetString2(106837), StringTable.GetString2(13549));
            string lcTotal = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106861), StringTable.GetString2(106884), StringTable.GetString2(13549));
            string lcUUID = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(1683), StringTable.GetString2(106934));
            string lcSello = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106861), StringTable.GetString2(106941), StringTable.GetString2(13549));

            // Convert.ToDecimal returns 0 for a null total and throws FormatException for text
            // that is not a number.
            lcRespuesta.Cbb = CbbBuilder.CbbCfdi(lcRfcEmisor, lcRfcReceptor, Convert.ToDecimal(lcTotal), lcUUID, lcSello);

            // TimbreBE receives eight attributes of element 106895 in the order of keys 32464,
            // 1683, 106952, 106979, 107006, 107021, 107038 and 107071, followed by the cadena
            // original of the first element tagged 107088. Attribute 1683 is the same value read
            // above as lcUUID.
            lcRespuesta.Timbre = new MiteRia.Timbre11.TimbreBE(
                XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(32464), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(1683), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(106952), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(106979), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107006), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107021), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107038), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107071), StringTable.GetString2(106934))
                , XmlHelper.ObtenerCadenaOriginal(doc.GetElementsByTagName(StringTable.GetString2(107088))[0], ref lcErrorTemporal)
            );

            // GetElementsByTagName(...)[0] yields null when no such element exists, so NodoTimbre
            // can be null, and ObtenerCadenaOriginal above receives that same null.
            lcRespuesta.NodoTimbre = doc.GetElementsByTagName(StringTable.GetString2(107088))[0];

            return lcRespuesta;
        }

        /// <summary>
        /// Fetches an already issued stamp by hashing CadenaOriginal with CalcularHashSha256 and
        /// calling getXML on the caller's open client. It then grafts the returned fragment into
        /// Documento and finishes through CheckTimbrado. It never closes Servicio, since the caller
        /// owns the channel. MensajeError is a local, so AgregarComprobante's text reaches the
        /// caller only inside ErrorDetalle.
        /// </summary>
        private MiteRia.Returns.ReturnTimbre ConsumirTimbradoPorHash(string Usuario, string Password, XmlDocument Documento, string CadenaOriginal, MiteRia.srvBraladorTimbrador.BRALADORClient Servicio, bool SelloAgregado, ServiceEndpoints.EndpointEnvironment Ambiente)
        {
            string lcBufferXml = "";
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            XmlDocument lcDatosRegresados = null;
            string MensajeError = "";

            try
            {
                // The lookup key is the SHA-256 digest of CadenaOriginal, so changing a single
                // character of the cadena original gives a completely different key.
                lcBufferXml = Servicio.getXML(Usuario, Password, CalcularHashSha256(CadenaOriginal));
            }
            catch (System.ServiceModel.FaultException<MiteRia.srvBraladorTimbrador.BraladorException> lcFex)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = lcFex.Detail.codigo;
                lcRespuesta.ErrorDetalle = lcFex.Detail.error;

                if (lcFex.Detail.error.ToUpper() != lcFex.Detail.message.ToUpper())
                    lcRespuesta.ErrorDetalle += StringTable.GetString2(629) + lcFex.Detail.message;

                return lcRespuesta;
            }
            catch (System.ServiceModel.FaultException lcFa)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(106360) + lcFa.Message;
                return lcRespuesta;
            }
            catch (System.ServiceModel.CommunicationException lcComEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105083) + lcComEx.Message;
                return lcRespuesta;
            }
            catch (TimeoutException lcToEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105162) + lcToEx.Message;
                return lcRespuesta;
            }
            catch (Exception lcEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = lcEx.Message;
                return lcRespuesta;
            }

            // A null or empty reply is reported as not stamped with message 107135; the document
            // is not modified on this path.
            if (string.IsNullOrEmpty(lcBufferXml))
            {
                lcBufferXml = "";
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(107135);
                return lcRespuesta;
            }


            // Documento is modified in place by AgregarComprobante, even when it returns null
            // after the attribute mismatch check.
            lcDatosRegresados = AgregarComprobante(Documento, lcBufferXml, ref MensajeError);

            if (lcDatosRegresados == null)
            {
                lcRespuesta.IsTimbrado = false;
                // This path uses code 106724 rather than the generic 104870, the same code
                // StampInvoice uses when unzipping fails.
                lcRespuesta.CodigoError = StringTable.GetString2(106724);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(107196) + MensajeError;
                return lcRespuesta;
            }

            // SelloAgregado is passed through unchanged: StampInvoice forwards the flag from
            // RevisaSello, and RecoverInvoiceStamp passes true.
            return CheckTimbrado(lcDatosRegresados, SelloAgregado, Usuario, Ambiente);
        }        

        /// <summary>
        /// Parses CodigoXML as a fragment and prepends its first node to the child found by XPath
        /// 107473 under the root, creating that child when missing. The namespace for prefix 13549
        /// comes from the root's version attribute: entry 13558 for version 7602, 16179 for 7609.
        /// Any other version throws NotSupportedException, which the catch turns into null plus a
        /// message. The root's attribute 106941 must then equal attribute 107021 of the inserted
        /// stamp element, or null is returned.
        /// </summary>
        private XmlDocument AgregarComprobante(XmlDocument Documento, string CodigoXML, ref string MensajeError)
        {
            try
            {
                string lcVersion = Documento.DocumentElement.Attributes[StringTable.GetString2(32464)].Value;
                string lcNamespace = "";
                if (lcVersion == StringTable.GetString2(7602))
                {
                    lcNamespace = StringTable.GetString2(13558);
                }
                else if (lcVersion == StringTable.GetString2(7609))
                {
                    lcNamespace = StringTable.GetString2(16179);
                }
                else
                {
                    throw new NotSupportedException(lcVersion);
                }

                // Removes every occurrence of the text in entry 107281 from the fragment before it
                // is parsed.
                CodigoXML = CodigoXML.Replace(StringTable.GetString2(107281), "");
                // The manager is built over Documento.NameTable so that the XPath in entry 107473
                // resolves against the document's own atomised names.
                System.Xml.XmlNamespaceManager lcNsmgr = new System.Xml.XmlNamespaceManager(Documento.NameTable);

                lcNsmgr.AddNamespace(StringTable.GetString2(13549), lcNamespace);
                lcNsmgr.AddNamespace(StringTable.GetString2(106934), StringTable.GetString2(107390));

                System.Xml.XmlNode lcNode = Documento.DocumentElement.SelectSingleNode(StringTable.GetString2(107473), lcNsmgr);

                // When the container is missing, a new element with prefix 13549 and local name
                // 107506 in the version's namespace is appended as the root's last child.
                if (lcNode == null)
                {
                    //Creamos el nodo en caso de que no exista..
                    lcNode = Documento.DocumentElement.AppendChild(Documento.CreateNode(XmlNodeType.Element, StringTable.GetString2(13549), StringTable.GetString2(107506), lcNamespace));
                }

                // The fragment parser gets its own name table and a context that predeclares
                // prefix 62955, so a fragment that uses that prefix without declaring it still
                // parses. ConformanceLevel.Fragment accepts input without a single document root.
                XmlNameTable lcNameTable = new NameTable();
                XmlNamespaceManager lcXName = new XmlNamespaceManager(lcNameTable);
                lcXName.AddNamespace(StringTable.GetString2(62955), StringTable.GetString2(63096));

                XmlParserContext lcContext = new XmlParserContext(null, lcXName, null, XmlSpace.None);
                XmlReaderSettings lcSettings = new XmlReaderSettings();
                lcSettings.ConformanceLevel = ConformanceLevel.Fragment;

                using (XmlReader lcXMLReader = XmlReader.Create(new System.IO.StringReader(CodigoXML), lcSettings, lcContext))
                {
                    // ReadNode reads only the first node and creates it as a node owned by
                    // Documento, so any further sibling nodes in CodigoXML are ignored. The
                    // container is looked up again by XPath rather than reusing lcNode, and the
                    // stamp becomes its first child.
                    XmlNode lcXMLNode = Documento.ReadNode(lcXMLReader);
                    XmlNode lcnewnode = Documento.DocumentElement.SelectSingleNode(StringTable.GetString2(107473), lcNsmgr).PrependChild(lcXMLNode);
                }

                //Con esta validacion evitamos agregar un timbre que no corresponde al documento
                if (Documento.DocumentElement.Attributes[StringTable.GetString2(106941)].Value != Documento.DocumentElement[StringTable.GetString2(107473)][StringTable.GetString2(107088)].Attributes[StringTable.GetString2(107021)].Value)
                {
                    // A mismatch drops only the returned reference: the stamp node is already in
                    // the caller's document, and MensajeError is left unchanged, so callers show
                    // an empty detail. A missing element or attribute in that comparison throws
                    // NullReferenceException, which the catch handles.
                    Documento = null;
                }
                return Documento;
            }
            catch (Exception lcEx)
            {
                // The exception text is appended after separator 107529 to whatever MensajeError
                // already held, instead of replacing it.
                MensajeError = MensajeError + StringTable.GetString2(107529) + lcEx.Message;
                return null;
            }
        }

        /// <summary>
        /// Encodes Valor as UTF-8, hashes it with SHA-256 into 32 bytes, and concatenates the bytes
        /// in digest order, each formatted with the format string in entry 107590. A null Valor
        /// makes Encoding.GetBytes throw ArgumentNullException.
        /// </summary>
        private string CalcularHashSha256(string Valor)
        {
            SHA256CryptoServiceProvider lcSha256 = new SHA256CryptoServiceProvider();
            byte[] lcBytes = Encoding.UTF8.GetBytes(Valor);
            lcBytes = lcSha256.ComputeHash(lcBytes);
            string lcHash = "";
            foreach (byte lcByte in lcBytes)
            {
                lcHash += lcByte.ToString(StringTable.GetString2(107590));
            }
            return lcHash;
        }

        /// <summary>
        /// Valida el sello del documento y recupera su timbre mediante el hash del documento
        /// </summary>
        /// <param name="Ambiente">El ambiente en el que deseamos trabajar</param>
        /// <param name="XmlFactura">El documento factura ya sellado</param>
        /// <param name="Usuario">El nombre de usuario con el que accedemos a los servicios</param>
        /// <param name="Password">La contraseña de acceso a los servicios</param>
        /// <param name="MensajeError">En caso de error se recibe la descripción del error</param>
        /// <returns>Regresa un objeto con los datos del timbrado y un código de error</returns>
        public MiteRia.Returns.ReturnTimbre RecoverInvoiceStamp(
            ServiceEndpoints.EndpointEnvironment Ambiente
            , System.Xml.XmlDocument XmlFactura
            , string Usuario, string Password
            , ref string MensajeError
        )
        {
            // MensajeError is cleared first so that it starts empty before ObtenerCadenaOriginal
            // receives it by reference below.
            MensajeError = "";
            if ((XmlFactura == null || XmlFactura.InnerXml.Length == 0))
            {
                MensajeError = StringTable.GetString2(103992);
                return null;
            }

            if (string.IsNullOrEmpty(Usuario))
            {
                MensajeError = StringTable.GetString2(104055);
                return null;
            }

            if (string.IsNullOrEmpty(Password))
            {
                MensajeError = StringTable.GetString2(104116);
                return null;
            }

            // Looks up elements tagged 13613 and uses only the first one; an empty list gives null
            // at index 0, which the second check reports.
            System.Xml.XmlNodeList lcNodeList = XmlFactura.GetElementsByTagName(StringTable.GetString2(13613));
            if (lcNodeList == null)
            {
                MensajeError = StringTable.GetString2(107595);
                return null;
            }

            System.Xml.XmlElement lcXmlElement = (System.Xml.XmlElement)XmlFactura.GetElementsByTagName(StringTable.GetString2(13613))[0];
            if (lcXmlElement == null)
            {
                MensajeError = StringTable.GetString2(107595);
                return null;
            }

            // The seal attribute 106941 and the certificate attribute 107820 must both be present
            // and non-empty, and each missing or empty case has its own message.
            if (!lcXmlElement.HasAttribute(StringTable.GetString2(106941)))
            {
                MensajeError = StringTable.GetString2(107650);
                return null;
            }

            string lcSello = lcXmlElement.GetAttribute(StringTable.GetString2(106941));
            if (lcSello.Length == 0)
            {
                MensajeError = StringTable.GetString2(107745);
                return null;
            }

            if (!lcXmlElement.HasAttribute(StringTable.GetString2(107820)))
            {
                MensajeError = StringTable.GetString2(107843);
                return null;
            }

            string lcCertificado = lcXmlElement.GetAttribute(StringTable.GetString2(107820));
            if (lcCertificado.Length == 0)
            {
                MensajeError = StringTable.GetString2(107950);
                return null;
            }

            // The root's version picks the local file for the cadena original, using the same two
            // versions as AgregarComprobante. Any other value throws NotSupportedException out of
            // this method, since no try surrounds it, and a missing version attribute throws
            // NullReferenceException.
            string lcVersion = XmlFactura.DocumentElement.Attributes[StringTable.GetString2(32464)].Value;
            string lcCadenaOriginal = "";
            if (lcVersion == StringTable.GetString2(7602))
            {
                lcCadenaOriginal = XmlHelper.ObtenerCadenaOriginal(ref MensajeError, XmlFactura, System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(105895)));
            }
            else if (lcVersion == StringTable.GetString2(7609))
            {
                lcCadenaOriginal = XmlHelper.ObtenerCadenaOriginal(ref MensajeError, XmlFactura, System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(108037)));
            }
            else
            {
                throw new NotSupportedException(lcVersion);
            }

            // An empty string or the value in entry 106039 both mean the cadena original could not
            // be built; the text from ObtenerCadenaOriginal is replaced by message 108102.
            if (lcCadenaOriginal == "" || lcCadenaOriginal == StringTable.GetString2(106039))
            {
                MensajeError = StringTable.GetString2(108102);
                return null;
            }

            // VerificaSello is called with the seal, cadena original and certificate before any
            // client is created; a false result stops here with message 108266.
            if (!XmlHelper.VerificaSello(lcSello, lcCadenaOriginal, lcCertificado))
            {
                MensajeError = StringTable.GetString2(108266);
                return null;
            }

            MiteRia.srvBraladorTimbrador.BRALADORClient lcWS = new MiteRia.srvBraladorTimbrador.BRALADORClient();
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();

            // Production and development use the same prefix-based binding switch as the other
            // methods; the local address is set without changing the binding, and an unmatched
            // Ambiente keeps the configured endpoint.
            switch (Ambiente)
            {
                case ServiceEndpoints.EndpointEnvironment.Production:
                    {
                        if (StringTable.GetString2(341).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(341));
                        }
                        break;
                    }
                case ServiceEndpoints.EndpointEnvironment.Development:
                    {
                        if (StringTable.GetString2(104206).StartsWith(StringTable.GetString2(434)))
                        {
                            System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                            lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                            lcWS.Endpoint.Binding = lcBase;
                        }
                        else
                        {
                            lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104206));
                        }
                        break;
                    }
                case ServiceEndpoints.EndpointEnvironment.Local:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(104311));
                    break;
            }

            try
            {
                // Passing SelloAgregado true makes CheckTimbrado skip AgregaSelloDelTimbre for
                // this document. Service errors are mapped to results inside
                // ConsumirTimbradoPorHash, but exceptions from CheckTimbrado propagate after the
                // finally closes the channel.
                lcRespuesta = ConsumirTimbradoPorHash(Usuario, Password, XmlFactura, lcCadenaOriginal, lcWS, true, Ambiente);
            }
            finally
            {
                CerrarCanalComunicacion(lcWS);
            }
            return lcRespuesta;
        }

        /// <summary>
        /// Closes a WCF client gracefully when possible and aborts it otherwise. A null or already
        /// closed client is left alone. A faulted client skips Close, because Close on a faulted
        /// channel throws, and goes straight to Abort. Communication and timeout errors from Close
        /// are swallowed and followed by Abort.
        /// </summary>
        private void CerrarCanalComunicacion(System.ServiceModel.ICommunicationObject client)
        {
            bool isClosed = false;
            // Verify that the client is not null
            if (client == null)
            {
                return;
            }
            // If the service has already been closed then 
            // there is nothing left to do
            if ((client.State == System.ServiceModel.CommunicationState.Closed))
            {
                return;
            }

            try
            {

                // isClosed turns true only after Close returns normally, so the finally block
                // aborts in every other case.
                if ((client.State != System.ServiceModel.CommunicationState.Faulted))
                {
                    client.Close();
                    isClosed = true;
                }
            }
            catch (System.ServiceModel.CommunicationException)
            {
            }
            catch (System.TimeoutException)
            {
            }
            catch (Exception)
            {
                // Other exceptions are rethrown, but the finally block still runs Abort before the
                // exception leaves this method.
                throw;
            }
            finally
            {
                //If the client is still not closed then that means 
                //it went into the Faulted state or the Close call failed
                //then forcefully abort the connection
                if (!(isClosed))
                {
                    LlamarAbortar(client);
                }
            }
        }

        /// <summary>
        /// Aborts the channel and swallows any exception, so cleanup never replaces the caller's
        /// result or the exception being rethrown in CerrarCanalComunicacion.
        /// </summary>
        private static void LlamarAbortar(System.ServiceModel.ICommunicationObject comunicationObject)
        {
            try
            {
                //Calling Abort() without a try/catch block will fail to release unmanaged resources.
                comunicationObject.Abort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Realiza el timbre de un documento de retenciones
        /// </summary>
        /// <param name="Ambiente">El ambiente en el que deseamos trabajar</param>
        /// <param name="XmlFactura">El documento de retenciones a timbrar</param>
        /// <param name="Usuario">El nombre de usuario con el que accedemos a los servicios</param>
        /// <param name="Password">La contraseña de acceso a los servicios</param>
        /// <param name="Serie">La serie del documento</param>
        /// <param name="IdEquipo">El identificador del equipo</param>
        /// <param name="MensajeError">En caso de error se recibe la descripción del error</param>
        /// <returns>Regresa un objeto con los datos del timbrado y un código de error</returns>
        public MiteRia.Returns.ReturnTimbre StampRetention(
            ServiceEndpoints.EndpointEnvironment Ambiente
            , System.Xml.XmlDocument XmlFactura
            , string Usuario, string Password
            , string Serie, string IdEquipo
            , ref string MensajeError
        )
        {
            // Validation matches StampGlobalInvoice: failures return null with the reason in
            // MensajeError.
            if ((XmlFactura == null || XmlFactura.InnerXml.Length == 0))
            {
                MensajeError = StringTable.GetString2(103992);
                return null;
            }

            if (string.IsNullOrEmpty(Usuario))
            {
                MensajeError = StringTable.GetString2(104055);
                return null;
            }

            if (string.IsNullOrEmpty(Password))
            {
                MensajeError = StringTable.GetString2(104116);
                return null;
            }

            if (string.IsNullOrEmpty(IdEquipo))
            {
                MensajeError = StringTable.GetString2(104163);
                return null;
            }

            // Uses the separate retention client type, so its fault detail type is the retention
            // BraladorException, not the invoice one.
            MiteRia.srvBraladorTimbradorRetenciones.BRALADORClient lcWS = new MiteRia.srvBraladorTimbradorRetenciones.BRALADORClient();
            byte[] lcCadenaXML = null;
            byte[] lcTimbreResultado = null;
            System.Xml.XmlDocument lcXMLFinal = null;
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            bool lcSelloAgregado = false;

            // Unlike the invoice methods, an unknown Ambiente throws ArgumentOutOfRangeException
            // here, before the document is prepared.
            switch (Ambiente)
            {
                case ServiceEndpoints.EndpointEnvironment.Production:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(108345));
                    break;
                case ServiceEndpoints.EndpointEnvironment.Development:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(108450));
                    break;
                case ServiceEndpoints.EndpointEnvironment.Local:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(108563));
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Ambiente");
            }

            // The binding is chosen after the switch from the final URI, so a single prefix check
            // covers all three environments.
            if (lcWS.Endpoint.Address.Uri.ToString().StartsWith(StringTable.GetString2(434)))
            {
                System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                lcWS.Endpoint.Binding = lcBase;
            }

            // Passes true where the invoice methods pass false; CheckTimbradoRetenciones likewise
            // passes true to AgregaSelloDelTimbre.
            DocumentPreparer.RevisaSello(ref XmlFactura, ref lcSelloAgregado, true);
            lcCadenaXML = XmlZipCodec.ZipXml(XmlFactura);

            // A failed zip returns null here rather than a result object.
            if (lcCadenaXML == null)
            {
                MensajeError = StringTable.GetString2(104518);
                return null;
            }

            try
            {
                try
                {
                    //Invoke the web service.
                    lcTimbreResultado = lcWS.getRetencion(Usuario, Password, lcCadenaXML, Serie, IdEquipo);
                }
                catch (System.ServiceModel.FaultException<MiteRia.srvBraladorTimbradorRetenciones.BraladorException> lcFex)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = lcFex.Detail.codigo;
                    lcRespuesta.ErrorDetalle = lcFex.Detail.error;

                    if (lcFex.Detail.error.ToUpper() != lcFex.Detail.message.ToUpper())
                        lcRespuesta.ErrorDetalle += StringTable.GetString2(629) + lcFex.Detail.message;

                    // Uses the same recovery code 734 as StampInvoice, but the local file is entry
                    // 108662 when the root version equals 7595 and 109512 otherwise. The hash
                    // lookup goes to ConsumirTimbradoPorHashRetenciones on the still open
                    // retention client.
                    if (lcRespuesta.CodigoError == StringTable.GetString2(734))
                    {
                        Console.WriteLine(string.Format(StringTable.GetString2(105818), DateTime.Now));
                        string lcCadenaOriginal = XmlHelper.ObtenerCadenaOriginal(ref MensajeError, XmlFactura, System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(XmlFactura.DocumentElement.Attributes[StringTable.GetString2(32464)].Value == StringTable.GetString2(7595) ? 108662 : 109512)));
                        Console.WriteLine(string.Format(StringTable.GetString2(105960), DateTime.Now));

                        if (lcCadenaOriginal == "" || lcCadenaOriginal == StringTable.GetString2(106039))
                        {
                            lcRespuesta.ErrorDetalle = lcRespuesta.ErrorDetalle + StringTable.GetString2(106046) + MensajeError;
                        }
                        else
                        {
                            Console.WriteLine(string.Format(StringTable.GetString2(106216), DateTime.Now));
                            lcRespuesta = ConsumirTimbradoPorHashRetenciones(Usuario, Password, XmlFactura, lcCadenaOriginal, lcWS, lcSelloAgregado, Ambiente);
                            Console.WriteLine(string.Format(StringTable.GetString2(106287), DateTime.Now));
                        }
                    }
                    return lcRespuesta;
                }
                catch (System.ServiceModel.FaultException lcFa)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    // Untyped faults use the retention prefix 108739, which
                    // ConsumirTimbradoPorHashRetenciones also uses.
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(108739) + lcFa.Message;
                    return lcRespuesta;
                }
                catch (System.ServiceModel.CommunicationException lcComEx)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(105083) + lcComEx.Message;
                    return lcRespuesta;
                }
                catch (TimeoutException lcToEx)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = StringTable.GetString2(105162) + lcToEx.Message;
                    return lcRespuesta;
                }
                catch (Exception lcEx)
                {
                    lcRespuesta.IsTimbrado = false;
                    lcRespuesta.CodigoError = StringTable.GetString2(104870);
                    lcRespuesta.ErrorDetalle = lcEx.Message;
                    return lcRespuesta;
                }
            }
            finally
            {
                CerrarCanalComunicacion(lcWS);
            }

            Console.WriteLine(string.Format(StringTable.GetString2(106439), DateTime.Now));
            // On unzip failure this method returns null with the prefixed message, while
            // StampInvoice returns a result object for the same case.
            lcXMLFinal = XmlZipCodec.UnzipXml(lcTimbreResultado, ref MensajeError);
            Console.WriteLine(string.Format(StringTable.GetString2(106536), DateTime.Now));

            if (lcXMLFinal == null)
            {
                MensajeError = StringTable.GetString2(106635) + MensajeError;
                return null;
            }
            Console.WriteLine(string.Format(StringTable.GetString2(106733), DateTime.Now));
            return CheckTimbradoRetenciones(lcXMLFinal, lcSelloAgregado, Usuario, Ambiente);
        }

        /// <summary>
        /// Retention counterpart of CheckTimbrado, following the same order of steps. It reads
        /// different element and attribute keys with prefix key 63351 in place of 13549. It builds
        /// the CBB through CbbRetenciones, which takes a receiver label and id.
        /// </summary>
        private MiteRia.Returns.ReturnTimbre CheckTimbradoRetenciones(System.Xml.XmlDocument doc, bool SelloAgregado, string Usuario, ServiceEndpoints.EndpointEnvironment Ambiente)
        {
            string lcErrorTemporal = "";
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            lcRespuesta.IsTimbrado = true;
            lcRespuesta.ErrorDetalle = null;
            lcRespuesta.CodigoError = null;
            if (!SelloAgregado)
            {
                DocumentPreparer.AgregaSelloDelTimbre(ref doc, true);
            }
            XmlHelper.NormalizaDeclaracionXml(ref doc);
            lcRespuesta.Xml = doc;

            // lcRfcEmisor, the receiver pair, lcTotal and lcSello use prefix key 63351, the key
            // AgregarComprobanteRetenciones binds to the root's namespace; only the UUID uses the
            // stamp key 106934.
            string lcRfcEmisor = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106824), StringTable.GetString2(108828), StringTable.GetString2(63351));
            string lcIdReceptor = "";
            string lcEtiquetaReceptor = "";
            // When attribute 108837 of element 106844 equals entry 64971, label 108864 is used
            // with attribute 108869 of element 64971. Otherwise label 108878 is used with
            // attribute 108883 of element 65740. CbbRetenciones receives the label next to the id.
            if (XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106844), StringTable.GetString2(108837), StringTable.GetString2(63351)) == StringTable.GetString2(64971))
            {
                lcEtiquetaReceptor = StringTable.GetString2(108864);
                lcIdReceptor = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(64971), StringTable.GetString2(108869), StringTable.GetString2(63351));
            }
            else
            {
                lcEtiquetaReceptor = StringTable.GetString2(108878);
                lcIdReceptor = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(65740), StringTable.GetString2(108883), StringTable.GetString2(63351));
            }
            // Convert.ToDecimal below returns 0 for a null total and throws FormatException for
            // non-numeric text, as in CheckTimbrado.
            string lcTotal = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(108910), StringTable.GetString2(108925), StringTable.GetString2(63351));
            string lcUUID = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(1683), StringTable.GetString2(106934));
            string lcSello = XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(108960), StringTable.GetString2(106941), StringTable.GetString2(63351));

            lcRespuesta.Cbb = CbbBuilder.CbbRetenciones(lcRfcEmisor, lcEtiquetaReceptor, lcIdReceptor, Convert.ToDecimal(lcTotal), lcUUID, lcSello);

            // TimbreBE is filled from the same stamp keys as in CheckTimbrado, so both document
            // kinds produce the same stamp shape.
            lcRespuesta.Timbre = new MiteRia.Timbre11.TimbreBE(
                XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(32464), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(1683), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(106952), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(106979), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107006), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107021), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107038), StringTable.GetString2(106934))
                , XmlHelper.ObtenerAtributo(doc, StringTable.GetString2(106895), StringTable.GetString2(107071), StringTable.GetString2(106934))
                , XmlHelper.ObtenerCadenaOriginal(doc.GetElementsByTagName(StringTable.GetString2(107088))[0], ref lcErrorTemporal)
            );

            // NodoTimbre is the first element tagged 107088, or null when the document has none.
            lcRespuesta.NodoTimbre = doc.GetElementsByTagName(StringTable.GetString2(107088))[0];

            return lcRespuesta;
        }

        /// <summary>
        /// Same flow as ConsumirTimbradoPorHash, but it calls getTimbrePorHash on the retention
        /// client and finishes through AgregarComprobanteRetenciones and CheckTimbradoRetenciones.
        /// It never closes Servicio. When the stamp cannot be attached, the code is the generic
        /// 104870 rather than 106724.
        /// </summary>
        private MiteRia.Returns.ReturnTimbre ConsumirTimbradoPorHashRetenciones(string Usuario, string Password, XmlDocument Documento, string CadenaOriginal, MiteRia.srvBraladorTimbradorRetenciones.BRALADORClient Servicio, bool SelloAgregado, ServiceEndpoints.EndpointEnvironment Ambiente)
        {
            string lcBufferXml = "";
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();
            XmlDocument lcDatosRegresados = null;
            string MensajeError = "";

            try
            {
                // The key is the SHA-256 digest of the retention cadena original computed by the
                // caller.
                lcBufferXml = Servicio.getTimbrePorHash(Usuario, Password, CalcularHashSha256(CadenaOriginal));
            }
            catch (System.ServiceModel.FaultException<MiteRia.srvBraladorTimbradorRetenciones.BraladorException> lcFex)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = lcFex.Detail.codigo;
                lcRespuesta.ErrorDetalle = lcFex.Detail.error;

                if (lcFex.Detail.error.ToUpper() != lcFex.Detail.message.ToUpper())
                    lcRespuesta.ErrorDetalle += StringTable.GetString2(629) + lcFex.Detail.message;

                return lcRespuesta;
            }
            catch (System.ServiceModel.FaultException lcFa)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(108739) + lcFa.Message;
                return lcRespuesta;
            }
            catch (System.ServiceModel.CommunicationException lcComEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105083) + lcComEx.Message;
                return lcRespuesta;
            }
            catch (TimeoutException lcToEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(105162) + lcToEx.Message;
                return lcRespuesta;
            }
            catch (Exception lcEx)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = lcEx.Message;
                return lcRespuesta;
            }

            if (string.IsNullOrEmpty(lcBufferXml))
            {
                lcBufferXml = "";
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(107135);
                return lcRespuesta;
            }

            // Documento is modified in place even when this returns null after the mismatch check.
            lcDatosRegresados = AgregarComprobanteRetenciones(Documento, lcBufferXml, ref MensajeError);

            if (lcDatosRegresados == null)
            {
                lcRespuesta.IsTimbrado = false;
                lcRespuesta.CodigoError = StringTable.GetString2(104870);
                lcRespuesta.ErrorDetalle = StringTable.GetString2(107196) + MensajeError;
                return lcRespuesta;
            }
            return CheckTimbradoRetenciones(lcDatosRegresados, SelloAgregado, Usuario, Ambiente);
        }

        /// <summary>
        /// Unlike AgregarComprobante, prefix 63351 is bound to the root element's own namespace
        /// URI, so no version table is needed and unknown versions do not throw. Insertion works
        /// the same way under container path 108983. The final check compares the root's attribute
        /// 106941 with the stamp's attribute 107021 when the root version equals 7595, and with
        /// attribute 109030 otherwise.
        /// </summary>
        private XmlDocument AgregarComprobanteRetenciones(XmlDocument Documento, string CodigoXML, ref string MensajeError)
        {
            try
            {
                CodigoXML = CodigoXML.Replace(StringTable.GetString2(107281), "");
                System.Xml.XmlNamespaceManager lcNsmgr = new System.Xml.XmlNamespaceManager(Documento.NameTable);

                lcNsmgr.AddNamespace(StringTable.GetString2(63351), Documento.DocumentElement.NamespaceURI);
                lcNsmgr.AddNamespace(StringTable.GetString2(106934), StringTable.GetString2(107390));

                System.Xml.XmlNode lcNode = Documento.DocumentElement.SelectSingleNode(StringTable.GetString2(108983), lcNsmgr);

                if (lcNode == null)
                {
                    //Creamos el nodo en caso de que no exista..
                    lcNode = Documento.DocumentElement.AppendChild(Documento.CreateNode(XmlNodeType.Element, StringTable.GetString2(63351), StringTable.GetString2(107506), Documento.DocumentElement.NamespaceURI));
                }

                XmlNameTable lcNameTable = new NameTable();
                XmlNamespaceManager lcXName = new XmlNamespaceManager(lcNameTable);
                // Predeclares prefix 62955 for the fragment parser, exactly as in
                // AgregarComprobante, so an undeclared use of that prefix still parses.
                lcXName.AddNamespace(StringTable.GetString2(62955), StringTable.GetString2(63096));

                XmlParserContext lcContext = new XmlParserContext(null, lcXName, null, XmlSpace.None);
                XmlReaderSettings lcSettings = new XmlReaderSettings();
                lcSettings.ConformanceLevel = ConformanceLevel.Fragment;

                using (XmlReader lcXMLReader = XmlReader.Create(new System.IO.StringReader(CodigoXML), lcSettings, lcContext))
                {
                    XmlNode lcXMLNode = Documento.ReadNode(lcXMLReader);
                    // Only the first node read from the fragment is inserted, as the first child
                    // of the container found again by XPath 108983.
                    XmlNode lcnewnode = Documento.DocumentElement.SelectSingleNode(StringTable.GetString2(108983), lcNsmgr).PrependChild(lcXMLNode);
                }

                //Con esta validacion evitamos agregar un timbre que no corresponde al documento
                if (Documento.DocumentElement.Attributes[StringTable.GetString2(106941)].Value != Documento.DocumentElement[StringTable.GetString2(108983)][StringTable.GetString2(107088)].Attributes[StringTable.GetString2(Documento.DocumentElement.GetAttribute(StringTable.GetString2(32464)) == StringTable.GetString2(7595) ? 107021 : 109030)].Value)
                {
                    // As in AgregarComprobante, the stamp node stays in Documento when null is
                    // returned, and MensajeError is not updated.
                    Documento = null;
                }
                return Documento;
            }
            catch (Exception lcEx)
            {
                MensajeError = MensajeError + StringTable.GetString2(107529) + lcEx.Message;
                return null;
            }
        }

        /// <summary>
        /// Valida el sello del documento de retenciones y recupera su timbre mediante el hash del documento
        /// </summary>
        /// <param name="Ambiente">El ambiente en el que deseamos trabajar</param>
        /// <param name="DatosDocumento">El documento de retenciones ya sellado</param>
        /// <param name="Usuario">El nombre de usuario con el que accedemos a los servicios</param>
        /// <param name="Password">La contraseña de acceso a los servicios</param>
        /// <param name="MensajeError">En caso de error se recibe la descripción del error</param>
        /// <returns>Regresa un objeto con los datos del timbrado y un código de error</returns>
        public MiteRia.Returns.ReturnTimbre RecoverRetentionStamp(
            ServiceEndpoints.EndpointEnvironment Ambiente
            , System.Xml.XmlDocument DatosDocumento
            , string Usuario, string Password
            , ref string MensajeError
        )
        {
            // Cleared first; every check below assigns its own message rather than appending to
            // earlier text.
            MensajeError = "";
            if ((DatosDocumento == null || DatosDocumento.InnerXml.Length == 0))
            {
                MensajeError = StringTable.GetString2(109047);
                return null;
            }

            if (string.IsNullOrEmpty(Usuario))
            {
                MensajeError = StringTable.GetString2(104055);
                return null;
            }

            if (string.IsNullOrEmpty(Password))
            {
                MensajeError = StringTable.GetString2(104116);
                return null;
            }

            // Element tag 109124 is checked the way tag 13613 is in RecoverInvoiceStamp, with
            // separate messages for the list check and the missing first element.
            System.Xml.XmlNodeList lcNodeList = DatosDocumento.GetElementsByTagName(StringTable.GetString2(109124));
            if (lcNodeList == null)
            {
                MensajeError = StringTable.GetString2(109171);
                return null;
            }

            System.Xml.XmlElement lcXmlElement = (System.Xml.XmlElement)DatosDocumento.GetElementsByTagName(StringTable.GetString2(109124))[0];
            if (lcXmlElement == null)
            {
                MensajeError = StringTable.GetString2(109254);
                return null;
            }

            if (!lcXmlElement.HasAttribute(StringTable.GetString2(106941)))
            {
                MensajeError = StringTable.GetString2(107650);
                return null;
            }

            string lcSello = lcXmlElement.GetAttribute(StringTable.GetString2(106941));
            if (lcSello.Length == 0)
            {
                MensajeError = StringTable.GetString2(107745);
                return null;
            }

            // The certificate attribute name depends on this element's version attribute, not the
            // root's: 107820 when it equals 7595, otherwise 109337. The presence check and the
            // value read use the same choice.
            if (!lcXmlElement.HasAttribute(StringTable.GetString2(lcXmlElement.GetAttribute(StringTable.GetString2(32464)) == StringTable.GetString2(7595) ? 107820 : 109337)))
            {
                MensajeError = StringTable.GetString2(109346);
                return null;
            }

            string lcCertificado = lcXmlElement.GetAttribute(StringTable.GetString2(lcXmlElement.GetAttribute(StringTable.GetString2(32464)) == StringTable.GetString2(7595) ? 107820 : 109337));
            if (lcCertificado.Length == 0)
            {
                MensajeError = StringTable.GetString2(109439);
                return null;
            }

            // Here the root's version picks the local file: 108662 for version 7595 and 109512 for
            // any other value, so an unknown version does not throw at this point.
            string lcCadenaOriginal = XmlHelper.ObtenerCadenaOriginal(ref MensajeError, DatosDocumento, System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(DatosDocumento.DocumentElement.Attributes[StringTable.GetString2(32464)].Value == StringTable.GetString2(7595) ? 108662 : 109512)));
            if (lcCadenaOriginal == "" || lcCadenaOriginal == StringTable.GetString2(106039))
            {
                MensajeError = StringTable.GetString2(108102);
                return null;
            }

            if (!XmlHelper.VerificaSello(lcSello, lcCadenaOriginal, lcCertificado))
            {
                MensajeError = StringTable.GetString2(108266);
                return null;
            }

            MiteRia.srvBraladorTimbradorRetenciones.BRALADORClient lcWS = new MiteRia.srvBraladorTimbradorRetenciones.BRALADORClient();
            MiteRia.Returns.ReturnTimbre lcRespuesta = new MiteRia.Returns.ReturnTimbre();

            // No default case: an unknown Ambiente leaves the client's configured address, which
            // the prefix check below then inspects.
            switch (Ambiente)
            {
                case ServiceEndpoints.EndpointEnvironment.Production:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(108345));
                    break;
                case ServiceEndpoints.EndpointEnvironment.Development:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(108450));
                    break;
                case ServiceEndpoints.EndpointEnvironment.Local:
                    lcWS.Endpoint.Address = new System.ServiceModel.EndpointAddress(StringTable.GetString2(108563));
                    break;
            }

            // The binding switch checks the final URI once, as in StampRetention.
            if (lcWS.Endpoint.Address.Uri.ToString().StartsWith(StringTable.GetString2(434)))
            {
                System.ServiceModel.BasicHttpBinding lcBase = new System.ServiceModel.BasicHttpBinding();
                lcBase.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                lcWS.Endpoint.Binding = lcBase;
            }

            try
            {
                // SelloAgregado is true, as in RecoverInvoiceStamp, so CheckTimbradoRetenciones
                // skips AgregaSelloDelTimbre for the already sealed document.
                lcRespuesta = ConsumirTimbradoPorHashRetenciones(Usuario, Password, DatosDocumento, lcCadenaOriginal, lcWS, true, Ambiente);
            }
            finally
            {
                CerrarCanalComunicacion(lcWS);
            }
            return lcRespuesta;
        }
    }
}
