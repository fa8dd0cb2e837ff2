using System.Xml;
using System.Xml.Linq;

namespace Validation
{
    /// <summary>
    /// Conversión de nodos de XmlDocument a LINQ to XML, para evaluar XPath sobre ellos.
    /// </summary>
    internal static class XElementConverter
    {
        /// <summary>El elemento (o el elemento raíz del documento) con todo su contenido.</summary>
        public static XElement ToXElement(XmlNode node)
        {
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                return XElement.Load(reader);
            }
        }
    }
}
