using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A file of a question (an image, for instance): its name, MIME type and content, and the id
    /// under which the file store keeps it.
    /// </summary>
    [Serializable]
    public class Binary : IXmlSerializable, ICloneable
    {
        private const string XML_TAG_ROOT = "Binary";

        public Guid FileId = Guid.Empty;
        public string FileName = "";
        public string MimeType = "";
        public byte[] Content;

        /// <summary>
        /// Images are shown in place; other files are offered as a link.
        /// </summary>
        public bool RenderInPlace
        {
            get { return MimeType != null && MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase); }
        }

        public static Binary NewFromXml(XmlReader reader, SerializeOptions options)
        {
            Binary result = new Binary();
            result.FromXml(reader, options);
            return result;
        }

        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("Binary.FromXml: Couldn't find root tag (Binary), read " + reader.Name);
            }
            string att = reader.GetAttribute("fileId");
            FileId = string.IsNullOrEmpty(att) ? Guid.Empty : new Guid(att);
            FileName = reader.GetAttribute("fileName") ?? "";
            MimeType = reader.GetAttribute("mimeType") ?? "";
            if (!reader.IsEmptyElement)
            {
                string content = reader.ReadString();
                Content = content.Length > 0 ? Convert.FromBase64String(content) : null;
            }
        }

        /// <summary>
        /// The content is written only when StoreBinaryInXml is set; otherwise the file id
        /// stands for it.
        /// </summary>
        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString("fileId", FileId.ToString());
            writer.WriteAttributeString("fileName", FileName ?? "");
            writer.WriteAttributeString("mimeType", MimeType ?? "");
            if (options.StoreBinaryInXml && Content != null)
            {
                writer.WriteString(Convert.ToBase64String(Content));
            }
            writer.WriteFullEndElement();
        }

        public object Clone()
        {
            Binary result = (Binary)MemberwiseClone();
            if (Content != null)
            {
                result.Content = (byte[])Content.Clone();
            }
            return result;
        }
    }
}
