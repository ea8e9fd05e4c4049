/*
 * Validates a proposed password against the configured settings and packages the outcome for
 * display. Every CheckPassword overload ends in the userId overload. That overload tests the rules
 * in a fixed order and returns the first failure as a PasswordCheck value, or Ok. The user
 * overload first verifies the current password. ChangePasswordResult.GetResult then turns the
 * value into a resource key and a formatted message through PasswordManager.
 */
using System;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.User
{
    public class ChangePasswordResult
    {
        public PasswordCheck CheckResult { get; set; }

        public string ErrorResourceKey { get; set; }

        public string UserError { get; set; }

        /// <summary>
        /// resourceProvider is only called for a failed check; for Ok the key is null and the text
        /// is empty.
        /// </summary>
        public static ChangePasswordResult GetResult(PasswordSettings passwordSettings, PasswordCheck checkResult, Func<string, string> resourceProvider)
        {
            return new ChangePasswordResult
            {
                CheckResult = checkResult,
                ErrorResourceKey = PasswordManager.GetPasswordErrorResourceKey(checkResult),
                UserError = PasswordManager.GetPasswordErrorString(passwordSettings, checkResult, resourceProvider),
            };
        }
    }

    public class PasswordChecker
    {
        private readonly PasswordSettings _passwordSettings;

        public PasswordChecker(PasswordSettings passwordSettings)
        {
            _passwordSettings = passwordSettings;
        }

        public PasswordCheck CheckPassword(IAppUser user, string currentPassword, string desiredPassword, string desiredPasswordConfirmation = null)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (desiredPassword == null)
            {
                throw new ArgumentNullException(nameof(desiredPassword));
            }

            // A null currentPassword skips checking the old password. A mismatch returns
            // WrongPassword before any rule on the new password runs.
            if (currentPassword != null)
            {
                if (!BOUser.DoesUserPasswordMatch(user.MandantId, user.UserName, currentPassword))
                {
                    return PasswordCheck.WrongPassword;
                }
            }

            return CheckPassword(user.UserId, desiredPassword, desiredPasswordConfirmation);
        }

        public PasswordCheck CheckPassword(string password, string passwordConfirmation = null)
        {
            // userId 0 fails the history rule's userId > 0 test, so this overload never queries
            // password history.
            return CheckPassword(0, password, passwordConfirmation);
        }

        public PasswordCheck CheckPassword(int userId, string password, string passwordConfirmation = null)
        {
            // The first failing rule decides. Example: with minimum 8 and digits required, 'abc'
            // returns TooShort, never ContainNoDigits. A null confirmation skips this
            // case-sensitive, invariant-culture comparison.
            if (passwordConfirmation != null && !password.Equals(passwordConfirmation, StringComparison.InvariantCulture))
            {
                return PasswordCheck.NotEqual;
            }

            // A minimum of 0 or less turns the rule off; with minimum 8, an 8-character password
            // passes.
            if (_passwordSettings.PasswordMinLength > 0 && password.Length < _passwordSettings.PasswordMinLength)
            {
                return PasswordCheck.TooShort;
            }
            
            if (_passwordSettings.MustContainDigits && !PasswordSettings.OneOrMoreDigits.IsMatch(password))
            {
                return PasswordCheck.ContainNoDigits;
            }
            
            if (_passwordSettings.MustContainLowercaseChar && !PasswordSettings.OneOrMoreLowercase.IsMatch(password))
            {
                return PasswordCheck.ContainNoLowercase;
            }
            
            if (_passwordSettings.MustContainUppercaseChars && !PasswordSettings.OneOrMoreUppercase.IsMatch(password))
            {
                return PasswordCheck.ContainNoUppercase;
            }
            
            if (_passwordSettings.MustContainSpecialCharacters && !PasswordSettings.ContainsSpecialCharacter(password))
            {
                return PasswordCheck.ContainsNoSpecialChar;
            }
            
            // Checked last, so the database is queried only after every local rule has passed. It
            // also needs history enabled and a user id above 0.
            if (_passwordSettings.PasswordHistoryLength > 0 && userId > 0 && BOUser.IsPasswordAlreadyUsed(userId, password))
            {
                return PasswordCheck.IsInHistory;
            }

            return PasswordCheck.Ok;
        }
    }
}
