/*
 * Holds the service URLs as constants, one per service and environment, covering signing,
 * cancellation, QR status query, retentions and serial certificate lookup. UrlPacLocal lets the
 * local-environment URLs that share one fixed prefix be redirected at run time through an
 * environment variable. EndpointEnvironment gives the three environments fixed integer values.
 */
namespace Validation
{
    internal sealed class ServiceEndpoints
    {
        internal const string SignServiceSatUrl = "https://prod.pac-provider.example:8443/PAC/PAC?wsdl";
        internal const string SignServiceDevUrl = "https://dev007.pac-provider.example/PAC33/PAC?wsdl";
        /// <summary>
        /// This URL begins with the prefix that UrlPacLocal rewrites, as does the local retention
        /// URL. The local cancellation and serial certificate URLs do not, so they pass through
        /// unchanged.
        /// </summary>
        internal const string SignServiceLocalUrl = "http://192.168.16.251:8080/DESKTOP33/PAC?wsdl";
        internal const string SignServiceDevCfdiUrl = "https://devcfdi.pac-provider.example:8443/PAC33/PAC?wsdl";
        internal const string CancelServiceSatUrl = "https://prod.pac-provider.example:9000/CancelacionPAC/Cancelacion?wsdl";
        internal const string CancelServiceDevUrl = "https://devcfdi.pac-provider.example:8889/CancelacionPAC/Cancelacion?wsdl";
        internal const string CancelServiceLocalUrl = "http://192.168.16.251:8090/CancelacionPAC/Cancelacion?wsdl";
        internal const string QrConsultaServiceUrl = "https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc";
        internal const string QrConsultaTestServiceUrl = "https://pruebacfdiconsultaqr.cloudapp.net/ConsultaCFDIService.svc";
        internal const string RetentionServiceSatUrl = "https://prod.pac-provider.example:8443/RETENCIONES/PAC?wsdl";
        internal const string RetentionServiceDevUrl = "https://devcfdi.pac-provider.example:8443/RETENCIONES/PAC?wsdl";
        internal const string RetentionServiceLocalUrl = "http://192.168.16.251:8080/RETENCIONES/PAC?wsdl";
        internal const string SerialCertifServiceUrl = "https://cfd01.pac-provider.example/cfdipac/server_WS/WSSerieCertif.php?wsdl";
        internal const string SerialCertifDevServiceUrl = "https://devcfdi.pac-provider.example/cfdipac/server_WS/WSSerieCertif.php?wsdl";
        internal const string SerialCertifLocalUrl = "http://192.168.16.101/cfdipac/server_WS/WSSerieCertif.php?wsdl";

        /// <summary>
        /// Con la variable de entorno MITERIA_PAC_URL (url base, p. ej. http://127.0.0.1:8080), las url del PAC de pruebas internas
        /// (http://192.168.16.251:8080/...) van a esa url base; sin ella, la url queda como está.
        /// </summary>
        internal static string UrlPacLocal(string url)
        {
            const string lcBaseLocal = "http://192.168.16.251:8080/";
            // The prefix match is ordinal and case sensitive, and the variable is read only when
            // it matches. url must not be null.
            string lcBase = url.StartsWith(lcBaseLocal, System.StringComparison.Ordinal) ? System.Environment.GetEnvironmentVariable("MITERIA_PAC_URL") : null;
            // Cutting at the prefix length minus one keeps the path's leading slash, and TrimEnd
            // strips trailing slashes from the base, so exactly one slash joins them. An unset or
            // empty variable returns url as given.
            return string.IsNullOrEmpty(lcBase) ? url : lcBase.TrimEnd('/') + url.Substring(lcBaseLocal.Length - 1);
        }

        /// <summary>
        /// The explicit values fix the integer behind each name even if members are reordered.
        /// </summary>
        public enum EndpointEnvironment : int
        {
            Production = 0,
            Development = 1,
            Local = 2,
        }

    }

}
