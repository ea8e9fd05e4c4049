namespace Veldabex.BizObjects.Mail.PlaceholderFormatters
{
    /// <summary>
    /// Formats values into one placeholder's text for a recipient's language.
    /// </summary>
    public interface IPlaceholderFormatter
    {
        string FormatPlaceholderValue(int languageId, params object[] values);
    }
}
