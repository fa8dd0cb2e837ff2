/*
 * Maps the Pagos 2.0 complement onto classes for XmlSerializer. Pagos is the root and holds a
 * Totales node and repeated Pago nodes; each Pago holds its related documents and payment taxes,
 * and each document holds its own taxes. Every class is an anonymous type in the Pagos20
 * namespace, so element names come from property names and class names never reach the XML.
 * Optional value attributes are paired with an XmlIgnore'd Specified flag, and the serializer
 * writes such an attribute only while its flag is true.
 */
using System;
using System.Xml.Serialization;

// Complemento para recepción de pagos 2.0 del SAT (Pagos20.xsd), estilo xsd.exe; solo los nodos y atributos que llena Complemento.
namespace MiteRia.Complementos.Pagos20
{
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    [XmlRoot(Namespace = "http://www.sat.gob.mx/Pagos20", IsNullable = false)]
    public sealed class Pagos
    {
        /// <summary>
        /// Child elements are written after all attributes and in property declaration order, so
        /// Totales comes before the Pago elements.
        /// </summary>
        public PagosTotales Totales { get; set; }
        /// <summary>
        /// XmlElement on an array writes each item as a sibling &lt;Pago&gt; directly under
        /// &lt;Pagos&gt;, with no wrapper; a null array writes none.
        /// </summary>
        [XmlElement("Pago")] public PagosPago[] Pago { get; set; }
        /// <summary>
        /// Starts as "2.0", so the attribute is written with that value unless it is overwritten;
        /// setting it to null drops the attribute.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "2.0";
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosTotales
    {
        /// <summary>
        /// Decimals keep their scale when written, so 1600.00m gives "1600.00" and 1600m gives
        /// "1600"; the serializer does no rounding.
        /// </summary>
        [XmlAttribute] public decimal TotalRetencionesIVA { get; set; }
        /// <summary>
        /// While this is false, the attribute above is left out whatever it holds; setting it true
        /// writes the attribute, even when it is 0. The same pairing governs every total except
        /// MontoTotalPagos.
        /// </summary>
        [XmlIgnore] public bool TotalRetencionesIVASpecified { get; set; }
        [XmlAttribute] public decimal TotalRetencionesISR { get; set; }
        [XmlIgnore] public bool TotalRetencionesISRSpecified { get; set; }
        [XmlAttribute] public decimal TotalRetencionesIEPS { get; set; }
        [XmlIgnore] public bool TotalRetencionesIEPSSpecified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosBaseIVA16 { get; set; }
        [XmlIgnore] public bool TotalTrasladosBaseIVA16Specified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosImpuestoIVA16 { get; set; }
        [XmlIgnore] public bool TotalTrasladosImpuestoIVA16Specified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosBaseIVA8 { get; set; }
        [XmlIgnore] public bool TotalTrasladosBaseIVA8Specified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosImpuestoIVA8 { get; set; }
        [XmlIgnore] public bool TotalTrasladosImpuestoIVA8Specified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosBaseIVA0 { get; set; }
        [XmlIgnore] public bool TotalTrasladosBaseIVA0Specified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosImpuestoIVA0 { get; set; }
        [XmlIgnore] public bool TotalTrasladosImpuestoIVA0Specified { get; set; }
        [XmlAttribute] public decimal TotalTrasladosBaseIVAExento { get; set; }
        [XmlIgnore] public bool TotalTrasladosBaseIVAExentoSpecified { get; set; }
        /// <summary>
        /// Has no Specified flag, so it is always written, as "0" if it was never set.
        /// </summary>
        [XmlAttribute] public decimal MontoTotalPagos { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPago
    {
        /// <summary>
        /// Declared before ImpuestosP, so every &lt;DoctoRelacionado&gt; is written ahead of
        /// &lt;ImpuestosP&gt;; a null array writes none, and a null ImpuestosP omits that element.
        /// </summary>
        [XmlElement("DoctoRelacionado")] public PagosPagoDoctoRelacionado[] DoctoRelacionado { get; set; }
        public PagosPagoImpuestosP ImpuestosP { get; set; }
        /// <summary>
        /// With no DataType it is written as an xs:dateTime, with the time included.
        /// </summary>
        [XmlAttribute] public DateTime FechaPago { get; set; }
        [XmlAttribute] public string FormaDePagoP { get; set; }
        [XmlAttribute] public string MonedaP { get; set; }
        [XmlAttribute] public decimal TipoCambioP { get; set; }
        /// <summary>
        /// While this is false, TipoCambioP is omitted even if it is nonzero.
        /// </summary>
        [XmlIgnore] public bool TipoCambioPSpecified { get; set; }
        [XmlAttribute] public decimal Monto { get; set; }
        [XmlAttribute] public string NumOperacion { get; set; }
        [XmlAttribute] public string RfcEmisorCtaOrd { get; set; }
        [XmlAttribute] public string NomBancoOrdExt { get; set; }
        [XmlAttribute] public string CtaOrdenante { get; set; }
        [XmlAttribute] public string RfcEmisorCtaBen { get; set; }
        [XmlAttribute] public string CtaBeneficiario { get; set; }
        [XmlAttribute] public string TipoCadPago { get; set; }
        /// <summary>
        /// The flag also governs this string: a non-null TipoCadPago is still left out while the
        /// flag is false.
        /// </summary>
        [XmlIgnore] public bool TipoCadPagoSpecified { get; set; }
        /// <summary>
        /// Byte arrays are written as base64 text; null omits the attribute, as it does for
        /// CadPago.
        /// </summary>
        [XmlAttribute(DataType = "base64Binary")] public byte[] CertPago { get; set; }
        [XmlAttribute] public string CadPago { get; set; }
        [XmlAttribute(DataType = "base64Binary")] public byte[] SelloPago { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoDoctoRelacionado
    {
        public PagosPagoDoctoRelacionadoImpuestosDR ImpuestosDR { get; set; }
        [XmlAttribute] public string IdDocumento { get; set; }
        [XmlAttribute] public string Serie { get; set; }
        [XmlAttribute] public string Folio { get; set; }
        [XmlAttribute] public string MonedaDR { get; set; }
        [XmlAttribute] public decimal EquivalenciaDR { get; set; }
        /// <summary>
        /// EquivalenciaDR appears only when this is true; the three amounts below have no flag and
        /// are always written, even as 0.
        /// </summary>
        [XmlIgnore] public bool EquivalenciaDRSpecified { get; set; }
        [XmlAttribute(DataType = "integer")] public string NumParcialidad { get; set; }
        [XmlAttribute] public decimal ImpSaldoAnt { get; set; }
        [XmlAttribute] public decimal ImpPagado { get; set; }
        [XmlAttribute] public decimal ImpSaldoInsoluto { get; set; }
        [XmlAttribute] public string ObjetoImpDR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoDoctoRelacionadoImpuestosDR
    {
        /// <summary>
        /// XmlArrayItem without XmlArray wraps the items in an element named after the property, as
        /// in &lt;RetencionesDR&gt;&lt;RetencionDR/&gt;&lt;/RetencionesDR&gt;; a null array omits
        /// the wrapper, and an empty one still writes it empty.
        /// </summary>
        [XmlArrayItem("RetencionDR", IsNullable = false)] public PagosPagoDoctoRelacionadoImpuestosDRRetencionDR[] RetencionesDR { get; set; }
        [XmlArrayItem("TrasladoDR", IsNullable = false)] public PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR[] TrasladosDR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoDoctoRelacionadoImpuestosDRRetencionDR
    {
        /// <summary>
        /// All five attributes are always written, since none has a Specified flag.
        /// </summary>
        [XmlAttribute] public decimal BaseDR { get; set; }
        [XmlAttribute] public string ImpuestoDR { get; set; }
        [XmlAttribute] public string TipoFactorDR { get; set; }
        [XmlAttribute] public decimal TasaOCuotaDR { get; set; }
        [XmlAttribute] public decimal ImporteDR { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoDoctoRelacionadoImpuestosDRTrasladoDR
    {
        [XmlAttribute] public decimal BaseDR { get; set; }
        [XmlAttribute] public string ImpuestoDR { get; set; }
        [XmlAttribute] public string TipoFactorDR { get; set; }
        /// <summary>
        /// TasaOCuotaDR and ImporteDR each have their own flag; leaving both false writes neither,
        /// and setting only one writes only that attribute.
        /// </summary>
        [XmlAttribute] public decimal TasaOCuotaDR { get; set; }
        [XmlIgnore] public bool TasaOCuotaDRSpecified { get; set; }
        [XmlAttribute] public decimal ImporteDR { get; set; }
        [XmlIgnore] public bool ImporteDRSpecified { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoImpuestosP
    {
        /// <summary>
        /// The wrapper rule from ImpuestosDR applies here: &lt;RetencionesP&gt; and
        /// &lt;TrasladosP&gt; appear only for non-null arrays, with retentions first.
        /// </summary>
        [XmlArrayItem("RetencionP", IsNullable = false)] public PagosPagoImpuestosPRetencionP[] RetencionesP { get; set; }
        [XmlArrayItem("TrasladoP", IsNullable = false)] public PagosPagoImpuestosPTrasladoP[] TrasladosP { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoImpuestosPRetencionP
    {
        [XmlAttribute] public string ImpuestoP { get; set; }
        [XmlAttribute] public decimal ImporteP { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/Pagos20")]
    public sealed class PagosPagoImpuestosPTrasladoP
    {
        [XmlAttribute] public decimal BaseP { get; set; }
        [XmlAttribute] public string ImpuestoP { get; set; }
        [XmlAttribute] public string TipoFactorP { get; set; }
        /// <summary>
        /// When written, the rate keeps the decimal's scale, so 0.160000m gives "0.160000" and
        /// 0.16m gives "0.16".
        /// </summary>
        [XmlAttribute] public decimal TasaOCuotaP { get; set; }
        [XmlIgnore] public bool TasaOCuotaPSpecified { get; set; }
        [XmlAttribute] public decimal ImporteP { get; set; }
        [XmlIgnore] public bool ImportePSpecified { get; set; }
    }
}
