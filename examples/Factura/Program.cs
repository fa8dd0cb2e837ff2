// Ejemplo: un programa de facturación que usa MiteRia como cualquier otro. Construye una factura CFDI 4.0,
// genera su XML con las reglas del SAT, la sella con el CSD del emisor, la timbra con el PAC e imprime el UUID
// y el XML timbrado; si un paso falla, imprime su error y termina con código 1.
// Uso (desde la raíz del repositorio):
//   dotnet run --project examples/Factura -- [conexión] [cer] [key] [contraseña key] [usuario PAC] [contraseña PAC]
// Lo que falte se toma de MITERIA_DB, MITERIA_CER, MITERIA_KEY, MITERIA_KEY_PASSWORD, MITERIA_PAC_USER,
// MITERIA_PAC_PASSWORD, o de los valores de los pasos del README (CSD de prueba, catalog-db.sh, suplente del PAC).
using System;
using MiteRia.Returns;
using MiteRia.Version4_0;
using static MiteRia.csEnums;

namespace Factura
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string lcConexion = Parametro(args, 0, "MITERIA_DB", "Server=127.0.0.1;Port=3306;Database=miteria;Uid=miteria;Pwd=miteria;");
            string lcCer = Parametro(args, 1, "MITERIA_CER", "tests/MiteRia.Tests/Data/csd_EKU9003173C9.cer");
            string lcKey = Parametro(args, 2, "MITERIA_KEY", "tests/MiteRia.Tests/Data/csd_EKU9003173C9.key");
            string lcPwdKey = Parametro(args, 3, "MITERIA_KEY_PASSWORD", "12345678a");
            string lcUsuarioPac = Parametro(args, 4, "MITERIA_PAC_USER", "miteria");
            string lcPwdPac = Parametro(args, 5, "MITERIA_PAC_PASSWORD", "timbrado");

            // tipoTimbrado.PruebasInternas timbra con el PAC cuya url base da MITERIA_PAC_URL; por omisión, el suplente del README.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MITERIA_PAC_URL")))
                Environment.SetEnvironmentVariable("MITERIA_PAC_URL", "http://127.0.0.1:8085");

            string lcPaso = "Construcción de la factura";
            try
            {
                // Ingreso de 1 x 1000.00 con IVA 16 % trasladado y 2 x 500.00 con ISR 10 % retenido: 2000.00 + 160.00 - 100.00 = 2060.00.
                DateTime lcFecha = DateTime.Now;
                CFDI40 lcCfdi = new CFDI40(lcConexion, "A", "1001", lcFecha.AddTicks(-(lcFecha.Ticks % TimeSpan.TicksPerSecond)), "03", null,
                    2000.00m, null, "MXN", null, 2060.00m, "I", "01", "PUE", "20000", null, lcCer);
                lcCfdi.setIdentificacionBralador(lcUsuarioPac, lcPwdPac, tipoTimbrado.PruebasInternas);
                lcCfdi.setEmisor("EKU9003173C9", "ESCUELA KEMPER URGATE", "601");
                lcCfdi.setReceptor("XIQB891116QE4", "BERENICE XIMO QUEZADA", "06600", null, null, "612", "G03");

                int lcC0 = lcCfdi.addConcepto("84111506", "SRV-001", 1m, "E48", "Servicio", "Servicio de facturación", 1000.00m, 1000.00m, null, "02");
                lcCfdi.addImpTrasladoToConcepto(lcC0, 1000.00m, "002", "Tasa", 0.16m, 160.00m);
                int lcC1 = lcCfdi.addConcepto("84111505", "SRV-002", 2m, "E48", "Servicio", "Servicio de contabilidad de sueldos y salarios", 500.00m, 1000.00m, null, "02");
                lcCfdi.addImpRetencionToConcepto(lcC1, 1000.00m, "001", "Tasa", 0.10m, 100.00m);
                lcCfdi.setTotalImpuestos(100.00m, 160.00m);
                lcCfdi.addImpRetencion("001", 100.00m);
                lcCfdi.addImpTraslado(1000.00m, "002", "Tasa", 0.16m, 160.00m);

                lcPaso = "generaXml (XSD y reglas del SAT)";
                ReturnXML lcXml = lcCfdi.generaXml(lcConexion, true);
                if (!lcXml.IsXMLCreated)
                    return Falla(lcPaso, lcXml.ErrorDetalle);

                lcPaso = "sellaComprobante";
                ReturnXML lcSellado = lcCfdi.sellaComprobante(lcXml.XML, lcCer, lcKey, lcPwdKey, true, true);
                if (!lcSellado.IsXMLCreated)
                    return Falla(lcPaso, lcSellado.ErrorDetalle);

                lcPaso = "timbraComprobante";
                ReturnTimbre lcTimbre = lcCfdi.timbraComprobante("A", "EQUIPO-01", lcSellado.XML);
                if (!lcTimbre.IsTimbrado)
                    return Falla(lcPaso, lcTimbre.CodigoError + " " + lcTimbre.ErrorDetalle);

                Console.WriteLine("UUID: " + lcTimbre.Timbre.UUID);
                Console.WriteLine(lcTimbre.Xml.OuterXml);
                return 0;
            }
            catch (Exception ex)
            {
                return Falla(lcPaso, ex.Message);
            }
        }

        private static string Parametro(string[] args, int indice, string variable, string omision)
        {
            if (args.Length > indice && !string.IsNullOrEmpty(args[indice]))
                return args[indice];
            string lcValor = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(lcValor) ? omision : lcValor;
        }

        private static int Falla(string paso, string detalle)
        {
            Console.Error.WriteLine("Error en " + paso + ": " + detalle);
            return 1;
        }
    }
}
