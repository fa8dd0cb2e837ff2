using System;
using System.Xml;

namespace Validation
{
    internal static class DocumentPreparer
    {
        public static void c067612688d07a069808020510ab236c3(ref XmlDocument documento, ref bool selloAgregado, bool esRetencion)
        {
            throw new NotImplementedException("Jobs: stamp a CFDI with the PAC, recover a stamp, global invoice — and the stand-in PAC in stubs/");
        }

        public static void c17a9b75f3873be4bb272588cf1c99cb5(ref XmlDocument documento, bool esRetencion)
        {
            throw new NotImplementedException("Jobs: stamp a CFDI with the PAC, recover a stamp, global invoice — and the stand-in PAC in stubs/");
        }
    }
}
