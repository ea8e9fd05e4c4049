/*
 * Models one node of a question category tree: texts, two lists of question ids (real and
 * poll-only), and links to a parent and loaded children. NewFromXml picks the subclass from the
 * element name, reads the attributes, then walks each container element and passes its inner
 * elements to ReadChild. ReadChild calls NewFromXml again for children and subject groups, so a
 * whole subtree is read in one call. AddChild keeps Parent, ParentId and HasChildren in step. The
 * recursive queries walk only the children held in memory, depth-first and in list order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// A category of the question bank tree: its names and descriptions, its children and the
    /// questions filed under it.
    /// </summary>
    [Serializable]
    public class QuestionCategory
    {
        /// <summary>
        /// The categories the system keeps for itself; stored as an int.
        /// </summary>
        public enum QuestionCategorySpecialPurpose
        {
            /// <summary>
            /// Enum.Parse in NewFromXml accepts either the member name or its number, and the
            /// number is what gets stored, so changing these values changes the meaning of
            /// categories already saved.
            /// </summary>
            NP = 0,
            MandatorRoot = 1,
            QuestionTree = 2,
            TopicGroups = 3,
            DeletedQuestions = 4,
            ImportQuestions = 5,
            FlatQuestionCategory = 6
        }

        /// <summary>
        /// A fresh id for each new instance; NewFromXml overwrites it with the stored one.
        /// </summary>
        public Guid Id = Guid.NewGuid();
        /// <summary>
        /// Internal so NewFromXml can set it directly; the CreationId setter and SetCreationId
        /// write the same field.
        /// </summary>
        internal Guid _creationId = Guid.NewGuid();
        public Guid CreationId
        {
            get { return _creationId; }
            set { _creationId = value; }
        }
        /// <summary>
        /// Guid.Empty when the XML has no mandatorId attribute.
        /// </summary>
        public Guid MandatorId = Guid.Empty;
        public Guid ParentId = Guid.Empty;
        public PlainMultilingualText Name = new PlainMultilingualText();
        /// <summary>
        /// ShortDescription and Description stay null unless their containers are read, unlike
        /// Name, which starts as an empty text.
        /// </summary>
        public PlainMultilingualText ShortDescription;
        public PlainMultilingualText Description;
        public string InternalName = "";
        public QuestionCategorySpecialPurpose SpecialPurpose = QuestionCategorySpecialPurpose.NP;
        public int? CreatedByUserId;
        public int? ModifiedByUserId;
        public DateTime? Created;
        public DateTime? Modified;
        /// <summary>
        /// Set by AddChild and recomputed by RemoveChild; as a public field it can also be assigned
        /// directly, so it need not match Children.Count.
        /// </summary>
        public bool HasChildren;
        /// <summary>
        /// AddQuestion puts non-poll questions here and poll-only ones in PollIds; QuestionIds and
        /// the lookups check both lists.
        /// </summary>
        public List<Guid> RealQuestionIds = new List<Guid>();
        public List<Guid> PollIds = new List<Guid>();

        private QuestionCategory _parent;
        private List<QuestionCategory> _children = new List<QuestionCategory>();

        /// <summary>
        /// Subclasses have private constructors and their own New factories; this one is protected
        /// so they can derive from it.
        /// </summary>
        protected QuestionCategory()
        {
        }

        public static QuestionCategory New()
        {
            return new QuestionCategory();
        }

        public static QuestionCategory New(Guid creationId)
        {
            return new QuestionCategory() { CreationId = creationId };
        }

        public void SetCreationId(Guid creationId)
        {
            _creationId = creationId;
        }

        /// <summary>
        /// A copy with its own question lists and copies of the children.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone shares the Name and description objects and the _parent reference
            // with the original; only the lists below are replaced.
            QuestionCategory result = (QuestionCategory)MemberwiseClone();
            result.RealQuestionIds = new List<Guid>(RealQuestionIds);
            result.PollIds = new List<Guid>(PollIds);
            // Without a fresh list, AddChild would append the cloned children to the original's
            // own list.
            result._children = new List<QuestionCategory>();
            foreach (QuestionCategory child in _children)
            {
                // AddChild points each cloned child at the clone. The clone keeps the original's
                // Id, so the children's ParentId values do not change.
                result.AddChild((QuestionCategory)child.Clone());
            }
            return result;
        }

        /// <summary>
        /// Reads a category of the kind its element names (QuestionCategory,
        /// QuestionCategorySeminar, QuestionCategoryTopic, QuestionCategoryLearningTarget) with its
        /// texts, questions and children; leaves the reader on its end tag (or on it when it is
        /// empty).
        /// </summary>
        public static QuestionCategory NewFromXml(XmlReader reader, SerializeOptions options)
        {
            // Skips whitespace and other non-content nodes, so reader.Name is the element that
            // decides the kind.
            reader.MoveToContent();
            string tag = reader.Name;
            QuestionCategory result;
            // The subclasses are created with an empty creation id, which is overwritten from the
            // creationId attribute below.
            switch (tag)
            {
                case "QuestionCategory":
                    result = new QuestionCategory();
                    break;
                case "QuestionCategorySeminar":
                    QuestionCategorySeminar seminar = QuestionCategorySeminar.New(Guid.Empty);
                    // Only the exact text "True" sets the lock; "true" or a missing attribute
                    // leaves it false.
                    seminar.LockedForTests = reader.GetAttribute("lockedForTests") == "True";
                    seminar.CatalogName = reader.GetAttribute("catalogName") ?? string.Empty;
                    result = seminar;
                    break;
                case "QuestionCategoryTopic":
                    result = QuestionCategoryTopic.New(Guid.Empty);
                    break;
                case "QuestionCategoryLearningTarget":
                    QuestionCategoryLearningTarget target = QuestionCategoryLearningTarget.New(Guid.Empty);
                    string weighting = reader.GetAttribute("weighting");
                    // Parsed with the serialization culture; a value that is not a number throws a
                    // FormatException.
                    target.Weighting = string.IsNullOrEmpty(weighting) ? (int?)null : int.Parse(weighting, SerializeOptions.s_SerializeCulture);
                    result = target;
                    break;
                default:
                    throw new ArgumentException("QuestionCategory.FromXml: Couldn't find root tag (QuestionCategory), read " + tag);
            }
            // id and creationId must be present: new Guid with a null string throws.
            result.Id = new Guid(reader.GetAttribute("id"));
            result._creationId = new Guid(reader.GetAttribute("creationId"));
            string att = reader.GetAttribute("mandatorId");
            result.MandatorId = string.IsNullOrEmpty(att) ? Guid.Empty : new Guid(att);
            result.InternalName = reader.GetAttribute("internalName") ?? "";
            att = reader.GetAttribute("specialPurpose");
            if (!string.IsNullOrEmpty(att))
            {
                // A name or number outside the enum throws an ArgumentException; a missing
                // attribute keeps NP.
                result.SpecialPurpose = (QuestionCategorySpecialPurpose)Enum.Parse(typeof(QuestionCategorySpecialPurpose), att);
            }
            result.CreatedByUserId = ReadInt(reader.GetAttribute("createdByUserId"));
            result.ModifiedByUserId = ReadInt(reader.GetAttribute("modifiedByUserId"));
            result.Created = ReadDate(reader.GetAttribute("created"));
            result.Modified = ReadDate(reader.GetAttribute("modified"));
            // An empty element has no content or end tag, so the reader is left on it.
            if (reader.IsEmptyElement)
            {
                return result;
            }
            // Content is read at two levels: container elements such as Name or Children, and item
            // elements inside them. For example, a QuestionIds container holding one item with
            // poll="True" adds that item's id to PollIds.
            reader.Read();
            while (!(reader.Name == tag && reader.NodeType == XmlNodeType.EndElement))
            {
                // Empty containers hold nothing and are stepped over by the Read below.
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    string name = reader.Name;
                    reader.Read();
                    while (!(reader.Name == name && reader.NodeType == XmlNodeType.EndElement))
                    {
                        // Text and whitespace inside a container are skipped. A nested NewFromXml
                        // leaves the reader on its own end tag, and the Read below moves past it
                        // before the loop tests the name again.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            result.ReadChild(name, reader, options);
                        }
                        reader.Read();
                    }
                }
                reader.Read();
            }
            return result;
        }

        /// <summary>
        /// Dispatches on the enclosing container's name; items in any other container are ignored.
        /// </summary>
        private void ReadChild(string container, XmlReader reader, SerializeOptions options)
        {
            switch (container)
            {
                case "Name":
                    Name = PlainMultilingualText.NewFromXml(reader, options);
                    break;
                case "ShortDescription":
                    ShortDescription = PlainMultilingualText.NewFromXml(reader, options);
                    break;
                case "Description":
                    Description = PlainMultilingualText.NewFromXml(reader, options);
                    break;
                case "QuestionIds":
                    // Only poll="True" files the id among the polls.
                    List<Guid> ids = reader.GetAttribute("poll") == "True" ? PollIds : RealQuestionIds;
                    ids.Add(new Guid(reader.GetAttribute("id")));
                    break;
                // Valid only when this object is a topic; under any other kind of element the cast
                // throws an InvalidCastException.
                case "SubjectGroup":
                    ((QuestionCategoryTopic)this).SubjectGroup = NewFromXml(reader, options);
                    break;
                // Valid only under a learning target; AddNewRecommendation drops a repeated WBT
                // and SCO pair.
                case "LearningRecommendations":
                    ((QuestionCategoryLearningTarget)this).AddNewRecommendation(new Guid(reader.GetAttribute("wbtId")), reader.GetAttribute("scoId"));
                    break;
                case "Children":
                    // The child read here becomes this category's child, so its Parent and
                    // ParentId point back here.
                    AddChild(NewFromXml(reader, options));
                    break;
            }
        }

        /// <summary>
        /// A missing or empty attribute gives null rather than 0.
        /// </summary>
        private static int? ReadInt(string value)
        {
            return string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value, SerializeOptions.s_SerializeCulture);
        }

        private static DateTime? ReadDate(string value)
        {
            return string.IsNullOrEmpty(value) ? (DateTime?)null : DateTime.Parse(value, SerializeOptions.s_SerializeCulture);
        }

        /// <summary>
        /// The kind of the category as it is stored.
        /// </summary>
        public static int GetQuestionCategoryType(QuestionCategory category)
        {
            // Reads the virtual CategoryType; a topic, for example, gives 2.
            return (int)category.CategoryType;
        }

        /// <summary>
        /// The questions filed under this category: the real ones, then the poll-only ones.
        /// </summary>
        public List<Guid> QuestionIds
        {
            get
            {
                // A new list on each call, so adding to the result does not file a question.
                List<Guid> ids = new List<Guid>(RealQuestionIds);
                ids.AddRange(PollIds);
                return ids;
            }
        }

        /// <summary>
        /// Files the question under this category, a poll-only question among the polls.
        /// </summary>
        public void AddQuestion(Question question)
        {
            // Duplicates are checked only within the chosen list; a question whose PollOnly flag
            // changes between calls can end up in both lists.
            List<Guid> ids = question.PollOnly ? PollIds : RealQuestionIds;
            if (!ids.Contains(question.Id))
            {
                ids.Add(question.Id);
            }
        }

        /// <summary>
        /// Takes the question out of this category.
        /// </summary>
        public void RemoveQuestionId(Guid questionId)
        {
            // Removes the id from both lists, so the caller need not know which list holds it.
            RealQuestionIds.Remove(questionId);
            PollIds.Remove(questionId);
        }

        /// <summary>
        /// The number of categories from this one down.
        /// </summary>
        public int QuestionCategoryCountRecursively()
        {
            // Starts at 1 for this category: a root with two childless children gives 3.
            int count = 1;
            foreach (QuestionCategory child in _children)
            {
                count += child.QuestionCategoryCountRecursively();
            }
            return count;
        }

        /// <summary>
        /// Adds the creation ids of this category and those below it.
        /// </summary>
        public void CategoryCreationIds(ref List<Guid> creationIds)
        {
            // Preorder: this category's id is added before those of its descendants.
            creationIds.Add(CreationId);
            foreach (QuestionCategory child in _children)
            {
                child.CategoryCreationIds(ref creationIds);
            }
        }

        /// <summary>
        /// Counts the real questions of this category and of every loaded descendant; poll-only
        /// questions are not counted.
        /// </summary>
        public int RealQuestionCountRecursively()
        {
            int count = RealQuestionIds.Count;
            foreach (QuestionCategory child in _children)
            {
                count += child.RealQuestionCountRecursively();
            }
            return count;
        }

        /// <summary>
        /// The category (this one or, with recursive, one below) the question is filed under;
        /// null when there is none.
        /// </summary>
        public QuestionCategory ContainsQuestionId(Guid questionId, bool recursive)
        {
            // This category is checked first, then the children depth-first; the first match is
            // returned.
            if (RealQuestionIds.Contains(questionId) || PollIds.Contains(questionId))
            {
                return this;
            }
            if (recursive)
            {
                foreach (QuestionCategory child in _children)
                {
                    QuestionCategory found = child.ContainsQuestionId(questionId, true);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The categories from this one down to the one the question is filed under; empty when
        /// it is filed nowhere below.
        /// </summary>
        public List<QuestionCategory> GetPathToQuestion(Guid questionId)
        {
            List<QuestionCategory> path = new List<QuestionCategory>();
            // For example, if the question is filed under B, whose parent is A, whose parent is
            // this root, the result is [root, A, B].
            if (RealQuestionIds.Contains(questionId) || PollIds.Contains(questionId))
            {
                path.Add(this);
                return path;
            }
            foreach (QuestionCategory child in _children)
            {
                List<QuestionCategory> below = child.GetPathToQuestion(questionId);
                if (below.Count > 0)
                {
                    path.Add(this);
                    path.AddRange(below);
                    return path;
                }
            }
            return path;
        }

        /// <summary>
        /// Overridden by each subclass; a plain category is Basic.
        /// </summary>
        public virtual QuestionCategoryTypes CategoryType
        {
            get { return QuestionCategoryTypes.Basic; }
        }

        /// <summary>
        /// The parent when it is loaded with this category; ParentId holds it otherwise.
        /// </summary>
        public QuestionCategory Parent
        {
            get { return _parent; }
            // Setting null clears only the reference and leaves ParentId as it was.
            set
            {
                _parent = value;
                if (value != null)
                {
                    ParentId = value.Id;
                }
            }
        }

        public List<QuestionCategory> Children
        {
            get { return _children; }
        }

        public void AddChild(QuestionCategory child)
        {
            // The child is not taken out of a former parent's Children, and adding the same child
            // twice lists it twice.
            child.Parent = this;
            _children.Add(child);
            HasChildren = true;
        }

        public void RemoveChild(QuestionCategory child)
        {
            // Remove returns false when the category is not a child, and then nothing changes.
            if (_children.Remove(child))
            {
                // Clears the field rather than the property, so ParentId still holds this
                // category's id.
                child._parent = null;
                HasChildren = _children.Count > 0;
            }
        }
    }
}
