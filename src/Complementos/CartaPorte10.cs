/*
 * Two models of the Carta Porte 1.0 transport figures. CartaPorte10_Domicilio is a plain address
 * with no XML mapping. The cartaporte10 namespace holds the XmlSerializer classes: a CartaPorte
 * root with one FiguraTransporte, which lists operators, owners, lessees and notified parties,
 * each with an optional Domicilio. Those four Domicilio types derive from one abstract base and
 * share its ten address attributes, which have the same names as the plain address's properties,
 * so values can be copied member by member.
 */
using System;
using System.Xml.Serialization;

namespace MiteRia.Complementos
{
    /// <summary>
    /// Domicilio de una figura de transporte de la Carta Porte 1.0 (Operador, Propietario, Arrendatario, Notificado).
    /// </summary>
    public sealed class CartaPorte10_Domicilio
    {
        /// <summary>
        /// These are nullable strings; once copied into a CartaPorteDomicilio, a null leaves that
        /// attribute out of the XML rather than writing it empty.
        /// </summary>
        public string Calle { get; set; }
        public string NumeroExterior { get; set; }
        public string NumeroInterior { get; set; }
        public string Colonia { get; set; }
        public string Localidad { get; set; }
        public string Referencia { get; set; }
        public string Municipio { get; set; }
        public string Estado { get; set; }
        public string Pais { get; set; }
        public string CodigoPostal { get; set; }
    }
}

// Complemento Carta Porte 1.0 del SAT (CartaPorte.xsd), estilo xsd.exe; solo los nodos y atributos que llena Complemento (FiguraTransporte).
namespace MiteRia.Complementos.cartaporte10
{
    /// <summary>
    /// Root element of the complement; with no XmlElement attribute, FiguraTransporte is written as
    /// a child of the same name and omitted when null.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    [XmlRoot(Namespace = "http://www.sat.gob.mx/CartaPorte", IsNullable = false)]
    public sealed class CartaPorte
    {
        public CartaPorteFiguraTransporte FiguraTransporte { get; set; }
        /// <summary>
        /// The initializer sets "1.0" on every new instance, so callers need not set it.
        /// </summary>
        [XmlAttribute] public string Version { get; set; } = "1.0";
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporte
    {
        /// <summary>
        /// Operadores gets a wrapper element holding one Operador per entry. Propietario,
        /// Arrendatario and Notificado are instead written as repeated elements directly under
        /// FiguraTransporte. A null array of either kind writes nothing.
        /// </summary>
        [XmlArrayItem("Operador", IsNullable = false)] public CartaPorteFiguraTransporteOperadoresOperador[] Operadores { get; set; }
        [XmlElement("Propietario")] public CartaPorteFiguraTransportePropietario[] Propietario { get; set; }
        [XmlElement("Arrendatario")] public CartaPorteFiguraTransporteArrendatario[] Arrendatario { get; set; }
        [XmlElement("Notificado")] public CartaPorteFiguraTransporteNotificado[] Notificado { get; set; }
        [XmlAttribute] public string CveTransporte { get; set; }
    }

    /// <summary>
    /// Domicilio de las figuras de transporte: el mismo tipo t_Domicilio en Operador, Propietario, Arrendatario y Notificado.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public abstract class CartaPorteDomicilio
    {
        /// <summary>
        /// The subclasses declare nothing of their own, so these inherited attributes make up the
        /// whole of each Domicilio element; an attribute added here appears under all four figures.
        /// </summary>
        [XmlAttribute] public string Calle { get; set; }
        [XmlAttribute] public string NumeroExterior { get; set; }
        [XmlAttribute] public string NumeroInterior { get; set; }
        [XmlAttribute] public string Colonia { get; set; }
        [XmlAttribute] public string Localidad { get; set; }
        [XmlAttribute] public string Referencia { get; set; }
        [XmlAttribute] public string Municipio { get; set; }
        [XmlAttribute] public string Estado { get; set; }
        [XmlAttribute] public string Pais { get; set; }
        [XmlAttribute] public string CodigoPostal { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporteOperadoresOperador
    {
        /// <summary>
        /// Written as a Domicilio child element only when it is non-null.
        /// </summary>
        public CartaPorteFiguraTransporteOperadoresOperadorDomicilio Domicilio { get; set; }
        [XmlAttribute] public string RFCOperador { get; set; }
        [XmlAttribute] public string NumLicencia { get; set; }
        [XmlAttribute] public string NombreOperador { get; set; }
        [XmlAttribute] public string NumRegIdTribOperador { get; set; }
        [XmlAttribute] public string ResidenciaFiscalOperador { get; set; }
        /// <summary>
        /// This must be true for ResidenciaFiscalOperador to be written; left false, the attribute
        /// is dropped even when the string is set.
        /// </summary>
        [XmlIgnore] public bool ResidenciaFiscalOperadorSpecified { get; set; }
    }

    /// <summary>
    /// This empty subclass gives the operator's address its own anonymous type while taking its
    /// attributes from CartaPorteDomicilio; the other three Domicilio classes do the same.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporteOperadoresOperadorDomicilio : CartaPorteDomicilio
    {
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransportePropietario
    {
        public CartaPorteFiguraTransportePropietarioDomicilio Domicilio { get; set; }
        [XmlAttribute] public string RFCPropietario { get; set; }
        [XmlAttribute] public string NombrePropietario { get; set; }
        [XmlAttribute] public string NumRegIdTribPropietario { get; set; }
        [XmlAttribute] public string ResidenciaFiscalPropietario { get; set; }
        /// <summary>
        /// Same rule as for the operator: while this is false, ResidenciaFiscalPropietario is not
        /// written.
        /// </summary>
        [XmlIgnore] public bool ResidenciaFiscalPropietarioSpecified { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransportePropietarioDomicilio : CartaPorteDomicilio
    {
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporteArrendatario
    {
        public CartaPorteFiguraTransporteArrendatarioDomicilio Domicilio { get; set; }
        [XmlAttribute] public string RFCArrendatario { get; set; }
        [XmlAttribute] public string NombreArrendatario { get; set; }
        [XmlAttribute] public string NumRegIdTribArrendatario { get; set; }
        [XmlAttribute] public string ResidenciaFiscalArrendatario { get; set; }
        /// <summary>
        /// While this is false, ResidenciaFiscalArrendatario is omitted whatever its value.
        /// </summary>
        [XmlIgnore] public bool ResidenciaFiscalArrendatarioSpecified { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporteArrendatarioDomicilio : CartaPorteDomicilio
    {
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporteNotificado
    {
        public CartaPorteFiguraTransporteNotificadoDomicilio Domicilio { get; set; }
        [XmlAttribute] public string RFCNotificado { get; set; }
        [XmlAttribute] public string NombreNotificado { get; set; }
        [XmlAttribute] public string NumRegIdTribNotificado { get; set; }
        [XmlAttribute] public string ResidenciaFiscalNotificado { get; set; }
        /// <summary>
        /// While this is false, ResidenciaFiscalNotificado is omitted whatever its value.
        /// </summary>
        [XmlIgnore] public bool ResidenciaFiscalNotificadoSpecified { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/CartaPorte")]
    public sealed class CartaPorteFiguraTransporteNotificadoDomicilio : CartaPorteDomicilio
    {
    }
}
