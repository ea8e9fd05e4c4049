namespace Veldabex.BizObjects.Mail.PlaceholderFormatters
{
    /// <summary>
    /// The formatters of placeholder values that PlaceholderFormatterFactory makes.
    /// </summary>
    public enum MailPlaceholderFormatterTypes
    {
        DateRangePlaceholderFormatter
    }
}
