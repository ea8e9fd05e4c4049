using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Veldabex.Ims;

namespace Veldabex.BizObjects.ThemeImport
{
    /// <summary>
    /// Picks from a metadata text given in several languages the one for the user: the user's
    /// language, else the first text.
    /// </summary>
    public class LangStringParser
    {
        private readonly string _language;
        private readonly CultureInfo _culture;
        private readonly string _unknownEntry;

        public LangStringParser(string language, CultureInfo culture, string unknownEntry)
        {
            _language = language;
            _culture = culture;
            _unknownEntry = unknownEntry;
        }

        public string ParseLangString(IEnumerable<ILangString> langStrings)
        {
            return ParseLangString(langStrings, _unknownEntry);
        }

        /// <summary>
        /// The text in the user's language ("de", or "de-DE" of the user's culture), else the first
        /// text; <paramref name="notFound"/> when there is none.
        /// </summary>
        public string ParseLangString(IEnumerable<ILangString> langStrings, string notFound)
        {
            var texts = (langStrings ?? Enumerable.Empty<ILangString>()).Where(l => l != null && !string.IsNullOrEmpty(l.Text)).ToList();
            var match = texts.FirstOrDefault(l => IsUserLanguage(l.Lang)) ?? texts.FirstOrDefault();
            return match != null ? match.Text : notFound;
        }

        private bool IsUserLanguage(string lang)
        {
            if (string.IsNullOrEmpty(lang))
                return false;
            lang = lang.Replace('_', '-');
            return string.Equals(lang, _language, System.StringComparison.OrdinalIgnoreCase)
                || (_culture != null && (string.Equals(lang, _culture.Name, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(lang, _culture.TwoLetterISOLanguageName, System.StringComparison.OrdinalIgnoreCase)));
        }
    }
}
