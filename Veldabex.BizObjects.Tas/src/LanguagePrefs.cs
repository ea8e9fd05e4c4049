using System;
using System.Collections.Generic;
using System.Globalization;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// The languages in which multilingual content is wanted, most preferred first. Language ids
    /// are Windows locale ids (1031 German, 1033 English).
    /// </summary>
    [Serializable]
    public class LanguagePrefs
    {
        private readonly List<int> _languages = new List<int>();

        /// <summary>
        /// Adds a language after those already preferred; a language already listed keeps its place.
        /// </summary>
        public void AddPreferredLanguage(int languageId)
        {
            if (!_languages.Contains(languageId))
            {
                _languages.Add(languageId);
            }
        }

        /// <summary>
        /// The preferred languages, most preferred first; empty where none was added.
        /// </summary>
        public List<int> getLanguageList()
        {
            return _languages;
        }

        /// <summary>
        /// The culture name of a language id ("de-DE" for 1031); the invariant culture's empty
        /// name where the id names no culture.
        /// </summary>
        public static string GetLanguageStringByLanguageId(int languageId)
        {
            try
            {
                return CultureInfo.GetCultureInfo(languageId).Name;
            }
            catch (ArgumentException)
            {
                return CultureInfo.InvariantCulture.Name;
            }
        }
    }
}
