using System;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// A news item announced by mail to one user.
    /// </summary>
    public interface INewsContext : ICoordinatedMailContext
    {
        string Headline { get; }
        string Title { get; }
        string Text { get; }
        string Author { get; }
        string FormattedDate { get; }
        DateTime ValidFrom { get; }
        Guid MessageId { get; }
        AffectedUser AffectedUser { get; }
        string UrlRoot { get; }
    }
}
