// Stand-in (test double) for SQL Server: lexes T-SQL and translates expressions and statements to SQLite SQL.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

enum K { Id, Num, Str, Var, Op, End }

sealed class Tok
{
    public K K; public string V; public bool Q; public int Pos;
}

/// <summary>A SQL Server type as declared or inferred; Len is chars/bytes, -1 for max, 0 unknown.</summary>
sealed class Ty
{
    public SqlType T; public int Len, Scale; public string Name; public bool Ident, NotNull; public string Dflt;
    public static readonly Ty Int = Parse("int"), Bit = Parse("bit"), Dec = Parse("decimal"), Flt = Parse("float"), Dtm = Parse("datetime"), Str = Parse("nvarchar");

    public static Ty Parse(string s)
    {
        var m = Regex.Match(s ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        string n = m.Groups[1].Value.ToLowerInvariant(), l = m.Groups[2].Value;
        var t = new Ty { Name = n == "integer" ? "int" : n, Len = l == "" ? 0 : l.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(l), Scale = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0 };
        t.T = t.Name switch
        {
            "int" => SqlType.Int, "bigint" => SqlType.BigInt, "smallint" => SqlType.SmallInt, "tinyint" => SqlType.TinyInt, "bit" => SqlType.Bit,
            "float" or "real" => SqlType.Float, "decimal" or "numeric" or "money" or "smallmoney" => SqlType.Decimal,
            "datetime" or "smalldatetime" => SqlType.DateTime, "date" => SqlType.Date, "datetime2" or "datetimeoffset" => SqlType.DateTime2,
            "varbinary" or "binary" or "image" => SqlType.VarBinary, "uniqueidentifier" => SqlType.UniqueIdentifier, _ => SqlType.NVarChar
        };
        if (t.Name is "text" or "ntext" or "image" or "xml") t.Len = -1;
        if (t.Name == "sysname") t.Len = 128;
        return t;
    }
    public bool IsChar => T == SqlType.NVarChar;
}

readonly record struct X(string S, Ty T, string Lit = null, string N = null);
sealed record Item(string Name, Ty T);

/// <summary>A translated statement: SQLite text, result items (queries only), assigned variables (SELECT @v = ...).</summary>
sealed class Sel
{
    public string Sql, Rhs; public List<Item> Items; public List<string> Vars;
}

sealed class Src { public string Alias, Key, Ref; public List<Item> Cols; }

static class Lexer
{
    static readonly string[] Ops2 = { "<>", "!=", "<=", ">=", "!<", "!>", "+=", "-=", "*=", "/=" };

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (true)
        {
            while (i < n)
                if (char.IsWhiteSpace(s[i])) i++;
                else if (s[i] == '-' && i + 1 < n && s[i + 1] == '-') while (i < n && s[i] != '\n') i++;
                else if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; }
                else break;
            if (i >= n) { r.Add(new Tok { K = K.End, V = "", Pos = n }); return r; }
            int st = i; char c = s[i];
            var t = new Tok { Pos = st };
            if (c == '\'' || (c is 'N' or 'n') && i + 1 < n && s[i + 1] == '\'')
            {
                i += c == '\'' ? 1 : 2; var sb = new StringBuilder();
                while (true)
                {
                    if (i >= n) throw new SqlError($"Unclosed quotation mark after the character string '{sb}'.", 105, 15);
                    if (s[i] != '\'') sb.Append(s[i++]);
                    else if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; }
                    else { i++; break; }
                }
                t.K = K.Str; t.V = sb.ToString();
            }
            else if (c is '[' or '"')
            {
                char cl = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                while (i < n && (s[i] != cl || i + 1 < n && s[i + 1] == cl)) { if (s[i] == cl) i++; sb.Append(s[i++]); }
                i++; t.K = K.Id; t.Q = true; t.V = sb.ToString();
            }
            else if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                t.K = K.Num; t.V = s[st..i];
            }
            else if (char.IsLetter(c) || c is '_' or '#' or '@')
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                t.K = c == '@' ? K.Var : K.Id; t.V = s[st..i];
            }
            else
            {
                t.K = K.Op;
                t.V = i + 1 < n && Array.IndexOf(Ops2, s.Substring(i, 2)) >= 0 ? s.Substring(i, 2) : c.ToString();
                i += t.V.Length;
            }
            r.Add(t);
        }
    }
}

