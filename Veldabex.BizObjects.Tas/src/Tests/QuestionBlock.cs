using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A block of a test part: the questions of one topic, drawn from its base pool.
    /// </summary>
    [Serializable]
    public class QuestionBlock
    {
        public Guid Id = Guid.NewGuid();
        public Guid TopicId = Guid.Empty;
        public QuestionPool BasePool;

        private QuestionBlock()
        {
        }

        public static QuestionBlock New()
        {
            return new QuestionBlock();
        }

        /// <summary>
        /// The number of questions the block asks: the base pool's maximum, at most every
        /// question it can ask.
        /// </summary>
        public int GetQuestionCount()
        {
            if (BasePool == null)
            {
                return 0;
            }
            return Math.Min(BasePool.Max, BasePool.GetMaxMaxValue());
        }

        /// <summary>
        /// The questions a session of the mode asks from this block, chosen by the mode's selector
        /// from the base pool and ordered as given; the chosen ids are added to excluded where
        /// that list is given. With cloneQuestions each session question holds its own copy.
        /// </summary>
        public List<TestSessionQuestion> GetSessionQuestions(List<Guid> excluded, DataLayer dl, bool cloneQuestions, Guid mandatorId, TestSession.TestSessionMode mode, Test.MixQuestionsMode ordering)
        {
            List<TestSessionQuestion> result = new List<TestSessionQuestion>();
            if (BasePool == null)
            {
                return result;
            }
            QuestionSelector selector = QuestionSelector.New(mode, BasePool, dl, mandatorId, ordering);
            if (selector == null)
            {
                return result;
            }
            foreach (Guid id in selector.SelectQuestions(GetQuestionCount(), BasePool.GetDifficultyDistribution(), excluded))
            {
                Question question = dl.GetQuestion(id, SerializeOptions.Default);
                if (question == null)
                {
                    continue;
                }
                TestSessionQuestion tsq = TestSessionQuestion.New(cloneQuestions ? (Question)question.Clone() : question);
                tsq.TopicId = TopicId;
                result.Add(tsq);
            }
            return result;
        }
    }
}
