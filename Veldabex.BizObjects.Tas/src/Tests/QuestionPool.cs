using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A node of a test's tree of question pools: the questions assigned to it directly
    /// (LocalQuestionIds, each with its assignment mode) and its sub-pools.
    /// </summary>
    [Serializable]
    public class QuestionPool
    {
        public enum AssignmentMode
        {
            Directly = 0,
            Randomly = 1,
            Locked = 2,
            Deleted = 3
        }

        public Guid Id = Guid.NewGuid();
        public QuestionPool Parent;
        public bool Locked;

        /// <summary>
        /// The category's questions left without an assignment of their own come in as randomly
        /// assigned (when the pool is loaded or rebuilt).
        /// </summary>
        public bool Assigned;
        public int? PercentageEasy;
        public int? PercentageMiddle;
        public int? PercentageHard;
        public Guid QuestionCategoryId = Guid.Empty;
        public int? UserMin;
        public int? UserMax;

        /// <summary>
        /// The difficulty of each question the pool's category offers.
        /// </summary>
        public Dictionary<Guid, Questions.Question.QuestionDifficulty> Difficulty = new Dictionary<Guid, Questions.Question.QuestionDifficulty>();

        private readonly List<Guid> _localQuestionIds = new List<Guid>();
        private readonly Dictionary<Guid, AssignmentMode> _questionAssignmentModes = new Dictionary<Guid, AssignmentMode>();
        private readonly List<QuestionPool> _questionPools = new List<QuestionPool>();

        private QuestionPool()
        {
        }

        public static QuestionPool New()
        {
            return new QuestionPool();
        }

        /// <summary>
        /// The most questions this pool itself gives to a test: UserMax, else UserMin (a weighted
        /// pool gives exactly that many), unlimited when neither is set.
        /// </summary>
        public int Max
        {
            get { return UserMax ?? UserMin ?? int.MaxValue; }
        }

        /// <summary>
        /// The most questions the pool and its sub-pools can give: all that can be asked.
        /// </summary>
        public int GetMaxMaxValue()
        {
            return GetQuestionCount();
        }

        /// <summary>
        /// The fewest questions the pool and its sub-pools give: the directly assigned ones,
        /// which are always asked.
        /// </summary>
        public int GetMinMinValue()
        {
            return Locked ? 0 : GetQuestionIdsByMode(AssignmentMode.Directly).Count;
        }

        public List<Guid> LocalQuestionIds
        {
            get { return _localQuestionIds; }
        }

        public Dictionary<Guid, AssignmentMode> QuestionAssigmentModes
        {
            get { return _questionAssignmentModes; }
        }

        public List<QuestionPool> QuestionPools
        {
            get { return _questionPools; }
        }

        public void AddChildPool(QuestionPool pool)
        {
            pool.Parent = this;
            _questionPools.Add(pool);
        }

        public void AddChildPoolAt(QuestionPool pool, int index)
        {
            pool.Parent = this;
            _questionPools.Insert(index, pool);
        }

        public void RemoveChild(QuestionPool pool)
        {
            if (_questionPools.Remove(pool))
            {
                pool.Parent = null;
            }
        }

        /// <summary>
        /// Assigns a question to this pool; assigning it again changes its mode.
        /// </summary>
        public void AddQuestionId(Guid questionId, AssignmentMode mode)
        {
            if (!_questionAssignmentModes.ContainsKey(questionId))
            {
                _localQuestionIds.Add(questionId);
            }
            _questionAssignmentModes[questionId] = mode;
        }

        /// <summary>
        /// The ids of the questions with that mode in this pool and its sub-pools.
        /// </summary>
        public List<Guid> GetQuestionIdsByMode(AssignmentMode mode)
        {
            List<Guid> result = new List<Guid>();
            foreach (Guid id in _localQuestionIds)
            {
                if (_questionAssignmentModes[id] == mode)
                {
                    result.Add(id);
                }
            }
            foreach (QuestionPool pool in _questionPools)
            {
                result.AddRange(pool.GetQuestionIdsByMode(mode));
            }
            return result;
        }

        /// <summary>
        /// The number of questions in this pool and its sub-pools that can be asked (neither
        /// locked nor deleted); a locked pool has none.
        /// </summary>
        public int GetQuestionCount()
        {
            if (Locked)
            {
                return 0;
            }
            int count = GetQuestionIdsByMode(AssignmentMode.Directly).Count + GetQuestionIdsByMode(AssignmentMode.Randomly).Count;
            return count;
        }

        /// <summary>
        /// The difficulty distribution of this pool in percent; all 0 when none is set.
        /// </summary>
        public Dictionary<Questions.Question.QuestionDifficulty, int> GetDifficultyDistribution()
        {
            return new Dictionary<Questions.Question.QuestionDifficulty, int>
            {
                { Questions.Question.QuestionDifficulty.Easy, PercentageEasy ?? 0 },
                { Questions.Question.QuestionDifficulty.Middle, PercentageMiddle ?? 0 },
                { Questions.Question.QuestionDifficulty.Hard, PercentageHard ?? 0 }
            };
        }

        /// <summary>
        /// Drops the questions no longer filed under the pool's category (a pool of a category
        /// outside the tree stays as it is); an Assigned pool takes the category's other questions
        /// in randomly. The same for the sub-pools; true when a pool changed.
        /// </summary>
        public bool Rebuild(Dictionary<Guid, Categories.QuestionCategory> categories)
        {
            bool changed = false;
            Categories.QuestionCategory category;
            if (QuestionCategoryId != Guid.Empty && categories.TryGetValue(QuestionCategoryId, out category))
            {
                List<Guid> filed = category.QuestionIds;
                foreach (Guid id in new List<Guid>(_localQuestionIds))
                {
                    if (!filed.Contains(id))
                    {
                        _localQuestionIds.Remove(id);
                        _questionAssignmentModes.Remove(id);
                        Difficulty.Remove(id);
                        changed = true;
                    }
                }
                if (Assigned)
                {
                    foreach (Guid id in filed)
                    {
                        if (!_questionAssignmentModes.ContainsKey(id))
                        {
                            AddQuestionId(id, AssignmentMode.Randomly);
                            changed = true;
                        }
                    }
                }
            }
            foreach (QuestionPool pool in _questionPools)
            {
                if (pool.Rebuild(categories))
                {
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Puts the questions of this pool (not of its sub-pools) under the ids the mapping gives
        /// them, keeping their places and modes; a question the mapping lacks is dropped and
        /// reported.
        /// </summary>
        public List<string> MapQuestionIdsToDbIds(Dictionary<Guid, Guid> mapping)
        {
            List<string> notFound = new List<string>();
            List<Guid> ids = new List<Guid>(_localQuestionIds);
            Dictionary<Guid, AssignmentMode> modes = new Dictionary<Guid, AssignmentMode>(_questionAssignmentModes);
            _localQuestionIds.Clear();
            _questionAssignmentModes.Clear();
            foreach (Guid id in ids)
            {
                if (mapping.ContainsKey(id))
                {
                    AddQuestionId(mapping[id], modes[id]);
                }
                else
                {
                    notFound.Add(string.Format("Missing question id={0}", id));
                }
            }
            return notFound;
        }
    }
}
