// Stand-in for SQL Server (which cannot run here): the SQL Server column/parameter types, how they are
// written on the TDS wire (TYPE_INFO + value) and how .NET values are converted to and from them.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Maps declared or inferred SQL Server types onto a small set of kinds, writes column
    /// TYPE_INFO and row values in TDS form for values read from SQLite, converts .NET values for
    /// binding to SQLite, and decodes RPC parameters sent by the client. One SqlType from Parse,
    /// Infer or ReadParam serves both WriteTypeInfo and WriteValue, so the two must agree on
    /// lengths such as DecLen and TimeLen.
    /// </summary>
    enum Kind { Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, DateTime, Date, DateTime2, NVarChar, VarBinary, Guid }

    class SqlType
    {
        public Kind Kind;
        public int Size;          // characters (nvarchar) or bytes (varbinary); -1 = MAX
        public byte Prec, Scale;  // decimal; Scale also for datetime2

        public SqlType(Kind k, int size = 0, byte prec = 0, byte scale = 0) { Kind = k; Size = size; Prec = prec; Scale = scale; }

        public bool IsText => Kind == Kind.NVarChar;
        public bool IsDate => Kind == Kind.DateTime || Kind == Kind.Date || Kind == Kind.DateTime2;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Reads a declared type ("INT", "NVARCHAR(50)", "DECIMAL(18,2)", "MONEY", "NVARCHAR(-1)" = MAX …).</summary>
        public static SqlType Parse(string decl)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            string d = decl.Trim().ToUpperInvariant();
            int p = d.IndexOf('(');
            string name = (p < 0 ? d : d.Substring(0, p)).Trim();
            string[] a = p < 0 ? new string[0] : d.Substring(p + 1).TrimEnd(')', ' ').Split(',');
            int Arg(int i, int def)
            {
                if (i >= a.Length) return def;
                var s = a[i].Trim();
                return s == "MAX" ? -1 : int.TryParse(s, out var v) ? v : def;
            }
            switch (name)
            {
                case "INT": case "INTEGER": return new SqlType(Kind.Int);
                case "BIGINT": return new SqlType(Kind.BigInt);
                case "SMALLINT": return new SqlType(Kind.SmallInt);
                case "TINYINT": return new SqlType(Kind.TinyInt);
                case "BIT": return new SqlType(Kind.Bit);
                case "FLOAT": return new SqlType(Arg(0, 53) <= 24 ? Kind.Real : Kind.Float);
                case "REAL": return new SqlType(Kind.Real);
                case "DECIMAL": case "NUMERIC": return new SqlType(Kind.Decimal, 0, (byte)Arg(0, 18), (byte)Arg(1, 0));
                // MONEY and SMALLMONEY become DECIMAL(19,4) and DECIMAL(10,4) in this stub and are
                // sent as decimal, unlike SQL Server, which keeps a distinct money type.
                case "MONEY": return new SqlType(Kind.Decimal, 0, 19, 4);
                case "SMALLMONEY": return new SqlType(Kind.Decimal, 0, 10, 4);
                // SMALLDATETIME is treated as DATETIME here, so seconds are kept. SQL Server
                // rounds smalldatetime to the minute.
                case "DATETIME": case "SMALLDATETIME": return new SqlType(Kind.DateTime);
                case "DATE": return new SqlType(Kind.Date);
                // DATETIMEOFFSET becomes DATETIME2 in this stub and loses the offset, which SQL
                // Server stores with the value.
                case "DATETIME2": case "DATETIMEOFFSET": return new SqlType(Kind.DateTime2, 0, 0, (byte)Arg(0, 7));
                case "UNIQUEIDENTIFIER": return new SqlType(Kind.Guid);
                // BINARY is kept as variable length without padding. A length above 8000 becomes
                // MAX here, where SQL Server rejects the declaration.
                case "VARBINARY": case "BINARY": return new SqlType(Kind.VarBinary, Max(Arg(0, 8000), 8000));
                case "IMAGE": case "BLOB": return new SqlType(Kind.VarBinary, -1);
                case "NTEXT": case "TEXT": case "XML": return new SqlType(Kind.NVarChar, -1);
                default:
                    // Any name containing CHAR, including non-Unicode and fixed-length ones,
                    // becomes unpadded NVARCHAR, and a length above 4000 becomes MAX. SQL Server
                    // keeps CHAR and VARCHAR distinct, accepts VARCHAR(5000) as is, and rejects
                    // NVARCHAR(5000).
                    if (name.Contains("CHAR")) return new SqlType(Kind.NVarChar, Max(Arg(0, 4000), 4000));
                    // An unknown type name gives null in this stub, while SQL Server raises an
                    // error.
                    return null;
            }
        }

        static int Max(int n, int limit) => n < 0 || n > limit ? -1 : n;

        /// <summary>The type of an expression column, from the values SQLite returned.</summary>
        public static SqlType Infer(System.Collections.Generic.IEnumerable<object> values)
        {
            bool any = false, allInt = true, allNum = true, bin = false; long min = 0, max = 0; int len = 0;
            foreach (var v in values)
            {
                if (v == null) continue;
                any = true;
                if (v is long l) { min = Math.Min(min, l); max = Math.Max(max, l); continue; }
                allInt = false;
                if (v is double) continue;
                allNum = false;
                if (v is byte[] b) { bin = true; len = Math.Max(len, b.Length); }
                else len = Math.Max(len, Convert.ToString(v, Inv).Length);
            }
            if (!any || allInt) return new SqlType(min < int.MinValue || max > int.MaxValue ? Kind.BigInt : Kind.Int);
            if (allNum) return new SqlType(Kind.Float);
            return new SqlType(bin ? Kind.VarBinary : Kind.NVarChar, len > (bin ? 8000 : 4000) ? -1 : (bin ? 8000 : 4000));
        }

        // ---------- wire format (nullable forms only: SqlClient reads a column without the nullable flag as a fixed type with no length byte) ----------

        int DecLen => Prec <= 9 ? 5 : Prec <= 19 ? 9 : Prec <= 28 ? 13 : 17;
        int TimeLen => Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;

        public void WriteTypeInfo(Tds w)
        {
            switch (Kind)
            {
                case Kind.Int: w.U8(0x26); w.U8(4); break;
                case Kind.BigInt: w.U8(0x26); w.U8(8); break;
                case Kind.SmallInt: w.U8(0x26); w.U8(2); break;
                case Kind.TinyInt: w.U8(0x26); w.U8(1); break;
                case Kind.Bit: w.U8(0x68); w.U8(1); break;
                case Kind.Float: w.U8(0x6D); w.U8(8); break;
                case Kind.Real: w.U8(0x6D); w.U8(4); break;
                case Kind.Decimal: w.U8(0x6A); w.U8((byte)DecLen); w.U8(Prec); w.U8(Scale); break;
                case Kind.DateTime: w.U8(0x6F); w.U8(8); break;
                case Kind.Date: w.U8(0x28); break;
                case Kind.DateTime2: w.U8(0x2A); w.U8(Scale); break;
                case Kind.Guid: w.U8(0x24); w.U8(16); break;
                case Kind.NVarChar: w.U8(0xE7); w.U16(Size < 0 ? 0xFFFF : Size * 2); w.Bytes(Tds.Collation); break;
                case Kind.VarBinary: w.U8(0xA5); w.U16(Size < 0 ? 0xFFFF : Size); break;
            }
        }

        /// <summary>Writes a value already read from SQLite (long, double, string, byte[], DateTime, decimal, bool, Guid or null).</summary>
        public void WriteValue(Tds w, object v)
        {
            bool plp = Size < 0 && (Kind == Kind.NVarChar || Kind == Kind.VarBinary);
            if (v == null)
            {
                if (plp) w.U64(ulong.MaxValue);
                else if (Kind == Kind.NVarChar || Kind == Kind.VarBinary) w.U16(0xFFFF);
                else w.U8(0);
                return;
            }
            switch (Kind)
            {
                case Kind.Int: w.U8(4); w.I32((int)ToLong(v)); break;
                case Kind.BigInt: w.U8(8); w.I64(ToLong(v)); break;
                case Kind.SmallInt: w.U8(2); w.U16((ushort)(short)ToLong(v)); break;
                case Kind.TinyInt: w.U8(1); w.U8((byte)ToLong(v)); break;
                case Kind.Bit: w.U8(1); w.U8((byte)(ToLong(v) != 0 ? 1 : 0)); break;
                case Kind.Float: w.U8(8); w.Bytes(BitConverter.GetBytes(ToDouble(v))); break;
                case Kind.Real: w.U8(4); w.Bytes(BitConverter.GetBytes((float)ToDouble(v))); break;
                case Kind.Decimal:
                    {
                        decimal d = Math.Round(ToDecimal(v), Math.Min((int)Scale, 28), MidpointRounding.AwayFromZero);
                        decimal mag = decimal.Truncate(Math.Abs(d) * Pow10(Scale));
                        int[] bits = decimal.GetBits(mag);
                        w.U8((byte)DecLen); w.U8((byte)(d < 0 ? 0 : 1));
                        for (int i = 0; i < (DecLen - 1) / 4; i++) w.I32(i < 3 ? bits[i] : 0);
                        break;
                    }
                case Kind.DateTime:
                    {
                        DateTime t = ToDate(v);
                        int days = (int)Math.Floor((t.Date - new DateTime(1900, 1, 1)).TotalDays);
                        long ticks = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                        if (ticks >= 25920000) { days++; ticks = 0; }
                        w.U8(8); w.I32(days); w.I32((int)ticks);
                        break;
                    }
                case Kind.Date: w.U8(3); W3(w, (int)(ToDate(v).Date - DateTime.MinValue).TotalDays); break;
                case Kind.DateTime2:
                    {
                        DateTime t = ToDate(v);
                        long units = t.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - Scale);
                        w.U8((byte)(TimeLen + 3));
                        for (int i = 0; i < TimeLen; i++) w.U8((byte)(units >> (8 * i)));
                        W3(w, (int)(t.Date - DateTime.MinValue).TotalDays);
                        break;
                    }
                case Kind.Guid: w.U8(16); w.Bytes((v is Guid g ? g : Guid.Parse(Convert.ToString(v, Inv))).ToByteArray()); break;
                case Kind.NVarChar: Var(w, Encoding.Unicode.GetBytes(ToText(v)), plp); break;
                case Kind.VarBinary: Var(w, v as byte[] ?? Encoding.UTF8.GetBytes(ToText(v)), plp); break;
            }
        }

        static void W3(Tds w, int n) { w.U8((byte)n); w.U8((byte)(n >> 8)); w.U8((byte)(n >> 16)); }

        static void Var(Tds w, byte[] b, bool plp)
        {
            if (!plp) { w.U16(b.Length); w.Bytes(b); return; }
            w.U64((ulong)b.Length);
            if (b.Length > 0) { w.I32(b.Length); w.Bytes(b); }
            w.I32(0);
        }

        static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

        // ---------- conversions ----------

        public static long ToLong(object v)
        {
            switch (v)
            {
                case bool b: return b ? 1 : 0;
                case string s: return (long)decimal.Parse(s.Trim(), NumberStyles.Float, Inv);
                case double d: return (long)d;
                default: return Convert.ToInt64(v, Inv);
            }
        }

        public static double ToDouble(object v) => v is string s ? double.Parse(s.Trim(), NumberStyles.Float, Inv) : Convert.ToDouble(v, Inv);

        public static decimal ToDecimal(object v) => v is string s ? decimal.Parse(s.Trim(), NumberStyles.Float, Inv)
            : v is double d ? (decimal)d : Convert.ToDecimal(v, Inv);

        static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyyMMdd",
            "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyyMMdd HH:mm" };

        public static DateTime ToDate(object v)
        {
            if (v is DateTime t) return t;
            if (v is string s)
                return DateTime.ParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces);
            return new DateTime(1900, 1, 1).AddDays(ToDouble(v)); // a number is days since 1900-01-01, as in SQL Server
        }

        public static string ToText(object v)
        {
            switch (v)
            {
                case string s: return s;
                case DateTime t: return Canon(t);
                case double d: return d.ToString("R", Inv);
                case byte[] b: return Encoding.UTF8.GetString(b);
                case bool b: return b ? "1" : "0";
                default: return Convert.ToString(v, Inv);
            }
        }

        /// <summary>How dates are stored in SQLite: sortable text, milliseconds as SQL Server's datetime keeps them.</summary>
        public static string Canon(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);

        /// <summary>SQL Server's datetime keeps 1/300 s: round a time the same way so stored values compare equal later.</summary>
        public static DateTime RoundToDatetime(DateTime t)
        {
            long ticks300 = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
            return t.Date.AddMilliseconds((long)(ticks300 / 0.3 + 0.5));
        }

        /// <summary>A value as it is bound to a SQLite statement.</summary>
        public static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case decimal m:   // SQLite keeps decimals as REAL: 15 significant digits
                    return decimal.Truncate(m) == m && Math.Abs(m) < long.MaxValue ? (object)(long)m : (double)m;
                case float f: return (double)f;
                case DateTime t: return Canon(t);
                case Guid g: return g.ToString().ToUpperInvariant();
                case TimeSpan ts: return ts.ToString("c", Inv);
                case byte _: case short _: case int _: return Convert.ToInt64(v);
                default: return v;
            }
        }

        // ---------- parameters sent by the client (RPC) ----------

        /// <summary>Reads TYPE_INFO + value of an RPC parameter; returns the value as a .NET object (null = NULL).</summary>
        public static object ReadParam(Tds r, out SqlType type)
        {
            byte t = r.U8();
            type = null;
            switch (t)
            {
                case 0x1F: type = new SqlType(Kind.Int); return null;
                case 0x30: type = new SqlType(Kind.TinyInt); return (long)r.U8();
                case 0x34: type = new SqlType(Kind.SmallInt); return (long)(short)r.U16();
                case 0x38: type = new SqlType(Kind.Int); return (long)r.I32();
                case 0x7F: type = new SqlType(Kind.BigInt); return r.I64();
                case 0x32: type = new SqlType(Kind.Bit); return r.U8() != 0;
                case 0x3E: type = new SqlType(Kind.Float); return BitConverter.ToDouble(r.Take(8), 0);
                case 0x3B: type = new SqlType(Kind.Real); return (double)BitConverter.ToSingle(r.Take(4), 0);
                case 0x3D: type = new SqlType(Kind.DateTime); return OldDate(r.I32(), (uint)r.I32());
                case 0x3A: type = new SqlType(Kind.DateTime); { int d = r.U16(), m = r.U16(); return new DateTime(1900, 1, 1).AddDays(d).AddMinutes(m); }
                case 0x3C: type = new SqlType(Kind.Decimal, 0, 19, 4); return Money(r, 8);
                case 0x7A: type = new SqlType(Kind.Decimal, 0, 10, 4); return Money(r, 4);
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        int max = r.U8(), len = r.U8();
                        if (t == 0x26) type = new SqlType(max == 8 ? Kind.BigInt : max == 2 ? Kind.SmallInt : max == 1 ? Kind.TinyInt : Kind.Int);
                        else if (t == 0x68) type = new SqlType(Kind.Bit);
                        else if (t == 0x6D) type = new SqlType(max == 4 ? Kind.Real : Kind.Float);
                        else if (t == 0x6E) type = new SqlType(Kind.Decimal, 0, 19, 4);
                        else if (t == 0x6F) type = new SqlType(Kind.DateTime);
                        else type = new SqlType(Kind.Guid);
                        if (len == 0) return null;
                        switch (t)
                        {
                            case 0x26: return len == 1 ? r.U8() : len == 2 ? (short)r.U16() : len == 4 ? r.I32() : r.I64();
                            case 0x68: return r.U8() != 0;
                            case 0x6D: return len == 4 ? BitConverter.ToSingle(r.Take(4), 0) : BitConverter.ToDouble(r.Take(8), 0);
                            case 0x6E: return Money(r, len);
                            case 0x6F: if (len == 4) { int d = r.U16(), m = r.U16(); return new DateTime(1900, 1, 1).AddDays(d).AddMinutes(m); }
                                return OldDate(r.I32(), (uint)r.I32());
                            default: return new Guid(r.Take(16));
                        }
                    }
                case 0x6A: case 0x6C:
                    {
                        r.U8(); byte prec = r.U8(), scale = r.U8();
                        type = new SqlType(Kind.Decimal, 0, prec, scale);
                        int len = r.U8();
                        if (len == 0) return null;
                        bool pos = r.U8() == 1;
                        byte[] m = new byte[16];
                        Array.Copy(r.Take(len - 1), m, len - 1);
                        return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !pos, scale);
                    }
                case 0x28:
                    {
                        type = new SqlType(Kind.Date);
                        int len = r.U8();
                        return len == 0 ? (object)null : DateTime.MinValue.AddDays(R3(r));
                    }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        byte scale = r.U8();
                        // A time parameter is returned as a TimeSpan with an NVARCHAR(16) type.
                        // For datetimeoffset the offset is added to the value and then dropped.
                        // SQL Server keeps time and datetimeoffset as their own types.
                        type = t == 0x29 ? new SqlType(Kind.NVarChar, 16) : new SqlType(Kind.DateTime2, 0, 0, scale);
                        int len = r.U8();
                        if (len == 0) return null;
                        int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long units = 0;
                        byte[] tb = r.Take(tl);
                        for (int i = tl - 1; i >= 0; i--) units = units << 8 | tb[i];
                        long ticks = units * (long)Math.Pow(10, 7 - scale);
                        if (t == 0x29) return new TimeSpan(ticks);
                        DateTime dt = DateTime.MinValue.AddDays(R3(r)).AddTicks(ticks);
                        if (t == 0x2B) dt = dt.AddMinutes((short)r.U16());
                        return dt;
                    }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = r.U16();
                        bool text = t != 0xA5 && t != 0xAD, unicode = t == 0xE7 || t == 0xEF;
                        if (text) r.Take(5);
                        type = text ? new SqlType(Kind.NVarChar, max == 0xFFFF ? -1 : unicode ? max / 2 : max)
                                    : new SqlType(Kind.VarBinary, max == 0xFFFF ? -1 : max);
                        byte[] b = max == 0xFFFF ? r.Plp() : r.UsBytes();
                        if (b == null) return null;
                        if (!text) return b;
                        return unicode ? Encoding.Unicode.GetString(b) : Tds.Ansi.GetString(b);
                    }
                case 0x63: case 0x23: case 0x22:
                    {
                        r.I32();
                        if (t != 0x22) r.Take(5);
                        type = t == 0x22 ? new SqlType(Kind.VarBinary, -1) : new SqlType(Kind.NVarChar, -1);
                        int len = r.I32();
                        if (len < 0) return null;
                        byte[] b = r.Take(len);
                        return t == 0x22 ? (object)b : t == 0x63 ? Encoding.Unicode.GetString(b) : Tds.Ansi.GetString(b);
                    }
                default: throw new SqlError(8016, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{t:X2} is not supported by this stand-in.");
            }
        }

        static int R3(Tds r) { int a = r.U8(), b = r.U8(), c = r.U8(); return a | b << 8 | c << 16; }

        static DateTime OldDate(int days, uint ticks300) =>
            new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((long)(ticks300 / 0.3 + 0.5));

        static decimal Money(Tds r, int len)
        {
            long v = len == 4 ? r.I32() : ((long)r.I32() << 32) | (uint)r.I32();
            return v / 10000m;
        }
    }
}
