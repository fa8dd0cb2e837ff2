using System;
using System.Globalization;
using QRCoder;

namespace Validation
{
    /// <summary>
    /// Código de barras bidimensional (CBB) de los comprobantes timbrados: el código QR, en imagen PNG, de la url de verificación del SAT.
    /// </summary>
    internal static class CbbBuilder
    {
        /// <summary>
        /// CBB de un CFDI: url de verificación con el UUID, los RFC del emisor y del receptor, el total y los últimos 8 caracteres del sello.
        /// </summary>
        public static byte[] CbbCfdi(string rfcEmisor, string rfcReceptor, decimal total, string uuid, string sello)
        {
            // Values go into the query string exactly as given; Total and FinSello shape the last
            // two.
            return CodigoQR(string.Format("https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx?id={0}&re={1}&rr={2}&tt={3}&fe={4}",
                uuid, rfcEmisor, rfcReceptor, Total(total), FinSello(sello)));
        }

        /// <summary>
        /// CBB de un documento de retenciones: el receptor va con su etiqueta, rr (RFC del receptor nacional) o nr (NumRegIdTrib del extranjero).
        /// </summary>
        public static byte[] CbbRetenciones(string rfcEmisor, string etiquetaReceptor, string idReceptor, decimal total, string uuid, string sello)
        {
            return CodigoQR(string.Format("https://prodretencionverificacion.clouda.sat.gob.mx/?id={0}&re={1}&{2}={3}&tt={4}&fe={5}",
                uuid, rfcEmisor, etiquetaReceptor, idReceptor, Total(total), FinSello(sello)));
        }

        private static string Total(decimal total)
        {
            // Up to six decimals, trailing zeros dropped, with a dot whatever the current culture.
            // For example, 1500.50m gives "1500.5", 100m gives "100", and 0.1234567m rounds to
            // "0.123457".
            return total.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private static string FinSello(string sello)
        {
            // A null seal is treated as empty, so the fe parameter is then empty.
            sello = sello ?? "";
            // A seal of eight characters or fewer goes whole. A longer one keeps its last eight:
            // "…XYZABCDEFGH" gives "ABCDEFGH".
            return sello.Length > 8 ? sello.Substring(sello.Length - 8) : sello;
        }

        private static byte[] CodigoQR(string url)
        {
            using (QRCodeGenerator generador = new QRCodeGenerator())
            using (QRCodeData datos = generador.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
            {
                // Error correction level M, and 5 pixels per QR module in the PNG.
                return new PngByteQRCode(datos).GetGraphic(5);
            }
        }
    }
}
