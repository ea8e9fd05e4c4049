/*
 * Keeps one Binary per language id in a dictionary and places it on the page like any layoutable
 * element. In XML the root holds the Layout child first, then one Language element per entry, each
 * wrapping a Binary; reading expects that order. The Binaries property hands out the live
 * dictionary, while GetLanguages returns a copy of its keys. Clone copies each Binary through
 * Binary.Clone.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A file of a question (an image, for instance) in one version per language.
    /// </summary>
    [Serializable]
    public class MultilingualBinary : LayoutableElement
    {
        private const string XML_TAG_ROOT = "MultilingualBinary";
        private const string XML_ATT_LANGUAGE = "languageId";

        private Dictionary<int, Binary> _binaries = new Dictionary<int, Binary>();

        public MultilingualBinary()
        {
        }

        protected MultilingualBinary(MultilingualBinary that) : base(that)
        {
            foreach (KeyValuePair<int, Binary> binary in that._binaries)
            {
                // Each Binary is cloned, and Binary.Clone copies its content array, so the copy
                // shares no file bytes with the original.
                _binaries[binary.Key] = (Binary)binary.Value.Clone();
            }
        }

        public static MultilingualBinary NewFromXml(XmlReader reader, SerializeOptions options)
        {
            MultilingualBinary result = new MultilingualBinary();
            result.FromXml(reader, options);
            return result;
        }

        public Dictionary<int, Binary> Binaries
        {
            get { return _binaries; }
        }

        public List<int> GetLanguages()
        {
            return new List<int>(_binaries.Keys);
        }

        /// <summary>
        /// The binary of the language, or null when it has none.
        /// </summary>
        public Binary GetBinary(int languageId)
        {
            Binary binary;
            return _binaries.TryGetValue(languageId, out binary) ? binary : null;
        }

        public override void FillListOfMultilingualBinaries(List<MultilingualBinary> list)
        {
            // Only this element is added to the caller's list; the list is where the multilingual
            // files are collected.
            list.Add(this);
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("MultilingualBinary.FromXml: Couldn't find root tag (MultilingualBinary), read " + reader.Name);
            }
            // This Read moves past the root start tag onto the Layout element. base.FromXml reads
            // Layout and leaves the reader on it.
            reader.Read();
            base.FromXml(reader, options);
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.Name == "Language" && reader.NodeType == XmlNodeType.Element)
                {
                    // The language id comes from the Language wrapper, and the Read below moves
                    // inside it to the Binary element. A repeated language id replaces the earlier
                    // binary.
                    int languageId = int.Parse(reader.GetAttribute(XML_ATT_LANGUAGE), SerializeOptions.s_SerializeCulture);
                    reader.Read();
                    _binaries[languageId] = Binary.NewFromXml(reader, options);
                }
                reader.Read();
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            foreach (KeyValuePair<int, Binary> binary in _binaries)
            {
                writer.WriteStartElement("Language");
                // Keys are written in the serialize culture, so int.Parse in FromXml reads them
                // back in the same form.
                writer.WriteAttributeString(XML_ATT_LANGUAGE, binary.Key.ToString(SerializeOptions.s_SerializeCulture));
                binary.Value.ToXml(writer, options);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new MultilingualBinary(this);
        }
    }
}
