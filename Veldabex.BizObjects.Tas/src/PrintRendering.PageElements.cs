/*
 * Builds the tree of a printed page in memory and turns it into XHTML elements. A DocumentPage
 * holds PageColumns, a column holds ColumnParagraphs, a ColumnParagraph may hold ParagraphTables,
 * a table holds TableRows, and a row holds RowColumns, whose paragraphs can hold tables in turn.
 * Each Add method creates the child, appends it to its list and returns it, so callers keep
 * filling the returned object. Nothing is written while building. DocumentPage.RenderToXML walks
 * the tree top down, and each node's RenderToXML appends its element to the parent element it is
 * given, so output order is the order of the Add calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System;

namespace Veldabex.BizObjects.Tas
{
    public abstract partial class PrintRendering
    {
        /// <summary>
        /// A page of a printed document: a header, its columns side by side, a footer, the print's
        /// left and right footer, an HTML footer and, where the rendering numbers its pages, the
        /// page number.
        /// </summary>
        [Serializable]
        public class DocumentPage
        {
            /// <summary>
            /// The columns in the order added; they become the cells of a single table row, left to
            /// right.
            /// </summary>
            private readonly List<PageColumn> _columns = new List<PageColumn>();

            public string CssClass;
            public string Header;
            public string Footer;
            public string HtmlFooter;

            public List<PageColumn> Columns
            {
                get { return _columns; }
            }

            /// <summary>
            /// The column added last; null before the first.
            /// </summary>
            public PageColumn CurrentColumn
            {
                get { return _columns.Count > 0 ? _columns[_columns.Count - 1] : null; }
            }

            public PageColumn AddColumn(int columnsOnPage)
            {
                PageColumn column = new PageColumn(columnsOnPage);
                _columns.Add(column);
                // Count is read after the Add, so the first column gets 1, the second 2, and so
                // on.
                column.ColumnNr = _columns.Count;
                return column;
            }

            /// <summary>
            /// Appends the page as a div in a fixed order: header, the columns table, footer, the
            /// options' left and right footers, the HTML footer, the page number. A null pageNr
            /// leaves out the number. Null options leave out the left and right footers.
            /// </summary>
            internal void RenderToXML(XmlElement root, int? pageNr, PrintOptions options)
            {
                XmlDocument doc = root.OwnerDocument;
                XmlElement page = doc.CreateElement("div");
                // An empty CssClass gives just "Page"; otherwise the page gets both classes, as in
                // "Page Cover" for CssClass "Cover".
                page.SetAttribute("class", string.IsNullOrEmpty(CssClass) ? "Page" : "Page " + CssClass);
                AddText(page, "PageHeader", Header);
                XmlElement table = doc.CreateElement("table");
                table.SetAttribute("class", "PageColumns");
                table.SetAttribute("width", "100%");
                XmlElement row = doc.CreateElement("tr");
                // Every column renders into the same tr, which places them side by side rather
                // than stacked.
                foreach (PageColumn column in _columns)
                    column.RenderToXML(row);
                table.AppendChild(row);
                page.AppendChild(table);
                AddText(page, "PageFooter", Footer);
                if (options != null)
                {
                    AddText(page, "PageFooterLeft", options.FooterLeft);
                    AddText(page, "PageFooterRight", options.FooterRight);
                }
                AddText(page, "PageHtmlFooter", HtmlFooter);
                // The invariant culture keeps the digits independent of the thread's culture.
                if (pageNr.HasValue)
                    AddText(page, "PageNumber", pageNr.Value.ToString(CultureInfo.InvariantCulture));
                root.AppendChild(page);
            }

            /// <summary>
            /// A null or empty text adds no div at all, so a page without a header has no
            /// PageHeader element.
            /// </summary>
            private static void AddText(XmlElement page, string cssClass, string text)
            {
                if (string.IsNullOrEmpty(text))
                    return;
                XmlElement div = page.OwnerDocument.CreateElement("div");
                div.SetAttribute("class", cssClass);
                // The text goes in as a text node; PrintRendering.RenderToWriter writes text nodes
                // unescaped, so any markup in the text reaches the HTML page as markup.
                div.AppendChild(page.OwnerDocument.CreateTextNode(text));
                page.AppendChild(div);
            }
        }

        /// <summary>
        /// A column of a printed page; a page of n columns gives each the n-th part of its width.
        /// </summary>
        [Serializable]
        public class PageColumn
        {
            private readonly List<ColumnParagraph> _paragraphs = new List<ColumnParagraph>();
            private readonly int _columnsOnPage;

            /// <summary>
            /// The column's place on its page, from 1.
            /// </summary>
            public int ColumnNr;
            public string CssClass;

            public PageColumn(int columnsOnPage)
            {
                // Clamping to at least 1 keeps the width division in RenderToXML from dividing by
                // zero; a count of 0 or -2 renders as a single full-width column.
                _columnsOnPage = Math.Max(1, columnsOnPage);
            }

            public List<ColumnParagraph> Paragraphs
            {
                get { return _paragraphs; }
            }

            /// <summary>
            /// The paragraph added last; null before the first.
            /// </summary>
            public ColumnParagraph CurrentParagraph
            {
                get { return _paragraphs.Count > 0 ? _paragraphs[_paragraphs.Count - 1] : null; }
            }

            /// <summary>
            /// An empty tag renders as a div (see Paragraph.RenderToXML).
            /// </summary>
            public ColumnParagraph AddParagraph(string tag, string text)
            {
                ColumnParagraph paragraph = new ColumnParagraph(tag, text);
                _paragraphs.Add(paragraph);
                return paragraph;
            }

            internal void RenderToXML(XmlElement row)
            {
                XmlElement cell = row.OwnerDocument.CreateElement("td");
                cell.SetAttribute("class", string.IsNullOrEmpty(CssClass) ? "PageColumn" : "PageColumn " + CssClass);
                cell.SetAttribute("valign", "top");
                // The division is integer division, so three columns get "33%" each (99% in all),
                // two get "50%" and one gets "100%".
                cell.SetAttribute("width", (100 / _columnsOnPage).ToString(CultureInfo.InvariantCulture) + "%");
                foreach (ColumnParagraph paragraph in _paragraphs)
                    paragraph.RenderToXML(cell);
                row.AppendChild(cell);
            }
        }

        /// <summary>
        /// A paragraph of a page column, which may hold tables below its text.
        /// </summary>
        [Serializable]
        public class ColumnParagraph : Paragraph
        {
            /// <summary>
            /// The tables render after the paragraph's text, inside the paragraph's own element.
            /// </summary>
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
                // The base call creates the element, appends it to parent and returns it, so the
                // tables nest inside the paragraph rather than beside it.
                XmlElement element = base.RenderToXML(parent);
                foreach (ParagraphTable table in _tables)
                    table.RenderToXML(element);
                return element;
            }
        }

        /// <summary>
        /// A paragraph of a printed document: HTML text under a tag ("P", "H4"; an empty tag makes a
        /// div).
        /// </summary>
        [Serializable]
        public class Paragraph
        {
            public string Tag;
            public string Text;
            public string CssClass;
            public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

            public Paragraph(string tag, string text)
            {
                Tag = tag;
                Text = text;
            }

            internal virtual XmlElement RenderToXML(XmlElement parent)
            {
                // The tag is lowercased, so "H4" becomes an h4 element; a null or empty tag
                // becomes a div.
                XmlElement element = parent.OwnerDocument.CreateElement(string.IsNullOrEmpty(Tag) ? "div" : Tag.ToLowerInvariant());
                ParagraphTable.WriteAttributes(element, Attributes, CssClass);
                // An empty text adds no child, leaving an empty element that still carries its
                // attributes.
                if (!string.IsNullOrEmpty(Text))
                    element.AppendChild(parent.OwnerDocument.CreateTextNode(Text));
                parent.AppendChild(element);
                return element;
            }
        }

        /// <summary>
        /// A table inside a paragraph of a printed document; a null or empty setting is left out.
        /// </summary>
        [Serializable]
        public class ParagraphTable
        {
            public const string FORMAT_PARAGRAPH = "P";
            public const string FORMAT_HEADING2 = "H2";
            public const string FORMAT_HEADING3 = "H3";

            private readonly List<TableRow> _rows = new List<TableRow>();

            public string CssClass;
            public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();

            /// <summary>
            /// Each setting passes through SetAttribute, so a null or empty value leaves the
            /// attribute out; a border of "" writes no border attribute.
            /// </summary>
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
                // The indexer overwrites, so a name set twice keeps its last non-empty value.
                if (!string.IsNullOrEmpty(value))
                    Attributes[name] = value;
            }

            /// <summary>
            /// The attributes are written first and the CSS class last, so a non-empty cssClass
            /// replaces any "class" entry in the dictionary. An empty cssClass leaves that entry as
            /// it is.
            /// </summary>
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

        /// <summary>
        /// A row of a ParagraphTable.
        /// </summary>
        [Serializable]
        public class TableRow
        {
            private readonly List<RowColumn> _columns = new List<RowColumn>();
            private readonly string _align;

            public string CssClass;

            public TableRow(string align)
            {
                _align = align;
            }

            public List<RowColumn> Columns
            {
                get { return _columns; }
            }

            /// <summary>
            /// Adds a cell with no width attribute.
            /// </summary>
            public RowColumn AddColumn(string align)
            {
                return AddColumn(align, null);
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
                if (!string.IsNullOrEmpty(CssClass))
                    row.SetAttribute("class", CssClass);
                // Only a non-empty align is written. It is lowercased and then sorted: "Top",
                // "Middle" or "Bottom" become valign, and any other value, as in "Center", becomes
                // align="center".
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

            /// <summary>
            /// Only non-empty values enter Attributes; the CSS class is added when the cell
            /// renders.
            /// </summary>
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

            /// <summary>
            /// Returns a ColumnParagraph, so a paragraph in a cell can hold nested tables.
            /// </summary>
            public ColumnParagraph AddParagraph(string tag, string text)
            {
                ColumnParagraph paragraph = new ColumnParagraph(tag, text);
                _paragraphs.Add(paragraph);
                return paragraph;
            }

            internal void RenderToXML(XmlElement row)
            {
                XmlElement cell = row.OwnerDocument.CreateElement("td");
                // CssClass is written after the dictionary entries, so it wins over an "align" or
                // "class" entry only for the class attribute.
                ParagraphTable.WriteAttributes(cell, Attributes, CssClass);
                // The colspan is set after the dictionary, so a non-empty ColSpan replaces a
                // "colspan" key in Attributes. With ColSpan "2" and Attributes["colspan"] = "3",
                // the cell spans 2.
                if (!string.IsNullOrEmpty(ColSpan))
                    cell.SetAttribute("colspan", ColSpan);
                // The paragraphs render in the order added, each appending its element to this
                // cell.
                foreach (Paragraph paragraph in _paragraphs)
                    paragraph.RenderToXML(cell);
                row.AppendChild(cell);
            }
        }
    }
}
