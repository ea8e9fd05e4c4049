// Stand-in for SQL Server: the few T-SQL forms the application's SQL texts use, rewritten in MariaDB's dialect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class SqlDialect
    {
        private static readonly Regex LiteralPattern = new Regex(@"N?'(?:[^']|'')*'", RegexOptions.Compiled);
        private static readonly Regex TableFunction = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*\((.*)\)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex ForeignKeys = new Regex(@"\bFROM\s+sys\.foreign_keys\b", RegexOptions.IgnoreCase);
        private const RegexOptions Statement = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // The statements run one by one: DECLARE @x type, EXEC [@x =] name args, IF @x op n statement,
        // RAISERROR('text', severity, state, args), ALTER TABLE t [WITH CHECK] [NO]CHECK CONSTRAINT c.
        public static readonly Regex Declare = new Regex(@"^\s*DECLARE\s+@(\w+)\s+\w+(\s*\(\s*\d+\s*\))?\s*$", Statement);
        public static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+(?:@(\w+)\s*=\s*)?([\w.\[\]]+)\s*(.*?)\s*$", Statement);
        public static readonly Regex If = new Regex(@"^\s*IF\s+@(\w+)\s*(<>|!=|=|<=|>=|<|>)\s*(-?\d+)\s+(.*)$", Statement);
        public static readonly Regex RaisError = new Regex(@"^\s*RAISERROR\s*\(\s*N?'((?:[^']|'')*)'\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,(.*))?\)\s*$", Statement);
        public static readonly Regex NamedArgument = new Regex(@"^\s*@(\w+)\s*=\s*(.*?)\s*$", Statement);
        public static readonly Regex NoCheckConstraint = new Regex(@"^\s*ALTER\s+TABLE\s+`?(\w+)`?\s+NOCHECK\s+CONSTRAINT\s+`?(\w+)`?\s*$", Statement);
        public static readonly Regex CheckConstraint = new Regex(@"^\s*ALTER\s+TABLE\s+`?(\w+)`?\s+WITH\s+CHECK\s+CHECK\s+CONSTRAINT\s+`?(\w+)`?\s*$", Statement);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(?\s*(\d+|@\w+)\s*\)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly (Regex, string)[] Replacements =
        {
            (new Regex(@"\[([^\]]+)\]"), "`$1`"),
            (new Regex(@"(?<![\w`])`?dbo`?\.", RegexOptions.IgnoreCase), ""),
            (new Regex(@"\bGETDATE\s*\(\s*\)", RegexOptions.IgnoreCase), "NOW(3)"),
            (new Regex(@"\bGETUTCDATE\s*\(\s*\)", RegexOptions.IgnoreCase), "UTC_TIMESTAMP(3)"),
            (new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase), "IFNULL("),
            (new Regex(@"\bLIKE\s+@(\w+)", RegexOptions.IgnoreCase), "LIKE fn_LikePattern(@$1)"),
            (new Regex(@"\bAS\s+BIT\s*\)", RegexOptions.IgnoreCase), "AS UNSIGNED)"),
            (new Regex(@"\bBEGIN\s+TRAN(SACTION)?\b", RegexOptions.IgnoreCase), "START TRANSACTION"),
            (new Regex(@"\b(COMMIT|ROLLBACK)\s+TRAN(SACTION)?\b", RegexOptions.IgnoreCase), "$1"),
        };

        /// <summary>The MariaDB form of a T-SQL text.</summary>
        public static string Translate(string sql)
        {
            var result = new StringBuilder();
            int last = 0;
            foreach (Match literal in LiteralPattern.Matches(sql))
            {
                result.Append(TranslateCode(sql.Substring(last, literal.Index - last)));
                // SQL Server keeps N'…' as a Unicode literal; here the N prefix is dropped and
                // MariaDB gets the literal as a plain string.
                result.Append(literal.Value.StartsWith("N") ? literal.Value.Substring(1) : literal.Value);
                last = literal.Index + literal.Length;
            }
            result.Append(TranslateCode(sql.Substring(last)));
            string text = result.ToString();

            // SELECT * FROM fn_X(...): a table-valued function is a procedure of that name.
            var function = TableFunction.Match(text);
            if (function.Success && !function.Groups[2].Value.Contains(")"))
                return string.Format("CALL {0}({1})", function.Groups[1].Value, function.Groups[2].Value);

            // The enabled foreign keys (table, constraint), as DBDeletionManager asks for them.
            if (ForeignKeys.IsMatch(text))
                return "SELECT CONCAT('[dbo].[', TABLE_NAME, ']'), CONCAT('[', CONSTRAINT_NAME, ']') " +
                    "FROM information_schema.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_SCHEMA = DATABASE()";

            // SELECT TOP n ...: LIMIT n at the end of the (single) statement.
            var top = Top.Match(text);
            if (top.Success)
                text = top.Groups[1].Value + text.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
            return text;
        }

        /// <summary>The statements of a text, split at the semicolons outside literals and brackets.</summary>
        public static List<string> Split(string sql)
        {
            return SplitOutside(sql, ';').Where(part => part.Trim().Length > 0).ToList();
        }

        /// <summary>The comma-separated arguments of an EXEC or RAISERROR.</summary>
        public static List<string> Arguments(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? new List<string>() : SplitOutside(text, ',').Select(a => a.Trim()).ToList();
        }

        private static List<string> SplitOutside(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                    quoted = !quoted;
                else if (quoted)
                    continue;
                else if (c == '(' || c == '[')
                    depth++;
                else if (c == ')' || c == ']')
                    depth--;
                else if (c == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>True for a statement MariaDB cannot run as it is written.</summary>
        public static bool IsScript(string statement)
        {
            return Declare.IsMatch(statement) || Exec.IsMatch(statement) || If.IsMatch(statement) || RaisError.IsMatch(statement)
                || NoCheckConstraint.IsMatch(Translate(statement)) || CheckConstraint.IsMatch(Translate(statement));
        }

        /// <summary>The value of a literal: NULL, a number or a string.</summary>
        public static object Literal(string text)
        {
            if (string.Equals(text, "NULL", StringComparison.OrdinalIgnoreCase))
                return DBNull.Value;
            var literal = LiteralPattern.Match(text);
            if (literal.Success && literal.Length == text.Length)
                return text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'");
            long integer;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
                return integer;
            return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static bool Compare(object left, string op, string right)
        {
            if (left == null || left is DBNull)
                return false;
            // Unlike SQL Server's IF, which compares values of any type, both sides here are
            // converted to 64-bit integers; a NULL variable gives false, as an UNKNOWN comparison
            // does in SQL Server.
            int c = Convert.ToInt64(left).CompareTo(long.Parse(right, CultureInfo.InvariantCulture));
            switch (op)
            {
                case "=": return c == 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
                default: return c != 0;
            }
        }

        /// <summary>RAISERROR's message: %d, %i, %s and %u take the arguments in order.</summary>
        public static string FormatMessage(string format, string[] arguments)
        {
            int next = 0;
            // SQL Server's RAISERROR applies each specifier's flags and width and prints %x and %X
            // in hexadecimal; here every specifier is replaced by the argument's text as written,
            // and specifiers past the last argument stay unchanged.
            return Regex.Replace(format, "%[-+ 0#]*\\d*[disuxX]", m => next < arguments.Length ? arguments[next++] : m.Value);
        }

        private static string TranslateCode(string code)
        {
            foreach (var (pattern, replacement) in Replacements)
                code = pattern.Replace(code, replacement);
            return code;
        }
    }
}
