using System;
using System.Collections.Generic;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail.Placeholders
{
    /// <summary>
    /// Fills a mail text with the placeholders that the initialiser gives for the context; the
    /// context's mandator is the one the executing user acts in. Names match regardless of case; a
    /// placeholder without a value is left as it is.
    /// </summary>
    public class MessagePlaceholderCombiner<TContext> : IMessagePlaceholderCombiner where TContext : ICoordinatedMailContext
    {
        private readonly TContext _context;
        private readonly IPlaceholderInitialiser<TContext> _initialiser;
        private readonly IActionExecutingUser _executingUser;

        public MessagePlaceholderCombiner(TContext context, IPlaceholderInitialiser<TContext> initialiser, IActionExecutingUser executingUser)
        {
            _context = context;
            _initialiser = initialiser;
            _executingUser = executingUser;
        }

        public Dictionary<string, string> GetPlaceholders(int languageId)
        {
            var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _initialiser.AddPlaceholders(_context, _executingUser.ActionMandator(_context.MandatorId), languageId, placeholders);
            return placeholders;
        }

        public string Combine(string text, int languageId)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            foreach (var placeholder in GetPlaceholders(languageId))
            {
                int start;
                string token = "{" + placeholder.Key + "}";
                while ((start = text.IndexOf(token, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    text = text.Substring(0, start) + (placeholder.Value ?? string.Empty) + text.Substring(start + token.Length);
                }
            }
            return text;
        }
    }
}
