/*
 * Object model for version 2.0 of the SAT's Retenciones e información de pagos document,
 * serialized with XmlSerializer. UtilsXMLRetenciones20.generaXml takes a filled Retenciones and
 * first raises the scale of the Totales amounts and of each ImpRetenidos BaseRet and MontoRet to
 * at least two decimals. It then serializes the object and checks it against the XSD and, if
 * asked, the SAT rules. Periods, tax codes and payment type are plain strings here, so their
 * format is whatever the caller sets.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace MiteRia.ClasesRetenciones.Ver20
{
    // Clases del esquema de Retenciones e información de pagos 2.0 del SAT
    // (http://www.sat.gob.mx/esquemas/retencionpago/2), al estilo de xsd.exe.

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    [XmlRoot(Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2", IsNullable = false)]
    public partial class Retenciones
    {
        /// <summary>
        /// Orders 0 to 5 fix the child sequence with CfdiRetenRelacionados first; a null member is
        /// left out, and any new element member needs its own Order.
        /// </summary>
        [XmlElement(Order = 0)]
        public RetencionesCfdiRetenRelacionados CfdiRetenRelacionados { get; set; }

        [XmlElement(Order = 1)]
        public RetencionesEmisor Emisor { get; set; }

        [XmlElement(Order = 2)]
        public RetencionesReceptor Receptor { get; set; }

        [XmlElement(Order = 3)]
        public RetencionesPeriodo Periodo { get; set; }

        [XmlElement(Order = 4)]
        public RetencionesTotales Totales { get; set; }

        [XmlElement(Order = 5)]
        public RetencionesComplemento Complemento { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string FolioInt { get; set; }

        [XmlAttribute]
        public string Sello { get; set; }

        [XmlAttribute]
        public string NoCertificado { get; set; }

        [XmlAttribute]
        public string Certificado { get; set; }

        /// <summary>
        /// This is written as a full xs:dateTime, and generaXml does not adjust it, so the time of
        /// day comes straight from the caller's value.
        /// </summary>
        [XmlAttribute]
        public DateTime FechaExp { get; set; }

        [XmlAttribute]
        public string LugarExpRetenc { get; set; }

        [XmlAttribute]
        public string CveRetenc { get; set; }

        [XmlAttribute]
        public string DescRetenc { get; set; }

        /// <summary>
        /// Every new instance starts with the 2.0 namespace and XSD pair, which generaXml leaves
        /// alone; it is written as xsi:schemaLocation unless replaced or set to null.
        /// </summary>
        [XmlAttribute("schemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
        public string schemaLocation { get; set; } = "http://www.sat.gob.mx/esquemas/retencionpago/2 http://www.sat.gob.mx/esquemas/retencionpago/2/retencionpagov2.xsd";
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesCfdiRetenRelacionados
    {
        [XmlAttribute]
        public string TipoRelacion { get; set; }

        [XmlAttribute]
        public string UUID { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesEmisor
    {
        [XmlAttribute]
        public string RfcE { get; set; }

        [XmlAttribute]
        public string NomDenRazSocE { get; set; }

        [XmlAttribute]
        public string RegimenFiscalE { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesReceptor
    {
        /// <summary>
        /// As in 1.0, the runtime type of Item selects the Extranjero or Nacional element, and any
        /// other type fails serialization. NacionalidadR is a separate string that the caller keeps
        /// consistent with Item.
        /// </summary>
        [XmlElement("Extranjero", typeof(RetencionesReceptorExtranjero))]
        [XmlElement("Nacional", typeof(RetencionesReceptorNacional))]
        public object Item { get; set; }

        [XmlAttribute]
        public string NacionalidadR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesReceptorExtranjero
    {
        [XmlAttribute]
        public string NumRegIdTribR { get; set; }

        [XmlAttribute]
        public string NomDenRazSocR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesReceptorNacional
    {
        [XmlAttribute]
        public string RfcR { get; set; }

        [XmlAttribute]
        public string NomDenRazSocR { get; set; }

        [XmlAttribute]
        public string CurpR { get; set; }

        [XmlAttribute]
        public string DomicilioFiscalR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesPeriodo
    {
        /// <summary>
        /// These are strings, so a month must already be in the text form the schema expects;
        /// nothing here pads or converts it.
        /// </summary>
        [XmlAttribute]
        public string MesIni { get; set; }

        [XmlAttribute]
        public string MesFin { get; set; }

        [XmlAttribute]
        public string Ejercicio { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesTotales
    {
        /// <summary>
        /// One ImpRetenidos element is written per array entry directly under Totales; generaXml
        /// walks this array when it is not null and otherwise skips it.
        /// </summary>
        [XmlElement("ImpRetenidos")]
        public RetencionesTotalesImpRetenidos[] ImpRetenidos { get; set; }

        /// <summary>
        /// generaXml reads Totales without a null check, so it must be set first. It then adds
        /// 0.00m to each of these amounts, which keeps the value but raises its scale: 2060m is
        /// written as "2060.00", while 12.345m stays "12.345".
        /// </summary>
        [XmlAttribute]
        public decimal MontoTotOperacion { get; set; }

        [XmlAttribute]
        public decimal MontoTotGrav { get; set; }

        [XmlAttribute]
        public decimal MontoTotExent { get; set; }

        [XmlAttribute]
        public decimal MontoTotRet { get; set; }

        /// <summary>
        /// UtilidadBimestral gets the same 0.00m adjustment but is written only while
        /// UtilidadBimestralSpecified is true; ISRCorrespondiente follows the same pairing.
        /// </summary>
        [XmlAttribute]
        public decimal UtilidadBimestral { get; set; }

        [XmlIgnore]
        public bool UtilidadBimestralSpecified { get; set; }

        [XmlAttribute]
        public decimal ISRCorrespondiente { get; set; }

        [XmlIgnore]
        public bool ISRCorrespondienteSpecified { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesTotalesImpRetenidos
    {
        [XmlAttribute]
        public decimal BaseRet { get; set; }

        /// <summary>
        /// BaseRetSpecified and ImpuestoRetSpecified decide whether BaseRet and ImpuestoRet appear;
        /// MontoRet is always written, and TipoPagoRet is omitted only when null.
        /// </summary>
        [XmlIgnore]
        public bool BaseRetSpecified { get; set; }

        [XmlAttribute]
        public string ImpuestoRet { get; set; }

        [XmlIgnore]
        public bool ImpuestoRetSpecified { get; set; }

        /// <summary>
        /// generaXml adds 0.00m here and to BaseRet, so 100m is written as "100.00".
        /// </summary>
        [XmlAttribute]
        public decimal MontoRet { get; set; }

        [XmlAttribute]
        public string TipoPagoRet { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/2")]
    public partial class RetencionesComplemento
    {
        /// <summary>
        /// Complements are stored as ready XmlElements and written verbatim. After serialization,
        /// generaXml searches the whole document for one particular element and, when it is
        /// present, also runs PlataformasTecnologicasValidator.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }
}
