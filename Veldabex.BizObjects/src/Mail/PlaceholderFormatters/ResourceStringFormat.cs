namespace Veldabex.BizObjects.Mail.PlaceholderFormatters
{
    /// <summary>
    /// A resource text with the arguments put in (Mandator.ResourceStringFormat).
    /// </summary>
    public delegate string ResourceStringFormat(string key, params object[] args);
}
