/*
 * Object model that XmlSerializer writes and reads for the SAT's technology-platform services
 * complement: a root with totals as attributes and a Servicios list, where each service has
 * optional tax, contribution and commission children. Non-nullable members such as decimals are
 * written even at zero. Each bool marked XmlIgnore and named after another property plus Specified
 * decides whether that property appears at all, so callers must set both.
 */
using System;
using System.Xml.Serialization;

namespace MiteRia.ClasesRetenciones
{
    // Clases del complemento de Servicios de Plataformas Tecnologicas 1.0 del SAT
    // (http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10), al estilo de xsd.exe.

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10")]
    [XmlRoot(Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10", IsNullable = false)]
    public partial class ServiciosPlataformasTecnologicas
    {
        /// <summary>
        /// XmlArrayItem produces a wrapping Servicios element with one DetallesDelServicio child
        /// per array entry; a null array leaves the wrapper out.
        /// </summary>
        [XmlArrayItem("DetallesDelServicio", IsNullable = false)]
        public ServiciosPlataformasTecnologicasDetallesDelServicio[] Servicios { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string Periodicidad { get; set; }

        [XmlAttribute]
        public string NumServ { get; set; }

        /// <summary>
        /// This total, like the others below it, is a decimal with no Specified partner, so it is
        /// always written; an unset 0m comes out as "0".
        /// </summary>
        [XmlAttribute]
        public decimal MonTotServSIVA { get; set; }

        [XmlAttribute]
        public decimal TotalIVATrasladado { get; set; }

        [XmlAttribute]
        public decimal TotalIVARetenido { get; set; }

        [XmlAttribute]
        public decimal TotalISRRetenido { get; set; }

        [XmlAttribute]
        public decimal DifIVAEntregadoPrestServ { get; set; }

        [XmlAttribute]
        public decimal MonTotalporUsoPlataforma { get; set; }

        [XmlAttribute]
        public decimal MonTotalContribucionGubernamental { get; set; }

        /// <summary>
        /// MonTotalContribucionGubernamental is written only while this is true; leaving it false
        /// drops the attribute even when the amount is non-zero.
        /// </summary>
        [XmlIgnore]
        public bool MonTotalContribucionGubernamentalSpecified { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10")]
    public partial class ServiciosPlataformasTecnologicasDetallesDelServicio
    {
        /// <summary>
        /// Order numbers fix the child sequence regardless of property order. Once one element
        /// member of a type has an Order, XmlSerializer requires one on all of them, so a new child
        /// element here needs one too. Null children are omitted.
        /// </summary>
        [XmlElement(Order = 0)]
        public ServiciosPlataformasTecnologicasDetallesDelServicioImpuestosTrasladadosdelServicio ImpuestosTrasladadosdelServicio { get; set; }

        [XmlElement(Order = 1)]
        public ServiciosPlataformasTecnologicasDetallesDelServicioContribucionGubernamental ContribucionGubernamental { get; set; }

        [XmlElement(Order = 2)]
        public ServiciosPlataformasTecnologicasDetallesDelServicioComisionDelServicio ComisionDelServicio { get; set; }

        [XmlAttribute]
        public string FormaPagoServ { get; set; }

        [XmlAttribute]
        public string TipoDeServ { get; set; }

        [XmlAttribute]
        public string SubTipServ { get; set; }

        /// <summary>
        /// A Specified flag also works on a string: while it is false, SubTipServ is not written
        /// even when it holds text.
        /// </summary>
        [XmlIgnore]
        public bool SubTipServSpecified { get; set; }

        [XmlAttribute]
        public string RFCTerceroAutorizado { get; set; }

        /// <summary>
        /// DataType "date" writes only the date part, so any time of day in FechaServ is lost on
        /// output.
        /// </summary>
        [XmlAttribute(DataType = "date")]
        public DateTime FechaServ { get; set; }

        [XmlAttribute]
        public decimal PrecioServSinIVA { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10")]
    public partial class ServiciosPlataformasTecnologicasDetallesDelServicioImpuestosTrasladadosdelServicio
    {
        [XmlAttribute]
        public decimal Base { get; set; }

        /// <summary>
        /// Written as the XmlEnum code of the chosen member; with no Specified flag, a new object
        /// emits the first member's code, "01".
        /// </summary>
        [XmlAttribute]
        public c_TipoImpuesto Impuesto { get; set; }

        [XmlAttribute]
        public decimal TasaCuota { get; set; }

        [XmlAttribute]
        public decimal Importe { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10")]
    public partial class ServiciosPlataformasTecnologicasDetallesDelServicioContribucionGubernamental
    {
        [XmlAttribute]
        public decimal ImpContrib { get; set; }

        [XmlAttribute]
        public string EntidadDondePagaLaContribucion { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10")]
    public partial class ServiciosPlataformasTecnologicasDetallesDelServicioComisionDelServicio
    {
        [XmlAttribute]
        public decimal Base { get; set; }

        /// <summary>
        /// BaseSpecified and PorcentajeSpecified must be set to true for Base and Porcentaje to
        /// appear, whereas Importe is always written.
        /// </summary>
        [XmlIgnore]
        public bool BaseSpecified { get; set; }

        [XmlAttribute]
        public decimal Porcentaje { get; set; }

        [XmlIgnore]
        public bool PorcentajeSpecified { get; set; }

        [XmlAttribute]
        public decimal Importe { get; set; }
    }

    /// <summary>
    /// XmlEnum maps each member to the text used in the attribute, so Item02 reads and writes as
    /// "02"; any text other than these three codes makes deserialization fail.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10")]
    public enum c_TipoImpuesto
    {
        [XmlEnum("01")]
        Item01,

        [XmlEnum("02")]
        Item02,

        [XmlEnum("03")]
        Item03,
    }
}
