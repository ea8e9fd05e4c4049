using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// The base of the print renderings: a rendering lays out its object on DocumentPages, turns
    /// them into an XHTML tree under Root (RenderToXML) and writes that as the HTML page that the
    /// PDF step prints (RenderToWriter). A rendering made for a parent draws into the parent's
    /// Root. Run renders the object of Id into Writer, whose text HtmlCode collects.
    /// </summary>
    public abstract partial class PrintRendering : LongTermOperationBase
    {
        private readonly List<DocumentPage> _pages = new List<DocumentPage>();
        private readonly XmlElement _root;

        protected DataLayer _dataLayer;
        protected float _renderWidth = PrintOptions.PrintPageRowWidth;
        protected float _renderCellPadding = 2;

        public string Id;
        public int LanguageId;
        public PrintOptions Options = new PrintOptions();
        public AppUser AppUser;
        public bool AutoPageNumbers;
        public int FirstPageNr;
        public readonly StringBuilder HtmlCode = new StringBuilder();
        public TextWriter Writer;

        protected PrintRendering(DataLayer dataLayer)
        {
            _dataLayer = dataLayer;
            XmlDocument document = new XmlDocument();
            _root = document.CreateElement("div");
            _root.SetAttribute("class", "PrintDocument");
            document.AppendChild(_root);
            Writer = new StringWriter(HtmlCode);
        }

        protected PrintRendering(PrintRendering parent) : this(parent._dataLayer)
        {
            _root = parent.Root;
            AppUser = parent.AppUser;
            LanguageId = parent.LanguageId;
            Options = parent.Options;
        }

        public XmlElement Root
        {
            get { return _root; }
        }

        public List<DocumentPage> Pages
        {
            get { return _pages; }
        }

        public DocumentPage CurrentPage
        {
            get { return _pages.Count > 0 ? _pages[_pages.Count - 1] : null; }
        }

        public DocumentPage AddPage()
        {
            DocumentPage page = new DocumentPage();
            _pages.Add(page);
            return page;
        }

        /// <summary>
        /// Renders the object of the id; here, where no object kind is known, the text given is
        /// laid out as the title of a page of its own.
        /// </summary>
        public virtual void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            LanguageId = languageId;
            Options = options;
            AddPage().AddColumn(1).AddParagraph("H1", id);
        }

        public virtual void RenderObjectToWriter(DataTable dt, string title, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            throw new NotSupportedException(GetType().Name + " does not print a data table");
        }

        public virtual void RenderObjectToWriter(Dictionary<string, DataTable> dtList, string title, string subTitle, string htmlFooter, bool tableOnNewPage, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            throw new NotSupportedException(GetType().Name + " does not print a list of data tables");
        }

        public virtual void RenderObjectToWriter(Dictionary<string, DataTable> dtList, string title, string subTitle, bool tableOnNewPage, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            throw new NotSupportedException(GetType().Name + " does not print a list of data tables");
        }

        public virtual void RenderObjectToWriter(List<string> pages, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            throw new NotSupportedException(GetType().Name + " does not print a list of pages");
        }

        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            RenderObjectToWriter(Id, LanguageId, Options, Writer, feedback);
            if (feedback != null)
                feedback(this, true, 100, null, HtmlCode.ToString());
        }

        /// <summary>
        /// Adds this rendering's pages to the tree under root, with the options' footers, where
        /// AutoPageNumbers is set numbered from TotalPageNr (the number its first page has in the whole document), else
        /// from FirstPageNr + 1.
        /// </summary>
        public void RenderToXML(XmlElement root)
        {
            for (int i = 0; i < _pages.Count; i++)
                _pages[i].RenderToXML(root, AutoPageNumbers ? (TotalPageNr > 0 ? TotalPageNr : FirstPageNr + 1) + i : (int?)null, Options);
        }

        /// <summary>
        /// Writes Root as an HTML page; the paragraphs' texts are HTML already and go out as they
        /// are, attribute values are escaped.
        /// </summary>
        public void RenderToWriter(TextWriter w)
        {
            w.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/></head><body>");
            WriteNode(_root, w);
            w.Write("</body></html>");
            w.Flush();
        }

        private static void WriteNode(XmlNode node, TextWriter w)
        {
            if (node is XmlText)
            {
                w.Write(node.Value);
                return;
            }
            w.Write("<" + node.Name);
            foreach (XmlAttribute attribute in node.Attributes)
                w.Write(" " + attribute.Name + "=\"" + System.Web.HttpUtility.HtmlAttributeEncode(attribute.Value) + "\"");
            w.Write(">");
            foreach (XmlNode child in node.ChildNodes)
                WriteNode(child, w);
            w.Write("</" + node.Name + ">");
        }
    }
}
