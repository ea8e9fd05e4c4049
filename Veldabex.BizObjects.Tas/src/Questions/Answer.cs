/*
 * Defines answer values and how they are written to and read from XML. The abstract Answer base
 * holds no state. AnswerChoice names one answer part by Guid, and AnswerChoiceSpecification pairs
 * such a choice with a Checked flag to judge a given answer. AnswerElementChoice and
 * AnswerElementHotspot are layout elements for choice and hotspot answers. Every concrete type
 * here has private or protected constructors and is built through static New or NewFromXml
 * factories; NewFromXml creates an empty instance and lets FromXml fill it from a reader on the
 * type's root element. ToXml writes the element and attribute names that FromXml expects, and
 * Clone always goes through a copy constructor.
 */
using System;

namespace Veldabex.BizObjects.Tas.Questions
{
    #region Answer

    /// <summary>
    /// Subclasses carry all data, XML handling and cloning, so this base constructor and copy
    /// constructor have nothing to set.
    /// </summary>
    [Serializable()]
    public abstract class Answer : IXmlSerializable, System.ICloneable
    {
        public abstract void FromXml(System.Xml.XmlReader reader, SerializeOptions options);
        public abstract void ToXml(System.Xml.XmlWriter writer, SerializeOptions options);
        public abstract object Clone();

        #region Constructors

        protected Answer()
        {
        }

        protected Answer(Answer that)
        {
        }

        #endregion
    }
    #endregion

    #region AnswerChoice

    /// <summary>
    /// An answer that selects one answer part, known only by its Guid.
    /// </summary>
    [Serializable()]
    public class AnswerChoice : Answer, ICloneable
    {
        #region XML Declarations

        const string XML_TAG_ROOT = "AnswerChoice";
        const string XML_ATT_ANSWERPARTID = "answerPartId";

        #endregion

        #region Properties

        /// <summary>
        /// Stays Guid.Empty until New, the copy constructor or FromXml sets it.
        /// </summary>
        private Guid _answerPartId = Guid.Empty;
        public Guid AnswerPartId
        {
            get { return _answerPartId;}
            set { _answerPartId = value;}
        }
        #endregion Properties

        #region Constructors

        protected AnswerChoice() : base ()
        {
        }

        protected AnswerChoice(AnswerChoice that) : base (that)
        {
            // Guid is a value type, so the clone's id is independent of the source.
            AnswerPartId = that.AnswerPartId;
        }

        public static AnswerChoice New(Guid answerPartId)
        {
            return new AnswerChoice() {AnswerPartId = answerPartId };
        }

        public static AnswerChoice NewFromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            // Starts from the parameterless constructor, so any attribute FromXml does not set
            // keeps its field default.
            AnswerChoice result = new AnswerChoice();
            result.FromXml(reader, options);
            return result;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Reads only the root element's attribute and has no child content to read. The reader is
        /// left on the start element, so the caller has to move past it.
        /// </summary>
        public override void FromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            var dctHasXMLContent = new System.Collections.Generic.Dictionary<string, bool>();
            dctHasXMLContent[XML_TAG_ROOT] = false;
            dctHasXMLContent[XML_ATT_ANSWERPARTID] = false;

            // Skips leading whitespace, comments or an XML declaration, so the reader may start
            // just before the element instead of on it.
            reader.MoveToContent();

            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerChoice.FromXml: Couldn't find root tag (AnswerChoice)");
            }

            // GetAttribute returns null when the attribute is absent. The flag then stays false,
            // and the final check throws for the missing answerPartId.
            string reference = reader.GetAttribute(XML_ATT_ANSWERPARTID);
            if (reference != null)
            {
                try
                {
                    // The Guid constructor throws on malformed text such as "abc". The catch turns
                    // that into an ArgumentException that quotes the raw value.
                    AnswerPartId = new Guid(reference);
                }
                catch
                {
                    throw new ArgumentException("AnswerChoice.FromXml: Invalid GUID (" + reference + ")");
                }
                dctHasXMLContent[XML_ATT_ANSWERPARTID] = true;
            }

            // The root flag is set unconditionally once the tag check has passed, so only a
            // missing attribute can fail the loop below. For example, <AnswerChoice /> fails with
            // the key answerPartId.
            dctHasXMLContent[XML_TAG_ROOT] = true;

