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
        /// <summary>The context the placeholders are taken from.</summary>
        public readonly TContext _baseContext;
        private readonly HashSet<string> _forcedPlaceholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly IPlaceholderInitialiser<TContext> _initialiser;
        private readonly IActionExecutingUser _executingUser;

        public MessagePlaceholderCombiner(TContext context, IPlaceholderInitialiser<TContext> initialiser, IActionExecutingUser executingUser)
        {
            _baseContext = context;
            _initialiser = initialiser;
            _executingUser = executingUser;
        }

        public Dictionary<string, string> GetPlaceholders(int languageId)
        {
            var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _initialiser.AddPlaceholders(_baseContext, _executingUser.ActionMandator(_baseContext.MandatorId), languageId, placeholders);
            foreach (string name in _forcedPlaceholders)
            {
                if (!placeholders.ContainsKey(name))
                    placeholders[name] = string.Empty;
            }
            return placeholders;
        }

        /// <summary>
        /// Makes the placeholder be replaced in the text even where the context gives it no value.
        /// </summary>
        public void ForcePlaceholder(string name)
        {
            _forcedPlaceholders.Add(name);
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
