using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// A paragraph of a page column, which may hold tables below its text.
    /// </summary>
    [Serializable]
    public class ColumnParagraph : Paragraph
    {
        private readonly List<ParagraphTable> _tables = new List<ParagraphTable>();

        public ColumnParagraph(string tag, string text) : base(tag, text)
        {
        }

        public ParagraphTable AddTable(string width, string border, string cellSpacing, string cellPadding)
        {
            ParagraphTable table = new ParagraphTable(width, border, cellSpacing, cellPadding);
            _tables.Add(table);
            return table;
        }

        internal override XmlElement RenderToXML(XmlElement parent)
        {
            XmlElement element = base.RenderToXML(parent);
            foreach (ParagraphTable table in _tables)
                table.RenderToXML(element);
            return element;
        }
    }
}
