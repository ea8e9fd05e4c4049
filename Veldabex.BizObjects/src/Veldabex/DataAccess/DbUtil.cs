using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace Veldabex.DataAccess
{
    /// <summary>
    /// Helpers around stored-procedure calls: list parameters (the table types dbo.typeGuidList,
    /// dbo.typeIntList, dbo.typeStringList, dbo.typeStringStringPairs, dbo.typeGuidGuidPairs),
    /// search patterns for LIKE, and typed reading of result rows.
    /// </summary>
    public static class DbUtil
    {
        /// <summary>A dbo.typeGuidList parameter holding the ids; null is sent as an empty list.</summary>
        public static SqlParameter Param(string name, IEnumerable<Guid> values)
        {
            return TableParam(name, "dbo.typeGuidList", values);
        }

        /// <summary>A dbo.typeIntList parameter holding the numbers; null is sent as an empty list.</summary>
        public static SqlParameter Param(string name, IEnumerable<int> values)
        {
            return TableParam(name, "dbo.typeIntList", values);
        }

        /// <summary>A dbo.typeStringList parameter holding the texts; null is sent as an empty list.</summary>
        public static SqlParameter Param(string name, IEnumerable<string> values)
        {
            return TableParam(name, "dbo.typeStringList", values);
        }

        /// <summary>A dbo.typeStringStringPairs parameter (key, value); null is sent as an empty list.</summary>
        public static SqlParameter Param(string name, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            return PairsParam(name, "dbo.typeStringStringPairs", pairs);
        }

        /// <summary>A dbo.typeGuidGuidPairs parameter (key, value); null is sent as an empty list.</summary>
        public static SqlParameter Param(string name, IEnumerable<KeyValuePair<Guid, Guid>> pairs)
        {
            return PairsParam(name, "dbo.typeGuidGuidPairs", pairs);
        }

        /// <summary>A dbo.typeGuidIntPairs parameter (key, value); null is sent as an empty list.</summary>
        public static SqlParameter Param(string name, IEnumerable<KeyValuePair<Guid, int>> pairs)
        {
            return PairsParam(name, "dbo.typeGuidIntPairs", pairs);
        }

        private static SqlParameter TableParam<T>(string name, string typeName, IEnumerable<T> values)
        {
            return new SqlParameter(name, SqlDbType.Structured)
            {
                TypeName = typeName,
                Value = (values ?? Enumerable.Empty<T>()).ConvertToDataTable("value")
            };
        }

        private static SqlParameter PairsParam<TKey, TValue>(string name, string typeName, IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            return new SqlParameter(name, SqlDbType.Structured)
            {
                TypeName = typeName,
                Value = ConvertPairsToDataTable(pairs ?? Enumerable.Empty<KeyValuePair<TKey, TValue>>(), "key", "value")
            };
        }

        /// <summary>A table with one column, columnName, and one row per value, for a table-valued parameter.</summary>
        public static DataTable ConvertToDataTable<T>(this IEnumerable<T> values, string columnName)
        {
            var table = new DataTable();
            table.Columns.Add(columnName, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            foreach (T value in values)
                table.Rows.Add((object)value ?? DBNull.Value);
            return table;
        }

        /// <summary>A table with the columns keyColumn and valueColumn and one row per pair, for a table-valued parameter.</summary>
        public static DataTable ConvertPairsToDataTable<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> pairs, string keyColumn, string valueColumn)
        {
            var table = new DataTable();
            table.Columns.Add(keyColumn, Nullable.GetUnderlyingType(typeof(TKey)) ?? typeof(TKey));
            table.Columns.Add(valueColumn, Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue));
            foreach (var pair in pairs)
                table.Rows.Add(pair.Key, (object)pair.Value ?? DBNull.Value);
            return table;
        }

        /// <summary>
        /// Runs the procedure and returns its first table; a return code other than Success
        /// throws a DatabaseException.
        /// </summary>
        public static DataTable SelectTable(string procedureName, params SqlParameter[] parameters)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, procedureName, parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new Veldabex.BizObjects.Exceptions.DatabaseException(procedureName, res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Runs the procedure and tells whether it returned Success.
        /// </summary>
        public static bool ExecuteProcedure(string procedureName, params SqlParameter[] parameters)
        {
            DbAccess db = new DbAccess();
            try
            {
                return db.Execute(procedureName, parameters) == (int)DbAccess.ReturnCode.Success;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// The rows of the first table, or null when the return code is not 0 or there is no
        /// table.
        /// </summary>
        public static List<DataRow> ExtractDataRows(this DataSet dataSet, int returnCode)
        {
            if (returnCode != 0 || dataSet == null || dataSet.Tables.Count == 0)
                return null;
            return dataSet.Tables[0].Rows.Cast<DataRow>().ToList();
        }

        /// <summary>
        /// The column's value as T; defaultValue when the row lacks the column or holds NULL.
        /// </summary>
        public static T GetColumnValue<T>(this DataRow row, string columnName, T defaultValue = default(T))
        {
            if (row == null || !row.Table.Columns.Contains(columnName))
                return defaultValue;
            object value = row[columnName];
            if (value == null || value == DBNull.Value)
                return defaultValue;
            if (value is T)
                return (T)value;
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T)Enum.ToObject(type, value);
            if (type == typeof(Guid))
                return (T)(object)new Guid(value.ToString());
            return (T)Convert.ChangeType(value, type);
        }

        /// <summary>
        /// Turns search text into a LIKE pattern. LIKE's own characters %, _ and [ match
        /// literally; with considerWildcards the user's * and ? stand for any text and any
        /// single character. leadingWildcard and trailingWildcard put % before and after, so that
        /// the text may stand anywhere ("ab*c" gives "%ab%c%"). Null or blank text gives null.
        /// </summary>
        public static string WildcardSearch(string text, bool considerWildcards = false, bool leadingWildcard = true, bool trailingWildcard = true)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var pattern = new StringBuilder();
            if (leadingWildcard)
                pattern.Append('%');
            foreach (char c in text.Trim())
            {
                if (c == '%' || c == '_' || c == '[')
                    pattern.Append('[').Append(c).Append(']');
                else if (considerWildcards && c == '*')
                    pattern.Append('%');
                else if (considerWildcards && c == '?')
                    pattern.Append('_');
                else
                    pattern.Append(c);
            }
            if (trailingWildcard)
                pattern.Append('%');
            return pattern.ToString();
        }

        /// <summary>
        /// Splits search text at its first blank into two LIKE patterns (see WildcardSearch), for
        /// example a first and a last name: "ann smi*" gives "%ann%" and "%smi%%". A missing part
        /// is null.
        /// </summary>
        public static Tuple<string, string> SplitSeachPattern(string searchText, bool considerWildcards = false)
        {
            string[] parts = (searchText ?? string.Empty).Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            return Tuple.Create(
                parts.Length > 0 ? WildcardSearch(parts[0], considerWildcards) : null,
                parts.Length > 1 ? WildcardSearch(parts[1], considerWildcards) : null);
        }
    }
}
