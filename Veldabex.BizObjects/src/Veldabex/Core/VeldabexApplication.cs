namespace Veldabex.Core
{
    /// <summary>
    /// Names the web application shares with the links these libraries build.
    /// </summary>
    public static class VeldabexApplication
    {
        /// <summary>The query parameter that carries the page to return to.</summary>
        public const string PARAM_RETURN_URL = "ReturnUrl";
    }
}
