using System;
using System.Collections.Generic;
using MiteRia.Returns;
using MiteRia.Utils;

namespace MiteRia.ClasesRetenciones.Ver20
{
    internal sealed class UtilsXMLRetenciones20
    {
        public ReturnXML generaXml(string archivoXsd, string connString, MidpointRounding tipoRedondeo, Retenciones comprobante, List<namespaces> lsNamespaces, bool aplicaValidacionesMatrizSat)
        {
            throw new NotImplementedException("Job: Retenciones 2.0 — build, generate with the SAT rules, seal; and ValidaRetenciones20");
        }
    }
}
