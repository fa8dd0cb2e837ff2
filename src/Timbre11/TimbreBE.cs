/*
 * Carries the fields of a digital tax stamp as read-only strings. The constructor is the only
 * place values are set, and nothing is parsed or checked, so FechaTimbrado and the seals stay
 * exactly as given.
 */
namespace MiteRia.Timbre11
{
    /// <summary>
    /// Datos del TimbreFiscalDigital 1.1 de un comprobante timbrado.
    /// </summary>
    public sealed class TimbreBE
    {
        /// <summary>
        /// All nine parameters are strings taken by position, so arguments passed in the wrong
        /// order still compile and are stored swapped.
        /// </summary>
        public TimbreBE(string version, string uuid, string fechaTimbrado, string rfcProvCertif, string leyenda, string selloCFD, string noCertificadoSAT, string selloSAT, string cadenaOriginal)
        {
            Version = version;
            UUID = uuid;
            FechaTimbrado = fechaTimbrado;
            RfcProvCertif = rfcProvCertif;
            Leyenda = leyenda;
            SelloCFD = selloCFD;
            NoCertificadoSAT = noCertificadoSAT;
            SelloSAT = selloSAT;
            CadenaOriginal = cadenaOriginal;
        }

        public string Version { get; private set; }
        public string UUID { get; private set; }
        public string FechaTimbrado { get; private set; }
        public string RfcProvCertif { get; private set; }
        public string Leyenda { get; private set; }
        public string SelloCFD { get; private set; }
        public string NoCertificadoSAT { get; private set; }
        public string SelloSAT { get; private set; }
        /// <summary>
        /// Cadena original del complemento de certificación digital del SAT.
        /// </summary>
        public string CadenaOriginal { get; private set; }
    }
}
