// Stand-in for SQL Server: TDS data types (TYPE_INFO) and their values, read from requests and written in replies.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads the little-endian fields of a request payload.</summary>
    internal sealed class TdsReader
    {
        private readonly byte[] data;
        public int Position;

        public TdsReader(byte[] data, int position = 0)
        {
            this.data = data;
            Position = position;
        }

        public bool AtEnd { get { return Position >= data.Length; } }
        public byte Peek() { return data[Position]; }
        public byte Byte() { return data[Position++]; }
        public ushort UShort() { var v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(data, Position); Position += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(data, Position); Position += 4; return v; }
        public ulong ULong() { var v = BitConverter.ToUInt64(data, Position); Position += 8; return v; }

        public byte[] Bytes(int count)
        {
            var v = new byte[count];
            Buffer.BlockCopy(data, Position, v, 0, count);
            Position += count;
            return v;
        }

        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }
        public string BVarChar() { return Unicode(Byte()); }
        public string UsVarChar() { return Unicode(UShort()); }

        /// <summary>Skips ALL_HEADERS (TDS 7.2 and later) at the start of a batch, RPC or transaction request.</summary>
        public void SkipAllHeaders()
        {
            int total = BitConverter.ToInt32(data, Position);
            Position += total;
        }
    }

    /// <summary>A column of a table-valued parameter.</summary>
    internal sealed class TvpColumn
    {
        public TdsType Type;
        public bool IsDefault;
    }

    /// <summary>One TDS data type with its length, precision, scale and collation.</summary>
    internal sealed class TdsType
    {
        public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B, Money = 0x3C,
            DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F, Guid = 0x24, IntN = 0x26, Decimal = 0x37, Numeric = 0x3F,
            BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, DateN = 0x28, TimeN = 0x29,
            DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, Char = 0x2F, VarChar = 0x27, Binary = 0x2D, VarBinary = 0x25,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
            Text = 0x23, Image = 0x22, NText = 0x63, Xml = 0xF1, Tvp = 0xF3;

        /// <summary>Latin1_General_CI_AS, the collation announced at login and given to every character column.</summary>
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly System.DateTime DateBase = new System.DateTime(1, 1, 1);

        public byte Type;
        public int MaxLength;
        public byte Precision;
        public byte Scale;
        public byte[] Collation;
        public string TypeName;
        public List<TvpColumn> TvpColumns;

        public bool IsPlp { get { return MaxLength == 0xFFFF && IsUShortLength(Type) || Type == Xml; } }

        public static TdsType NVarCharOf(int chars) { return new TdsType { Type = NVarChar, MaxLength = chars > 4000 ? 0xFFFF : Math.Max(chars, 1) * 2, Collation = DefaultCollation }; }
        public static TdsType VarBinaryOf(int bytes) { return new TdsType { Type = BigVarBinary, MaxLength = bytes > 8000 ? 0xFFFF : Math.Max(bytes, 1) }; }
        public static TdsType Of(byte type, int length) { return new TdsType { Type = type, MaxLength = length }; }
        public static TdsType DecimalOf(int precision, int scale)
        {
            precision = Math.Min(Math.Max(precision, 1), 38);
            scale = Math.Min(Math.Max(scale, 0), precision);
            return new TdsType { Type = DecimalN, Precision = (byte)precision, Scale = (byte)scale, MaxLength = DecimalLength(precision) };
        }

        private static int DecimalLength(int precision) { return precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17; }
        private static bool IsUShortLength(byte type) { return type == BigVarBinary || type == BigVarChar || type == BigBinary || type == BigChar || type == NVarChar || type == NChar; }
        private static bool IsCharacter(byte type) { return type == BigVarChar || type == BigChar || type == NVarChar || type == NChar || type == Text || type == NText || type == Char || type == VarChar; }
        private static bool IsUnicode(byte type) { return type == NVarChar || type == NChar || type == NText; }

        private static int FixedLength(byte type)
        {
            switch (type)
            {
                case Null: return 0;
                case Int1: case Bit: return 1;
                case Int2: return 2;
                case Int4: case DateTim4: case Flt4: case Money4: return 4;
                case Money: case DateTime: case Flt8: case Int8: return 8;
                default: return -1;
            }
        }

        /// <summary>Reads TYPE_INFO as a request (RPC parameter or table-valued parameter column) carries it.</summary>
        public static TdsType Read(TdsReader r)
        {
            var t = new TdsType { Type = r.Byte() };
            if (FixedLength(t.Type) >= 0)
            {
                t.MaxLength = FixedLength(t.Type);
                return t;
            }
            switch (t.Type)
            {
                case DateN:
                    t.MaxLength = 3;
                    break;
                case TimeN: case DateTime2N: case DateTimeOffsetN:
                    t.Scale = r.Byte();
                    break;
                case DecimalN: case NumericN: case Decimal: case Numeric:
                    t.MaxLength = r.Byte();
                    t.Precision = r.Byte();
                    t.Scale = r.Byte();
                    break;
                case Text: case NText: case Image:
                    t.MaxLength = r.Int();
                    if (t.Type != Image)
                        t.Collation = r.Bytes(5);
                    break;
                case Xml:
                    if (r.Byte() != 0)
                    {
                        r.BVarChar();
                        r.BVarChar();
                        r.UsVarChar();
                    }
                    break;
                case Tvp:
                    r.BVarChar();
                    string schema = r.BVarChar();
                    t.TypeName = r.BVarChar();
                    break;
                default:
                    if (IsUShortLength(t.Type))
                    {
                        t.MaxLength = r.UShort();
                        if (IsCharacter(t.Type))
                            t.Collation = r.Bytes(5);
                    }
                    else
                    {
                        t.MaxLength = r.Byte();
                        if (t.Type == Char || t.Type == VarChar)
                            t.Collation = r.Bytes(5);
                    }
                    break;
            }
            return t;
        }

        /// <summary>Reads one value of this type; DBNull for NULL. A table-valued parameter gives a TvpValue.</summary>
        public object ReadValue(TdsReader r)
        {
            if (Type == Tvp)
                return ReadTvp(r);
            byte[] bytes;
            int fixedLength = FixedLength(Type);
            if (fixedLength >= 0)
                bytes = r.Bytes(fixedLength);
            else if (IsPlp)
                bytes = ReadPlp(r);
            else if (IsUShortLength(Type))
            {
                int length = r.UShort();
                bytes = length == 0xFFFF ? null : r.Bytes(length);
            }
            else if (Type == Text || Type == NText || Type == Image)
            {
                uint length = r.UInt();
                bytes = length == 0xFFFFFFFF ? null : r.Bytes((int)length);
            }
            else
            {
                int length = r.Byte();
                bytes = length == 0 && Type != Char && Type != VarChar && Type != Binary && Type != VarBinary ? null : r.Bytes(length);
            }
            return bytes == null || Type == Null ? (object)DBNull.Value : Decode(bytes);
        }

        private static byte[] ReadPlp(TdsReader r)
        {
            ulong total = r.ULong();
            if (total == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            uint chunk;
            while ((chunk = r.UInt()) != 0)
                data.Write(r.Bytes((int)chunk), 0, (int)chunk);
            return data.ToArray();
        }

        private object ReadTvp(TdsReader r)
        {
            var value = new TvpValue { TypeName = TypeName, Columns = new List<TvpColumn>() };
            ushort count = r.UShort();
            if (count != 0xFFFF)
            {
                for (int i = 0; i < count; i++)
                {
                    r.UInt();
                    ushort flags = r.UShort();
                    var column = new TvpColumn { Type = Read(r), IsDefault = (flags & 0x200) != 0 };
                    r.BVarChar();
                    value.Columns.Add(column);
                }
            }
            byte token;
            while ((token = r.Byte()) != 0)
            {
                int n = r.UShort();
                r.Position += token == 0x10 ? n * 3 : n * 2;
            }
            while (r.Byte() == 0x01)
            {
                var row = new object[value.Columns.Count];
                for (int i = 0; i < row.Length; i++)
                    row[i] = value.Columns[i].IsDefault ? DBNull.Value : value.Columns[i].Type.ReadValue(r);
                value.Rows.Add(row);
            }
            return value;
        }

        private object Decode(byte[] b)
        {
            switch (Type)
            {
                case Int1: case Int2: case Int4: case Int8: case IntN:
                    switch (b.Length)
                    {
                        case 1: return b[0];
                        case 2: return BitConverter.ToInt16(b, 0);
                        case 4: return BitConverter.ToInt32(b, 0);
                        default: return BitConverter.ToInt64(b, 0);
                    }
                case Bit: case BitN:
                    return b[0] != 0;
                case Flt4: case Flt8: case FltN:
                    return b.Length == 4 ? (object)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case Money: case Money4: case MoneyN:
                    long money = b.Length == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4);
                    return money / 10000m;
                case DateTim4: case DateTime: case DateTimN:
                    if (b.Length == 4)
                        return new System.DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return new SqlDateTime(BitConverter.ToInt32(b, 0), BitConverter.ToInt32(b, 4)).Value;
                case Decimal: case Numeric: case DecimalN: case NumericN:
                    var data = new int[4];
                    for (int i = 0; i < 4 && 1 + i * 4 < b.Length; i++)
                        data[i] = BitConverter.ToInt32(b, 1 + i * 4);
                    return new SqlDecimal(Precision, Scale, b[0] == 1, data).Value;
                case Guid:
                    return new System.Guid(b);
                case DateN:
                    return DateBase.AddDays(Days(b, 0));
                case TimeN:
                    return new TimeSpan(Ticks(b, b.Length));
                case DateTime2N:
                    return DateBase.AddDays(Days(b, b.Length - 3)).AddTicks(Ticks(b, b.Length - 3));
                case DateTimeOffsetN:
                    var utc = DateBase.AddDays(Days(b, b.Length - 5)).AddTicks(Ticks(b, b.Length - 5));
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, b.Length - 2));
                    return new DateTimeOffset(utc.Add(offset), offset);
                case Binary: case VarBinary: case BigBinary: case BigVarBinary: case Image:
                    return b;
                default:
                    if (IsUnicode(Type) || Type == Xml)
                        return Encoding.Unicode.GetString(b);
                    return AnsiEncoding.GetString(b);
            }
        }

        private static int Days(byte[] b, int offset) { return b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16); }

        private long Ticks(byte[] b, int length)
        {
            long units = 0;
            for (int i = length - 1; i >= 0; i--)
                units = (units << 8) | b[i];
            for (int s = Scale; s < 7; s++)
                units *= 10;
            return units;
        }

        private static Encoding ansi;
        private static Encoding AnsiEncoding
        {
            get
            {
                if (ansi == null)
                {
                    try { ansi = Encoding.GetEncoding(1252); }
                    catch (Exception) { ansi = Encoding.GetEncoding(28591); }
                }
                return ansi;
            }
        }

        /// <summary>Writes TYPE_INFO as COLMETADATA and RETURNVALUE carry it.</summary>
        public void Write(TokenWriter w)
        {
            w.Byte(Type);
            if (FixedLength(Type) >= 0 || Type == DateN)
                return;
            switch (Type)
            {
                case TimeN: case DateTime2N: case DateTimeOffsetN:
                    w.Byte(Scale);
                    return;
                case DecimalN: case NumericN: case Decimal: case Numeric:
                    w.Byte((byte)MaxLength);
                    w.Byte(Precision);
                    w.Byte(Scale);
                    return;
            }
            if (IsUShortLength(Type))
            {
                w.UShort(MaxLength);
                if (IsCharacter(Type))
                    w.Bytes(Collation ?? DefaultCollation);
            }
            else if (Type == Text || Type == NText || Type == Image)
            {
                // A text, ntext or image value goes back as its (max) successor.
                throw new NotSupportedException("text, ntext and image values are sent as nvarchar(max) or varbinary(max)");
            }
            else
            {
                w.Byte((byte)MaxLength);
                if (Type == Char || Type == VarChar)
                    w.Bytes(Collation ?? DefaultCollation);
            }
        }

        /// <summary>
        /// The type a reply uses for this request type: text, ntext and image parameters answer as
        /// varchar(max), nvarchar(max) and varbinary(max).
        /// </summary>
        public TdsType ForReply()
        {
            switch (Type)
            {
                case Text: return new TdsType { Type = BigVarChar, MaxLength = 0xFFFF, Collation = Collation };
                case NText: return new TdsType { Type = NVarChar, MaxLength = 0xFFFF, Collation = Collation };
                case Image: return new TdsType { Type = BigVarBinary, MaxLength = 0xFFFF };
                default: return this;
            }
        }

        /// <summary>Writes one value of this type (null or DBNull for NULL).</summary>
        public void WriteValue(TokenWriter w, object value)
        {
            bool isNull = value == null || value is DBNull;
            int fixedLength = FixedLength(Type);
            if (fixedLength >= 0)
            {
                w.Bytes(Encode(isNull ? Default() : value));
                return;
            }
            if (IsPlp)
            {
                if (isNull)
                {
                    w.Long(-1);
                    return;
                }
                byte[] data = Encode(value);
                w.Long(data.Length);
                if (data.Length > 0)
                {
                    w.Int(data.Length);
                    w.Bytes(data);
                }
                w.Int(0);
                return;
            }
            if (IsUShortLength(Type))
            {
                if (isNull)
                {
                    w.UShort(0xFFFF);
                    return;
                }
                byte[] data = Encode(value);
                w.UShort(data.Length);
                w.Bytes(data);
                return;
            }
            if (isNull)
            {
                w.Byte(0);
                return;
            }
            byte[] bytes = Encode(value);
            w.Byte((byte)bytes.Length);
            w.Bytes(bytes);
        }

        private object Default() { return Type == Bit ? (object)false : 0; }

        private byte[] Encode(object value)
        {
            switch (Type)
            {
                case Int1: return new[] { Convert.ToByte(value) };
                case Int2: return BitConverter.GetBytes(Convert.ToInt16(value));
                case Int4: return BitConverter.GetBytes(Convert.ToInt32(value));
                case Int8: return BitConverter.GetBytes(Convert.ToInt64(value));
                case IntN:
                    switch (MaxLength)
                    {
                        case 1: return new[] { Convert.ToByte(value) };
                        case 2: return BitConverter.GetBytes(Convert.ToInt16(value));
                        case 4: return BitConverter.GetBytes(Convert.ToInt32(value));
                        default: return BitConverter.GetBytes(Convert.ToInt64(value));
                    }
                case Bit: case BitN:
                    return new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 };
                case Flt4: return BitConverter.GetBytes(Convert.ToSingle(value));
                case Flt8: return BitConverter.GetBytes(Convert.ToDouble(value));
                case FltN: return MaxLength == 4 ? BitConverter.GetBytes(Convert.ToSingle(value)) : BitConverter.GetBytes(Convert.ToDouble(value));
                case Money: case Money4: case MoneyN:
                    long money = (long)Math.Round(Convert.ToDecimal(value) * 10000m);
                    if (MaxLength == 4 || Type == Money4)
                        return BitConverter.GetBytes((int)money);
                    var m = new byte[8];
                    Buffer.BlockCopy(BitConverter.GetBytes((int)(money >> 32)), 0, m, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((int)money), 0, m, 4, 4);
                    return m;
                case DateTim4: case DateTime: case DateTimN:
                    var dt = new SqlDateTime(ToDateTime(value));
                    if (MaxLength == 4 || Type == DateTim4)
                    {
                        var d = ToDateTime(value);
                        var small = new byte[4];
                        Buffer.BlockCopy(BitConverter.GetBytes((ushort)(d.Date - new System.DateTime(1900, 1, 1)).Days), 0, small, 0, 2);
                        Buffer.BlockCopy(BitConverter.GetBytes((ushort)d.TimeOfDay.TotalMinutes), 0, small, 2, 2);
                        return small;
                    }
                    var dtBytes = new byte[8];
                    Buffer.BlockCopy(BitConverter.GetBytes(dt.DayTicks), 0, dtBytes, 0, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(dt.TimeTicks), 0, dtBytes, 4, 4);
                    return dtBytes;
                case Decimal: case Numeric: case DecimalN: case NumericN:
                    var dec = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(value)), Precision, Scale);
                    var decBytes = new byte[MaxLength];
                    decBytes[0] = dec.IsPositive ? (byte)1 : (byte)0;
                    int[] data = dec.Data;
                    for (int i = 0; i < 4 && 1 + i * 4 < MaxLength; i++)
                        Buffer.BlockCopy(BitConverter.GetBytes(data[i]), 0, decBytes, 1 + i * 4, 4);
                    return decBytes;
                case Guid:
                    return (value is System.Guid ? (System.Guid)value : System.Guid.Parse(value.ToString())).ToByteArray();
                case DateN:
                    return DaysBytes(ToDateTime(value));
                case TimeN:
                    return TicksBytes(value is TimeSpan ? ((TimeSpan)value).Ticks : ToDateTime(value).TimeOfDay.Ticks);
                case DateTime2N:
                    var d2 = ToDateTime(value);
                    return Concat(TicksBytes(d2.TimeOfDay.Ticks), DaysBytes(d2));
                case DateTimeOffsetN:
                    var dto = value is DateTimeOffset ? (DateTimeOffset)value : new DateTimeOffset(ToDateTime(value), TimeSpan.Zero);
                    var u = dto.UtcDateTime;
                    return Concat(Concat(TicksBytes(u.TimeOfDay.Ticks), DaysBytes(u)), BitConverter.GetBytes((short)dto.Offset.TotalMinutes));
                case Binary: case VarBinary: case BigBinary: case BigVarBinary: case Image:
                    return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value));
                default:
                    string text = value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    return IsUnicode(Type) || Type == Xml ? Encoding.Unicode.GetBytes(text) : AnsiEncoding.GetBytes(text);
            }
        }

        private static System.DateTime ToDateTime(object value)
        {
            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).DateTime;
            if (value is TimeSpan)
                return new System.DateTime(1900, 1, 1).Add((TimeSpan)value);
            return Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static byte[] DaysBytes(System.DateTime date)
        {
            int days = (date.Date - DateBase).Days;
            return new[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) };
        }

        private byte[] TicksBytes(long ticks)
        {
            for (int s = Scale; s < 7; s++)
                ticks /= 10;
            int length = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
            var b = new byte[length];
            for (int i = 0; i < length; i++, ticks >>= 8)
                b[i] = (byte)ticks;
            return b;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }
    }

    /// <summary>The rows of a table-valued parameter and the name of its table type.</summary>
    internal sealed class TvpValue
    {
        public string TypeName;
        public List<TvpColumn> Columns;
        public readonly List<object[]> Rows = new List<object[]>();
    }
}
