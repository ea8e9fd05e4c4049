using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Tolerant conversions of database and setting values: null, DBNull and text that does not
    /// convert give null or the caller's default. The conversions of a single value are also
    /// extension methods (row["id"].GetGuid()).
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

        public static int? GetInt(this object value)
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

        public static int GetInt(this object value, int defaultValue)
        {
            return GetInt(value) ?? defaultValue;
        }

        public static bool? GetBool(this object value)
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

        public static bool GetBool(this object value, bool defaultValue)
        {
            return GetBool(value) ?? defaultValue;
        }

        public static DateTime? GetDate(this object value)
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

        /// <summary>
        /// The date in the row's column, or null when the value is empty or the row has no such
        /// column.
        /// </summary>
        public static DateTime? GetDate(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
            {
                return null;
            }
            return GetDate(row[columnName]);
        }

        /// <summary>
        /// A date read from the database; a null SqlDateTime or DBNull gives null.
        /// </summary>
        public static DateTime? GetSqlDate(object value)
        {
            if (value is SqlDateTime sqlDate)
            {
                return sqlDate.IsNull ? (DateTime?)null : sqlDate.Value;
            }
            return GetDate(value);
        }

        public static Guid? GetGuidNullable(this object value)
        {
            if (value is Guid g)
            {
                return g;
            }
            if (value is SqlGuid sqlGuid)
            {
                return sqlGuid.IsNull ? (Guid?)null : sqlGuid.Value;
            }
            Guid result;
            return Guid.TryParse(Text(value), out result) ? result : (Guid?)null;
        }

        /// <summary>
        /// The Guid in the value; Guid.Empty when it holds none.
        /// </summary>
        public static Guid GetGuid(this object value)
        {
            return GetGuidNullable(value) ?? Guid.Empty;
        }

        public static Guid GetGuid(this object value, Guid defaultValue)
        {
            return GetGuidNullable(value) ?? defaultValue;
        }

        /// <summary>
        /// Guid.Empty stands for "no id": it becomes null, so a new record is created.
        /// </summary>
        public static Guid? MakeNullable(this Guid? value)
        {
            return value == Guid.Empty ? null : value;
        }

        public static decimal? GetDecimal(this object value)
        {
            if (value is decimal d)
            {
                return d;
            }
            if (value is IConvertible && !(value is string) && value != DBNull.Value)
            {
                try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
                catch (Exception) { return null; }
            }
            decimal result;
            var text = Text(value);
            return text != null && (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out result)) ? result : (decimal?)null;
        }

        /// <summary>
        /// The amount with group separators and two decimals in the given culture, e.g. 1234.5 as
        /// "1.234,50" in German.
        /// </summary>
        public static string DecimalToStringRegional(decimal value, CultureInfo culture)
        {
            return value.ToString("N2", culture ?? CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A null or unconvertible value gives the default.
        /// </summary>
        public static bool SafeParse(object value, bool defaultValue)
        {
            return GetBool(value, defaultValue);
        }

        /// <summary>
        /// Sets <paramref name="result"/> only when the value is a name or number of the enum.
        /// </summary>
        public static bool TryParseEnum<T>(object value, ref T result) where T : struct
        {
            var text = Text(value);
            T parsed;
            if (text == null || !Enum.TryParse(text, true, out parsed))
            {
                return false;
            }
            var number = GetInt(text);
            if (number.HasValue && !Enum.IsDefined(typeof(T), parsed))
            {
                return false;
            }
            result = parsed;
            return true;
        }

        /// <summary>
        /// A duration in minutes as hours and minutes, e.g. 135 as "2:15"; with
        /// <paramref name="twoDigitHours"/> as "02:15".
        /// </summary>
        public static string GetDurationString(int minutes, bool twoDigitHours)
        {
            var sign = minutes < 0 ? "-" : string.Empty;
            var total = Math.Abs((long)minutes);
            return string.Format(CultureInfo.InvariantCulture, twoDigitHours ? "{0}{1:00}:{2:00}" : "{0}{1}:{2:00}", sign, total / 60, total % 60);
        }

        /// <summary>
        /// The application address under <paramref name="urlRoot"/> with the public properties of
        /// <paramref name="queryValues"/> as query parameters: ("/Item/View", new { Id = 5 }, "https://host/app/")
        /// gives "https://host/app/Item/View?Id=5". Null when there is no root.
        /// </summary>
        public static string GetFullAppUrl(string path, object queryValues, string urlRoot)
        {
            if (string.IsNullOrEmpty(urlRoot))
            {
                return null;
            }
            var url = new StringBuilder(urlRoot.TrimEnd('/')).Append('/').Append((path ?? string.Empty).TrimStart('/'));
            if (queryValues != null)
            {
                var separator = url.ToString().Contains("?") ? '&' : '?';
                foreach (var property in queryValues.GetType().GetProperties())
                {
                    var value = property.GetValue(queryValues, null);
                    if (value == null)
                    {
                        continue;
                    }
                    url.Append(separator).Append(HttpUtility.UrlEncode(property.Name)).Append('=')
                        .Append(HttpUtility.UrlEncode(Convert.ToString(value, CultureInfo.InvariantCulture)));
                    separator = '&';
                }
            }
            return url.ToString();
        }

        /// <summary>
        /// The comment for a grade: the localized "Grade" caption with the grade, or an empty
        /// string when there is no grade.
        /// </summary>
        public static string GetGradeComment(object grade, Func<string, string> resourceString)
        {
            var text = Text(grade);
            if (text == null)
            {
                return string.Empty;
            }
            return resourceString("Grade") + ": " + text;
        }

        /// <summary>
        /// Appends <paramref name="element"/>, enclosed in <paramref name="enclosure"/>, to a
        /// separated list; an empty list takes the element without a separator.
        /// </summary>
        public static string AddCollectionElement(string collection, string element, string enclosure, string separator)
        {
            var enclosed = enclosure + element + enclosure;
            return string.IsNullOrEmpty(collection) ? enclosed : collection + separator + enclosed;
        }

        /// <summary>
        /// Replaces the characters that a file name cannot hold with '_'.
        /// </summary>
        public static string CleanFilenameString(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            var clean = new StringBuilder(fileName.Length);
            foreach (var c in fileName)
            {
                clean.Append(invalid.Contains(c) || char.IsControl(c) ? '_' : c);
            }
            return clean.ToString();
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
