// Stand-in SQL Server (test double): TDS byte reading and writing, column types and values.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

sealed class TypeInfo { public byte T; public int Len; public byte Scale; }

sealed class TdsReader(byte[] b)
{
    public int Pos;
    public bool More => Pos < b.Length;
    public byte Peek => b[Pos];
    public byte U8() => b[Pos++];
    public int U16() { Pos += 2; return BitConverter.ToUInt16(b, Pos - 2); }
    public int I32() { Pos += 4; return BitConverter.ToInt32(b, Pos - 4); }
    public byte[] Bytes(int n) { Pos += n; return b[(Pos - n)..Pos]; }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BStr() => Str(U8());
    public string Rest() => Str((b.Length - Pos) / 2);
    public void SkipAllHeaders() { int n = I32(); Pos += n - 4; }

    public TypeInfo Type()
    {
        var t = new TypeInfo { T = U8() };
        switch (t.T)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: t.Len = U8(); break;
            case 0x6A: case 0x6C: t.Len = U8(); U8(); t.Scale = U8(); break;
            case 0x2A: t.Scale = U8(); break;
            case 0x28: break;
            case 0xA5: case 0xAD: t.Len = U16(); break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: t.Len = U16(); Pos += 5; break;
            case 0x22: t.Len = I32(); break;
            case 0x23: case 0x63: t.Len = I32(); Pos += 5; break;
            case 0x30: case 0x32: t.Len = 1; break;
            case 0x34: t.Len = 2; break;
            case 0x38: t.Len = 4; break;
            case 0x7F: case 0x3E: case 0x3D: t.Len = 8; break;
            default: throw new SqlError($"TDS type 0x{t.T:X2} is not supported by this stand-in.");
        }
        return t;
    }

    public object Value(TypeInfo t)
    {
        byte[] d;
        switch (t.T)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                if (t.Len == 0xFFFF) d = Plp();
                else { int n = U16(); d = n == 0xFFFF ? null : Bytes(n); }
                break;
            case 0x22: case 0x23: case 0x63:
                int m = I32(); d = m == -1 ? null : Bytes(m); break;
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3E: case 0x3D:
                return Decode(t, Bytes(t.Len));
            default:
                int k = U8(); return k == 0 ? null : Decode(t, Bytes(k));
        }
        if (d == null) return null;
        return t.T switch
        {
            0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(d),
            0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(d),
            _ => d,
        };
    }

    byte[] Plp()
    {
        Pos += 8;
        if (BitConverter.ToInt64(b, Pos - 8) == -1) return null;
        var m = new MemoryStream();
        for (int n; (n = I32()) != 0;) m.Write(Bytes(n));
        return m.ToArray();
    }

    static readonly DateTime Base1900 = new(1900, 1, 1);

    static object Decode(TypeInfo t, byte[] v)
    {
        switch (t.T)
        {
            case 0x68: case 0x32: return v[0] != 0;
            case 0x24: return new Guid(v);
            case 0x6D: case 0x3E: return v.Length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
            case 0x6F: case 0x3D:
                return Base1900.AddDays(BitConverter.ToInt32(v)).AddMilliseconds((int)(BitConverter.ToUInt32(v, 4) / 0.3 + 0.5));
            case 0x28: return DateTime.MinValue.AddDays(Num(v));
            case 0x2A:
                var time = Num(v[..^3]);
                for (int i = t.Scale; i < 7; i++) time *= 10;
                return DateTime.MinValue.AddDays(Num(v[^3..])).AddTicks(time);
            case 0x6A: case 0x6C:
                var mag = new BigInteger(v.AsSpan(1), true);
                var dec = (decimal)mag;
                for (int i = 0; i < t.Scale; i++) dec /= 10;
                return v[0] == 0 ? -dec : dec;
            default:
                long x = Num(v);
                return v.Length switch { 1 => (byte)x, 2 => (short)x, 4 => (int)x, _ => (object)x };
        }
    }

    static long Num(byte[] v) { long x = 0; for (int i = v.Length - 1; i >= 0; i--) x = x << 8 | v[i]; return x; }
}

sealed class TdsWriter
{
    public readonly MemoryStream S = new();
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    public void U8(int v) => S.WriteByte((byte)v);
    public void U16(int v) { U8(v); U8(v >> 8); }
    public void I32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void I64(long v) { I32(v); I32(v >> 32); }
    public void Raw(byte[] b) => S.Write(b);
    public void Str(string s) => Raw(Encoding.Unicode.GetBytes(s));
    public void BStr(string s) { U8(s.Length); Str(s); }
    public void UsStr(string s) { U16(s.Length); Str(s); }

    public void Token(int token, Action<TdsWriter> body)
    {
        var t = new TdsWriter();
        body(t);
        U8(token);
        U16((int)t.S.Length);
        t.S.WriteTo(S);
    }

    public void Env(int type, string now, string was) => Token(0xE3, t => { t.U8(type); t.BStr(now); t.BStr(was); });
    public void Env(int type, byte[] now, byte[] was) => Token(0xE3, t => { t.U8(type); t.U8(now.Length); t.Raw(now); t.U8(was.Length); t.Raw(was); });
    public void Done(int token, int status, long count) { U8(token); U16(status); U16(0); I64(count); }

    public void Error(int number, int severity, string message) => Token(0xAA, t =>
    {
        t.I32(number); t.U8(1); t.U8(severity); t.UsStr(message); t.BStr("SQLSTANDIN"); t.BStr(""); t.I32(1);
    });

