// Stand-in for Microsoft SQL Server: TDS TYPE_INFO and the values of each type, read from RPC
// parameters and written in result rows and return values.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace SqlServer
{
    public class TdsType
    {
        public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F, DateTim4 = 0x3A,
            Flt4 = 0x3B, Money = 0x3C, DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Guid = 0x24, IntN = 0x26,
            BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F, DateN = 0x28,
            TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, BigVarBinary = 0xA5, BigVarChar = 0xA7,
            BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF, Xml = 0xF1, Image = 0x22, Text = 0x23,
            NText = 0x63, Tvp = 0xF3;

        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case and width insensitive, sort id 52.</summary>
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly System.DateTime Epoch1900 = new System.DateTime(1900, 1, 1);

        public byte Type { get; set; }
        public int MaxLength { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public byte[] Collation { get; set; }

        /// <summary>For a table-valued parameter: schema.name of its type and its columns.</summary>
        public string TvpTypeName { get; set; }
        public List<TdsType> TvpColumns { get; set; }

        public bool IsPlp => ((Type == NVarChar || Type == BigVarChar || Type == BigVarBinary) && MaxLength == 0xFFFF) || Type == Xml;

        public bool IsCharType => Type == NVarChar || Type == NChar || Type == BigVarChar || Type == BigChar || Type == Text || Type == NText;

        public static TdsType Of(byte type, int maxLength = 0, byte precision = 0, byte scale = 0)
        {
            var t = new TdsType { Type = type, MaxLength = maxLength, Precision = precision, Scale = scale };
            if (t.IsCharType) t.Collation = DefaultCollation;
            return t;
        }

        public static TdsType ReadInfo(TdsReader r)
        {
            var t = new TdsType { Type = r.Byte() };
            switch (t.Type)
            {
                case Null: case Int1: case Bit: case Int2: case Int4: case Int8: case DateTim4: case Flt4: case Money: case DateTime: case Flt8: case Money4:
                    t.MaxLength = FixedLength(t.Type);
                    break;
                case Guid: case IntN: case BitN: case FltN: case MoneyN: case DateTimN:
                    t.MaxLength = r.Byte();
                    break;
                case DecimalN: case NumericN:
                    t.MaxLength = r.Byte();
                    t.Precision = r.Byte();
                    t.Scale = r.Byte();
                    break;
                case DateN:
                    t.MaxLength = 3;
                    break;
                case TimeN: case DateTime2N: case DateTimeOffsetN:
                    t.Scale = r.Byte();
                    break;
                case BigVarBinary: case BigBinary:
                    t.MaxLength = r.UShort();
                    break;
                case BigVarChar: case BigChar: case NVarChar: case NChar:
                    t.MaxLength = r.UShort();
                    t.Collation = r.Bytes(5);
                    break;
                case Image:
                    t.MaxLength = (int)r.UInt();
                    break;
                case Text: case NText:
                    t.MaxLength = (int)r.UInt();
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
                    ReadTvpInfo(r, t);
                    break;
                default:
                    throw new NotSupportedException(string.Format("TDS type 0x{0:X2} is not supported", t.Type));
            }

            return t;
        }

        private static void ReadTvpInfo(TdsReader r, TdsType t)
        {
            r.BVarChar();
            var schema = r.BVarChar();
            var name = r.BVarChar();
            t.TvpTypeName = string.IsNullOrEmpty(schema) ? name : schema + "." + name;
            t.TvpColumns = new List<TdsType>();
            var count = r.UShort();
            for (var i = 0; i < count && count != 0xFFFF; i++)
            {
                r.UInt();
                var flags = r.UShort();
                var column = ReadInfo(r);
                column.TvpDefault = (flags & 0x0200) != 0;
                r.BVarChar();
                t.TvpColumns.Add(column);
            }

            // Optional ordering tokens end with TVP_END_TOKEN.
            byte token;
            while ((token = r.Byte()) != 0x00)
            {
                var n = r.UShort();
                r.Position += token == 0x10 ? n * 3 : n * 2;
            }
        }

        /// <summary>A TVP column sent without values (its default is used).</summary>
        public bool TvpDefault { get; set; }

        private static int FixedLength(byte type)
        {
            switch (type)
            {
                case Null: return 0;
                case Int1: case Bit: return 1;
                case Int2: return 2;
                case Int4: case DateTim4: case Flt4: case Money4: return 4;
                default: return 8;
            }
        }

        /// <summary>Reads one value of this type; null for SQL NULL. A TVP gives its rows (List of object[]).</summary>
        public object ReadValue(TdsReader r)
        {
            switch (Type)
            {
                case Null:
                    return null;
                case Int1: case Bit: case Int2: case Int4: case Int8: case DateTim4: case Flt4: case Money: case DateTime: case Flt8: case Money4:
                    return Decode(r.Bytes(MaxLength));
                case Guid: case IntN: case BitN: case FltN: case MoneyN: case DateTimN: case DecimalN: case NumericN:
                case DateN: case TimeN: case DateTime2N: case DateTimeOffsetN:
                    var n = r.Byte();
                    return n == 0 ? null : Decode(r.Bytes(n));
                case Image: case Text: case NText:
                    var len = r.UInt();
                    return len == 0xFFFFFFFF ? null : Decode(r.Bytes((int)len));
                case Tvp:
                    return ReadTvpRows(r);
            }

            if (IsPlp) return ReadPlp(r);
            var length = r.UShort();
            return length == 0xFFFF ? null : Decode(r.Bytes(length));
        }

        private object ReadPlp(TdsReader r)
        {
            var total = r.ULong();
            if (total == ulong.MaxValue) return null;
            var body = new List<byte>();
            uint chunk;
            while ((chunk = r.UInt()) != 0)
            {
                body.AddRange(r.Bytes((int)chunk));
            }

            return Decode(body.ToArray());
        }

        private List<object[]> ReadTvpRows(TdsReader r)
        {
            var rows = new List<object[]>();
            while (r.Byte() == 0x01)
            {
                var row = new object[TvpColumns.Count];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = TvpColumns[i].TvpDefault ? null : TvpColumns[i].ReadValue(r);
                }

                rows.Add(row);
            }

            return rows;
        }

        private object Decode(byte[] b)
        {
            switch (Type)
            {
                case Int1: return b[0];
                case Bit: case BitN: return b[0] != 0;
                case Int2: return BitConverter.ToInt16(b, 0);
                case Int4: return BitConverter.ToInt32(b, 0);
                case Int8: return BitConverter.ToInt64(b, 0);
                case IntN:
                    switch (b.Length)
                    {
                        case 1: return b[0];
                        case 2: return BitConverter.ToInt16(b, 0);
                        case 4: return BitConverter.ToInt32(b, 0);
                        default: return BitConverter.ToInt64(b, 0);
                    }
                case Flt4: return BitConverter.ToSingle(b, 0);
                case Flt8: return BitConverter.ToDouble(b, 0);
                case FltN: return b.Length == 4 ? (object)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case Money: case Money4: case MoneyN:
                    var money = b.Length == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4);
                    return money / 10000m;
                case DateTime: case DateTim4: case DateTimN:
                    if (b.Length == 4) return Epoch1900.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return Epoch1900.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (10000000.0 / 300)));
                case Guid: return new System.Guid(b);
                case DecimalN: case NumericN:
                    var magnitude = new BigInteger(b.AsSpan(1), isUnsigned: true);
                    var value = (decimal)magnitude / Pow10(Scale);
                    return b[0] == 1 ? value : -value;
                case DateN: return ReadDate(b, 0);
                case TimeN: return new TimeSpan(ReadTime(b, 0, b.Length));
                case DateTime2N: return ReadDate(b, b.Length - 3).AddTicks(ReadTime(b, 0, b.Length - 3));
                case DateTimeOffsetN:
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, b.Length - 2));
                    var utc = ReadDate(b, b.Length - 5).AddTicks(ReadTime(b, 0, b.Length - 5));
                    return new DateTimeOffset(utc + offset, offset);
                case NVarChar: case NChar: case NText: case Xml:
                    return Encoding.Unicode.GetString(b).TrimStart('\uFEFF');
                case BigVarChar: case BigChar: case Text:
                    return Encoding.Latin1.GetString(b);
                default:
                    return b;
            }
        }

        private static decimal Pow10(int n)
        {
            var v = 1m;
            for (var i = 0; i < n; i++) v *= 10;
            return v;
        }

        private static System.DateTime ReadDate(byte[] b, int at) => System.DateTime.MinValue.AddDays(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16));

        private long ReadTime(byte[] b, int at, int length)
        {
            long v = 0;
            for (var i = length - 1; i >= 0; i--) v = (v << 8) | b[at + i];
            for (var i = Scale; i < 7; i++) v *= 10;
            return v;
        }

        public void WriteInfo(TdsWriter w)
        {
            w.Byte(Type);
            switch (Type)
            {
                case Guid: case IntN: case BitN: case FltN: case MoneyN: case DateTimN:
                    w.Byte((byte)MaxLength);
                    break;
                case DecimalN: case NumericN:
                    w.Byte(17);
                    w.Byte(Precision);
                    w.Byte(Scale);
                    break;
                case TimeN: case DateTime2N: case DateTimeOffsetN:
                    w.Byte(Scale);
                    break;
                case BigVarBinary: case BigBinary:
                    w.UShort(MaxLength);
                    break;
                case BigVarChar: case BigChar: case NVarChar: case NChar:
                    w.UShort(MaxLength);
                    w.Bytes(Collation ?? DefaultCollation);
                    break;
            }
        }

        /// <summary>The type a value is sent back in when the caller's type can't be written in a row or return value.</summary>
        public TdsType ForOutput()
        {
            switch (Type)
            {
                case Int1: case Int2: case Int4: case Int8: return Of(IntN, MaxLength);
                case Bit: return Of(BitN, 1);
                case Flt4: case Flt8: return Of(FltN, MaxLength);
                case Money: case Money4: return Of(MoneyN, MaxLength);
                case DateTime: case DateTim4: return Of(DateTimN, MaxLength);
                case DecimalN: case NumericN: return Of(Type, 17, Precision == 0 ? (byte)38 : Precision, Scale);
                case NText: case Text: case Xml: case Null: case Tvp: return Of(NVarChar, 0xFFFF);
                case Image: return Of(BigVarBinary, 0xFFFF);
                default: return this;
            }
        }

        /// <summary>Writes a value (null for SQL NULL) in this type's row format.</summary>
        public void WriteValue(TdsWriter w, object v)
        {
            if (IsPlp)
            {
                if (v == null)
                {
                    w.ULong(ulong.MaxValue);
                    return;
                }

                var data = Encode(v);
                w.ULong((ulong)data.Length);
                if (data.Length > 0)
                {
                    w.UInt((uint)data.Length);
                    w.Bytes(data);
                }

                w.UInt(0);
                return;
            }

            switch (Type)
            {
                case BigVarBinary: case BigBinary: case BigVarChar: case BigChar: case NVarChar: case NChar:
                    if (v == null)
                    {
                        w.UShort(0xFFFF);
                        return;
                    }

                    var data = Encode(v);
                    w.UShort(data.Length);
                    w.Bytes(data);
                    return;
                default:
                    if (v == null)
                    {
                        w.Byte(0);
                        return;
                    }

                    var fixedData = Encode(v);
                    w.Byte((byte)fixedData.Length);
                    w.Bytes(fixedData);
                    return;
            }
        }

        private byte[] Encode(object v)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            switch (Type)
            {
                case IntN:
                    switch (MaxLength)
                    {
                        case 1: return new[] { Convert.ToByte(v, c) };
                        case 2: return BitConverter.GetBytes(Convert.ToInt16(v, c));
                        case 4: return BitConverter.GetBytes(Convert.ToInt32(v, c));
                        default: return BitConverter.GetBytes(Convert.ToInt64(v, c));
                    }
                case BitN: return new[] { ToBool(v) ? (byte)1 : (byte)0 };
                case FltN: return MaxLength == 4 ? BitConverter.GetBytes(Convert.ToSingle(v, c)) : BitConverter.GetBytes(Convert.ToDouble(v, c));
                case MoneyN:
                    var money = (long)decimal.Round(Convert.ToDecimal(v, c) * 10000m);
                    if (MaxLength == 4) return BitConverter.GetBytes((int)money);
                    var m = new byte[8];
                    BitConverter.GetBytes((int)(money >> 32)).CopyTo(m, 0);
                    BitConverter.GetBytes((uint)money).CopyTo(m, 4);
                    return m;
                case DateTimN:
                    var d = ToDateTime(v);
                    var days = (int)(d.Date - Epoch1900).TotalDays;
                    if (MaxLength == 4)
                    {
                        var small = new byte[4];
                        BitConverter.GetBytes((ushort)days).CopyTo(small, 0);
                        BitConverter.GetBytes((ushort)d.TimeOfDay.TotalMinutes).CopyTo(small, 2);
                        return small;
                    }

                    var dt = new byte[8];
                    BitConverter.GetBytes(days).CopyTo(dt, 0);
                    BitConverter.GetBytes((uint)Math.Min(25919999, Math.Round(d.TimeOfDay.Ticks * 300.0 / 10000000))).CopyTo(dt, 4);
                    return dt;
                case Guid: return (v is System.Guid g ? g : System.Guid.Parse(Convert.ToString(v, c))).ToByteArray();
                case DecimalN: case NumericN:
                    var dec = decimal.Round(Convert.ToDecimal(v, c), Scale);
                    var scaled = new BigInteger(Math.Abs(dec) * Pow10(Scale));
                    var result = new byte[17];
                    result[0] = dec < 0 ? (byte)0 : (byte)1;
                    var mag = scaled.ToByteArray(isUnsigned: true);
                    Array.Copy(mag, 0, result, 1, Math.Min(16, mag.Length));
                    return result;
                case DateN: return DateBytes(ToDateTime(v));
                case TimeN: return TimeBytes(v is TimeSpan ts ? ts.Ticks : ToDateTime(v).TimeOfDay.Ticks);
                case DateTime2N:
                    var d2 = ToDateTime(v);
                    return Concat(TimeBytes(d2.TimeOfDay.Ticks), DateBytes(d2));
                case DateTimeOffsetN:
                    var dto = v is DateTimeOffset o ? o : new DateTimeOffset(System.DateTime.SpecifyKind(ToDateTime(v), DateTimeKind.Utc));
                    var u = dto.UtcDateTime;
                    return Concat(TimeBytes(u.TimeOfDay.Ticks), DateBytes(u), BitConverter.GetBytes((short)dto.Offset.TotalMinutes));
                case NVarChar: case NChar:
                    return Encoding.Unicode.GetBytes(ToText(v));
                case BigVarChar: case BigChar:
                    return Encoding.Latin1.GetBytes(ToText(v));
                default:
                    // PostgreSQL gives bytea as text ("\x0102") where it could not know the type.
                    if (v is string hex && hex.StartsWith("\\x")) return Convert.FromHexString(hex.Substring(2));
                    return v as byte[] ?? Encoding.Unicode.GetBytes(ToText(v));
            }
        }

        private static bool ToBool(object v) => v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(v);

        private static System.DateTime ToDateTime(object v) => v is DateTimeOffset o ? o.UtcDateTime : Convert.ToDateTime(v, System.Globalization.CultureInfo.InvariantCulture);

        public static string ToText(object v)
        {
            switch (v)
            {
                case string s: return s;
                case System.DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", System.Globalization.CultureInfo.InvariantCulture);
                case byte[] b: return "0x" + Convert.ToHexString(b);
                case bool b: return b ? "1" : "0";
                default: return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static byte[] DateBytes(System.DateTime d)
        {
            var days = (int)(d.Date - System.DateTime.MinValue).TotalDays;
            return new[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) };
        }

        private byte[] TimeBytes(long ticks)
        {
            for (var i = Scale; i < 7; i++) ticks /= 10;
            var length = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
            var b = new byte[length];
            for (var i = 0; i < length; i++) b[i] = (byte)(ticks >> (8 * i));
            return b;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (var p in parts) all.AddRange(p);
            return all.ToArray();
        }
    }
}
