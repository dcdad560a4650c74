// Stand-in (test double) for SQL Server: value conversions and the T-SQL functions the engine registers in SQLite.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

static class Fn
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const string DtFmt = "yyyy-MM-dd HH:mm:ss.fff";

    public static SqlError Fail(int n, string m) => new(m, n);
    public static string Fmt(DateTime d) => d.ToString(DtFmt, Inv);
    static bool Num(object o) => o is long or double;
    static bool IsDate(object o) => o is string s && Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d");
    public static string Str(object v) => v switch { null => null, string s => s, double d => d.ToString(Inv), byte[] b => Encoding.Unicode.GetString(b), _ => Convert.ToString(v, Inv) };

    /// <summary>T-SQL "+": string concatenation, datetime + days, or arithmetic.</summary>
    public static object Add(object a, object b)
    {
        if (a == null || b == null) return null;
        if (a is string x && b is string y) return x + y;
        // A string that looks like a date takes day arithmetic here. In SQL Server, a character
        // string plus a number is converted to the number's type instead.
        if (IsDate(a) && Num(b)) return AddDays((string)a, Dbl(b));
        if (IsDate(b) && Num(a)) return AddDays((string)b, Dbl(a));
        // A non-numeric string plus a number is concatenated here. SQL Server converts the string
        // to the number's type and raises error 245.
        if (a is string && !double.TryParse((string)a, NumberStyles.Float, Inv, out _) || b is string && !double.TryParse((string)b, NumberStyles.Float, Inv, out _)) return Str(a) + Str(b);
        return Arith(a, b, 1);
    }
    public static object Sub(object a, object b)
    {
        if (a == null || b == null) return null;
        if (IsDate(a) && Num(b)) return AddDays((string)a, -Dbl(b));
        return Arith(a, b, -1);
    }
    static object Arith(object a, object b, int sign)
    {
        if (a is string) a = Dbl(a); if (b is string) b = Dbl(b);
        if (a is long x && b is long y) return x + sign * y;
        return Dbl(a) + sign * Dbl(b);
    }
    static string AddDays(string s, double n) => Shape(s, Dt(s, 0).AddDays(n));
    static string Shape(string like, DateTime d) => like.Length == 10 ? d.ToString("yyyy-MM-dd", Inv) : Fmt(d);

    public static object DateAdd(string part, object n, object d)
    {
        if (n == null || d == null) return null;
        var t = Dt(d, 0); int k = (int)Long(n);
        // Dateparts not listed here, such as quarter or millisecond, fall through to days. SQL
        // Server applies those parts and rejects unknown names.
        t = part.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => t.AddYears(k), "month" or "mm" or "m" => t.AddMonths(k), "week" or "wk" or "ww" => t.AddDays(7 * k),
            "hour" or "hh" => t.AddHours(k), "minute" or "mi" or "n" => t.AddMinutes(k), "second" or "ss" or "s" => t.AddSeconds(k), _ => t.AddDays(k)
        };
        return d is string s ? Shape(s, t) : Fmt(t);
    }

    public static object Format(object v, string f)
    {
        if (v == null) return null;
        if (IsDate(v)) return Dt(v, 0).ToString(f, Inv);
        return Num(v) ? Dbl(v).ToString(f, Inv) : Str(v);
    }

    public static object QuoteName(object v, object q)
    {
        if (v == null) return null;
        var s = Str(v); var c = Str(q) ?? "[";
        return c == "'" ? "'" + s.Replace("'", "''") + "'" : c == "\"" ? "\"" + s.Replace("\"", "\"\"") + "\"" : "[" + s.Replace("]", "]]") + "]";
    }

    public static long Long(object v)
    {
        switch (v)
        {
            case long l: return l;
            case double d: return (long)Math.Truncate(d);
            case bool b: return b ? 1 : 0;
            case string s:
                s = s.Trim();
                if (s == "") return 0;
                if (long.TryParse(s, NumberStyles.Integer, Inv, out var r)) return r;
                throw Fail(245, $"Conversion failed when converting the nvarchar value '{s}' to data type int.");
            default: return Convert.ToInt64(v, Inv);
        }
    }
    public static double Dbl(object v) => v switch
    {
        double d => d, long l => l,
        string s => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var r) ? r : s.Trim() == "" ? 0 : throw Fail(8114, $"Error converting data type nvarchar to float."),
        _ => Convert.ToDouble(v, Inv)
    };
    public static long Bit(object v)
    {
        if (v is string s)
        {
            s = s.Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0;
            if (!double.TryParse(s, NumberStyles.Float, Inv, out _)) throw Fail(245, $"Conversion failed when converting the nvarchar value '{s}' to data type bit.");
        }
        return Dbl(v) != 0 ? 1 : 0;
    }

    static readonly string[] Dmy = { "dd-MM-yyyy", "d-M-yyyy", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd/MM/yyyy", "d/M/yyyy" };
    public static DateTime Dt(object v, int style)
    {
        switch (v)
        {
            case DateTime d: return d;
            case long or double: return new DateTime(1900, 1, 1).AddDays(Dbl(v));
        }
        var s = Str(v).Trim();
        if (s == "") return new DateTime(1900, 1, 1);
        if (style is 103 or 105 && DateTime.TryParseExact(s, Dmy, Inv, DateTimeStyles.None, out var r)) return r;
        if (Regex.IsMatch(s, @"^\d{4}") && DateTime.TryParse(s, Inv, DateTimeStyles.None, out r)) return r;
        if (DateTime.TryParseExact(s, Dmy, Inv, DateTimeStyles.None, out r) || DateTime.TryParse(s, Inv, DateTimeStyles.None, out r)) return r;
        throw Fail(241, "Conversion failed when converting date and/or time from character string.");
    }

    /// <summary>CONVERT/CAST and assignment to a typed variable, on SQLite-side values.</summary>
    public static object Conv(object v, Ty t, int style = 0)
    {
        if (v == null || t == null) return v;
        switch (t.T)
        {
            case SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt: return Long(v);
            case SqlType.Bit: return Bit(v);
            // Decimal is held as a double here, so precision and scale are never applied. SQL
            // Server would CAST 1.555 AS decimal(5,2) to 1.56.
            case SqlType.Float or SqlType.Decimal: return Dbl(v);
            case SqlType.Date: return Dt(v, style).ToString("yyyy-MM-dd", Inv);
            case SqlType.DateTime or SqlType.DateTime2: return Fmt(Dt(v, style));
            case SqlType.VarBinary: return v as byte[] ?? Encoding.Unicode.GetBytes(Str(v));
        }
        var s = style is 103 or 105 && IsDate(v) ? Dt(v, 0).ToString(style == 105 ? "dd-MM-yyyy" : "dd/MM/yyyy", Inv) : Str(v);
        // A length of 0 means no truncation here. SQL Server uses a length of 30 for CAST or
        // CONVERT to nvarchar without one.
        return t.Len > 0 && s.Length > t.Len ? s[..t.Len] : s;
    }

    /// <summary>A .NET value as SQLite stores it.</summary>
    public static object Native(object v) => v switch
    {
        null or DBNull => null, bool b => b ? 1L : 0L, int or short or byte or long or sbyte or ushort or uint => Convert.ToInt64(v),
        decimal or float => Convert.ToDouble(v), DateTime d => Fmt(d), Guid g => g.ToString().ToUpperInvariant(), TimeSpan ts => ts.ToString(), _ => v
    };

    public static Ty TyOf(object v) => v switch
    {
        string s => new Ty { T = SqlType.NVarChar, Name = "nvarchar", Len = s.Length > 4000 ? -1 : 4000 },
        int => Ty.Int, long => Ty.Parse("bigint"), short => Ty.Parse("smallint"), byte => Ty.Parse("tinyint"), bool => Ty.Bit,
        double or float => Ty.Flt, decimal => Ty.Dec, DateTime => Ty.Dtm, byte[] => Ty.Parse("varbinary(max)"), Guid => Ty.Parse("uniqueidentifier"), _ => null
    };

    /// <summary>A SQLite value as the .NET value of a result column of type t.</summary>
    public static object Out(object v, SqlType t)
    {
        if (v == null || v is DBNull) return DBNull.Value;
        return t switch
        {
            SqlType.Int => checked((int)Long(v)), SqlType.BigInt => Long(v), SqlType.SmallInt => checked((short)Long(v)), SqlType.TinyInt => checked((byte)Long(v)),
            SqlType.Bit => Bit(v) == 1, SqlType.Float => Dbl(v), SqlType.Decimal => (decimal)Dbl(v),
            SqlType.Date => Dt(v, 0).Date, SqlType.DateTime or SqlType.DateTime2 => Dt(v, 0),
            SqlType.UniqueIdentifier => Guid.Parse(Str(v)), SqlType.VarBinary => v as byte[] ?? Encoding.Unicode.GetBytes(Str(v)),
            _ => Str(v)
        };
    }
}
