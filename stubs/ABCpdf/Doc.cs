// Stand-in for WebSupergoo ABCpdf 11's Doc: no renderer and no licence. Page geometry and document
// info are kept; rendering and saving report the missing licence.
using System;
using System.Collections.Generic;
using System.IO;

namespace WebSupergoo.ABCpdf11
{
    public class Doc
    {
        private readonly Dictionary<string, string> _info = new Dictionary<string, string>();

        public XRect MediaBox { get; } = new XRect();
        public XRect Rect { get; } = new XRect();
        public XTransform Transform { get; } = new XTransform();
        public XHtmlOptions HtmlOptions { get; } = new XHtmlOptions();

        /// <summary>
        /// The licence text; this stand-in has no licence.
        /// </summary>
        public string License => "No license installed.";

        public int Root => 1;
        public int Page { get; set; }
        public int PageCount { get; private set; }
        public int PageNumber { get; set; }
        public int Font { get; set; }
        public double FontSize { get; set; }
        public double HPos { get; set; }

        /// <summary>
        /// Reads back only what SetInfo stored for the same id and type, else 0, rather than
        /// reading the document's objects as ABCpdf does.
        /// </summary>
        public int GetInfoInt(int id, string type)
        {
            string value;
            return _info.TryGetValue(id + "/" + type, out value) && int.TryParse(value, out int result) ? result : 0;
        }

        public void SetInfo(int id, string type, string info)
        {
            _info[id + "/" + type] = info;
        }

        public int AddPage()
        {
            PageCount++;
            PageNumber = PageCount;
            return PageCount;
        }

        public void Clear()
        {
            PageCount = 0;
            PageNumber = 0;
            Page = 0;
            _info.Clear();
        }

        /// <summary>
        /// These throw here, where ABCpdf renders, adds or saves content.
        /// </summary>
        public int AddImageHtml(string html) => throw NoLicence();
        public int AddImageToChain(int id) => throw NoLicence();
        public bool Chainable(int id) => throw NoLicence();
        public int AddFont(string name) => throw NoLicence();
        public int AddText(string text) => throw NoLicence();
        public int Flatten() => throw NoLicence();
        public void Save(Stream stream) => throw NoLicence();

        private static InvalidOperationException NoLicence()
        {
            return new InvalidOperationException("ABCpdf: no license installed.");
        }
    }
}
