using System;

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
    }
}
