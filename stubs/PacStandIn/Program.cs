// Suplente (stand-in) del servicio web del PAC BRALADOR, para pruebas en 127.0.0.1: no es el PAC.
// Uso: PacStandIn PUERTO [usuario:contraseña,...]  (sin el segundo argumento, de la variable MITERIA_PAC_USERS).
using System;
using System.Threading;

namespace PacStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int lcPuerto;
            string lcUsuarios = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("MITERIA_PAC_USERS");
            if (args.Length < 1 || !int.TryParse(args[0], out lcPuerto) || string.IsNullOrEmpty(lcUsuarios))
            {
                Console.Error.WriteLine("Uso: PacStandIn PUERTO usuario:contraseña[,usuario:contraseña...]  (o la variable MITERIA_PAC_USERS)");
                return 2;
            }

            using (ServidorPac lcServidor = new ServidorPac(lcPuerto, lcUsuarios))
            {
                lcServidor.Start();
                Console.WriteLine("Suplente del PAC en {0} (CFDI: DESKTOP33/PAC, Retenciones: RETENCIONES/PAC)", lcServidor.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
