/*
 * Models a layoutable element built from an ordered list of child layoutable elements. It copies
 * that list deeply, walks it recursively to collect and prune multilingual binaries, and reads and
 * writes it as XML. In XML, a Layout child holds the element's own layout and a LayoutableElements
 * child holds the children. Subclasses call ReadChildren and WriteChildren from their own root-tag
 * handling, and can override AddReadElement to notice each child as it is read back.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A layoutable element made of further layoutable elements (texts, images, parts), shown in
    /// their list order.
    /// </summary>
    [Serializable]
    public abstract class RichElement : LayoutableElement
    {
        private const string XML_TAG_ELEMENTS = "LayoutableElements";

        private List<LayoutableElement> _layoutableElements = new List<LayoutableElement>();

        protected RichElement()
        {
        }

        protected RichElement(RichElement that) : base(that)
        {
            // Each child is cloned, so the copy and that share no child element, and changes to
            // one tree do not reach the other.
            foreach (LayoutableElement element in that._layoutableElements)
            {
                _layoutableElements.Add((LayoutableElement)element.Clone());
            }
        }

        public override List<LayoutableElement> LayoutableElements
        {
            get { return _layoutableElements; }
        }

        public override void FillListOfMultilingualBinaries(List<MultilingualBinary> list)
        {
            // The method recurses through every child and appends to the caller's list without
            // clearing it, so a list reused across calls collects entries from each call.
            foreach (LayoutableElement element in _layoutableElements)
            {
                element.FillListOfMultilingualBinaries(list);
            }
        }

        /// <summary>
        /// Takes a binary out of every multilingual binary inside this element.
        /// </summary>
        public void RemoveBinary(Binary binary)
        {
            List<MultilingualBinary> list = new List<MultilingualBinary>();
            FillListOfMultilingualBinaries(list);
            foreach (MultilingualBinary mBin in list)
            {
                // The keys are copied first, so entries can be removed from Binaries while the
                // loop runs. Every language whose binary equals the given one under == is removed,
                // not just the first match.
                foreach (int lang in new List<int>(mBin.Binaries.Keys))
                {
                    if (mBin.Binaries[lang] == binary)
                    {
                        mBin.Binaries.Remove(lang);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Layout child and the LayoutableElements child from the children of the
        /// subclass's root element, up to the end tag named rootTag. Children other than those
        /// are handed to readChild.
        /// </summary>
        protected void ReadChildren(XmlReader reader, SerializeOptions options, string rootTag, Action<XmlReader> readChild)
        {
            // The loop also stops at EOF, so reading ends at the end of the input instead of
            // looping forever when the rootTag end tag is absent.
            while (!(reader.Name == rootTag && reader.NodeType == XmlNodeType.EndElement) && !reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Layout")
                    {
                        // The Layout child goes to the LayoutableElement reading inherited from
                        // the base class.
                        base.FromXml(reader, options);
                    }
                    else if (reader.Name == XML_TAG_ELEMENTS)
                    {
                        // A self-closing LayoutableElements tag has no end tag, so it must be
                        // skipped; otherwise the inner loop would read past it looking for that
                        // end tag.
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            while (!(reader.Name == XML_TAG_ELEMENTS && reader.NodeType == XmlNodeType.EndElement))
                            {
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    // QuestionElement.NewFromXml builds each child from its own
                                    // tag. The cast throws InvalidCastException when the result is
                                    // not layoutable. Routing through AddReadElement lets
                                    // subclasses link special children.
                                    AddReadElement((LayoutableElement)QuestionElement.NewFromXml(reader, options));
                                }
                                reader.Read();
                            }
                        }
                    }
                    else if (readChild != null)
                    {
                        // Unknown children are ignored when no readChild is given.
                        readChild(reader);
                    }
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Called for each element read back into LayoutableElements.
        /// </summary>
        protected virtual void AddReadElement(LayoutableElement element)
        {
            _layoutableElements.Add(element);
        }

        protected void WriteChildren(XmlWriter writer, SerializeOptions options)
        {
            // The Layout is written first, then the LayoutableElements wrapper, which is written
            // even when the list is empty. ReadChildren matches children by name, so their order
            // is not needed on read.
            base.ToXml(writer, options);
            writer.WriteStartElement(XML_TAG_ELEMENTS);
            foreach (LayoutableElement element in _layoutableElements)
            {
                element.ToXml(writer, options);
            }
            writer.WriteEndElement();
        }
    }
}
