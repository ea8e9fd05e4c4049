using System.Collections.Generic;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Recipients added by the caller of a mail, by the resource key of the reason shown for them
    /// and by recipient type.
    /// </summary>
    public class CustomMailRecipients : Dictionary<string, Dictionary<MailRecipientType, List<MailRecipient>>>
    {
        /// <summary>
        /// Completes the recipients given only by user id (no e-mail address) from the user's row.
        /// </summary>
        public void FillOutIdOnlyRecipientDetails()
        {
            foreach (var byType in Values)
            {
                foreach (var recipients in byType.Values)
                {
                    foreach (var recipient in recipients)
                    {
                        if (!string.IsNullOrEmpty(recipient.Email) || recipient.UserId <= 0)
                            continue;
                        var row = BOUser.Select(recipient.UserId);
                        if (row == null)
                            continue;
                        recipient.Email = row["email"].ToString();
                        recipient.Logon = row["descUserCn"].ToString();
                        recipient.FirstName = row["Vorname"].ToString();
                        recipient.LastName = row["Nachname"].ToString();
                        recipient.LanguageId = CommonHelper.GetInt(row["language_id"], 0);
                    }
                }
            }
        }
    }
}
