/*
 * Holds the placement of a page element: its layout mode, four absolute offsets, width, height and
 * CSS, all kept as strings. These are read and written as the attributes of one Layout element,
 * which also carries the element's Id. Subclasses write their own root tag and then call these
 * methods for the Layout child inside it. So the reader must stand on Layout, or just before it,
 * when FromXml runs. The copy constructor copies all eight placement fields for the subclasses'
 * Clone methods.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// An element placed on the question's page: inline, as a block or at an absolute position,
    /// with optional sizes and CSS. Subclasses write their own root tag and call ToXml/FromXml of
    /// this class for the Layout child inside it.
    /// </summary>
    [Serializable]
    public abstract class LayoutableElement : QuestionElement
    {
        private const string XML_TAG_LAYOUT = "Layout";

        /// <summary>
        /// The numbers matter only in memory: XML stores the mode by name, so renaming a member
        /// breaks files already written.
        /// </summary>
        public enum LayoutMode
        {
            Block = 0,
            Inline = 1,
            Absolute = 2
        }

        public LayoutMode Layout = LayoutMode.Block;
        public string LayoutAbsoluteTop = "";
        public string LayoutAbsoluteLeft = "";
        public string LayoutAbsoluteBottom = "";
        public string LayoutAbsoluteRight = "";
        public string LayoutWidth = "";
        public string LayoutHeight = "";
        public string LayoutCss = "";

        protected LayoutableElement()
        {
        }

        protected LayoutableElement(LayoutableElement that) : base(that)
        {
            Layout = that.Layout;
            LayoutAbsoluteTop = that.LayoutAbsoluteTop;
            LayoutAbsoluteLeft = that.LayoutAbsoluteLeft;
            LayoutAbsoluteBottom = that.LayoutAbsoluteBottom;
            LayoutAbsoluteRight = that.LayoutAbsoluteRight;
            LayoutWidth = that.LayoutWidth;
            LayoutHeight = that.LayoutHeight;
            LayoutCss = that.LayoutCss;
        }

        /// <summary>
        /// Reads the Layout element that the reader stands on (or that comes next) and leaves the
        /// reader on it.
        /// </summary>
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_LAYOUT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("LayoutableElement.FromXml: Couldn't find tag (Layout), read " + reader.Name);
            }
            // An absent or empty id keeps the Id the element already has instead of failing.
            string att = reader.GetAttribute("id");
            if (!string.IsNullOrEmpty(att))
            {
                Id = new Guid(att);
            }
            att = reader.GetAttribute("mode");
            if (!string.IsNullOrEmpty(att))
            {
                // Enum.Parse takes the name that ToXml writes, such as "Absolute"; an unknown name
                // throws.
                Layout = (LayoutMode)Enum.Parse(typeof(LayoutMode), att);
            }
            // Missing attributes become empty strings, the same as the field defaults.
            LayoutAbsoluteTop = reader.GetAttribute("top") ?? "";
            LayoutAbsoluteLeft = reader.GetAttribute("left") ?? "";
            LayoutAbsoluteBottom = reader.GetAttribute("bottom") ?? "";
            LayoutAbsoluteRight = reader.GetAttribute("right") ?? "";
            LayoutWidth = reader.GetAttribute("width") ?? "";
            LayoutHeight = reader.GetAttribute("height") ?? "";
            LayoutCss = reader.GetAttribute("css") ?? "";
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_LAYOUT);
            // The Id is written here, so it travels with the layout and not in the subclass's root
            // tag.
            writer.WriteAttributeString("id", Id.ToString());
            writer.WriteAttributeString("mode", Layout.ToString());
            writer.WriteAttributeString("top", LayoutAbsoluteTop);
            writer.WriteAttributeString("left", LayoutAbsoluteLeft);
            writer.WriteAttributeString("bottom", LayoutAbsoluteBottom);
            writer.WriteAttributeString("right", LayoutAbsoluteRight);
            writer.WriteAttributeString("width", LayoutWidth);
            writer.WriteAttributeString("height", LayoutHeight);
            writer.WriteAttributeString("css", LayoutCss);
            writer.WriteEndElement();
        }
    }
}
