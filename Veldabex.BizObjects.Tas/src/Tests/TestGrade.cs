using System;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A grade of a test: the percentage band it covers and its name.
    /// </summary>
    [Serializable]
    public class TestGrade
    {
        public int LowerThreshold;
        public int UpperThreshold;
        public PlainMultilingualText Name;

        private TestGrade()
        {
        }

        public static TestGrade New(int lowerThreshold, int upperThreshold, PlainMultilingualText name)
        {
            return new TestGrade() { LowerThreshold = lowerThreshold, UpperThreshold = upperThreshold, Name = name };
        }

        /// <summary>
        /// True when the percentage lies in the band, both thresholds included.
        /// </summary>
        public bool Contains(double percentage)
        {
            return percentage >= LowerThreshold && percentage <= UpperThreshold;
        }
    }
}
