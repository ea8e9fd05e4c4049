/*
 * Models a question as a tree: its layoutable elements may be parts that hold answers or nested
 * questions with elements of their own. Evaluation, correctness, scoring and getting or setting
 * answers each walk the parts and sub-questions recursively. LinkParts points parts back at their
 * owning question; the copy constructor, AddElement and FromXml call it after the elements change.
 * Answers travel as a dictionary from part id to answer list, with an XML form separate from the
 * question's own. Metadata goes into root attributes, and name, description and exclusions become
 * child elements after the base children.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A question of the question bank: its texts and images, the parts that take the learner's
    /// answers, and the data the bank keeps about it (number, difficulty, lock, versions).
    /// </summary>
    [Serializable]
    public class Question : RichElement
    {
        private const string XML_TAG_ROOT = "Question";
        private const string XML_TAG_NAME = "Name";
        private const string XML_TAG_DESCRIPTION = "Description";
        private const string XML_TAG_EXCLUDING = "ExcludingQuestions";

        /// <summary>
        /// Stored as ints: existing values must not be renumbered.
        /// </summary>
        public enum QuestionType
        {
            SingleChoice = 0,
            MultipleChoice = 1,
            Open = 2,
            Value = 3,
            Cloze = 4,
            ClozePulldown = 5,
            Combined = 6,
            ChainedSingleChoice = 7,
            Hotspot = 8
        }

        public enum QuestionDifficulty
        {
            Easy = 0,
            Middle = 1,
            Hard = 2
        }

        public QuestionType Type = QuestionType.SingleChoice;

        /// <summary>
        /// The name of a question type in the user's language.
        /// </summary>
        public static string GetTypeName(QuestionType type, AppUser user)
        {
            // The resource key is a fixed prefix plus the enum name, so Hotspot looks up the key
            // ending in QuestionTypeHotspot; renaming a member needs a matching resource.
            return user.ResourceString("AdminQuestionGeneralSettings.QuestionType" + type.ToString());
        }
        public QuestionDifficulty Difficulty = QuestionDifficulty.Middle;
        /// <summary>
        /// Each instance draws a new id here. The copy constructor and FromXml overwrite it, so
        /// only New keeps a freshly drawn one.
        /// </summary>
        internal Guid _creationId = Guid.NewGuid();
        public Guid CreationId
        {
            get { return _creationId; }
            set { _creationId = value; }
        }
        public Guid MandatorId = Guid.Empty;
        public int Version = 0;
        public string NumberPrefix = "";
        public int NumberSuffix = 0;

        /// <summary>
        /// The question's number, its prefix followed by its suffix; empty while it has none.
        /// </summary>
        public string Number
        {
            // A suffix of 0 or below means no number. Prefix "Q-" with suffix 12 gives "Q-12".
            get { return NumberSuffix > 0 ? NumberPrefix + NumberSuffix : ""; }
        }
        public bool Locked;
        public int? LockedByUser;
        public DateTime? LockedTime;
        public bool LockedForPrinting;
        public bool PollOnly;
        public int? CreatedByUserId;
        public DateTime? Created;
        public int? ModifiedByUserId;
        public DateTime? Modified;
        public DateTime? Deleted;

        /// <summary>
        /// Points above which a rated answer counts as correct; 0 for none.
        /// </summary>
        public int RatingThreshold;

        /// <summary>
        /// The weight of the question in a ranking.
        /// </summary>
        public int RatingCoefficient = 1;

        public PlainMultilingualText Name = new PlainMultilingualText();
        public PlainMultilingualText Description = new PlainMultilingualText();

        /// <summary>
        /// The questions that must not be asked in the same test as this one.
        /// </summary>
        public List<Guid> ExcludingQuestions = new List<Guid>();

        /// <summary>
        /// The worked solution shown on request, or null.
        /// </summary>
        public RichElement Solution;

        private Question()
        {
        }

        protected Question(Question that) : base(that)
        {
            Type = that.Type;
            Difficulty = that.Difficulty;
            // CreationId is copied, so a clone keeps the source's id and not the new one drawn by
            // the field initializer.
            CreationId = that.CreationId;
            MandatorId = that.MandatorId;
            Version = that.Version;
            NumberPrefix = that.NumberPrefix;
            NumberSuffix = that.NumberSuffix;
            Locked = that.Locked;
            LockedByUser = that.LockedByUser;
            LockedTime = that.LockedTime;
            LockedForPrinting = that.LockedForPrinting;
            PollOnly = that.PollOnly;
            CreatedByUserId = that.CreatedByUserId;
            Created = that.Created;
            ModifiedByUserId = that.ModifiedByUserId;
            Modified = that.Modified;
            Deleted = that.Deleted;
            RatingThreshold = that.RatingThreshold;
            RatingCoefficient = that.RatingCoefficient;
            Name = (PlainMultilingualText)that.Name.Clone();
            Description = (PlainMultilingualText)that.Description.Clone();
            // A new list holding the same ids, so adding exclusions to the clone leaves the source
            // unchanged.
            ExcludingQuestions = new List<Guid>(that.ExcludingQuestions);
            Solution = that.Solution == null ? null : (RichElement)that.Solution.Clone();
            // Points every part in this copy's element list back at this copy.
            LinkParts();
        }

        public static Question New(QuestionType type)
        {
            return new Question() { Type = type };
        }

        public static Question NewFromXml(XmlReader reader, SerializeOptions options)
        {
            Question result = new Question();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The parts and sub-questions among the layoutable elements: the elements that take
        /// answers.
        /// </summary>
        public List<QuestionElement> QuestionElements
        {
            get
            {
                List<QuestionElement> result = new List<QuestionElement>();
                foreach (LayoutableElement element in LayoutableElements)
                {
                    // Other elements, such as texts and images, are left out. The order follows
                    // LayoutableElements.
                    if (element is QuestionPart || element is Question)
                    {
                        result.Add(element);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// The sub-question with the id, searched through nested questions; null if there is none.
        /// </summary>
        public Question GetSubQuestion(Guid id)
        {
            return GetChildElement(id) as Question;
        }

        /// <summary>
        /// The element with the id among this question's elements and those of its parts and
        /// nested questions; null if there is none.
        /// </summary>
        public QuestionElement GetChildElement(Guid id)
        {
            // This is a depth-first search with an explicit stack, seeded with the direct
            // elements; the question itself is never matched. The children of every visited
            // element are pushed, parts included, and the first element popped with the id is
            // returned.
            Stack<QuestionElement> stack = new Stack<QuestionElement>(LayoutableElements);
            while (stack.Count > 0)
            {
                QuestionElement element = stack.Pop();
                if (element.Id == id)
                {
                    return element;
                }
                foreach (LayoutableElement child in element.LayoutableElements)
                {
                    stack.Push(child);
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a part or a sub-question; a part is linked to this question.
        /// </summary>
        public void AddElement(LayoutableElement element)
        {
            LayoutableElements.Add(element);
            LinkParts();
        }

        private void LinkParts()
        {
            // Only direct parts are set; parts of nested questions stay linked to their own
            // question.
            foreach (LayoutableElement element in LayoutableElements)
            {
                if (element is QuestionPart)
                {
                    ((QuestionPart)element).Question = this;
                }
            }
        }

        public void Evaluate()
        {
            // Recursion into sub-questions means each call evaluates every part in the tree.
            foreach (QuestionElement element in QuestionElements)
            {
                if (element is QuestionPart)
                {
                    ((QuestionPart)element).Evaluate();
                }
                else
                {
                    ((Question)element).Evaluate();
                }
            }
        }

        /// <summary>
        /// Correct when every part and sub-question is (after Evaluate).
        /// </summary>
        public bool IsAnsweredCorrectly()
        {
            foreach (QuestionElement element in QuestionElements)
            {
                // The check stops at the first wrong element. A question without parts or
                // sub-questions counts as correct.
                bool correct = element is QuestionPart
                    ? ((QuestionPart)element).IsAnsweredCorrectly()
                    : ((Question)element).IsAnsweredCorrectly();
                if (!correct)
                {
                    return false;
                }
            }
            return true;
        }

        public int GetScoring()
        {
            int scoring = 0;
            foreach (QuestionElement element in QuestionElements)
            {
                // Scores add up over the whole tree. Two parts scoring 2 and 3 plus a sub-question
                // scoring 1 give 6.
                scoring += element is QuestionPart
                    ? ((QuestionPart)element).GetScoring()
                    : ((Question)element).GetScoring();
            }
            return scoring;
        }

        public int GetScoringMax()
        {
            int scoring = 0;
            foreach (QuestionElement element in QuestionElements)
            {
                // Each element's maximum is summed the same way GetScoring sums scores.
                scoring += element is QuestionPart
                    ? ((QuestionPart)element).GetScoringMax()
                    : ((Question)element).GetScoringMax();
            }
            return scoring;
        }

        /// <summary>
        /// The learner's answers by the id of the part that holds them.
        /// </summary>
        public Dictionary<Guid, List<Answer>> GetAnswers()
        {
            Dictionary<Guid, List<Answer>> result = new Dictionary<Guid, List<Answer>>();
            foreach (QuestionElement element in QuestionElements)
            {
                if (element is QuestionPart)
                {
                    // Parts without answers are left out. The dictionary holds the part's own
                    // list, not a copy, so changes to it reach the part. Sub-question answers are
                    // merged in under their part ids.
                    if (((QuestionPart)element).Answers.Count > 0)
                    {
                        result[element.Id] = ((QuestionPart)element).Answers;
                    }
                }
                else
                {
                    foreach (KeyValuePair<Guid, List<Answer>> answers in ((Question)element).GetAnswers())
                    {
                        result[answers.Key] = answers.Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Puts the answers into the parts with those ids; the other parts lose their answers.
        /// </summary>
        public void SetAnswers(Dictionary<Guid, List<Answer>> answers)
        {
            foreach (QuestionElement element in QuestionElements)
            {
                if (element is QuestionPart)
                {
                    QuestionPart part = (QuestionPart)element;
                    // Clearing first means that a null dictionary, or one without this part's id,
                    // leaves the part without answers. AddRange copies the entries, so the part
                    // does not share the caller's list.
                    part.Answers.Clear();
                    if (answers != null && answers.ContainsKey(part.Id))
                    {
                        part.Answers.AddRange(answers[part.Id]);
                    }
                }
                else
                {
                    ((Question)element).SetAnswers(answers);
                }
            }
        }

        public int GetAnswerCount()
        {
            int count = 0;
            // This counts single answers across all parts; parts with 2 and 1 answers give 3.
            foreach (List<Answer> answers in GetAnswers().Values)
            {
                count += answers.Count;
            }
            return count;
        }

        /// <summary>
        /// Answers by part id as XML; no answers give an empty string.
        /// </summary>
        public static string AnswersToXml(Dictionary<Guid, List<Answer>> answers)
        {
            // Null or empty input gives an empty string, which AnswersFromXml turns back into an
            // empty dictionary.
            if (answers == null || answers.Count == 0)
            {
                return string.Empty;
            }
            System.IO.StringWriter content = new System.IO.StringWriter();
            XmlTextWriter writer = new XmlTextWriter(content);
            writer.WriteStartElement("Answers");
            foreach (KeyValuePair<Guid, List<Answer>> part in answers)
            {
                writer.WriteStartElement("Part");
                writer.WriteAttributeString("id", part.Key.ToString());
                foreach (Answer answer in part.Value)
                {
                    // Each answer writes its own element inside Part, using the default options.
                    answer.ToXml(writer, SerializeOptions.Default);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Flush();
            return content.ToString();
        }

        /// <summary>
        /// Reads what AnswersToXml wrote; an empty text gives no answers.
        /// </summary>
        public static Dictionary<Guid, List<Answer>> AnswersFromXml(string xml)
        {
            Dictionary<Guid, List<Answer>> result = new Dictionary<Guid, List<Answer>>();
            if (string.IsNullOrEmpty(xml))
            {
                return result;
            }
            XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(xml));
            List<Answer> current = null;
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                if (reader.Name == "Part")
                {
                    current = new List<Answer>();
                    // Each Part start opens a new list keyed by its id; a repeated id replaces the
                    // earlier list.
                    result[new Guid(reader.GetAttribute("id"))] = current;
                }
                else if (reader.Name != "Answers" && current != null)
                {
                    // Other elements inside a Part, apart from the Answers root, are handed to
                    // AnswerFromXml as answers. Elements before any Part are ignored because
                    // current is still null.
                    current.Add(AnswerSpecification.AnswerFromXml(reader, SerializeOptions.Default));
                }
            }
            return result;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("Question.FromXml: Couldn't find root tag (Question), read " + reader.Name);
            }
            // Enum values parse by name, as ToXml writes them. These attributes have no default,
            // so a missing one makes its parse or Guid constructor throw.
            Type = (QuestionType)Enum.Parse(typeof(QuestionType), reader.GetAttribute("type"));
            Difficulty = (QuestionDifficulty)Enum.Parse(typeof(QuestionDifficulty), reader.GetAttribute("difficulty"));
            CreationId = new Guid(reader.GetAttribute("creationId"));
            MandatorId = new Guid(reader.GetAttribute("mandatorId"));
            Version = int.Parse(reader.GetAttribute("version"), SerializeOptions.s_SerializeCulture);
            NumberPrefix = reader.GetAttribute("numberPrefix") ?? "";
            NumberSuffix = int.Parse(reader.GetAttribute("numberSuffix"), SerializeOptions.s_SerializeCulture);
            // bool.Parse accepts the "True" and "False" that bool.ToString writes.
            Locked = bool.Parse(reader.GetAttribute("locked"));
            LockedForPrinting = bool.Parse(reader.GetAttribute("lockedForPrinting"));
            PollOnly = bool.Parse(reader.GetAttribute("pollOnly"));
            RatingThreshold = int.Parse(reader.GetAttribute("ratingThreshold"), SerializeOptions.s_SerializeCulture);
            string att = reader.GetAttribute("ratingCoefficient");
            // A missing coefficient reads as 1, the field default. The user ids and dates below
            // read as null when missing or empty, matching the empty strings ToXml writes for
            // null.
            RatingCoefficient = string.IsNullOrEmpty(att) ? 1 : int.Parse(att, SerializeOptions.s_SerializeCulture);
            att = reader.GetAttribute("createdByUserId");
            CreatedByUserId = string.IsNullOrEmpty(att) ? (int?)null : int.Parse(att, SerializeOptions.s_SerializeCulture);
            att = reader.GetAttribute("modifiedByUserId");
            ModifiedByUserId = string.IsNullOrEmpty(att) ? (int?)null : int.Parse(att, SerializeOptions.s_SerializeCulture);
            att = reader.GetAttribute("created");
            // Dates go through the serialize culture both ways, so they parse back in the form
            // ToXml wrote them.
            Created = string.IsNullOrEmpty(att) ? (DateTime?)null : DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
            att = reader.GetAttribute("modified");
            Modified = string.IsNullOrEmpty(att) ? (DateTime?)null : DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
            reader.Read();
            ReadChildren(reader, options, XML_TAG_ROOT, child =>
            {
                // An empty Name element keeps the current Name. Otherwise the first Read moves
                // from the wrapper to the inner element that NewFromXml expects.
                if (child.Name == XML_TAG_NAME && !child.IsEmptyElement)
                {
                    child.Read();
                    Name = PlainMultilingualText.NewFromXml(child, options);
                    child.Read();
                }
                else if (child.Name == XML_TAG_DESCRIPTION && !child.IsEmptyElement)
                {
                    child.Read();
                    Description = PlainMultilingualText.NewFromXml(child, options);
                    child.Read();
                }
                else if (child.Name == XML_TAG_EXCLUDING && !child.IsEmptyElement)
                {
                    child.Read();
                    // Every element inside the wrapper counts as an exclusion by its id attribute,
                    // whatever its name. The ids are added to the list already present.
                    while (!(child.Name == XML_TAG_EXCLUDING && child.NodeType == XmlNodeType.EndElement))
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            ExcludingQuestions.Add(new Guid(child.GetAttribute("id")));
                        }
                        child.Read();
                    }
                }
            });
            // Parts read by ReadChildren are linked back to this question.
            LinkParts();
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // LockedByUser, LockedTime and Deleted are not written, so they don't survive a round
            // trip through XML.
            writer.WriteAttributeString("type", Type.ToString());
            writer.WriteAttributeString("difficulty", Difficulty.ToString());
            writer.WriteAttributeString("creationId", CreationId.ToString());
            writer.WriteAttributeString("mandatorId", MandatorId.ToString());
            writer.WriteAttributeString("version", Version.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("numberPrefix", NumberPrefix ?? "");
            writer.WriteAttributeString("numberSuffix", NumberSuffix.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("locked", Locked.ToString());
            writer.WriteAttributeString("lockedForPrinting", LockedForPrinting.ToString());
            writer.WriteAttributeString("pollOnly", PollOnly.ToString());
            writer.WriteAttributeString("ratingThreshold", RatingThreshold.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("ratingCoefficient", RatingCoefficient.ToString(SerializeOptions.s_SerializeCulture));
            // Null ids and dates are written as empty attributes, which FromXml reads back as
            // null.
            writer.WriteAttributeString("createdByUserId", CreatedByUserId.HasValue ? CreatedByUserId.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString("modifiedByUserId", ModifiedByUserId.HasValue ? ModifiedByUserId.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString("created", Created.HasValue ? Created.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            writer.WriteAttributeString("modified", Modified.HasValue ? Modified.Value.ToString(SerializeOptions.s_SerializeCulture) : "");
            // Base children go first, then Name, Description and the exclusions; FromXml matches
            // these in the ReadChildren callback.
            WriteChildren(writer, options);
            writer.WriteStartElement(XML_TAG_NAME);
            Name.ToXml(writer, options);
            writer.WriteEndElement();
            writer.WriteStartElement(XML_TAG_DESCRIPTION);
            Description.ToXml(writer, options);
            writer.WriteEndElement();
            writer.WriteStartElement(XML_TAG_EXCLUDING);
            foreach (Guid id in ExcludingQuestions)
            {
                writer.WriteStartElement("ExcludingQuestion");
                writer.WriteAttributeString("id", id.ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new Question(this);
        }
    }
}
