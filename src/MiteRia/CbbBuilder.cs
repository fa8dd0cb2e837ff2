using System;

namespace Validation
{
    internal static class CbbBuilder
    {
        public static byte[] c8b65791c862bcb7463f7d70f9f979ec9(string rfcEmisor, string rfcReceptor, decimal total, string uuid, string sello)
        {
            throw new NotImplementedException("Jobs: stamp a CFDI with the PAC, recover a stamp, global invoice — and the stand-in PAC in stubs/");
        }

        public static byte[] c3231f79d994e53810c6480c8e6485dcd(string rfcEmisor, string etiquetaReceptor, string idReceptor, decimal total, string uuid, string sello)
        {
            throw new NotImplementedException("Jobs: stamp a CFDI with the PAC, recover a stamp, global invoice — and the stand-in PAC in stubs/");
        }
    }
}
