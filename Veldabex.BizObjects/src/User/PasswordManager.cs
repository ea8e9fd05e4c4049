using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Mail;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.User
{
    /// <summary>
    /// Turns the outcome of a password check into the resource key and the text shown to the user.
    /// </summary>
    public class PasswordManager
    {
        private const string ErrorResourcePrefix = "User.ChangePassword.Error.";

        /// <summary>
        /// The resource key of a failed check; null for <see cref="PasswordCheck.Ok"/>.
        /// </summary>
        public static string GetPasswordErrorResourceKey(PasswordCheck checkResult)
        {
            return checkResult == PasswordCheck.Ok ? null : ErrorResourcePrefix + checkResult;
        }

        /// <summary>
        /// The text of a failed check, empty for <see cref="PasswordCheck.Ok"/>. The text may name
        /// the minimum length as {0} and the number of former passwords that may not be used
        /// again as {1}.
        /// </summary>
        public static string GetPasswordErrorString(PasswordSettings passwordSettings, PasswordCheck checkResult, Func<string, string> resourceProvider)
        {
            if (checkResult == PasswordCheck.Ok)
            {
                return string.Empty;
            }
            return string.Format(resourceProvider(GetPasswordErrorResourceKey(checkResult)), passwordSettings.PasswordMinLength, passwordSettings.PasswordHistoryLength);
        }

        /// <summary>
        /// Mails the user a link to set a password: a new reset code is stored for the user and
        /// the mandator's login page is linked with it. Subject and body are the mandator's texts
        /// "{resourceKey}.Subject" and "{resourceKey}.Body" (the body names the link as {0}, first
        /// and last name as {1} and {2}). False where the user has no business e-mail.
        /// </summary>
        public bool SendUserPasswordResetLink(UserModel user, Mandator mandator, string resourceKey)
        {
            if (string.IsNullOrEmpty(user.BusinessContact?.EMail))
            {
                return false;
            }
            Guid resetCode = Guid.NewGuid();
            DbAccess access = new DbAccess();
            try
            {
                int res = access.Execute("sp_CreatePasswordResetCode", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", user.UserID),
                    new SqlParameter("@resetCode", resetCode)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_CreatePasswordResetCode", res);
            }
            finally
            {
                access.CloseConnection();
            }

            string link = (mandator.BaseVeldabexUrl ?? string.Empty) + "Login/Login.aspx"
                .AddQueryParam(UrlParams.MandatorId, mandator.Id, true)
                .AddQueryParam("resetCode", resetCode, true);
            var mail = new AddressedMail();
            mail.To.Add(new MailAddress(user.BusinessContact.EMail));
            return Mailer.Send(mandator, mail, mandator.ResourceString(resourceKey + ".Subject"),
                string.Format(mandator.ResourceString(resourceKey + ".Body"), link, user.FirstName, user.LastName));
        }
    }
}
