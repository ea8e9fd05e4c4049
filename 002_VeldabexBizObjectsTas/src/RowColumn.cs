using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// A cell of a TableRow, holding paragraphs.
    /// </summary>
    [Serializable]
    public class RowColumn
    {
        private readonly List<Paragraph> _paragraphs = new List<Paragraph>();

        public string CssClass;
        public string ColSpan;
        public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

        public RowColumn(string align, string width)
        {
            if (!string.IsNullOrEmpty(align))
                Attributes["align"] = align;
            if (!string.IsNullOrEmpty(width))
                Attributes["width"] = width;
        }

        public List<Paragraph> Paragraphs
        {
            get { return _paragraphs; }
        }

        public Paragraph AddParagraph(string tag, string text)
        {
            Paragraph paragraph = new Paragraph(tag, text);
            _paragraphs.Add(paragraph);
            return paragraph;
        }

        internal void RenderToXML(XmlElement row)
        {
            XmlElement cell = row.OwnerDocument.CreateElement("td");
            ParagraphTable.WriteAttributes(cell, Attributes, CssClass);
            if (!string.IsNullOrEmpty(ColSpan))
                cell.SetAttribute("colspan", ColSpan);
            foreach (Paragraph paragraph in _paragraphs)
                paragraph.RenderToXML(cell);
            row.AppendChild(cell);
        }
    }
}
