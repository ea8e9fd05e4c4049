/*
 * Base of every element a question is built from, each carrying a Guid id, with reading, writing
 * and cloning left to subclasses. NewFromXml picks the subclass by the tag the reader stands on
 * and hands it a reader limited to that element. The copy constructor keeps the source's id, so a
 * clone and its source share one Id. By default an element has no layoutable elements and adds no
 * multilingual binaries.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// Base of every element a question is built from; each element has its own id.
    /// </summary>
    [Serializable]
    public abstract class QuestionElement : IXmlSerializable, IRenderable, ICloneable
    {
        /// <summary>
        /// Each new element gets a fresh id; in the copy constructor this initializer runs first
        /// and its value is then overwritten.
        /// </summary>
        private Guid _id = Guid.NewGuid();

        protected QuestionElement()
        {
        }

        protected QuestionElement(QuestionElement that)
        {
            // A clone carries the same Id as the element it was copied from, unlike an element
            // made with the parameterless constructor.
            _id = that._id;
        }

        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public abstract void FromXml(XmlReader reader, SerializeOptions options);
        public abstract void ToXml(XmlWriter writer, SerializeOptions options);
        public abstract object Clone();

        /// <summary>
        /// Adds the multilingual binaries of this element and of the elements inside it.
        /// </summary>
        /// <summary>
        /// The layoutable elements inside this element; none for an element without children.
        /// </summary>
        public virtual System.Collections.Generic.List<LayoutableElement> LayoutableElements
        {
            // Each get builds a new empty list, so changes made to the returned list are not kept
            // by the element.
            get { return new System.Collections.Generic.List<LayoutableElement>(); }
        }

        /// <summary>
        /// Does nothing here, so an element that does not override this adds nothing to the list.
        /// </summary>
        public virtual void FillListOfMultilingualBinaries(System.Collections.Generic.List<MultilingualBinary> list)
        {
        }

        /// <summary>
        /// Reads the element the reader stands on with the class its tag names. The reader is left
        /// on the element's end tag (or on the element itself when it is empty).
        /// </summary>
        public static QuestionElement NewFromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            // The tag name is taken from the outer reader before the subtree reader is made, and
            // the switch below chooses by it.
            string name = reader.Name;
            QuestionElement result;
            // The subtree reader stops at this element's end tag, so a subclass cannot read into
            // the siblings that follow; disposing it puts the outer reader on that end tag.
            using (XmlReader subtree = reader.ReadSubtree())
            {
                // A new subtree reader has no current node yet; MoveToContent moves it onto the
                // element, so the subclass finds the root tag it checks.
                subtree.MoveToContent();
                switch (name)
                {
                    case "MultilingualText":
                        result = MultilingualText.NewFromXml(subtree, options);
                        break;
                    case "MultilingualBinary":
                        result = MultilingualBinary.NewFromXml(subtree, options);
                        break;
                    case "AnswerElementChoice":
                        result = AnswerElementChoice.NewFromXml(subtree, options);
                        break;
                    case "AnswerElementHotspot":
                        result = AnswerElementHotspot.NewFromXml(subtree, options);
                        break;
                    case "AnswerPartChoice":
                        result = AnswerPartChoice.NewFromXml(subtree, options);
                        break;
                    case "QuestionPartChoice":
                        result = QuestionPartChoice.NewFromXml(subtree, options);
                        break;
                    case "QuestionPartHotspot":
                        result = QuestionPartHotspot.NewFromXml(subtree, options);
                        break;
                    case "AnswerElementOpen":
                        result = AnswerElementOpen.NewFromXml(subtree, options);
                        break;
                    case "AnswerElementValue":
                        result = AnswerElementValue.NewFromXml(subtree, options);
                        break;
                    case "AnswerPartMapping":
                        result = AnswerPartMapping.NewFromXml(subtree, options);
                        break;
                    case "QuestionPartMapping":
                        result = QuestionPartMapping.NewFromXml(subtree, options);
                        break;
                    case "QuestionPartOpen":
                        result = QuestionPartOpen.NewFromXml(subtree, options);
                        break;
                    case "QuestionPartValue":
                        result = QuestionPartValue.NewFromXml(subtree, options);
                        break;
                    case "Question":
                        result = Question.NewFromXml(subtree, options);
                        break;
                    default:
                        // Thrown inside the using block, so the subtree reader is still disposed
                        // before the exception leaves.
                        throw new ArgumentException("QuestionElement.NewFromXml: unknown element (" + name + ")");
                }
            }
            return result;
        }
    }
}
