/*
 * One test on a user field, made of a field name and type, an operator text, a value, an optional
 * character range and an optional date style. QueryTree.GetSql reads FieldTypeCastQuery for the
 * column expression and ValueQuotesRequired for quoting the literal. Clone copies every setting
 * under a new id.
 */
using System;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class UserCondition : ICloneable
    {
        #region members
        private Guid _id;
        public Guid Id
        {
            get
            {
                return _id;
            }
        }

        private string _fieldName;
        public string FieldName
        {
            get
            {
                return _fieldName;
            }
            set
            {
                _fieldName = value;
            }
        }

        private FieldType _fieldType;
        public FieldType FieldType
        {
            get
            {
                return _fieldType;
            }
            set
            {
                _fieldType = value;
            }
        }

        /// <summary>
        /// Returns the bracket-quoted column for ordinary fields, while fields whose name starts
        /// with customattribute, in any case, are cast by FieldType. For a Number field named
        /// customAttribute3 the result is CASE WHEN ISNUMERIC([customAttribute3]) = 1 THEN
        /// CONVERT(INT, [customAttribute3]) ELSE 0 END, so non-numeric text compares as 0.
        /// </summary>
        public string FieldTypeCastQuery
        {
            get
            {
                string query = string.Empty;
                string column = QuoteIdentifier(FieldName);
                if (!FieldName.StartsWith("customattribute", StringComparison.CurrentCultureIgnoreCase))
                {
                    return column;
                }
                switch (this.FieldType)
                {
                    case FieldType.Boolean:
                    case FieldType.Number:
                        query = "INT";
                        query = string.Format("CASE WHEN ISNUMERIC({0}) = 1 THEN CONVERT(INT, {0}) ELSE 0 END", column);
                        break;
                    // The date is parsed with DateSqlFormatter as the CONVERT style when one is
                    // set and then formatted back to text as yyyy-MM-ddTHH:mm:ss, so date
                    // comparisons run on that text.
                    case FieldType.Date:
                        if (DateSqlFormatter != null)
                        {
                            query = string.Format("FORMAT(CONVERT(DATETIME,{0}, {1}), N'yyyy-MM-ddTHH:mm:ss')", column, DateSqlFormatter.Value.ToString());
                        }
                        else
                        {
                            query = string.Format("FORMAT(CONVERT(DATETIME,{0}), N'yyyy-MM-ddTHH:mm:ss')", column);
                        }
                        break;
                    // String fields and every other type compare as NVARCHAR(64).
                    default:
                        query = string.Format("CONVERT(NVARCHAR(64),{0})", column);
                        break;
                }

                return query;

            }
        }

        /// <summary>
        /// Doubles closing brackets so the name cannot end the identifier early: a]b becomes
        /// [a]]b].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Boolean and Number values may go unquoted, but GetSql still quotes them when they are
        /// not numeric.
        /// </summary>
        public bool ValueQuotesRequired
        {
            get
            {
                switch (this.FieldType)
                {
                    case FieldType.Boolean:
                    case FieldType.Number:
                        return false;
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// Inclusive start position that GetSql uses for substring; null compares the whole value.
        /// </summary>
        private int? _fieldStart;
        public int? FieldStart
        {
            get
            {
                return _fieldStart;
            }
            set
            {
                _fieldStart = value;
            }
        }

        /// <summary>
        /// Inclusive end position, used only together with FieldStart.
        /// </summary>
        private int? _fieldEnd;
        public int? FieldEnd
        {
            get
            {
                return _fieldEnd;
            }
            set
            {
                _fieldEnd = value;
            }
        }

        private string _conditionOperator;
        public string ConditionOperator
        {
            get
            {
                return _conditionOperator;
            }
            set
            {
                _conditionOperator = value;
            }
        }

        private string _value;
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// CONVERT style for date custom attributes; null uses CONVERT's default.
        /// </summary>
        private int? _dateSqlFormatter;
        public int? DateSqlFormatter
        {
            get
            {
                return _dateSqlFormatter;
            }
            set
            {
                _dateSqlFormatter = value;
            }
        }
        #endregion members

        /// <summary>
        /// Leaves DateSqlFormatter null.
        /// </summary>
        public UserCondition(Guid id, string fieldName, FieldType fieldType, string conditionOperator, string value, int? fieldStart, int? fieldEnd)
        {
            _id = id;
            _fieldName = fieldName;
            _fieldType = fieldType;
            _conditionOperator = conditionOperator;
            _value = value;
            _fieldStart = fieldStart;
            _fieldEnd = fieldEnd;
        }

        public UserCondition(Guid id, string fieldName, FieldType fieldType, string conditionOperator, string value, int? fieldStart, int? fieldEnd, int? dateSqlFormatter)
        {
            _id = id;
            _fieldName = fieldName;
            _fieldType = fieldType;
            _conditionOperator = conditionOperator;
            _value = value;
            _fieldStart = fieldStart;
            _fieldEnd = fieldEnd;
            _dateSqlFormatter = dateSqlFormatter;
        }

        /// <summary>
        /// Returns a copy with the same settings under a new id.
        /// </summary>
        public object Clone()
        {
            return new UserCondition(Guid.NewGuid(), _fieldName, _fieldType, _conditionOperator, _value, _fieldStart, _fieldEnd, _dateSqlFormatter);
        }
    }
}
