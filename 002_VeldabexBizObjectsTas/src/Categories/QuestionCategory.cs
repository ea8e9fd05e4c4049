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

        public static QuestionCategory New(Guid creationId)
        {
            return new QuestionCategory() { CreationId = creationId };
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
