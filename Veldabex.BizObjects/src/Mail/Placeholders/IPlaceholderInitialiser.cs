using System.Collections.Generic;

namespace Veldabex.BizObjects.Mail.Placeholders
{
    /// <summary>
    /// Puts the placeholder values of a mail context (name without braces, value) for a language.
    /// </summary>
    public interface IPlaceholderInitialiser<TContext>
    {
        void AddPlaceholders(TContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders);
    }
}
