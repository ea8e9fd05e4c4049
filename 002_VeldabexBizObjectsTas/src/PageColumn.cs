using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// A column of a printed page; a page of n columns gives each the n-th part of its width.
    /// </summary>
    [Serializable]
    public class PageColumn
    {
        private readonly List<ColumnParagraph> _paragraphs = new List<ColumnParagraph>();
        private readonly int _columnsOnPage;

        public PageColumn(int columnsOnPage)
        {
            _columnsOnPage = Math.Max(1, columnsOnPage);
        }

        public List<ColumnParagraph> Paragraphs
        {
            get { return _paragraphs; }
        }

        public ColumnParagraph AddParagraph(string tag, string text)
        {
            ColumnParagraph paragraph = new ColumnParagraph(tag, text);
            _paragraphs.Add(paragraph);
            return paragraph;
        }

        internal void RenderToXML(XmlElement row)
        {
            XmlElement cell = row.OwnerDocument.CreateElement("td");
            cell.SetAttribute("class", "PageColumn");
            cell.SetAttribute("valign", "top");
            cell.SetAttribute("width", (100 / _columnsOnPage).ToString(CultureInfo.InvariantCulture) + "%");
            foreach (ColumnParagraph paragraph in _paragraphs)
                paragraph.RenderToXML(cell);
            row.AppendChild(cell);
        }
    }
}
