using System;
using Veldabex.Core.Enums;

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
    }
}
