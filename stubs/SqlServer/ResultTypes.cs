// Stand-in for SQL Server: the SQL Server type that a MariaDB result column goes back as.
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace SqlServerStandIn
{
    internal static class ResultTypes
    {
        /// <summary>
        /// CHAR(36) is uniqueidentifier, and so is a computed string of length 36 whose values are all GUIDs;
        /// BOOLEAN and BIT(1) are bit; TINYINT is tinyint; a computed BIGINT (COUNT(*)) or a computed DECIMAL of
        /// scale 0 (SUM) whose values fit is int; strings are nvarchar, longer than 4000 nvarchar(max).
        /// </summary>
        public static TdsType Of(MySqlDbColumn column, List<object[]> rows, int index)
        {
            bool computed = string.IsNullOrEmpty(column.BaseTableName);
            int size = column.ColumnSize ?? 0;
            switch (column.ProviderType)
            {
                case MySqlDbType.Guid:
                    return TdsType.Of(TdsType.Guid, 16);
                case MySqlDbType.Bool:
                    return TdsType.Of(TdsType.BitN, 1);
                case MySqlDbType.Bit:
                    return size == 1 ? TdsType.Of(TdsType.BitN, 1) : TdsType.Of(TdsType.IntN, 8);
                case MySqlDbType.Byte:
                case MySqlDbType.UByte:
                    return TdsType.Of(TdsType.IntN, 1);
                case MySqlDbType.Int16:
                    return TdsType.Of(TdsType.IntN, 2);
                case MySqlDbType.UInt16:
                case MySqlDbType.Int24:
                case MySqlDbType.UInt24:
                case MySqlDbType.Int32:
                case MySqlDbType.Year:
                    return TdsType.Of(TdsType.IntN, 4);
                case MySqlDbType.UInt32:
                case MySqlDbType.Int64:
                case MySqlDbType.UInt64:
                    // SQL Server types COUNT(*) as int whatever its values; here a computed 64-bit
                    // column is int only while every value fits in int, and bigint otherwise.
                    return computed && FitInt(rows, index) ? TdsType.Of(TdsType.IntN, 4) : TdsType.Of(TdsType.IntN, 8);
                case MySqlDbType.Decimal:
                case MySqlDbType.NewDecimal:
                    if (computed && (column.NumericScale ?? 0) == 0 && FitInt(rows, index))
                        return TdsType.Of(TdsType.IntN, 4);
                    return TdsType.DecimalOf(column.NumericPrecision ?? 18, column.NumericScale ?? 0);
                case MySqlDbType.Float:
                    return TdsType.Of(TdsType.FltN, 4);
                case MySqlDbType.Double:
                    return TdsType.Of(TdsType.FltN, 8);
                case MySqlDbType.Date:
                case MySqlDbType.Newdate:
                    return TdsType.Of(TdsType.DateN, 3);
                case MySqlDbType.DateTime:
                case MySqlDbType.Timestamp:
                    return TdsType.Of(TdsType.DateTimN, 8);
                case MySqlDbType.Time:
                    return new TdsType { Type = TdsType.TimeN, Scale = 7 };
                case MySqlDbType.Binary:
                case MySqlDbType.VarBinary:
                case MySqlDbType.TinyBlob:
                case MySqlDbType.Blob:
                case MySqlDbType.MediumBlob:
                case MySqlDbType.LongBlob:
                case MySqlDbType.Geometry:
                    return TdsType.VarBinaryOf(size);
                default:
                    // SQL Server reports a string column with its declared string type; here any
                    // 36-character column whose values all parse as GUIDs goes back as
                    // uniqueidentifier.
                    if (size == 36 && rows.All(r => r[index] is DBNull || Guid.TryParse(Convert.ToString(r[index]), out _)))
                        return TdsType.Of(TdsType.Guid, 16);
                    return TdsType.NVarCharOf(size);
            }
        }

        private static bool FitInt(List<object[]> rows, int index)
        {
            return rows.All(r => r[index] is DBNull || Convert.ToDecimal(r[index]) >= int.MinValue && Convert.ToDecimal(r[index]) <= int.MaxValue);
        }
    }
}
