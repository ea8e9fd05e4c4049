/*
 * Fills the document mail placeholders from a DocumentMailContext and gives the sender the
 * document id as its item id.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Document notifications, sent to the document's notification addresses: {document},
    /// {firstname}, {lastname}, {login}.
    /// </summary>
    public class DocumentMailFactory : CoordinatedMailFactory<DocumentMailContext>
    {
        public override void AddPlaceholders(DocumentMailContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            placeholders["document"] = context.DocumentTitle;
            // Read null-conditionally, though DocumentMailContext's constructor already needs a
            // non-null user.
            placeholders["firstname"] = context.ExecutingUser?.Firstname;
            placeholders["lastname"] = context.ExecutingUser?.Lastname;
            placeholders["login"] = context.ExecutingUser?.Logon;
        }

        /// <summary>
        /// Reaches CoordinatedMailSender as trainingID, the item whose recipient sources apply; the
        /// context id stays null.
        /// </summary>
        protected override Guid? ItemIdOf(DocumentMailContext context) => context.DocumentId;
    }
}