            //Nothing more to do
            foreach (string key in dctHasXMLContent.Keys)
            {
                // A missing item raises a plain Exception, not an ArgumentException.
                if (!(dctHasXMLContent[key]))
                    throw new Exception("AnswerChoice.FromXml: no valid content for " + key + " found.");
            }
        }

        public override void ToXml(System.Xml.XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // Guid.ToString() writes the hyphenated 36-character form, which the Guid constructor
            // in FromXml parses back. The element has no children, so it closes straight away.
            writer.WriteAttributeString(XML_ATT_ANSWERPARTID, AnswerPartId.ToString());
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // Delegates to the copy constructor, so the clone gets its own AnswerPartId value.
            return new AnswerChoice(this);
        }

        #endregion Methods
    }
    #endregion

    #region AnswerChoiceSpecification

    /// <summary>
    /// Wraps an AnswerChoice together with a Checked flag that decides how an answer naming the
    /// same part counts. When Checked is true such an answer is correct; when it is false such an
    /// answer is incorrect.
    /// </summary>
    [Serializable()]
    public class AnswerChoiceSpecification : AnswerSpecification, ICloneable
    {
        #region XML Declarations

        const string XML_TAG_ROOT = "AnswerChoiceSpecification";
        const string XML_ATT_CHECKED = "checked";

        #endregion

        #region Properties

        /// <summary>
        /// Defaults to true, so an instance read from XML without the checked attribute judges a
        /// matching answer as correct.
        /// </summary>
        private bool _checked = true;
        public bool Checked
        {
            get { return _checked; }
            set { _checked = value; }
        }
        #endregion Properties

        #region Constructors

        private AnswerChoiceSpecification() : base()
        {
            // Every instance made by New or NewFromXml starts with the base's RatingCorrectNotMade
            // at 0. The copy constructor does not set it here.
            RatingCorrectNotMade = 0;
        }

        protected AnswerChoiceSpecification(AnswerChoiceSpecification that) : base (that)
        {
            //true copy neccessary because the answer can hold state
            this.Answer = that.Answer.Clone() as AnswerChoice;
            // that.Answer has to be non-null, or the Clone call above throws. If the clone is not
            // an AnswerChoice, the "as" cast leaves Answer null.
            Checked = that.Checked;
        }

        public static AnswerChoiceSpecification New(AnswerChoice answer, bool checked_)
        {
            // The given answer is stored by reference; only Clone makes a separate copy.
            return new AnswerChoiceSpecification() {Answer=answer, Checked=checked_ };
        }

        /// <summary>
        /// The type check is exact, so an instance of any class derived from AnswerChoice is
        /// rejected. Example: a specification for part A with Checked true returns true for an
        /// answer naming A and false for one naming B. With Checked false it returns false for
        /// both.
        /// </summary>
        public override bool IsCorrectAnswer(Answer answerUnspecified)
        {
            //Tasty dosen't support subclassing for the Specs and Answer classes, only for the Question and Answer types.
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerChoice)) return false;
            AnswerChoice answer = (AnswerChoice)answerUnspecified;

            // Assumes this.Answer holds an AnswerChoice; any other type makes the cast throw.
            if (((AnswerChoice)this.Answer).AnswerPartId == answer.AnswerPartId && Checked == true) return true;
            return false;
        }

        /// <summary>
        /// The mirror of IsCorrectAnswer. A specification for part A with Checked false returns
        /// true for an answer naming A. An answer naming some other part is neither correct nor
        /// incorrect under this specification.
        /// </summary>
        public override bool IsIncorrectAnswer(Answer answerUnspecified)
        {
            //Tasty dosen't support subclassing for the Specs and Answer classes, only for the Question and Answer types.
            if (answerUnspecified == null || answerUnspecified.GetType() != typeof(AnswerChoice)) return false;
            AnswerChoice answer = (AnswerChoice)answerUnspecified;

            if (((AnswerChoice)this.Answer).AnswerPartId == answer.AnswerPartId && Checked == false) return true;
            return false;
        }

        public static AnswerChoiceSpecification NewFromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            // Uses the private constructor, so RatingCorrectNotMade starts at 0 before FromXml
            // runs.
            AnswerChoiceSpecification result = new AnswerChoiceSpecification();
            result.FromXml(reader, options);
            return result;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Unlike AnswerChoice.FromXml this does not call MoveToContent, so the reader must already
        /// sit on the AnswerChoiceSpecification start element.
        /// </summary>
        public override void FromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            var dctHasXMLContent = new System.Collections.Generic.Dictionary<string, bool>();
            dctHasXMLContent[XML_TAG_ROOT] = false;
            dctHasXMLContent[XML_ATT_CHECKED] = false;

            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerChoiceSpecification.FromXml: Couldn't find opening root tag (AnswerChoiceSpecification), NodeType: " + reader.NodeType.ToString());
            }

            string tmp = reader.GetAttribute(XML_ATT_CHECKED);
            // A missing attribute leaves Checked at its current value, true for a new instance.
            if (tmp != null)
            {
                try
                {
                    // bool.Parse ignores case and surrounding whitespace, so the "True" or "False"
                    // that ToXml writes reads back. A value such as "yes" becomes an
                    // ArgumentException.
                    Checked = bool.Parse(tmp);
                }
                catch
                {
                    throw new ArgumentException("AnswerChoiceSpecification.FromXml: Invalid value for checked, no bool (" + tmp + ")");
                }
                dctHasXMLContent[XML_ATT_CHECKED] = true;
            }

            // Steps off the start tag to its first child, which base.FromXml reads. The Read
            // afterwards moves one node past wherever the base leaves the reader.
            reader.Read();
            base.FromXml(reader, options);
            reader.Read();
        }

        public override void ToXml(System.Xml.XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // The attribute must be written before base.ToXml adds child content, because
            // XmlWriter rejects attributes after content has started.
            writer.WriteAttributeString(XML_ATT_CHECKED, Checked.ToString());
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // The copy constructor deep-clones the inner answer and copies the flag.
            return new AnswerChoiceSpecification(this);
        }

        #endregion Methods
    }

    #endregion

    #region AnswerElementChoice

    /// <summary>
    /// A layout element for a choice answer, linked at runtime to its AnswerPartChoice. That link
    /// is neither written nor read as XML.
    /// </summary>
    [Serializable()]
    public class AnswerElementChoice : LayoutableElement, ICloneable
    {
        #region XML Declarations

        const string XML_TAG_ROOT = "AnswerElementChoice";

        #endregion

        #region Properties

        /// <summary>
        /// Set after loading or cloning, because neither FromXml nor the copy constructor fills it.
        /// </summary>
        private AnswerPartChoice _answerPart = null;
        public AnswerPartChoice AnswerPart
        {
            get { return _answerPart;}
            set { _answerPart = value;}
        }
        #endregion Properties

        #region Constructors

        private AnswerElementChoice() : base ()
        {
        }

        protected AnswerElementChoice(AnswerElementChoice that) : base (that)
        {
            // A clone starts detached from any answer part, and the caller has to relink it, for
            // example to the cloned part.
            AnswerPart = null;
        }

        public static AnswerElementChoice New()
        {
            return new AnswerElementChoice() { };
        }

        public static AnswerElementChoice NewFromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            AnswerElementChoice result = new AnswerElementChoice();
            result.FromXml(reader, options);
            return result;
        }

        #endregion Constructors

        #region Methods

        public override void FromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            // Requires the reader to be on the start element already. No MoveToContent is done
            // here.
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerElementChoice.FromXml: Couldn't find opening root tag (AnswerElementChoice), NodeType: " + reader.NodeType.ToString());
            }

            // Moves to the first child for the base content. Whatever follows, including the end
            // tag, is left to the base and the caller.
            reader.Read();
            base.FromXml(reader, options);
        }

        public override void ToXml(System.Xml.XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // The base's layout content is nested inside this wrapper element, which is the shape
            // FromXml expects.
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerElementChoice(this);
        }

        #endregion Methods
    }

    #endregion

    #region AnswerElementHotspot

    /// <summary>
    /// A layout element for a hotspot answer, holding a cursor type and an image plus a runtime
    /// link to its QuestionPartHotspot. The link is not serialized.
    /// </summary>
    [Serializable()]
    public class AnswerElementHotspot : LayoutableElement, ICloneable
    {
        #region XML Declarations

        const string XML_TAG_ROOT = "AnswerElementHotspot";
        const string XML_TAG_CURSORTYPE = "CursorType";
        const string XML_TAG_IMAGE = "Image";

        #endregion

        #region Enums

        /// <summary>
        /// Stored in XML as the integer value, for example Hand as "2".
        /// </summary>
        public enum CursorTypes
        {
            /// <summary>Class default cursor type.</summary>
            Default = 0,

            /// <summary>Crosshair type.</summary>
            Crosshair = 1,

            /// <summary>Hand type.</summary>
            Hand = 2
        }
        #endregion

        #region Properties

        /// <summary>
        /// Back-reference cleared on clone and not part of the XML.
        /// </summary>
        private QuestionPartHotspot _questionPart = null;
        public QuestionPartHotspot QuestionPart
        {
            get { return _questionPart;}
            set { _questionPart = value;}
        }

        /// <summary>
        /// Starts as Default (0) until it is set or read.
        /// </summary>
        private CursorTypes _cursorType;
        public CursorTypes CursorType
        {
            get { return _cursorType; }
            set { _cursorType = value; }
        }

        private MultilingualBinary _image;
        public MultilingualBinary Image
        {
            get { return _image; }
            set { _image = value; }
        }

        #endregion Properties

        #region Constructors

        private AnswerElementHotspot() : base()
        {
        }

        protected AnswerElementHotspot(AnswerElementHotspot that) : base (that)
        {
            CursorType = that.CursorType;

            // The image is deep-cloned only when present; a null image stays null in the copy. The
            // QuestionPart link is always cleared.
            if (that.Image != null)
            {
                Image = that.Image.Clone() as MultilingualBinary;
            }
            this.QuestionPart = null;
        }

        public static AnswerElementHotspot New(MultilingualBinary image)
        {
            // The image is kept by reference; CursorType keeps its default.
            return new AnswerElementHotspot() { Image = image };
        }

        public static AnswerElementHotspot NewFromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            AnswerElementHotspot result = new AnswerElementHotspot();
            result.FromXml(reader, options);
            return result;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Reads the base layout content first, then walks child nodes up to the hotspot's end tag.
        /// CursorType and Image can appear in either order. Both are required to be present and
        /// non-empty, otherwise the final check throws.
        /// </summary>
        public override void FromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            var dctHasXMLContent = new System.Collections.Generic.Dictionary<string, bool>();
            dctHasXMLContent[XML_TAG_ROOT] = false;
            dctHasXMLContent[XML_TAG_CURSORTYPE] = false;
            dctHasXMLContent[XML_TAG_IMAGE] = false;

            reader.MoveToContent();

            if (reader.Name != XML_TAG_ROOT || reader.NodeType != System.Xml.XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerElementHotspot.FromXml: Couldn't find root tag (AnswerElementHotspot)");
            }

            // Moves past the start tag so that base.FromXml begins at the first child.
            reader.Read();
            base.FromXml(reader, options);

            // Ends only on the AnswerElementHotspot end tag. Any other node, including unknown
            // elements, is stepped over one node at a time by the Read at the bottom.
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == System.Xml.XmlNodeType.EndElement))
            {
                // IsEmptyElement excludes <CursorType/>, so an empty tag does not count and leads
                // to the missing-content exception.
                if (reader.Name == XML_TAG_CURSORTYPE && reader.NodeType == System.Xml.XmlNodeType.Element && (!reader.IsEmptyElement))
                {
                    // ReadString returns the text content and leaves the reader on CursorType's
                    // end tag. That node cannot match the Image test, and the Read below passes
                    // it.
                    string cursorTypeIntString = reader.ReadString();
                    try
                    {
                        // The cast does not check the value against the enum, so "7" yields an
                        // undefined CursorTypes value; only text that is not an integer, such as
                        // "x", throws.
                        CursorType = (CursorTypes)int.Parse(cursorTypeIntString, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new ArgumentException("AnswerElementHotspot.FromXml: Invalid value for CursorType (" + cursorTypeIntString + ")");
                    }
                    dctHasXMLContent[XML_TAG_CURSORTYPE] = true;
                }

                if (reader.Name == XML_TAG_IMAGE && reader.NodeType == System.Xml.XmlNodeType.Element && (!reader.IsEmptyElement))
                {
                    // Moves from the Image start tag to its child so that
                    // MultilingualBinary.NewFromXml starts on its own root.
                    reader.Read();
                    var image = MultilingualBinary.NewFromXml(reader, options);
                    Image = image;
                    dctHasXMLContent[XML_TAG_IMAGE] = true;
                }

                reader.Read();
            }
            dctHasXMLContent[XML_TAG_ROOT] = true;

            //Check that we have everything we expect
            foreach (string key in dctHasXMLContent.Keys)
            {
                // For example, a hotspot whose Image element is missing fails here with the key
                // "Image".
                if (!(dctHasXMLContent[key]))
                    throw new Exception("AnswerElementHotspot.FromXml: no valid content for " + key + " found.");
            }
        }

        public override void ToXml(System.Xml.XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);

            // Children are written in the order base content, CursorType, Image. FromXml accepts
            // them in any order after the base content.
            writer.WriteStartElement(XML_TAG_CURSORTYPE);
            // Written as an integer under the shared serialization culture, which FromXml parses
            // back with the same culture.
            writer.WriteString(((int)CursorType).ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();

            //Include the image if we have one
            writer.WriteStartElement(XML_TAG_IMAGE);
            Image.ToXml(writer, options);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // Copies the cursor type and a deep copy of the image; the QuestionPart link is not
            // copied.
            return new AnswerElementHotspot(this);
        }

        #endregion Methods
    }

    #endregion
}
