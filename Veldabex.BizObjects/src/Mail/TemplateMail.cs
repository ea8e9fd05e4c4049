/*
 * Reads the template row for a mandator, code key and language through sp_GetMailTemplateText and
 * goes no further unless its activated flag is true. It then sends the template's subject and
 * body, each passed through the caller's fill function, and returns whether Mailer.Send sent the
 * mail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using log4net;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Sends the mandator's mail template of a code key in a language to one recipient, with the
    /// subject and body passed through the caller's placeholder filling.
    /// </summary>
    internal static class TemplateMail
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TemplateMail));

        public static Result<bool> Send(Mandator mandator, string codeKey, int languageId, MailRecipient recipient, Func<string, string> fill)
        {
            DataRow template;
            using (var db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetMailTemplateText", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandator.Id),
                    new SqlParameter("@codekey", codeKey),
                    new SqlParameter("@language_id", languageId)
                });
                // Only the first row is used; a missing dataset, table or row leaves the template
                // null.
                template = ds != null && ds.Tables.Count > 0 ? ds.Tables[0].Rows.Cast<DataRow>().FirstOrDefault() : null;
            }

            // Both a missing template and an inactive one give Ok(false) with a reason rather than
            // an error.
            if (template == null || !WELRODOR.Utils.CommonHelper.GetBool(template["activated"], false))
            {
                log.InfoFormat("Mail template '{0}' is missing or not activated", codeKey);
                return Result.Ok(false, "mail template missing or not activated");
            }

            var mail = new AddressedMail();
            // recipient.Email must be a valid address, or MailAddress throws.
            mail.To.Add(new MailAddress(recipient.Email));
            // Sent with Normal sensitivity, no attachments and the mandator's or the
            // configuration's sender.
            return Result.Ok(Mailer.Send(mandator, mail, fill(template["subject"].ToString()), fill(template["body"].ToString())));
        }
    }
}
