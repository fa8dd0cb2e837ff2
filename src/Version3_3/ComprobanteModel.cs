/*
 * Plain data classes for the nodes of a CFDI 3.3 Comprobante, with the mapping given by
 * System.Xml.Serialization attributes. Properties marked XmlAttribute become attributes of their
 * element, and the remaining properties become child elements. An optional value type is paired
 * with an XmlIgnore bool named after it plus Specified, and XmlSerializer writes that attribute
 * only while the flag is true. Arrays marked XmlElement repeat the child directly under the
 * parent. Arrays marked XmlArrayItem sit inside a wrapper element named after the property. The
 * Any arrays carry complement and addenda nodes of any name.
 */
namespace MiteRia.Version3_3
{
	using System.Xml;
	using System.Xml.Serialization;

	// Nodos del Comprobante (estilo xsd.exe); solo los miembros que usan Comprobante, CFDI40 y CfdiXmlBuilder.

	internal sealed class ComprobanteCfdiRelacionados
	{
		/// <summary>
		/// Each related UUID becomes its own CfdiRelacionado child directly under CfdiRelacionados,
		/// with no extra wrapper, and the single TipoRelacion applies to all of them.
		/// </summary>
		[XmlElement("CfdiRelacionado")] public ComprobanteCfdiRelacionadosCfdiRelacionado[] CfdiRelacionado { get; set; }
		[XmlAttribute] public string TipoRelacion { get; set; }
	}

	internal sealed class ComprobanteCfdiRelacionadosCfdiRelacionado
	{
		[XmlAttribute] public string UUID { get; set; }
	}

	internal sealed class ComprobanteEmisor
	{
		[XmlAttribute] public string Rfc { get; set; }
		[XmlAttribute] public string Nombre { get; set; }
		[XmlAttribute] public string RegimenFiscal { get; set; }
	}

	internal sealed class ComprobanteReceptor
	{
		[XmlAttribute] public string Rfc { get; set; }
		[XmlAttribute] public string Nombre { get; set; }
		[XmlAttribute] public string ResidenciaFiscal { get; set; }
		/// <summary>
		/// A false flag leaves ResidenciaFiscal out even if the string is set.
		/// </summary>
		[XmlIgnore] public bool ResidenciaFiscalSpecified { get; set; }
		[XmlAttribute] public string NumRegIdTrib { get; set; }
		[XmlAttribute] public string UsoCFDI { get; set; }
	}

	internal sealed class ComprobanteConcepto
	{
		public ComprobanteConceptoImpuestos Impuestos { get; set; }
		[XmlElement("InformacionAduanera")] public ComprobanteConceptoInformacionAduanera[] InformacionAduanera { get; set; }
		public ComprobanteConceptoCuentaPredial CuentaPredial { get; set; }
		public ComprobanteConceptoComplementoConcepto ComplementoConcepto { get; set; }
		[XmlElement("Parte")] public ComprobanteConceptoParte[] Parte { get; set; }
		[XmlAttribute] public string ClaveProdServ { get; set; }
		[XmlAttribute] public string NoIdentificacion { get; set; }
		/// <summary>
		/// Cantidad, ValorUnitario and Importe have no Specified flag, so they are written for
		/// every concept, including a value of 0.
		/// </summary>
		[XmlAttribute] public decimal Cantidad { get; set; }
		[XmlAttribute] public string ClaveUnidad { get; set; }
		[XmlAttribute] public string Unidad { get; set; }
		[XmlAttribute] public string Descripcion { get; set; }
		[XmlAttribute] public decimal ValorUnitario { get; set; }
		[XmlAttribute] public decimal Importe { get; set; }
		[XmlAttribute] public decimal Descuento { get; set; }
		/// <summary>
		/// Descuento is written only when this is true, so a discount of 0 with the flag false
		/// leaves the attribute out.
		/// </summary>
		[XmlIgnore] public bool DescuentoSpecified { get; set; }
	}

	internal sealed class ComprobanteConceptoImpuestos
	{
		/// <summary>
		/// Traslados and Retenciones become wrappers holding Traslado and Retencion children. A
		/// null array leaves the wrapper out, while an empty array writes an empty wrapper.
		/// </summary>
		[XmlArrayItem("Traslado", IsNullable = false)] public ComprobanteConceptoImpuestosTraslado[] Traslados { get; set; }
		[XmlArrayItem("Retencion", IsNullable = false)] public ComprobanteConceptoImpuestosRetencion[] Retenciones { get; set; }
	}

