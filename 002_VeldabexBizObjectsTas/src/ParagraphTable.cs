using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// A table inside a paragraph of a printed document; a null or empty setting is left out.
    /// </summary>
    [Serializable]
    public class ParagraphTable
    {
        private readonly List<TableRow> _rows = new List<TableRow>();

        public string CssClass;
        public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

        public ParagraphTable(string width, string border, string cellSpacing, string cellPadding)
        {
            SetAttribute("width", width);
            SetAttribute("border", border);
            SetAttribute("cellspacing", cellSpacing);
            SetAttribute("cellpadding", cellPadding);
        }

        public List<TableRow> Rows
        {
            get { return _rows; }
        }

        /// <summary>
        /// Adds a row aligned as given: left, center or right align it, top, middle or bottom
        /// align it vertically.
        /// </summary>
        public TableRow AddRow(string align)
        {
            TableRow row = new TableRow(align);
            _rows.Add(row);
            return row;
        }

        private void SetAttribute(string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                Attributes[name] = value;
        }

        internal static void WriteAttributes(XmlElement element, Dictionary<string, string> attributes, string cssClass)
        {
            foreach (KeyValuePair<string, string> attribute in attributes)
                element.SetAttribute(attribute.Key, attribute.Value);
            if (!string.IsNullOrEmpty(cssClass))
                element.SetAttribute("class", cssClass);
        }

        internal void RenderToXML(XmlElement parent)
        {
            XmlElement table = parent.OwnerDocument.CreateElement("table");
            WriteAttributes(table, Attributes, CssClass);
            foreach (TableRow row in _rows)
                row.RenderToXML(table);
            parent.AppendChild(table);
        }
    }
}
