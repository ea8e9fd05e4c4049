using System;
using System.Collections.Generic;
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
            NP = 0,
            MandatorRoot = 1,
            QuestionTree = 2,
            TopicGroups = 3,
            DeletedQuestions = 4,
            ImportQuestions = 5,
            FlatQuestionCategory = 6
        }

        public Guid Id = Guid.NewGuid();
        public Guid CreationId = Guid.NewGuid();
        public Guid MandatorId = Guid.Empty;
        public Guid ParentId = Guid.Empty;
        public PlainMultilingualText Name = new PlainMultilingualText();
        public PlainMultilingualText ShortDescription;
        public PlainMultilingualText Description;
        public string InternalName = "";
        public QuestionCategorySpecialPurpose SpecialPurpose = QuestionCategorySpecialPurpose.NP;
        public int? CreatedByUserId;
        public int? ModifiedByUserId;
        public DateTime? Created;
        public DateTime? Modified;
        public bool HasChildren;
        public List<Guid> RealQuestionIds = new List<Guid>();
        public List<Guid> PollIds = new List<Guid>();

        private QuestionCategory _parent;
        private readonly List<QuestionCategory> _children = new List<QuestionCategory>();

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

        /// <summary>
        /// The kind of the category as it is stored.
        /// </summary>
        public static int GetQuestionCategoryType(QuestionCategory category)
        {
            return (int)category.CategoryType;
        }

        /// <summary>
        /// The questions filed under this category: the real ones, then the poll-only ones.
        /// </summary>
        public List<Guid> QuestionIds
        {
            get
            {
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
            List<Guid> ids = question.PollOnly ? PollIds : RealQuestionIds;
            if (!ids.Contains(question.Id))
            {
                ids.Add(question.Id);
            }
        }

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
            child.Parent = this;
            _children.Add(child);
            HasChildren = true;
        }

        public void RemoveChild(QuestionCategory child)
        {
            if (_children.Remove(child))
            {
                child._parent = null;
                HasChildren = _children.Count > 0;
            }
        }
    }
}