	internal sealed class ComprobanteConceptoImpuestosTraslado
	{
		[XmlAttribute] public decimal Base { get; set; }
		[XmlAttribute] public string Impuesto { get; set; }
		[XmlAttribute] public string TipoFactor { get; set; }
		[XmlAttribute] public decimal TasaOCuota { get; set; }
		/// <summary>
		/// TasaOCuota and Importe of a concept's Traslado are each written only with their flag
		/// set. The Retencion below has no flags, so its values are always written.
		/// </summary>
		[XmlIgnore] public bool TasaOCuotaSpecified { get; set; }
		[XmlAttribute] public decimal Importe { get; set; }
		[XmlIgnore] public bool ImporteSpecified { get; set; }
	}

	internal sealed class ComprobanteConceptoImpuestosRetencion
	{
		[XmlAttribute] public decimal Base { get; set; }
		[XmlAttribute] public string Impuesto { get; set; }
		[XmlAttribute] public string TipoFactor { get; set; }
		[XmlAttribute] public decimal TasaOCuota { get; set; }
		[XmlAttribute] public decimal Importe { get; set; }
	}

	internal sealed class ComprobanteConceptoInformacionAduanera
	{
		[XmlAttribute] public string NumeroPedimento { get; set; }
	}

	internal sealed class ComprobanteConceptoCuentaPredial
	{
		[XmlAttribute] public string Numero { get; set; }
	}

	internal sealed class ComprobanteConceptoComplementoConcepto
	{
		[XmlAnyElement] public XmlElement[] Any { get; set; }
	}

	internal sealed class ComprobanteConceptoParte
	{
		[XmlElement("InformacionAduanera")] public ComprobanteConceptoInformacionAduanera[] InformacionAduanera { get; set; }
		[XmlAttribute] public string ClaveProdServ { get; set; }
		[XmlAttribute] public string NoIdentificacion { get; set; }
		[XmlAttribute] public decimal Cantidad { get; set; }
		[XmlAttribute] public string Unidad { get; set; }
		[XmlAttribute] public string Descripcion { get; set; }
		[XmlAttribute] public decimal ValorUnitario { get; set; }
		/// <summary>
		/// Unlike a concept, a Parte may omit ValorUnitario and Importe, each through its own flag.
		/// </summary>
		[XmlIgnore] public bool ValorUnitarioSpecified { get; set; }
		[XmlAttribute] public decimal Importe { get; set; }
		[XmlIgnore] public bool ImporteSpecified { get; set; }
	}

	internal sealed class ComprobanteImpuestos
	{
		/// <summary>
		/// Retenciones comes before Traslados here, the order the CFDI 3.3 schema sets for the
		/// comprobante totals. Inside a concept's Impuestos the order is the reverse.
		/// </summary>
		[XmlArrayItem("Retencion", IsNullable = false)] public ComprobanteImpuestosRetencion[] Retenciones { get; set; }
		[XmlArrayItem("Traslado", IsNullable = false)] public ComprobanteImpuestosTraslado[] Traslados { get; set; }
		[XmlAttribute] public decimal TotalImpuestosRetenidos { get; set; }
		/// <summary>
		/// Each total has its own flag. A comprobante with only transferred taxes sets
		/// TotalImpuestosTrasladadosSpecified alone, and TotalImpuestosRetenidos is left out.
		/// </summary>
		[XmlIgnore] public bool TotalImpuestosRetenidosSpecified { get; set; }
		[XmlAttribute] public decimal TotalImpuestosTrasladados { get; set; }
		[XmlIgnore] public bool TotalImpuestosTrasladadosSpecified { get; set; }
	}

	/// <summary>
	/// The summary Retencion carries only Impuesto and Importe, without the Base, TipoFactor and
	/// TasaOCuota of a concept's Retencion.
	/// </summary>
	internal sealed class ComprobanteImpuestosRetencion
	{
		[XmlAttribute] public string Impuesto { get; set; }
		[XmlAttribute] public decimal Importe { get; set; }
	}

	/// <summary>
	/// The summary Traslado has no Base, unlike a concept's Traslado.
	/// </summary>
	internal sealed class ComprobanteImpuestosTraslado
	{
		[XmlAttribute] public string Impuesto { get; set; }
		[XmlAttribute] public string TipoFactor { get; set; }
		[XmlAttribute] public decimal TasaOCuota { get; set; }
		[XmlAttribute] public decimal Importe { get; set; }
	}

	internal sealed class ComprobanteComplemento
	{
		/// <summary>
		/// XmlAnyElement keeps complement elements of any name and namespace, such as a
		/// TimbreFiscalDigital, as raw XmlElement nodes.
		/// </summary>
		[XmlAnyElement] public XmlElement[] Any { get; set; }
	}

	internal sealed class ComprobanteAddenda
	{
		[XmlAnyElement] public XmlElement[] Any { get; set; }
	}
}
