using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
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

        public Paragraph(string tag, string text)
        {
            Tag = tag;
            Text = text;
        }

        internal virtual XmlElement RenderToXML(XmlElement parent)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(string.IsNullOrEmpty(Tag) ? "div" : Tag.ToLowerInvariant());
            if (!string.IsNullOrEmpty(CssClass))
                element.SetAttribute("class", CssClass);
            if (!string.IsNullOrEmpty(Text))
                element.AppendChild(parent.OwnerDocument.CreateTextNode(Text));
            parent.AppendChild(element);
            return element;
        }
    }
}
