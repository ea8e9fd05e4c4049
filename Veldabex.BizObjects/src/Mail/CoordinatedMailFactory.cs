/*
 * Base for factories that turn a context of one type into a CoordinatedMailSender: GetMailSender
 * puts the context and the factory itself, as placeholder initialiser, into a
 * MessagePlaceholderCombiner, and subclasses supply the placeholders and optionally the context
 * and item ids the sender gets.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Makes the coordinated senders of one kind of context and knows that context's placeholders.
    /// </summary>
    public abstract class CoordinatedMailFactory<TContext> : IMailSenderFactory<TContext>, IPlaceholderInitialiser<TContext>
        where TContext : ICoordinatedMailContext
    {
        public CoordinatedMailSender GetMailSender(string codeKey, TContext context)
        {
            var combiner = new MessagePlaceholderCombiner<TContext>(context, this, new ActionExecutingUser());
            return new CoordinatedMailSender(codeKey, context, combiner, ContextIdOf(context), ItemIdOf(context));
        }

        /// <summary>
        /// Explicit interface member, so callers through IMailSenderFactory get the same sender
        /// typed as IMailSender.
        /// </summary>
        IMailSender IMailSenderFactory<TContext>.GetMailSender(string codeKey, TContext context)
        {
            return GetMailSender(codeKey, context);
        }

        public abstract void AddPlaceholders(TContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders);

        /// <summary>
        /// Both ids default to null; subclasses override to supply one, as DocumentMailFactory does
        /// for the item id.
        /// </summary>
        protected virtual Guid? ContextIdOf(TContext context) => null;

        protected virtual Guid? ItemIdOf(TContext context) => null;
    }
}
