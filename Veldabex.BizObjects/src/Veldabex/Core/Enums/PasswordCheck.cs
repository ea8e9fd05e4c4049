namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Outcome of checking a desired password against the current password, the confirmation,
    /// the mandator's password rules and the user's password history.
    /// </summary>
    public enum PasswordCheck
    {
        Ok = 0,
        WrongPassword,
        NotEqual,
        TooShort,
        ContainNoDigits,
        ContainNoLowercase,
        ContainNoUppercase,
        ContainsNoSpecialChar,
        IsInHistory
    }
}
