using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using log4net;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Hands out the senders of the mails about a training action: each sends the mandator's
    /// template of a code key, in the recipient's language, with the training's data put in.
    /// </summary>
    public class TrainingMailFactory : IMailSenderFactory<ITrainingActionContext>
    {
        public IMailSender GetMailSender(string codeKey, ITrainingActionContext context)
        {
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

            public void SendEmail(MailRecipient recipient, LinkedResource logo = null, int? userId = null, string contentType = null, string attachment = null, IAttachmentGenerator attachmentGenerator = null)
            {
                if (_context == null || recipient == null || string.IsNullOrWhiteSpace(recipient.Email))
                {
                    log.WarnFormat("Mail '{0}' has no training context or no recipient address", _codeKey);
                    return;
                }

                Mandator mandator = BOMandator.GetMandator(_context.MandatorId);
                DataRow template;
                using (var db = new DbAccess())
                {
                    DataSet ds = db.GetDataSetRows("sp_GetMailTemplateText", new List<SqlParameter>
                    {
                        new SqlParameter("@mandator_id", mandator.Id),
                        new SqlParameter("@codekey", _codeKey),
                        new SqlParameter("@language_id", recipient.LanguageId != 0 ? recipient.LanguageId : mandator.DefaultLanguageId)
                    });
                    template = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Rows.Cast<DataRow>().FirstOrDefault() : null;
                }

                if (template == null || !WELRODOR.Utils.CommonHelper.GetBool(template["activated"], false))
                {
                    log.InfoFormat("Mail template '{0}' is missing or not activated", _codeKey);
                    return;
                }

                var mail = new AddressedMail();
                mail.To.Add(new MailAddress(recipient.Email));
                Mailer.Send(mandator, mail, Fill(template["subject"].ToString(), recipient), Fill(template["body"].ToString(), recipient));
            }

            private string Fill(string text, MailRecipient recipient)
            {
                var training = _context.TrainingData;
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
