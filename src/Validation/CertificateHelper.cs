using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Validation
{
    /// <summary>
    /// Datos del certificado de sello digital (CSD) que van en el comprobante y que se revisan de él.
    /// </summary>
    internal static class CertificateHelper
    {
        /// <summary>OID x500UniqueIdentifier: el SAT pone ahí el RFC del titular (y el del representante legal).</summary>
        private const string OidRfc = "2.5.4.45";

        /// <summary>OID de la extensión de uso de la llave (keyUsage).</summary>
        private const string OidUsoLlave = "2.5.29.15";

        /// <summary>
        /// Outcome of the key-usage check.
        /// </summary>
        public enum CertificateStatus
        {
            Valid,
            Invalid
        }

        /// <summary>Número de certificado (NoCertificado) del archivo .cer.</summary>
        public static string GetCertificateNumber(string rutaCertificado)
        {
            // The certificate is disposed once the number is read; only the string leaves this
            // method.
            using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(rutaCertificado))
            {
                return GetNoCertificado(cert);
            }
        }

        /// <summary>Contenido del archivo .cer (DER) en base64, para el atributo Certificado.</summary>
        public static string GetCertificateContent(string rutaCertificado)
        {
            using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(rutaCertificado))
            {
                return Convert.ToBase64String(cert.RawData);
            }
        }

        /// <summary>Número de certificado: cada byte del número de serie es un dígito en ASCII.</summary>
        public static string GetNoCertificado(X509Certificate2 cert)
        {
            // Each serial-number byte becomes one ASCII character. For example, bytes 0x33 0x30
            // 0x30 give "300". Bytes outside ASCII come out as '?'.
            return Encoding.ASCII.GetString(cert.SerialNumberBytes.Span);
        }

        /// <summary>La fecha cae dentro de la vigencia del certificado.</summary>
        public static bool IsValidAt(X509Certificate2 cert, DateTime fecha)
        {
            // Both ends are inclusive. NotBefore and NotAfter are in local time, so fecha should
            // be local too.
            return cert.NotBefore <= fecha && fecha <= cert.NotAfter;
        }

        /// <summary>
        /// El RFC es el del titular del certificado; rfcCertificado recibe el RFC que trae el certificado.
        /// </summary>
        public static bool CheckRfc(X509Certificate2 cert, string rfc, ref string rfcCertificado)
        {
            // Reset first, so the caller gets "" when the subject has no RFC attribute.
            rfcCertificado = "";
            foreach (X500RelativeDistinguishedName rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                // Multi-valued RDNs are skipped, and the first single-valued RDN with this OID
                // wins.
                if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == OidRfc)
                {
                    // The value can hold two RFCs separated by '/'. Only the first one is kept,
                    // trimmed: "ABC / XYZ" gives "ABC".
                    rfcCertificado = (rdn.GetSingleElementValue() ?? "").Split('/')[0].Trim();
                    break;
                }
            }
            // An empty RFC from the certificate never matches, not even an empty rfc. The
            // comparison is ordinal and case-sensitive.
            return rfcCertificado != "" && rfcCertificado == rfc;
        }

        /// <summary>El uso de la llave permite sellar: firma digital y no repudio.</summary>
        public static CertificateStatus GetKeyUsageStatus(X509Certificate2 cert)
        {
            X509KeyUsageExtension uso = cert.Extensions[OidUsoLlave] as X509KeyUsageExtension;
            X509KeyUsageFlags requerido = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation;
            // Both flags must be present; other flags do not matter. A certificate without the
            // extension is Invalid.
            return uso != null && (uso.KeyUsages & requerido) == requerido ? CertificateStatus.Valid : CertificateStatus.Invalid;
        }
    }
}