/// <summary>Recursive-descent T-SQL translator over a token list. Cat gives table columns; VarTy gives variable types.</summary>
sealed class Tr
{
    static readonly HashSet<string> Res = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","FROM","WHERE","GROUP","ORDER","HAVING","UNION","JOIN","INNER","LEFT","RIGHT","FULL","OUTER","CROSS","ON","AS","AND","OR",
        "NOT","IN","IS","NULL","LIKE","BETWEEN","CASE","WHEN","THEN","ELSE","END","INSERT","UPDATE","DELETE","SET","DECLARE","IF","WHILE",
        "BEGIN","EXEC","EXECUTE","OPEN","FETCH","CLOSE","DEALLOCATE","CREATE","DROP","ALTER","RETURN","VALUES","INTO","DISTINCT","TOP","BY",
        "RAISERROR","PRINT","WITH","EXISTS","TRUNCATE","ASC","DESC","GO","DEFAULT" };

    public readonly List<Tok> T; public readonly string Text; public int P;
    public Catalog Cat; public Func<string, Ty> VarTy;
    public readonly Dictionary<string, string> Used = new();   // SQLite parameter name -> T-SQL variable name
    public bool UsesCat;
    readonly List<List<Src>> scopes = new();
    List<string> seen, cap; int capDepth;

    public Tr(List<Tok> t, string text, Catalog cat, int p = 0) { T = t; Text = text; Cat = cat; P = p; }

    public Tok Cur => T[P];
    public bool Is(string kw, int o = 0)
    {
        var t = T[Math.Min(P + o, T.Count - 1)];
        return (t.K == K.Id && !t.Q || t.K == K.Op) && string.Equals(t.V, kw, StringComparison.OrdinalIgnoreCase);
    }
    public bool Acc(string kw) { if (!Is(kw)) return false; P++; return true; }
    public void Exp(string kw) { if (!Acc(kw)) throw Err(); }
    public bool IsKw => Cur.K == K.Id && !Cur.Q && Res.Contains(Cur.V);
    public SqlError Err()
    {
        var t = Cur;
        return t.K == K.End ? new SqlError($"Incorrect syntax near '{T[Math.Max(P - 1, 0)].V}'.", 102, 15)
            : IsKw ? new SqlError($"Incorrect syntax near the keyword '{t.V}'.", 156, 15)
            : new SqlError($"Incorrect syntax near '{t.V}'.", 102, 15);
    }
    public string Ident() { if (Cur.K != K.Id || IsKw) throw Err(); return T[P++].V; }
    public string VarName() { if (Cur.K != K.Var) throw Err(); return T[P++].V.ToLowerInvariant(); }
    public List<string> Name()
    {
        var l = new List<string> { Ident() };
        while (Is(".") && T[P + 1].K == K.Id) { P++; l.Add(Ident()); }
        return l;
    }
    public string TypeName()
    {
        var s = Ident();
        if (!Acc("(")) return s;
        s += "(" + T[P++].V; if (Acc(",")) s += "," + T[P++].V;
        Exp(")"); return s + ")";
    }
    public static string Qi(string s) => "`" + s.Replace("`", "``") + "`";
    public static string Q(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Table key (lower case, "sys.x" for catalog views) and its SQLite spelling.</summary>
    public (string key, string sql) Table(List<string> parts)
    {
        var p = parts.Where((s, i) => i == parts.Count - 1 || !s.Equals("dbo", StringComparison.OrdinalIgnoreCase)).ToList();
        if (p.Count > 1 && (p[^2].Equals("sys", StringComparison.OrdinalIgnoreCase) || p[^2].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)))
        {
            UsesCat = true;
            return ((p[^2] + "." + p[^1]).ToLowerInvariant(), Qi(p[^2]) + "." + Qi(p[^1]));
        }
        return (p[^1].ToLowerInvariant(), Qi(p[^1]));
    }

    // ---------- expressions ----------
    public X Expr() => Or();

    X Or()
    {
        var a = And();
        while (Acc("OR")) { var b = And(); a = new X($"({a.S} OR {b.S})", Ty.Bit); }
        return a;
    }
    X And()
    {
        var a = Not();
        while (Acc("AND")) { var b = Not(); a = new X($"({a.S} AND {b.S})", Ty.Bit); }
        return a;
    }
    X Not()
    {
        if (Acc("NOT")) return new X($"(NOT {Not().S})", Ty.Bit);
        return Cmp();
    }
    static string Co(X x, Ty t)
    {
        if (t?.T == SqlType.Bit && x.Lit != null)
            return x.Lit.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : x.Lit.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0" : x.S;
        return x.S;
    }
    X Cmp()
    {
        if (Acc("EXISTS")) { Exp("("); var s = Select(); Exp(")"); return new X($"EXISTS ({s.Sql})", Ty.Bit); }
        var a = Add();
        while (true)
        {
            var t = Cur;
            if (t.K == K.Op && t.V is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=" or "!<" or "!>")
            {
                P++; var b = Add();
                var op = t.V switch { "!=" => "<>", "!<" => ">=", "!>" => "<=", _ => t.V };
                a = new X($"({Co(a, b.T)} {op} {Co(b, a.T)})", Ty.Bit);
                continue;
            }
            int save = P; bool not = Acc("NOT"); var n = not ? "NOT " : "";
            if (Acc("IN"))
            {
                Exp("("); string inner;
                if (Is("SELECT")) inner = Select().Sql;
                else { var l = new List<string>(); do l.Add(Co(Expr(), a.T)); while (Acc(",")); inner = string.Join(", ", l); }
                Exp(")"); a = new X($"({a.S} {n}IN ({inner}))", Ty.Bit);
            }
            else if (Acc("LIKE")) a = new X($"({a.S} {n}LIKE {Add().S})", Ty.Bit);
            else if (Acc("BETWEEN")) { var lo = Add(); Exp("AND"); var hi = Add(); a = new X($"({a.S} {n}BETWEEN {lo.S} AND {hi.S})", Ty.Bit); }
            else if (!not && Acc("IS")) { n = Acc("NOT") ? "NOT " : ""; Exp("NULL"); a = new X($"({a.S} IS {n}NULL)", Ty.Bit); }
            else { P = save; return a; }
        }
    }
    X Add()
    {
        var a = Mul();
        while (Cur.K == K.Op && Cur.V is "+" or "-")
        {
            var op = T[P++].V; var b = Mul();
            // With a character operand on the left and a numeric one on the right, the sum is
            // typed nvarchar here. SQL Server gives the numeric type precedence.
            Ty t = (a.T?.IsChar ?? true) && (b.T?.IsChar ?? true) && (a.T ?? b.T) != null ? Ty.Str
                : a.T?.T is SqlType.DateTime or SqlType.Date or SqlType.DateTime2 ? a.T
                : a.T?.T == SqlType.Float || b.T?.T == SqlType.Float ? Ty.Flt : a.T ?? b.T;
            a = new X($"{(op == "+" ? "tadd" : "tsub")}({a.S}, {b.S})", t);
        }
        return a;
    }
    X Mul()
    {
        var a = Unary();
        while (Cur.K == K.Op && Cur.V is "*" or "/" or "%")
        {
            var op = T[P++].V; var b = Unary();
            a = new X($"({a.S} {op} {b.S})", a.T?.T == SqlType.Float || b.T?.T == SqlType.Float ? Ty.Flt : a.T);
        }
        return a;
    }
    X Unary()
    {
        if (Acc("-")) { var x = Unary(); return new X($"(-{x.S})", x.T); }
        if (Acc("+")) return Unary();
        return Prim();
    }
    X Prim()
    {
        var t = Cur;
        switch (t.K)
        {
            case K.Num: P++; return new X(t.V, t.V.Contains('.') ? Ty.Dec : Ty.Int);
            case K.Str: P++; return new X(Q(t.V), Ty.Str, t.V);
            case K.Var: P++; return Var(t.V);
            case K.Op when t.V == "(":
                P++;
                if (Is("SELECT")) { var s = Select(); Exp(")"); return new X($"({s.Sql})", s.Items.Count > 0 ? s.Items[0].T : null); }
                var e = Expr(); Exp(")"); return new X($"({e.S})", e.T, e.Lit);
            case K.Id when !t.Q:
                if (Acc("NULL")) return new X("NULL", null);
                if (Is("CASE")) return Case();
                if (Is("(", 1) && (!Res.Contains(t.V) || Is("LEFT") || Is("RIGHT"))) return Func();
                break;
        }
        if (t.K != K.Id || IsKw) throw Err();
        return Col();
    }
    X Var(string v)
    {
        var key = v.ToLowerInvariant();
        var pn = key.StartsWith("@@") ? "@__" + key[2..] : key;
        Used[pn] = key; seen?.Add(key);
        // Every @@ variable is typed int here, though in SQL Server some, such as @@VERSION and
        // @@SERVERNAME, are character strings.
        return new X(pn, key.StartsWith("@@") ? Ty.Int : VarTy?.Invoke(key));
    }
    X Case()
    {
        P++; var sb = new StringBuilder("CASE"); Ty ty = null;
        if (!Is("WHEN")) sb.Append(' ').Append(Expr().S);
        while (Acc("WHEN"))
        {
            var w = Expr(); Exp("THEN"); var th = Expr(); ty ??= th.T;
            sb.Append($" WHEN {w.S} THEN {th.S}");
        }
        if (Acc("ELSE")) { var e = Expr(); ty ??= e.T; sb.Append(" ELSE ").Append(e.S); }
        Exp("END");
        return new X(sb.Append(" END").ToString(), ty);
    }
    X Col()
    {
        var parts = Name();
        var p = parts.Where((s, i) => i == parts.Count - 1 || !s.Equals("dbo", StringComparison.OrdinalIgnoreCase)).ToList();
        if (p.Count > 2 && (p[0].Equals("sys", StringComparison.OrdinalIgnoreCase) || p[0].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))) UsesCat = true;
        var sql = string.Join(".", p.Select(Qi));
        var ty = ColTy(p);
        if (cap != null && scopes.Count == capDepth) { cap.Add(sql); sql = "@__c" + (cap.Count - 1); }
        return new X(sql, ty, null, p[^1]);
    }
    Ty ColTy(List<string> p)
    {
        var q = string.Join(".", p.Take(p.Count - 1)).ToLowerInvariant();
        for (int i = scopes.Count - 1; i >= 0; i--)
            foreach (var s in scopes[i])
                if (q == "" || q == s.Key && s.Alias == null || q.Equals(s.Alias, StringComparison.OrdinalIgnoreCase))
                {
                    var c = s.Cols?.FirstOrDefault(c => c.Name.Equals(p[^1], StringComparison.OrdinalIgnoreCase));
                    if (c != null || q != "") return c?.T;
                }
        return null;
    }
    X Func()
    {
        var n = T[P].V.ToLowerInvariant(); P += 2;
        X a, b;
        switch (n)
        {
            case "convert":
                { var ty = TypeName(); Exp(","); a = Expr(); var st = Acc(",") ? Expr().S : "NULL"; Exp(")"); return new X($"tconvert('{ty}', {a.S}, {st})", Ty.Parse(ty)); }
            case "cast":
                { a = Expr(); Exp("AS"); var ty = TypeName(); Exp(")"); return new X($"tconvert('{ty}', {a.S}, NULL)", Ty.Parse(ty)); }
            case "count":
                if (Acc("*")) { Exp(")"); return new X("count(*)", Ty.Int); }
                { var d = Acc("DISTINCT") ? "DISTINCT " : ""; a = Expr(); Exp(")"); return new X($"count({d}{a.S})", Ty.Int); }
            case "dateadd":
                { var part = Ident(); Exp(","); a = Expr(); Exp(","); b = Expr(); Exp(")"); return new X($"dateadd('{part}', {a.S}, {b.S})", b.T ?? Ty.Dtm); }
        }
        var args = new List<X>();
        if (!Is(")")) do args.Add(Expr()); while (Acc(","));
        Exp(")");
        string A(int i) => i < args.Count ? args[i].S : "NULL";
        Ty t0 = args.Count > 0 ? args[0].T : null;
        // SCOPE_IDENTITY maps to SQLite's last_insert_rowid(), which covers the whole connection
        // and gives 0 before any insert. SCOPE_IDENTITY is limited to the current scope and gives
        // NULL when the scope has no insert.
        return n switch
        {
            "isnull" => new X($"ifnull({A(0)}, {(args.Count > 1 ? Co(args[1], t0) : "NULL")})", t0 ?? args[1].T),
            "coalesce" => new X($"coalesce({string.Join(", ", args.Select(x => Co(x, t0)))})", args.FirstOrDefault(x => x.T != null).T),
            "getdate" or "sysdatetime" or "current_timestamp" => new X("getdate()", Ty.Dtm),
            "scope_identity" => new X("last_insert_rowid()", Ty.Dec),
            "format" => new X($"tformat({A(0)}, {A(1)})", Ty.Str),
            "string_agg" => new X($"group_concat({A(0)}, {A(1)})", Ty.Str),
            "min" or "max" or "sum" or "avg" => new X($"{n}({string.Join(", ", args.Select(x => x.S))})", t0),
            "object_id" or "objectproperty" or "columnproperty" or "ident_seed" => new X($"{n}({string.Join(", ", args.Select(x => x.S))})", Ty.Int),
            _ => new X($"{n}({string.Join(", ", args.Select(x => x.S))})", Ty.Str)
        };
    }

    // ---------- queries ----------
    public Sel Dml()
    {
        if (Is("SELECT")) return Select();
        if (Acc("INSERT")) return new Sel { Sql = Insert() };
        if (Acc("UPDATE")) return new Sel { Sql = Update() };
        Exp("DELETE"); Acc("FROM");
        var (key, tsql) = Table(Name());
        scopes.Add(new() { new Src { Key = key, Ref = tsql, Cols = Cat?.Cols(key) } });
        var w = Acc("WHERE") ? " WHERE " + Expr().S : "";
        scopes.RemoveAt(scopes.Count - 1);
        return new Sel { Sql = $"DELETE FROM {tsql}{w}" };
    }

    public Sel Select()
    {
        Exp("SELECT");
        var s = new Sel(); var head = "SELECT ";
        if (Acc("DISTINCT")) head += "DISTINCT "; else Acc("ALL");
        string lim = null;
        // TOP n PERCENT and WITH TIES are not handled; only the count becomes LIMIT.
        if (Acc("TOP")) { if (Acc("(")) { lim = Expr().S; Exp(")"); } else lim = Prim().S; }
        int itemsAt = P;
        // dry pass over the select list to find where it ends and which variables it assigns/reads
        var outerSeen = seen; seen = new();
        scopes.Add(new()); var dry = new Sel(); Items(dry); scopes.RemoveAt(scopes.Count - 1);
        bool accumulate = dry.Vars != null && dry.Vars.Any(seen.Contains);
        seen = outerSeen;
        var scope = new List<Src>(); scopes.Add(scope);
        var tail = new StringBuilder();
        if (Acc("FROM")) tail.Append(" FROM ").Append(From(scope));
        if (Acc("WHERE")) tail.Append(" WHERE ").Append(Expr().S);
        if (Acc("GROUP")) { Exp("BY"); tail.Append(" GROUP BY ").Append(List(() => Expr().S)); }
        if (Acc("HAVING")) tail.Append(" HAVING ").Append(Expr().S);
        int end = P; P = itemsAt;
        if (accumulate) { cap = new(); capDepth = scopes.Count; }
        var items = Items(s);
        if (accumulate)
        {
            s.Rhs = "SELECT " + items;
            items = cap.Count == 0 ? "1" : string.Join(", ", cap);
            cap = null;
        }
        P = end;
        if (Acc("UNION")) tail.Append(Acc("ALL") ? " UNION ALL " : " UNION ").Append(Select().Sql);
        if (Acc("ORDER"))
        {
            Exp("BY");
            tail.Append(" ORDER BY ").Append(List(() => Expr().S + (Acc("DESC") ? " DESC" : Acc("ASC") ? "" : "")));
        }
        if (lim != null) tail.Append(" LIMIT ").Append(lim);
        scopes.RemoveAt(scopes.Count - 1);
        s.Sql = head + items + tail;
        return s;
    }

    string List(Func<string> f) { var l = new List<string>(); do l.Add(f()); while (Acc(",")); return string.Join(", ", l); }

    string Items(Sel s)
    {
        s.Items = new();
        var scope = scopes[^1];
        return List(() =>
        {
            if (Cur.K == K.Var && Is("=", 1))
            {
                var v = VarName(); P++; var x = Expr();
                (s.Vars ??= new()).Add(v); s.Items.Add(new Item(v, x.T));
                return x.S;
            }
            int q = P; var parts = new List<string>();
            while (T[q].K == K.Id && T[q + 1].K == K.Op && T[q + 1].V == ".") { parts.Add(T[q].V); q += 2; }
            if (T[q].K == K.Op && T[q].V == "*")
            {
                P = q + 1;
                var qn = parts.Count == 0 ? null : Table(parts).key;
                var l = new List<string>();
                foreach (var src in scope.Where(x => qn == null || qn.Equals(x.Alias, StringComparison.OrdinalIgnoreCase) || x.Alias == null && qn == x.Key))
                {
                    if (src.Cols == null) { l.Add(src.Ref + ".*"); s.Items.Add(null); continue; }
                    foreach (var c in src.Cols) { l.Add(src.Ref + "." + Qi(c.Name)); s.Items.Add(c); }
                }
                return l.Count == 0 ? "*" : string.Join(", ", l);
            }
            var e = Expr(); string alias = null;
            if (Acc("AS")) alias = Cur.K == K.Str ? T[P++].V : Ident();
            else if (Cur.K == K.Id && !IsKw) alias = Ident();
            s.Items.Add(new Item(alias ?? e.N ?? "", e.T));
            return alias == null ? e.S : e.S + " AS " + Qi(alias);
        });
    }

    string From(List<Src> scope)
    {
        var r = new StringBuilder(Source(scope));
        while (true)
        {
            string j;
            if (Acc(",")) { r.Append(", ").Append(Source(scope)); continue; }
            if (Acc("JOIN")) j = "JOIN";
            else if (Is("INNER") && Is("JOIN", 1)) { P += 2; j = "JOIN"; }
            else if (Is("LEFT") || Is("RIGHT") || Is("FULL")) { j = T[P++].V.ToUpperInvariant() + " JOIN"; Acc("OUTER"); Exp("JOIN"); }
            else if (Is("CROSS") && Is("JOIN", 1)) { P += 2; j = "CROSS JOIN"; }
            else return r.ToString();
            r.Append($" {j} ").Append(Source(scope));
            if (j != "CROSS JOIN") { Exp("ON"); r.Append(" ON ").Append(Expr().S); }
        }
    }

    string Source(List<Src> scope)
    {
        if (Acc("("))
        {
            var d = Select(); Exp(")"); Acc("AS"); var a = Ident();
            scope.Add(new Src { Alias = a, Ref = Qi(a), Cols = d.Items.Contains(null) ? null : d.Items });
            return $"({d.Sql}) AS {Qi(a)}";
        }
        var (key, sql) = Table(Name());
        string alias = Acc("AS") ? Ident() : Cur.K == K.Id && !IsKw ? Ident() : null;
        if (Is("WITH") && Is("(", 1)) { while (!Acc(")")) P++; }
        scope.Add(new Src { Alias = alias, Key = key, Ref = alias == null ? sql : Qi(alias), Cols = Cat?.Cols(key) });
        return alias == null ? sql : sql + " AS " + Qi(alias);
    }

    string Insert()
    {
        Acc("INTO");
        var (key, tsql) = Table(Name());
        var tc = Cat?.Cols(key);
        List<string> cols = null;
        if (Acc("(")) { cols = new(); do cols.Add(Ident()); while (Acc(",")); Exp(")"); }
        cols ??= tc?.Where(c => !c.T.Ident).Select(c => c.Name).ToList();
        var head = $"INSERT INTO {tsql}" + (cols == null ? "" : $" ({string.Join(", ", cols.Select(Qi))})");
        if (Is("SELECT")) return head + " " + Select().Sql;
        if (Acc("DEFAULT")) { Exp("VALUES"); return $"INSERT INTO {tsql} DEFAULT VALUES"; }
        Exp("VALUES");
        return head + " VALUES " + List(() =>
        {
            Exp("("); int i = 0;
            var v = List(() => { var x = Expr(); var c = cols != null && i < cols.Count ? tc?.FirstOrDefault(t => t.Name.Equals(cols[i], StringComparison.OrdinalIgnoreCase)) : null; i++; return Co(x, c?.T); });
            Exp(")"); return "(" + v + ")";
        });
    }

    string Update()
    {
        var (key, tsql) = Table(Name());
        var target = new List<Src> { new Src { Key = key, Ref = tsql, Cols = Cat?.Cols(key) } };
        Exp("SET");
        scopes.Add(target);
        var sets = List(() =>
        {
            var c = Name()[^1]; Exp("="); var x = Expr();
            return $"{Qi(c)} = {Co(x, target[0].Cols?.FirstOrDefault(t => t.Name.Equals(c, StringComparison.OrdinalIgnoreCase))?.T)}";
        });
        scopes.RemoveAt(scopes.Count - 1);
        if (Acc("FROM"))
        {
            var sc = new List<Src>(); scopes.Add(sc);
            var from = From(sc);
            var w = Acc("WHERE") ? " WHERE " + Expr().S : "";
            scopes.RemoveAt(scopes.Count - 1);
            var t = sc.FirstOrDefault(x => x.Key == key) ?? throw new SqlError($"The objects \"{key}\" in the FROM clause must be named.", 1013);
            return $"UPDATE {tsql} SET {sets} WHERE rowid IN (SELECT {t.Ref}.rowid FROM {from}{w})";
        }
        scopes.Add(target);
        var where = Acc("WHERE") ? " WHERE " + Expr().S : "";
        scopes.RemoveAt(scopes.Count - 1);
        return $"UPDATE {tsql} SET {sets}{where}";
    }

    // ---------- CREATE TABLE ----------
    /// <summary>Translates "CREATE TABLE name (...)" (after TABLE): the SQLite statements (table, unique indexes,
    /// foreign-key triggers) and the constraints to record (type, name).</summary>
    public (string name, List<string> sql, List<(string type, string name)> cons) CreateTable()
    {
        var tsql = Table(Name()).sql; var tname = Unq(tsql);
        var defs = new List<string>(); var after = new List<string>(); var cons = new List<(string, string)>();
        bool ident = false; string pk = null;
        void Con(string cn, (string type, string cols, string rt, string rc) c)
        {
            cn ??= c.type == "PK" ? "PK__" + tname : c.type == "C" ? null : $"{c.type}__{tname}__{Unq(c.cols).Replace(", ", "_")}";
            if (c.type == "PK") pk = $"PRIMARY KEY ({c.cols})";
            if (c.type == "UQ") after.Add($"CREATE UNIQUE INDEX {Qi(cn)} ON {tsql} ({c.cols})");
            if (c.type == "F") after.AddRange(Fk(cn, tsql, c.cols, c.rt, c.rc));
            if (cn != null) cons.Add((c.type, cn));
        }
        Exp("(");
        while (!Is(")"))
        {
            string cn = Acc("CONSTRAINT") ? Ident() : null;
            if (Is("PRIMARY") || Is("UNIQUE") || Is("FOREIGN") || Is("CHECK")) Con(cn, Cons(null));
            else
            {
                var col = Ident(); var ty = Ty.Parse(TypeName());
                // NOCASE in SQLite folds only ASCII letters, so non-ASCII text compares
                // case-sensitively, unlike a case-insensitive SQL Server collation. Any collation
                // name without _CS becomes NOCASE.
                string opts = "", coll = " COLLATE NOCASE"; bool id = false;
                while (!Is(",") && !Is(")"))
                {
                    // The IDENTITY(seed, increment) arguments are skipped, so numbering follows
                    // SQLite AUTOINCREMENT from 1 in steps of 1 rather than the declared seed and
                    // increment.
                    if (Acc("IDENTITY")) { id = true; if (Is("(")) Skip(); }
                    else if (Acc("NOT")) { Exp("NULL"); opts += " NOT NULL"; }
                    else if (Acc("NULL")) { }
                    else if (Acc("DEFAULT")) opts += $" DEFAULT ({Co(Add(), ty)})";
                    else if (Acc("COLLATE")) { if (Ident().Contains("_CS", StringComparison.OrdinalIgnoreCase)) coll = " COLLATE BINARY"; }
                    else if (Acc("CONSTRAINT")) cn = Ident();
                    else if (Is("PRIMARY") || Is("UNIQUE") || Is("FOREIGN") || Is("REFERENCES") || Is("CHECK")) { Con(cn, Cons(Qi(col))); cn = null; }
                    else throw Err();
                }
                ident |= id;
                // An identity column becomes the SQLite INTEGER PRIMARY KEY, so its values must be
                // unique. SQL Server neither makes identity columns keys nor requires their values
                // to be unique.
                defs.Add(id ? $"{Qi(col)} INTEGER PRIMARY KEY AUTOINCREMENT" : $"{Qi(col)} {TypeText(ty)}{opts}{(ty.IsChar ? coll : "")}");
            }
            if (!Acc(",")) break;
        }
        Exp(")");
        if (Acc("ON")) Ident();
        // When the table has an identity column, a PRIMARY KEY declared on other columns is not
        // created, so SQL Server's uniqueness check on those columns is lost.
        if (pk != null && !ident) defs.Add(pk);
        after.Insert(0, $"CREATE TABLE {tsql} ({string.Join(", ", defs)})");
        return (tname, after, cons);
    }
    static string TypeText(Ty t) => t.Name == "sysname" ? "nvarchar(128)" : t.Name + (t.Len == 0 || t.Len == -1 && t.Name is "text" or "ntext" or "image" or "xml" ? "" : $"({t.Len}{(t.Scale > 0 ? "," + t.Scale : "")})");
    public static string Unq(string q) => q.Replace("``", "\u0001").Replace("`", "").Replace("\u0001", "`");

    /// <summary>A constraint body; col is the column of a column-level constraint. Returns type (PK, UQ, F, C), columns and referenced table/columns.</summary>
    public (string type, string cols, string rt, string rc) Cons(string col)
    {
        string Cl() => col != null && !Is("(") ? col : ColList();
        if (Acc("PRIMARY")) { Exp("KEY"); Acc("CLUSTERED"); Acc("NONCLUSTERED"); return ("PK", Cl(), null, null); }
        if (Acc("UNIQUE")) { Acc("CLUSTERED"); Acc("NONCLUSTERED"); return ("UQ", Cl(), null, null); }
        // The CHECK body is skipped and never enforced, whereas SQL Server rejects rows that fail
        // it.
        if (Acc("CHECK")) { Skip(); return ("C", null, null, null); }
        if (Acc("FOREIGN")) Exp("KEY");
        // ON DELETE and ON UPDATE actions after the reference are skipped, so cascades and SET
        // NULL never happen.
        var c = Cl(); Exp("REFERENCES"); var rt = Table(Name()).sql; var rc = Is("(") ? ColList() : c;
        while (Acc("ON")) P += Is("NO", 1) || Is("SET", 1) ? 3 : 2;
        return ("F", c, rt, rc);
    }

    /// <summary>Triggers that enforce a foreign key on inserts and updates of the child table (dropped with the constraint).</summary>
    public static IEnumerable<string> Fk(string cn, string child, string cols, string pt, string pc)
    {
        var a = cols.Split(", "); var b = pc.Split(", ");
        var cond = string.Join(" AND ", a.Select((c, i) => $"{pt}.{b[i]} = NEW.{c}"));
        var set = string.Join(" AND ", a.Select(c => $"NEW.{c} IS NOT NULL"));
        // Only inserts and updates of the child table are checked. Deleting or changing a
        // referenced parent row is not blocked, where SQL Server fails it with error 547.
        foreach (var ev in new[] { "INSERT", "UPDATE" })
            yield return $"CREATE TRIGGER {Qi(cn + "_" + ev)} BEFORE {ev} ON {child} WHEN {set} AND NOT EXISTS (SELECT 1 FROM {pt} WHERE {cond}) BEGIN SELECT RAISE(ABORT, " +
                Q($"#547#The {ev} statement conflicted with the FOREIGN KEY constraint \"{cn}\". The conflict occurred in table \"dbo.{Unq(pt)}\".") + "); END";
    }
    public string ColList()
    {
        Exp("(");
        var s = List(() => { var c = Qi(Ident()); Acc("ASC"); Acc("DESC"); return c; });
        Exp(")"); return s;
    }
    public void Skip() { Exp("("); for (int d = 1; d > 0; P++) { if (Cur.K == K.End) throw Err(); if (Is("(")) d++; else if (Is(")")) d--; } }
}
