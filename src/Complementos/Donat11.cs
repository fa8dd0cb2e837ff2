/*
 * Lets XmlSerializer write the donatarias complement as one root element whose four values are
 * attributes; version starts as "1.1", and fechaAutorizacion, typed xs:date, is written without
 * its time part.
 */
using System;
using System.Xml.Serialization;

// Complemento de donatarias 1.1 del SAT (donat11.xsd), estilo xsd.exe.
namespace MiteRia.Complementos.Donat11
{
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://www.sat.gob.mx/donat")]
    [XmlRoot(Namespace = "http://www.sat.gob.mx/donat", IsNullable = false)]
    public sealed class Donatarias
    {
        [XmlAttribute] public string version { get; set; } = "1.1";
        [XmlAttribute] public string noAutorizacion { get; set; }
        [XmlAttribute(DataType = "date")] public DateTime fechaAutorizacion { get; set; }
        [XmlAttribute] public string leyenda { get; set; }
    }
}