    /// <summary>COLMETADATA and ROW tokens of one result set.</summary>
    public void ResultSet(IReadOnlyList<Column> cols, List<object[]> rows)
    {
        var f = new (int len, int scale, bool fix)[cols.Count];
        U8(0x81);
        U16(cols.Count);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            var vals = rows.Select(r => r[i]).Where(v => v != null && v is not DBNull);
            int len = c.MaxLength, scale = 0;
            if (c.Type == SqlType.NVarChar && (len <= 0 || len > 4000 || vals.Any(v => Text(v).Length > len))) len = -1;
            if (c.Type == SqlType.VarBinary && (len <= 0 || len > 8000 || vals.Any(v => Bin(v).Length > len))) len = -1;
            if (c.Type == SqlType.Decimal) scale = c.Scale >= 0 ? c.Scale : vals.Select(v => (int)Convert.ToDecimal(v).Scale).DefaultIfEmpty(0).Max();
            // like SQL Server, NOT NULL int/bit/float/datetime columns use the fixed-length types (SqlClient relies on it)
            bool nullable = c.Nullable || vals.Count() < rows.Count;
            bool fix = !nullable && c.Type is SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit or SqlType.Float or SqlType.DateTime;
            f[i] = (len, scale, fix);
            I32(0);
            U16((nullable ? 1 : 0) | (c.Identity ? 0x10 : 0x08));
            switch (c.Type)
            {
                case SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt:
                    int n = IntLen(c.Type);
                    if (fix) U8(n switch { 1 => 0x30, 2 => 0x34, 4 => 0x38, _ => 0x7F }); else { U8(0x26); U8(n); }
                    break;
                case SqlType.Bit: if (fix) U8(0x32); else { U8(0x68); U8(1); } break;
                case SqlType.Float: if (fix) U8(0x3E); else { U8(0x6D); U8(8); } break;
                case SqlType.Decimal: U8(0x6A); U8(17); U8(c.Precision); U8(scale); break;
                case SqlType.DateTime: if (fix) U8(0x3D); else { U8(0x6F); U8(8); } break;
                case SqlType.Date: U8(0x28); break;
                case SqlType.DateTime2: U8(0x2A); U8(7); break;
                case SqlType.NVarChar: U8(0xE7); U16(len < 0 ? 0xFFFF : len * 2); Raw(Collation); break;
                case SqlType.VarBinary: U8(0xA5); U16(len < 0 ? 0xFFFF : len); break;
                case SqlType.UniqueIdentifier: U8(0x24); U8(16); break;
            }
            BStr(c.Name ?? "");
        }
        foreach (var row in rows)
        {
            U8(0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i].Type, f[i].len, f[i].scale, f[i].fix, row[i] is DBNull ? null : row[i]);
        }
    }

    static int IntLen(SqlType t) => t switch { SqlType.BigInt => 8, SqlType.SmallInt => 2, SqlType.TinyInt => 1, _ => 4 };
    static string Text(object v) => v as string ?? (v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture));
    static byte[] Bin(object v) => v as byte[] ?? (v is Guid g ? g.ToByteArray() : Encoding.UTF8.GetBytes(Text(v)));
    static DateTime Date(object v) => v is DateTime d ? d : DateTime.Parse(Text(v), CultureInfo.InvariantCulture);

    void Value(SqlType type, int len, int scale, bool fix, object v)
    {
        if (type is SqlType.NVarChar or SqlType.VarBinary)
        {
            var b = v == null ? null : type == SqlType.NVarChar ? Encoding.Unicode.GetBytes(Text(v)) : Bin(v);
            if (len >= 0) { U16(b?.Length ?? 0xFFFF); if (b != null) Raw(b); return; }
            if (b == null) { I64(-1); return; }
            I64(b.Length);
            if (b.Length > 0) { I32(b.Length); Raw(b); }
            I32(0);
            return;
        }
        if (v == null) { U8(0); return; }
        switch (type)
        {
            case SqlType.Bit: Len(1, fix); U8(v is string s ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) : Convert.ToBoolean(v) ? 1 : 0); break;
            case SqlType.Float: Len(8, fix); Raw(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); break;
            case SqlType.UniqueIdentifier: U8(16); Raw(v is Guid g ? g.ToByteArray() : v is byte[] gb ? gb : Guid.Parse(Text(v)).ToByteArray()); break;
            case SqlType.Decimal:
                var m = BigInteger.Parse(Math.Abs(Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToString("F" + scale, CultureInfo.InvariantCulture).Replace(".", ""));
                var mb = new byte[16];
                m.ToByteArray(true).CopyTo(mb, 0);
                U8(17); U8(Convert.ToDecimal(v) < 0 ? 0 : 1); Raw(mb);
                break;
            case SqlType.DateTime:
                var d = Date(v);
                int days = (d.Date - new DateTime(1900, 1, 1)).Days, ticks = (int)(d.TimeOfDay.TotalMilliseconds * 0.3 + 0.5);
                if (ticks >= 25920000) { days++; ticks = 0; }
                Len(8, fix); I32(days); I32(ticks);
                break;
            case SqlType.Date: U8(3); Int(DateOnly.FromDateTime(Date(v)).DayNumber, 3); break;
            case SqlType.DateTime2: var d2 = Date(v); U8(8); Int(d2.TimeOfDay.Ticks, 5); Int(DateOnly.FromDateTime(d2).DayNumber, 3); break;
            default: int n = IntLen(type); Len(n, fix); Int(Convert.ToInt64(v, CultureInfo.InvariantCulture), n); break;
        }
    }

    void Len(int n, bool fix) { if (!fix) U8(n); }

    void Int(long x, int n) { for (int i = 0; i < n; i++) U8((int)(x >> 8 * i)); }
}
