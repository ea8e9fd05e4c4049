namespace Veldabex.BizObjects.Mail.Placeholders
{
    /// <summary>
    /// Fills the placeholders ("{name}") of a mail text.
    /// </summary>
    public interface IMessagePlaceholderCombiner
    {
        string Combine(string text, int languageId);
    }
}
