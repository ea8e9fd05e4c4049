// Stand-in for SQL Server: the few T-SQL forms the application's SQL texts use, rewritten in MariaDB's dialect.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class SqlDialect
    {
        private static readonly Regex Literal = new Regex(@"N?'(?:[^']|'')*'", RegexOptions.Compiled);
        private static readonly Regex TableFunction = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*\((.*)\)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+(\w+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(?\s*(\d+|@\w+)\s*\)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly (Regex, string)[] Replacements =
        {
            (new Regex(@"\[([^\]]+)\]"), "`$1`"),
            (new Regex(@"(?<![\w`])`?dbo`?\.", RegexOptions.IgnoreCase), ""),
            (new Regex(@"\bGETDATE\s*\(\s*\)", RegexOptions.IgnoreCase), "NOW(3)"),
            (new Regex(@"\bGETUTCDATE\s*\(\s*\)", RegexOptions.IgnoreCase), "UTC_TIMESTAMP(3)"),
            (new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase), "IFNULL("),
            (new Regex(@"\bAS\s+BIT\s*\)", RegexOptions.IgnoreCase), "AS UNSIGNED)"),
            (new Regex(@"\bBEGIN\s+TRAN(SACTION)?\b", RegexOptions.IgnoreCase), "START TRANSACTION"),
            (new Regex(@"\b(COMMIT|ROLLBACK)\s+TRAN(SACTION)?\b", RegexOptions.IgnoreCase), "$1"),
        };

        /// <summary>The MariaDB form of a T-SQL text.</summary>
        public static string Translate(string sql)
        {
            var result = new StringBuilder();
            int last = 0;
            foreach (Match literal in Literal.Matches(sql))
            {
                result.Append(TranslateCode(sql.Substring(last, literal.Index - last)));
                result.Append(literal.Value.StartsWith("N") ? literal.Value.Substring(1) : literal.Value);
                last = literal.Index + literal.Length;
            }
            result.Append(TranslateCode(sql.Substring(last)));
            string text = result.ToString();

            // SELECT * FROM fn_X(...): a table-valued function is a procedure of that name.
            var function = TableFunction.Match(text);
            if (function.Success && !function.Groups[2].Value.Contains(")"))
                return string.Format("CALL {0}({1})", function.Groups[1].Value, function.Groups[2].Value);

            // EXEC sp_X @a, @b: a procedure call with its arguments in order.
            var exec = Exec.Match(text);
            if (exec.Success)
                return string.Format("CALL {0}({1})", exec.Groups[1].Value, exec.Groups[2].Value);

            // SELECT TOP n ...: LIMIT n at the end of the (single) statement.
            var top = Top.Match(text);
            if (top.Success)
                text = top.Groups[1].Value + text.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            return text;
        }

        private static string TranslateCode(string code)
        {
            foreach (var (pattern, replacement) in Replacements)
                code = pattern.Replace(code, replacement);
            return code;
        }
    }
}
