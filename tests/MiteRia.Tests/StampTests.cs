/*
 * Stamps sealed CFDI 4.0 invoices through CFDI40 against a PAC server run inside the test process,
 * and checks the TimbreFiscalDigital that comes back. PacSuplente starts that server once, lazily,
 * on a free loopback port. The StampTests constructor calls it, so each test has the server before
 * it builds a CFDI40. Each test seals with SampleInvoice and sends clones of the sealed document,
 * keeping the original to compare its Sello with SelloCFD in AssertTimbrado.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using MiteRia.Returns;
using MiteRia.Version4_0;
using PacStandIn;
using Xunit;
using static MiteRia.csEnums;

namespace MiteRia.Tests
{
    /// <summary>
    /// The stand-in PAC (stubs/PacStandIn), started once for the whole test run on a free port of 127.0.0.1;
    /// MITERIA_PAC_URL points tipoTimbrado.PruebasInternas at it. Every test that reaches the PAC calls Inicia first.
    /// </summary>
    internal static class PacSuplente
    {
        /// <summary>
        /// These are the credentials the server accepts; they are joined as user:password when it
        /// is created.
        /// </summary>
        public const string Usuario = "miteria";
        public const string Password = "timbrado";

        /// <summary>
        /// Lazy's default thread-safe mode runs the factory once, although xUnit creates a
        /// StampTests instance for each test. If the factory throws, Lazy caches the exception and
        /// every later Inicia rethrows it.
        /// </summary>
        private static readonly Lazy<ServidorPac> servidor = new Lazy<ServidorPac>(() =>
        {
            // The free port can be taken by another process before the stand-in listens on it: then try another.
            for (int intento = 1; ; intento++)
            {
                // Binding port 0 lets the operating system choose a free port, read back from
                // LocalEndpoint. The listener is stopped at once so the server can take that port.
                TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                ServidorPac pac = new ServidorPac(puerto, Usuario + ":" + Password);
                try
                {
                    pac.Start();
                }
                catch (HttpListenerException) when (intento < 5)
                {
                    // The failed server is disposed before the next attempt, so its listener is
                    // not left open.
                    pac.Dispose();
                    continue;
                }
                // The variable is set only after Start succeeds, so it never names a port that
                // nothing listens on.
                Environment.SetEnvironmentVariable("MITERIA_PAC_URL", pac.Url);
                return pac;
            }
        });

        public static void Inicia()
        {
            _ = servidor.Value;
        }
    }

    /// <summary>
    /// Stamping a CFDI 4.0 with the PAC (CFDI40.timbraComprobante), recovering its stamp (recuperaTimbre), and the
    /// global invoice (depositaFacturaGlobal, recuperaTimbreFacturaGlobal), against the stand-in PAC.
    /// </summary>
    public class StampTests
    {
        private const string NsTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";

        public StampTests()
        {
            PacSuplente.Inicia();
        }

        private static void AssertTimbrado(ReturnTimbre timbre, XmlDocument sellado)
        {
            // The PAC's code and detail form the failure message, so a failed stamp shows why it
            // failed.
            Assert.True(timbre.IsTimbrado, timbre.CodigoError + " " + timbre.ErrorDetalle);
            // The stamp is found by namespace and local name, and then its tfd prefix and its
            // place under cfdi:Complemento are checked.
            XmlElement tfd = (XmlElement)timbre.Xml.GetElementsByTagName("TimbreFiscalDigital", NsTfd)[0];
            Assert.Equal("tfd:TimbreFiscalDigital", tfd.Name);
            Assert.Equal("cfdi:Complemento", tfd.ParentNode.Name);
            Assert.Equal(sellado.DocumentElement.GetAttribute("Sello"), tfd.GetAttribute("SelloCFD"));
            Assert.Equal(tfd.GetAttribute("UUID"), timbre.Timbre.UUID);
            Assert.True(Guid.TryParse(timbre.Timbre.UUID, out _));
            // NodoTimbre must be the very node inside Xml, not a copy, and the CBB must begin with
            // the PNG signature bytes.
            Assert.Same(tfd, timbre.NodoTimbre);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, timbre.Cbb[..4]);
        }

        [Fact]
        public void TimbraComprobante_StampsTheSealedInvoice_AndRecuperaTimbreGivesTheSameStamp()
        {
            CFDI40 cfdi = SampleInvoice.Build(TestEnv.ConnectionString, PacSuplente.Usuario, PacSuplente.Password);
            XmlDocument sellado = SampleInvoice.Sella(cfdi);

            // A clone is sent on each call, so any change the client makes to the document cannot
            // reach sellado, which later calls and comparisons still use.
            ReturnTimbre timbre = cfdi.timbraComprobante("A", "EQUIPO-01", (XmlDocument)sellado.Clone());
            AssertTimbrado(timbre, sellado);
            XmlElement tfd = (XmlElement)timbre.NodoTimbre;
            // The stamp's cadena original is TFD version 1.1 followed by UUID, FechaTimbrado,
            // RfcProvCertif, SelloCFD and NoCertificadoSAT between pipes, closed by two pipes.
            Assert.Equal("||1.1|" + timbre.Timbre.UUID + "|" + tfd.GetAttribute("FechaTimbrado") + "|" + tfd.GetAttribute("RfcProvCertif") + "|"
                + tfd.GetAttribute("SelloCFD") + "|" + tfd.GetAttribute("NoCertificadoSAT") + "||", timbre.Timbre.CadenaOriginal);

            // recuperaTimbre is static and takes the credentials and the environment as arguments
            // instead of the ones set on cfdi.
            ReturnTimbre recuperado = CFDI40.recuperaTimbre(PacSuplente.Usuario, PacSuplente.Password, (XmlDocument)sellado.Clone(), tipoTimbrado.PruebasInternas);
            AssertTimbrado(recuperado, sellado);
            Assert.Equal(timbre.Timbre.UUID, recuperado.Timbre.UUID);

            // The same document sent again: the PAC answers "already stamped" (307) and the client recovers the stamp by hash.
            ReturnTimbre repetido = cfdi.timbraComprobante("A", "EQUIPO-01", (XmlDocument)sellado.Clone());
            AssertTimbrado(repetido, sellado);
            Assert.Equal(timbre.Timbre.UUID, repetido.Timbre.UUID);

            // The stamper asks for TLS 1.2, and leaves TLS 1.0 off.
            Assert.Equal(System.Net.SecurityProtocolType.Tls12, System.Net.ServicePointManager.SecurityProtocol & (System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls12));
        }

        [Fact]
        public void DepositaFacturaGlobal_ThenRecuperaTimbreFacturaGlobal_StampsTheGlobalInvoice()
        {
            DateTime fecha = TestEnv.Ahora();
            // The amounts agree: SubTotal 100.00 plus a 0.16 traslado of 16.00 gives Total 116.00,
            // and the same figures appear on the concept, on the totals and on the document's
            // traslado.
            CFDI40 cfdi = new CFDI40(TestEnv.ConnectionString, "G", "1", fecha, "01", null,
                100.00m, null, "MXN", null, 116.00m, "I", "01", "PUE", "20000", null, TestEnv.CerPath);
            cfdi.setIdentificacionBralador(PacSuplente.Usuario, PacSuplente.Password, tipoTimbrado.PruebasInternas);
            cfdi.setInformacionGlobal("01", "12", (short)fecha.Year);
            cfdi.setEmisor(TestEnv.RfcEmisor, "ESCUELA KEMPER URGATE", "601");
            cfdi.setReceptor("XAXX010101000", "PUBLICO EN GENERAL", "20000", null, null, "616", "S01");
            // The number addConcepto returns identifies the new concept, and
            // addImpTrasladoToConcepto uses it to attach the tax to that concept.
            int ticket = cfdi.addConcepto("01010101", "T-0001", 1m, "ACT", null, "Venta", 100.00m, 100.00m, null, "02");
            cfdi.addImpTrasladoToConcepto(ticket, 100.00m, "002", "Tasa", 0.16m, 16.00m);
            cfdi.setTotalImpuestos(null, 16.00m);
            cfdi.addImpTraslado(100.00m, "002", "Tasa", 0.16m, 16.00m);
            XmlDocument sellado = SampleInvoice.Sella(cfdi);

            string msg = "";
            // Depositing yields a request id rather than a stamp. msg is passed by ref to both
            // calls and is added to the failure message.
            ReturnTimbre deposito = cfdi.depositaFacturaGlobal("G", "EQUIPO-01", (XmlDocument)sellado.Clone(), ref msg);
            Assert.True(deposito.EsFacturaGlobalDepositada, deposito.CodigoError + " " + deposito.ErrorDetalle + msg);
            Assert.True(deposito.IdPeticionFacturaGlobal > 0);

            // The stamp is then fetched with that request id, and exactly one folio must be
            // reported as consumed.
            ReturnTimbre timbre = CFDI40.recuperaTimbreFacturaGlobal(PacSuplente.Usuario, PacSuplente.Password, (XmlDocument)sellado.Clone(),
                deposito.IdPeticionFacturaGlobal, tipoTimbrado.PruebasInternas, ref msg);
            AssertTimbrado(timbre, sellado);
            Assert.Equal(1, timbre.FoliosConsumidosFacturaGlobal);
        }

        [Fact]
        public void TimbraComprobante_Errors_ComeBackAsTheResult()
        {
            CFDI40 cfdi = SampleInvoice.Build(TestEnv.ConnectionString, PacSuplente.Usuario, PacSuplente.Password);
            XmlDocument sellado = SampleInvoice.Sella(cfdi);

            // No equipment id: the client's own message, nothing sent.
            ReturnTimbre timbre = cfdi.timbraComprobante("A", "", (XmlDocument)sellado.Clone());
            Assert.False(timbre.IsTimbrado);
            Assert.Equal("9001", timbre.CodigoError);
            Assert.Equal("Falta el id de equipo", timbre.ErrorDetalle);

            // A fault of the PAC (here a wrong password): its code, and its text with the service's message.
            cfdi.setIdentificacionBralador(PacSuplente.Usuario, "otra", tipoTimbrado.PruebasInternas);
            timbre = cfdi.timbraComprobante("A", "EQUIPO-01", (XmlDocument)sellado.Clone());
            Assert.False(timbre.IsTimbrado);
            Assert.Equal("100", timbre.CodigoError);
            // ErrorDetalle is the PAC's text, a fixed separator and then the service's own
            // message, so only the start is compared.
            Assert.StartsWith("Usuario o contraseña inválidos - Mensaje complementario del servicio de timbrado: ", timbre.ErrorDetalle);
        }
    }
}
