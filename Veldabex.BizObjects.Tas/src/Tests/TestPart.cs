using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A part of a test: its question blocks, its time limit and the pause after it.
    /// </summary>
    [Serializable]
    public class TestPart
    {
        public Guid Id = Guid.NewGuid();

        /// <summary>
        /// Seconds; null for no limit.
        /// </summary>
        public int? TimeLimit;
        public bool HasPause;
        public int? PauseTimeLimit;
        public bool PauseIsSkipable = true;
        public List<QuestionBlock> QuestionBlocks = new List<QuestionBlock>();

        private TestPart()
        {
        }

        public static TestPart New()
        {
            return new TestPart();
        }

        public int GetQuestionCount()
        {
            int count = 0;
            foreach (QuestionBlock block in QuestionBlocks)
            {
                count += block.GetQuestionCount();
            }
            return count;
        }
    }
}
