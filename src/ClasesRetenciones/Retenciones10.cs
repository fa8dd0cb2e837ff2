/*
 * Object model for version 1.0 of the SAT's Retenciones e información de pagos document, read and
 * written with XmlSerializer. The root holds seal, certificate and issue data as attributes, plus
 * five child elements in a fixed order. Receptor carries either a national or a foreign party,
 * Totales carries repeated withheld-tax lines, and Complemento carries ready-made XML elements
 * verbatim. Periodo months and year are integers and tax codes are enums here, unlike the
 * string-typed Ver20 classes.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace MiteRia.ClasesRetenciones
{
    // Clases del esquema de Retenciones e información de pagos 1.0 del SAT
    // (http://www.sat.gob.mx/esquemas/retencionpago/1), al estilo de xsd.exe.

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    [XmlRoot(Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1", IsNullable = false)]
    public partial class Retenciones
    {
        /// <summary>
        /// Orders 0 to 4 place Emisor, Receptor, Periodo, Totales and Complemento in this sequence
        /// regardless of property order; any new element member also needs an Order.
        /// </summary>
        [XmlElement(Order = 0)]
        public RetencionesEmisor Emisor { get; set; }

        [XmlElement(Order = 1)]
        public RetencionesReceptor Receptor { get; set; }

        [XmlElement(Order = 2)]
        public RetencionesPeriodo Periodo { get; set; }

        [XmlElement(Order = 3)]
        public RetencionesTotales Totales { get; set; }

        [XmlElement(Order = 4)]
        public RetencionesComplemento Complemento { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string FolioInt { get; set; }

        [XmlAttribute]
        public string Sello { get; set; }

        [XmlAttribute]
        public string NumCert { get; set; }

        [XmlAttribute]
        public string Cert { get; set; }

        /// <summary>
        /// With no DataType, FechaExp is written as a full xs:dateTime, so the time of day is
        /// included.
        /// </summary>
        [XmlAttribute]
        public DateTime FechaExp { get; set; }

        [XmlAttribute]
        public string CveRetenc { get; set; }

        [XmlAttribute]
        public string DescRetenc { get; set; }

        /// <summary>
        /// The initializer gives every new instance the xsi:schemaLocation pair of namespace and
        /// XSD path, so that pair is written unless it is replaced or set to null.
        /// </summary>
        [XmlAttribute("schemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
        public string schemaLocation { get; set; } = "http://www.sat.gob.mx/esquemas/retencionpago/1 http://www.sat.gob.mx/esquemas/retencionpago/1/retencionpagov1.xsd";
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesEmisor
    {
        [XmlAttribute]
        public string RFCEmisor { get; set; }

        [XmlAttribute]
        public string NomDenRazSocE { get; set; }

        [XmlAttribute]
        public string CURPE { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesReceptor
    {
        /// <summary>
        /// The element name follows the runtime type of Item: a RetencionesReceptorExtranjero
        /// becomes Extranjero and a RetencionesReceptorNacional becomes Nacional. An object of any
        /// other type makes serialization fail.
        /// </summary>
        [XmlElement("Extranjero", typeof(RetencionesReceptorExtranjero))]
        [XmlElement("Nacional", typeof(RetencionesReceptorNacional))]
        public object Item { get; set; }

        /// <summary>
        /// This is set separately from Item; nothing here keeps Nacionalidad in step with the kind
        /// of object stored in Item, so the caller has to.
        /// </summary>
        [XmlAttribute]
        public RetencionesReceptorNacionalidad Nacionalidad { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesReceptorExtranjero
    {
        [XmlAttribute]
        public string NumRegIdTrib { get; set; }

        [XmlAttribute]
        public string NomDenRazSocR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesReceptorNacional
    {
        [XmlAttribute]
        public string RFCRecep { get; set; }

        [XmlAttribute]
        public string NomDenRazSocR { get; set; }

        [XmlAttribute]
        public string CURPR { get; set; }
    }

    /// <summary>
    /// There are no XmlEnum attributes, so the member names Nacional and Extranjero are themselves
    /// the written text; renaming a member changes the XML.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public enum RetencionesReceptorNacionalidad
    {
        Nacional,
        Extranjero,
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesPeriodo
    {
        /// <summary>
        /// These are plain ints, so month 1 is written as "1" with no padding.
        /// </summary>
        [XmlAttribute]
        public int MesIni { get; set; }

        [XmlAttribute]
        public int MesFin { get; set; }

        [XmlAttribute]
        public int Ejerc { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesTotales
    {
        /// <summary>
        /// XmlElement on an array writes one ImpRetenidos element per entry directly under Totales
        /// with no wrapper; a null array writes none.
        /// </summary>
        [XmlElement("ImpRetenidos")]
        public RetencionesTotalesImpRetenidos[] ImpRetenidos { get; set; }

        [XmlAttribute]
        public decimal montoTotOperacion { get; set; }

        [XmlAttribute]
        public decimal montoTotGrav { get; set; }

        [XmlAttribute]
        public decimal montoTotExent { get; set; }

        [XmlAttribute]
        public decimal montoTotRet { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesTotalesImpRetenidos
    {
        [XmlAttribute]
        public decimal BaseRet { get; set; }

        /// <summary>
        /// BaseRetSpecified and ImpuestoSpecified must be true for BaseRet and Impuesto to be
        /// written; montoRet and TipoPagoRet have no flag and always appear.
        /// </summary>
        [XmlIgnore]
        public bool BaseRetSpecified { get; set; }

        [XmlAttribute]
        public RetencionesTotalesImpRetenidosImpuesto Impuesto { get; set; }

        [XmlIgnore]
        public bool ImpuestoSpecified { get; set; }

        [XmlAttribute]
        public decimal montoRet { get; set; }

        [XmlAttribute]
        public RetencionesTotalesImpRetenidosTipoPagoRet TipoPagoRet { get; set; }
    }

    /// <summary>
    /// Each member maps to its two-digit code through XmlEnum; an Impuesto that was never set holds
    /// the first member, Item01.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public enum RetencionesTotalesImpRetenidosImpuesto
    {
        [XmlEnum("01")]
        Item01,

        [XmlEnum("02")]
        Item02,

        [XmlEnum("03")]
        Item03,
    }

    /// <summary>
    /// The written text contains a space, as in "Pago definitivo", and differs from the member
    /// name. Because this attribute is always emitted, an unset TipoPagoRet is written as
    /// Pagodefinitivo's text.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public enum RetencionesTotalesImpRetenidosTipoPagoRet
    {
        [XmlEnum("Pago definitivo")]
        Pagodefinitivo,

        [XmlEnum("Pago provisional")]
        Pagoprovisional,
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/esquemas/retencionpago/1")]
    public partial class RetencionesComplemento
    {
        /// <summary>
        /// XmlAnyElement writes these elements as they are, in their own namespaces, and on reading
        /// collects the children of Complemento, so complements must already be built as
        /// XmlElements before they go here.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }
}
