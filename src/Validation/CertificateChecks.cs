using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Validation
{
    /// <summary>
    /// Comprobación del archivo del certificado (.cer) antes de usarlo en un comprobante.
    /// </summary>
    internal static class CertificateChecks
    {
        /// <summary>
        /// El archivo existe, es un certificado X.509 y su llave pública RSA cifra el texto de prueba.
        /// </summary>
        public static bool IsValid(string rutaCertificado, string textoPrueba)
        {
            if (string.IsNullOrEmpty(rutaCertificado))
                return false;
            try
            {
                using (X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile(rutaCertificado))
                using (RSA rsa = cert.GetRSAPublicKey())
                {
                    if (rsa == null)
                        return false;
                    rsa.Encrypt(Encoding.UTF8.GetBytes(textoPrueba ?? ""), RSAEncryptionPadding.Pkcs1);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
