using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// A row of a ParagraphTable.
    /// </summary>
    [Serializable]
    public class TableRow
    {
        private readonly List<RowColumn> _columns = new List<RowColumn>();
        private readonly string _align;

        public TableRow(string align)
        {
            _align = align;
        }

        public List<RowColumn> Columns
        {
            get { return _columns; }
        }

        public RowColumn AddColumn(string align, string width)
        {
            RowColumn column = new RowColumn(align, width);
            _columns.Add(column);
            return column;
        }

        internal void RenderToXML(XmlElement table)
        {
            XmlElement row = table.OwnerDocument.CreateElement("tr");
            if (!string.IsNullOrEmpty(_align))
            {
                string align = _align.ToLowerInvariant();
                row.SetAttribute(align == "top" || align == "middle" || align == "bottom" ? "valign" : "align", align);
            }
            foreach (RowColumn column in _columns)
                column.RenderToXML(row);
            table.AppendChild(row);
        }
    }
}
