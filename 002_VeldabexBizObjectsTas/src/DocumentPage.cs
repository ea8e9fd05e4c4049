using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// A page of a printed document: a header, its columns side by side, a footer, an HTML footer
    /// and, where the rendering numbers its pages, the page number.
    /// </summary>
    [Serializable]
    public class DocumentPage
    {
        private readonly List<PageColumn> _columns = new List<PageColumn>();

        public string CssClass;
        public string Header;
        public string Footer;
        public string HtmlFooter;

        public List<PageColumn> Columns
        {
            get { return _columns; }
        }

        public PageColumn AddColumn(int columnsOnPage)
        {
            PageColumn column = new PageColumn(columnsOnPage);
            _columns.Add(column);
            return column;
        }

        internal void RenderToXML(XmlElement root, int? pageNr)
        {
            XmlDocument doc = root.OwnerDocument;
            XmlElement page = doc.CreateElement("div");
            page.SetAttribute("class", string.IsNullOrEmpty(CssClass) ? "Page" : "Page " + CssClass);
            AddText(page, "PageHeader", Header);
            XmlElement table = doc.CreateElement("table");
            table.SetAttribute("class", "PageColumns");
            table.SetAttribute("width", "100%");
            XmlElement row = doc.CreateElement("tr");
            foreach (PageColumn column in _columns)
                column.RenderToXML(row);
            table.AppendChild(row);
            page.AppendChild(table);
            AddText(page, "PageFooter", Footer);
            AddText(page, "PageHtmlFooter", HtmlFooter);
            if (pageNr.HasValue)
                AddText(page, "PageNumber", pageNr.Value.ToString(CultureInfo.InvariantCulture));
            root.AppendChild(page);
        }

        private static void AddText(XmlElement page, string cssClass, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            XmlElement div = page.OwnerDocument.CreateElement("div");
            div.SetAttribute("class", cssClass);
            div.AppendChild(page.OwnerDocument.CreateTextNode(text));
            page.AppendChild(div);
        }
    }
}
