namespace Veldabex.BizObjects.Tas
{
    public partial class PrintAnswerPatternRendering
    {
        /// <summary>
        /// The modes a test's print makes the pattern in: the blank answer sheet or the key.
        /// </summary>
        public static class AnswerPatternMode
        {
            public const int Default = MODE_ANSWER_PATTERN;
            public const int Evaluation = MODE_EVALUATION_PATTERN;
        }
    }
}
