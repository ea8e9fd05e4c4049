/*
 * Gives each training-action mail a TrainingMail sender. It loads the context's mandator, picks
 * the language and sends the template through TemplateMail with bracket placeholders such as
 * "[TrainingTitle]" replaced. The class also fills "{name}" placeholders for coordinated mails.
 * The two sets take names from different places: AddPlaceholders uses AffectedUserDetails, while
 * Fill uses the recipient.
 */
using System.Collections.Generic;
using System.Net.Mail;
using log4net;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.TrainingActions;

using Veldabex.Core;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Hands out the senders of the mails about a training action: each sends the mandator's
    /// template of a code key, in the recipient's language, with the training's data put in.
    /// </summary>
    public class TrainingMailFactory : IMailSenderFactory<ITrainingActionContext>, IPlaceholderInitialiser<ITrainingActionContext>
    {
        /// <summary>
        /// The training's data, the action's reason and expectations and the affected user's name,
        /// for the "{name}" placeholders of a coordinated mail.
        /// </summary>
        public void AddPlaceholders(ITrainingActionContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            var training = context.TrainingData;
            placeholders["trainingTitle"] = training?.Title;
            // Dates are written in the "g" format of the current thread's culture; languageId does
            // not change them.
            placeholders["startDate"] = training?.StartDate?.ToString("g");
            placeholders["endDate"] = training?.EndDate?.ToString("g");
            placeholders["location"] = training?.Location;
            placeholders["reason"] = context.Reason;
            placeholders["expectations"] = context.Expectations;
            placeholders["firstname"] = context.AffectedUserDetails?.FirstName;
            placeholders["lastname"] = context.AffectedUserDetails?.LastName;
        }

        public IMailSender GetMailSender(string codeKey, ITrainingActionContext context)
        {
            // Each call makes a new sender that holds only the code key and the context.
            return new TrainingMail(codeKey, context);
        }

        private sealed class TrainingMail : IMailSender
        {
            private static readonly ILog log = LogManager.GetLogger(typeof(TrainingMail));

            private readonly string _codeKey;
            private readonly ITrainingActionContext _context;

            public TrainingMail(string codeKey, ITrainingActionContext context)
            {
                _codeKey = codeKey;
                _context = context;
            }

            public Result<bool> SendEmail(MailRecipient recipient, LinkedResource logo = null, int? userId = null, string contentType = null, string attachment = null, IAttachmentGenerator attachmentGenerator = null)
            {
                // A missing context or address is logged and gives Ok(false) instead of an
                // exception.
                if (_context == null || recipient == null || string.IsNullOrWhiteSpace(recipient.Email))
                {
                    log.WarnFormat("Mail '{0}' has no training context or no recipient address", _codeKey);
                    return Result.Ok(false, "no recipient address");
                }

                // The mandator is loaded from the context's MandatorId each time a mail is sent.
                Mandator mandator = BOMandator.GetMandator(_context.MandatorId);
                // Only a LanguageId of exactly 0 falls back to the mandator's default language;
                // any other value is passed on.
                return TemplateMail.Send(mandator, _codeKey, recipient.LanguageId != 0 ? recipient.LanguageId : mandator.DefaultLanguageId, recipient, text => Fill(text, recipient));
            }

            private string Fill(string text, MailRecipient recipient)
            {
                var training = _context.TrainingData;
                // Replacements are case-sensitive and applied in order; a null value becomes
                // empty, so without training data "[Location]" simply disappears.
                return text
                    .Replace("[TrainingTitle]", training?.Title ?? string.Empty)
                    .Replace("[StartDate]", training?.StartDate?.ToString("g") ?? string.Empty)
                    .Replace("[EndDate]", training?.EndDate?.ToString("g") ?? string.Empty)
                    .Replace("[Location]", training?.Location ?? string.Empty)
                    .Replace("[FirstName]", recipient.FirstName ?? string.Empty)
                    .Replace("[LastName]", recipient.LastName ?? string.Empty)
                    .Replace("[Reason]", _context.Reason ?? string.Empty)
                    .Replace("[Expectations]", _context.Expectations ?? string.Empty);
            }
        }
    }
}
