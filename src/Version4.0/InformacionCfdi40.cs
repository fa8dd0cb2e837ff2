using System.Collections.Generic;

namespace MiteRia.Version4_0
{
    /// <summary>
    /// Datos del CFDI 4.0 que no tiene el modelo del Comprobante 3.3; CfdiXmlBuilder los lee al construir el XML.
    /// </summary>
    internal sealed class InformacionCfdi40
    {
        /// <summary>
        /// Validated and assigned only in the CFDI40 constructor.
        /// </summary>
        public string Exportacion;

        public string INFOGLOBAL_Periodicidad;
        public string INFOGLOBAL_Meses;
        /// <summary>
        /// Stays null until setInformacionGlobal assigns it. All three INFOGLOBAL fields are
        /// written together.
        /// </summary>
        public short? INFOGLOBAL_Año;

        public string EMISOR_FacAtrAdquirente;

        public string RECEPTOR_DomicilioFiscalReceptor;
        public string RECEPTOR_RegimenFiscalReceptor;

        /// <summary>
        /// One entry per addCfdirelacionados call, in call order.
        /// </summary>
        public List<Cfdi40_CfdisRelacionados> lsCfdisRelacionados = new List<Cfdi40_CfdisRelacionados>();
        public List<Cfdi40_Concepto_ACuentaTerceros> lsConceptosACuentaTerceros = new List<Cfdi40_Concepto_ACuentaTerceros>();
        public List<Cfdi40_Concepto_CuentasPredial> lsConceptosPredial = new List<Cfdi40_Concepto_CuentasPredial>();

        /// <summary>
        /// ObjetoImp de cada concepto, por su índice.
        /// </summary>
        public Dictionary<int, string> dictConceptosObjetoImp = new Dictionary<int, string>();

        /// <summary>
        /// Base de cada traslado del nodo Impuestos, por su índice.
        /// </summary>
        public Dictionary<int, decimal> dicImpTraslBase = new Dictionary<int, decimal>();

        /// <summary>
        /// Acción: Inicia un nuevo nodo CfdiRelacionados con su primer UUID.
        /// </summary>
        public void AddNewCfdiRelacionados(string tipoRelacion, string uuid)
        {
            Cfdi40_CfdisRelacionados nRelacionados = new Cfdi40_CfdisRelacionados();
            nRelacionados.TipoRelacion = tipoRelacion;
            nRelacionados.lsUUIDs.Add(uuid);
            lsCfdisRelacionados.Add(nRelacionados);
        }

        /// <summary>
        /// Acción: Agrega un UUID al último nodo CfdiRelacionados.
        /// </summary>
        public void AddUuidToLastCfdiRelacionados(string uuid)
        {
            // Needs at least one group. With an empty list the -1 index throws
            // ArgumentOutOfRangeException.
            lsCfdisRelacionados[lsCfdisRelacionados.Count - 1].lsUUIDs.Add(uuid);
        }

        /// <summary>
        /// Acción: Inicia la lista de cuentas prediales del concepto indexConcepto con su primer número.
        /// </summary>
        public void AddNewConceptoPredial(int indexConcepto, string numero)
        {
            Cfdi40_Concepto_CuentasPredial nPredial = new Cfdi40_Concepto_CuentasPredial();
            nPredial.indexConcepto = indexConcepto;
            nPredial.lsNumeros.Add(numero);
            lsConceptosPredial.Add(nPredial);
        }

        /// <summary>
        /// Acción: Agrega un número de cuenta predial a la última lista iniciada.
        /// </summary>
        public void AddNumPredialToLastConcepto(string numero)
        {
            // Appends to the most recent list, whichever concept it belongs to. An empty list
            // throws ArgumentOutOfRangeException.
            lsConceptosPredial[lsConceptosPredial.Count - 1].lsNumeros.Add(numero);
        }
    }

    /// <summary>
    /// One CfdiRelacionados node: a relation type and its UUIDs, in insertion order.
    /// </summary>
    internal sealed class Cfdi40_CfdisRelacionados
    {
        public string TipoRelacion;
        public List<string> lsUUIDs = new List<string>();
    }

    internal sealed class Cfdi40_Concepto_ACuentaTerceros
    {
        /// <summary>
        /// The zero-based index returned by CFDI40.addConcepto.
        /// </summary>
        public int indexConcepto;
        public string RfcACuentaTerceros;
        public string NombreACuentaTerceros;
        public string RegimenFiscalACuentaTerceros;
        public string DomicilioFiscalACuentaTerceros;
    }

    internal sealed class Cfdi40_Concepto_CuentasPredial
    {
        /// <summary>
        /// The zero-based concept index. Several entries may share it.
        /// </summary>
        public int indexConcepto;
        public List<string> lsNumeros = new List<string>();
    }
}
