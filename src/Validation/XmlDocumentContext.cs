/*
 * Holds state for validating one XML document: its DOM and LINQ trees with a namespace manager, a
 * TaxCatalog, text content and a rounding mode.
 */
using System;

namespace Validation
{
    internal sealed class XmlDocumentContext
    {
        private System.Xml.XmlDocument document;
        private System.Xml.Linq.XDocument xDocument;
        private System.Xml.XmlNamespaceManager namespaceManager;

        private TaxCatalog taxCatalog;

        private string content = "";
        /// <summary>
        /// Midpoint values round away from zero, so 2.5 gives 3 rather than banker's 2.
        /// </summary>
        private MidpointRounding roundingMode = MidpointRounding.AwayFromZero;

        public XmlDocumentContext() { }

        internal static readonly string LineTerminator = Environment.NewLine;
    }
}
