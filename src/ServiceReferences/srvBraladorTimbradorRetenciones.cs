// Referencia de servicio del PAC BRALADOR para el timbrado de Retenciones (cliente WCF, al estilo de svcutil).
// Contrato: espacio de nombres "urn:bralador:pac", SOAP 1.1 sobre BasicHttpBinding, document/literal
// (wrapped, XmlSerializer). Cada operacion envia <op xmlns="urn:bralador:pac"> con un elemento por
// parametro, en el orden declarado, y recibe <opResponse><opResult>...</opResult></opResponse>.
// SOAPAction: "urn:bralador:pac/<op>". Falla: detail <BraladorException xmlns="urn:bralador:pac">
// con <codigo>, <error> y <message>.
using System;
using System.ServiceModel;
using System.Xml.Serialization;

namespace MiteRia.srvBraladorTimbradorRetenciones
{
    [Serializable]
    [XmlType(Namespace = "urn:bralador:pac")]
    public partial class BraladorException
    {
        /// <summary>
        /// Uses the same detail layout as the CFDI client's fault type; its own namespace keeps the
        /// two identically named classes apart.
        /// </summary>
        [XmlElement(Order = 0)]
        public string codigo { get; set; }

        [XmlElement(Order = 1)]
        public string error { get; set; }

        [XmlElement(Order = 2)]
        public string message { get; set; }
    }

    /// <summary>
    /// A separate ConfigurationName keeps this contract distinct from the CFDI one, even though
    /// both use the urn:bralador:pac namespace; the client below does not read configuration.
    /// </summary>
    [ServiceContract(Namespace = "urn:bralador:pac", ConfigurationName = "MiteRia.srvBraladorTimbradorRetenciones.BRALADOR")]
    [XmlSerializerFormat(Style = OperationFormatStyle.Document, Use = OperationFormatUse.Literal, SupportFaults = true)]
    public interface BRALADOR
    {
        /// <summary>
        /// A fault from either operation arrives as FaultException&lt;BraladorException&gt;, and
        /// ReplyAction "*" accepts replies with any action header.
        /// </summary>
        [OperationContract(Action = "urn:bralador:pac/getRetencion", ReplyAction = "*")]
        [FaultContract(typeof(BraladorException), Action = "urn:bralador:pac/BraladorException", Name = "BraladorException")]
        byte[] getRetencion(string usuario, string password, byte[] archivo, string serie, string idEquipo);

        [OperationContract(Action = "urn:bralador:pac/getTimbrePorHash", ReplyAction = "*")]
        [FaultContract(typeof(BraladorException), Action = "urn:bralador:pac/BraladorException", Name = "BraladorException")]
        string getTimbrePorHash(string usuario, string password, string hash);
    }

    public partial class BRALADORClient : ClientBase<BRALADOR>, BRALADOR
    {
        /// <summary>
        /// Binding and address come from the static helpers below, so the endpoint is taken from
        /// Validation.ServiceEndpoints.RetentionServiceLocalUrl each time a client is constructed.
        /// </summary>
        public BRALADORClient() :
                base(BRALADORClient.GetBindingForEndpoint(), BRALADORClient.GetDefaultEndpointAddress())
        {
        }

        /// <summary>
        /// Forwards straight to the channel, which opens on first use; the caller is responsible
        /// for closing or aborting the client.
        /// </summary>
        public byte[] getRetencion(string usuario, string password, byte[] archivo, string serie, string idEquipo)
        {
            return base.Channel.getRetencion(usuario, password, archivo, serie, idEquipo);
        }

        public string getTimbrePorHash(string usuario, string password, string hash)
        {
            return base.Channel.getTimbrePorHash(usuario, password, hash);
        }

        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint()
        {
            // Buffered mode requires MaxBufferSize and MaxReceivedMessageSize to match, so both
            // are set to int.MaxValue together; Max reader quotas remove the array and string size
            // caps on the payloads.
            BasicHttpBinding result = new BasicHttpBinding();
            result.MaxBufferSize = int.MaxValue;
            result.MaxReceivedMessageSize = int.MaxValue;
            result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            // Any cookies the service sets are sent back on later calls through the same instance.
            result.AllowCookies = true;
            return result;
        }

        private static EndpointAddress GetDefaultEndpointAddress()
        {
            return new EndpointAddress(global::Validation.ServiceEndpoints.RetentionServiceLocalUrl);
        }
    }
}
