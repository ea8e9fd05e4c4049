using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Tolerant conversions of database and setting values: null, DBNull and text that does not
    /// convert give null or the caller's default.
    /// </summary>
    public static class CommonHelper
    {
        private static string Text(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        public static int? GetInt(object value)
        {
            if (value is int i)
            {
                return i;
            }
            if (value is IConvertible && !(value is string) && value != DBNull.Value)
            {
                try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
                catch (Exception) { return null; }
            }
            int result;
            return int.TryParse(Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (int?)null;
        }

        public static int GetInt(object value, int defaultValue)
        {
            return GetInt(value) ?? defaultValue;
        }

        public static bool? GetBool(object value)
        {
            if (value is bool b)
            {
                return b;
            }
            var text = Text(value);
            if (text == null)
            {
                return null;
            }
            bool result;
            if (bool.TryParse(text, out result))
            {
                return result;
            }
            var number = GetInt(text);
            return number.HasValue ? number.Value != 0 : (bool?)null;
        }

        public static bool GetBool(object value, bool defaultValue)
        {
            return GetBool(value) ?? defaultValue;
        }

        public static DateTime? GetDate(object value)
        {
            if (value is DateTime d)
            {
                return d;
            }
            var text = Text(value);
            DateTime result;
            if (text != null && (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result)))
            {
                return result;
            }
            return null;
        }

        public static T ParseEnum<T>(object value, T defaultValue, bool ignoreCase) where T : struct
        {
            T result;
            var text = Text(value);
            return text != null && Enum.TryParse(text, ignoreCase, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Parses a name or number; throws when the value is not one of the enum's.
        /// </summary>
        public static T ParseEnum<T>(object value, bool ignoreCase) where T : struct
        {
            return (T)Enum.Parse(typeof(T), Text(value) ?? string.Empty, ignoreCase);
        }

        /// <summary>
        /// Reads a comma or semicolon separated list of integers; an empty or missing setting gives
        /// the default list, entries that are not integers are skipped.
        /// </summary>
        public static List<int> GetSettingIntList(string key, List<int> defaultList, Func<string, string> settingReader)
        {
            var values = GetSettingStringList(key, settingReader);
            if (values.Count == 0)
            {
                return defaultList;
            }
            return values.Select(v => GetInt(v)).Where(v => v.HasValue).Select(v => v.Value).ToList();
        }

        public static List<string> GetSettingStringList(string key, Func<string, string> settingReader)
        {
            var value = settingReader(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                return new List<string>();
            }
            return value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }
    }
}
