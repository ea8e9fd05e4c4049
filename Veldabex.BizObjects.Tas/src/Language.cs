namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Language ids (Windows locale ids) the test engine names.
    /// </summary>
    public static class Language
    {
        public const int GermanId = 1031;
    }
}
