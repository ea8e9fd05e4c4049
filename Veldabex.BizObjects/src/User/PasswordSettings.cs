using System;
using System.Linq;
using System.Text.RegularExpressions;
using Veldabex.BizObjects.Configuration;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.User
{
    /// <summary>
    /// The mandator's password rules.
    /// </summary>
    public class PasswordSettings : ConfigurationReader
    {
        public static readonly Regex OneOrMoreDigits = new Regex("[0-9]");

        public static readonly Regex OneOrMoreLowercase = new Regex(@"\p{Ll}");

        public static readonly Regex OneOrMoreUppercase = new Regex(@"\p{Lu}");

        public PasswordSettings(Func<string, string> settingReader) : base(settingReader)
        {
        }

        /// <summary>The least number of characters; zero or less turns the rule off.</summary>
        public int PasswordMinLength => CommonHelper.GetInt(_settingReader("Password.MinLength"), 0);

        public bool MustContainDigits => CommonHelper.GetBool(_settingReader("Password.MustContainDigits"), false);

        public bool MustContainLowercaseChar => CommonHelper.GetBool(_settingReader("Password.MustContainLowercaseChar"), false);

        public bool MustContainUppercaseChars => CommonHelper.GetBool(_settingReader("Password.MustContainUppercaseChars"), false);

        public bool MustContainSpecialCharacters => CommonHelper.GetBool(_settingReader("Password.MustContainSpecialCharacters"), false);

        /// <summary>How many former passwords may not be used again; zero turns the rule off.</summary>
        public int PasswordHistoryLength => CommonHelper.GetInt(_settingReader("Password.HistoryLength"), 0);

        /// <summary>
        /// Whether the password holds a character that is neither a letter, a digit nor white space.
        /// </summary>
        public static bool ContainsSpecialCharacter(string password)
        {
            return password.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
        }
    }
}
