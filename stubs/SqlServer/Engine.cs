// Stand-in (test double) for SQL Server: runs T-SQL batches, procedures and bulk inserts on a SQLite database.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Runs T-SQL on a SQLite file. Each Session turns a batch, or the saved text of a stored
/// procedure, into a list of actions that run against a Frame of variables and cursors. After DDL
/// the engine bumps a version number, so the next statement gets a rebuilt Catalog, and the sys
/// tables are refilled before any query that reads them. SQLite error text is mapped to SQL Server
/// error numbers and messages.
/// </summary>
public sealed class SqliteEngine : IEngine
{
    readonly string cs, db;
    int version;
    Catalog cat;

    public SqliteEngine(string dbPath)
    {
        cs = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false, DefaultTimeout = 30 }.ToString();
        db = Path.GetFileNameWithoutExtension(dbPath);
        using var c = new SqliteConnection(cs);
        c.Open();
        Catalog.Exec(c, "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __objects(id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE, type TEXT, parent TEXT COLLATE NOCASE, cols TEXT, created TEXT, def TEXT)");
    }

    public ISession Open() => new Session(this, cs);
    internal Catalog Cat(SqliteConnection c) { lock (this) return cat?.Version == version ? cat : cat = Catalog.Build(c, version, db); }
    internal void Changed() { lock (this) version++; }
}

sealed class Frame
{
    public readonly Dictionary<string, (Ty T, object V)> V = new();
    public readonly Dictionary<string, Cursor> C = new(StringComparer.OrdinalIgnoreCase);
}
sealed class Cursor { public Tr R; public int At; public List<object[]> Rows; public int Pos; }
sealed class Ret : Exception { }

sealed class Session : ISession
{
    readonly SqliteEngine eng;
    readonly SqliteConnection conn;
    Catalog cat;
    int filled = -1, rowCount, fetch = -1;
    Action<Result> emit;
    public bool InTransaction { get; private set; }

    public Session(SqliteEngine e, string cs)
    {
        eng = e; conn = new SqliteConnection(cs); conn.Open();
        F("tadd", a => Fn.Add(a[0], a[1]));
        F("tsub", a => Fn.Sub(a[0], a[1]));
        F("getdate", a => Fn.Fmt(DateTime.Now));
        F("tconvert", a => Fn.Conv(a[1], Ty.Parse((string)a[0]), a[2] == null ? 0 : (int)Fn.Long(a[2])));
        F("dateadd", a => Fn.DateAdd((string)a[0], a[1], a[2]));
        F("tformat", a => Fn.Format(a[0], Fn.Str(a[1])));
        F("quotename", a => Fn.QuoteName(a[0], a.Length > 1 ? a[1] : null));
        F("object_id", a => cat.ObjectId(Fn.Str(a[0]), a.Length > 1 ? Fn.Str(a[1]) : null));
        F("objectproperty", a => cat.ObjectProperty(a[0], Fn.Str(a[1])));
        F("columnproperty", a => cat.ColumnProperty(a[0], Fn.Str(a[1]), Fn.Str(a[2])));
        F("ident_seed", a => cat.IdentSeed(Fn.Str(a[0])));
        Catalog.CreateSys(conn);
    }

    void F(string n, Func<object[], object> f) => conn.CreateFunction(n, (object[] a) =>
    {
        try { return f(a); } catch (SqlError e) { throw new Exception($"#{e.Number}#{e.Message}"); }
    });

    Catalog Cat() => cat = eng.Cat(conn);
    int Exec(string sql, params object[] ps) => Catalog.Exec(conn, sql, ps);

    // ---------- ISession ----------
    public void Execute(string sql, IReadOnlyDictionary<string, object> parameters, Action<Result> emit)
    {
        lock (this)
        {
            this.emit = emit;
            var f = new Frame();
            foreach (var (k, v) in parameters ?? new Dictionary<string, object>()) f.V[Key(k)] = (Fn.TyOf(v), Fn.Native(v));
            Guard(() => Batch(sql, f));
        }
    }

    public void ExecuteProcedure(string name, IReadOnlyDictionary<string, object> parameters, Action<Result> emit)
    {
        lock (this)
        {
            this.emit = emit;
            Guard(() => Call(name, (parameters ?? new Dictionary<string, object>()).Select(p => (Key(p.Key), Fn.Native(p.Value))).ToList()));
        }
    }

    static string Key(string n) => (n.StartsWith('@') ? n : "@" + n).ToLowerInvariant();

    public void Begin() { lock (this) { Exec("BEGIN"); InTransaction = true; } }
    /// <summary>
    /// COMMIT or ROLLBACK with no open transaction does nothing here, while SQL Server raises an
    /// error for either.
    /// </summary>
    public void Commit() { lock (this) { if (InTransaction) Exec("COMMIT"); InTransaction = false; } }
    public void Rollback() { lock (this) { if (InTransaction) Exec("ROLLBACK"); InTransaction = false; } }

    public IReadOnlyList<Column> GetColumns(string table)
    {
        lock (this) return TableCols(table).Select(c => ColOf(c.Name, c.T)).ToList();
    }

    List<Item> TableCols(string table) => Cat().Cols(Catalog.Bare(table).ToLowerInvariant()) ?? throw new SqlError($"Invalid object name '{table}'.", 208);

    public void BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object[]> rows)
    {
        lock (this) Guard(() =>
        {
            var tc = TableCols(table);
            var tys = columns.Select(c => tc.FirstOrDefault(x => x.Name.Equals(c, StringComparison.OrdinalIgnoreCase))?.T
                ?? throw new SqlError($"Invalid column name '{c}'.", 207)).ToList();
            Exec("SAVEPOINT bulk");
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"INSERT INTO {Tr.Qi(Catalog.Bare(table))} ({string.Join(", ", columns.Select(Tr.Qi))}) VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
                foreach (var row in rows)
                {
                    cmd.Parameters.Clear();
                    for (int i = 0; i < tys.Count; i++) cmd.Parameters.AddWithValue("@p" + i, Fn.Conv(Fn.Native(row[i]), tys[i]) ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                Exec("RELEASE bulk");
            }
            catch { Exec("ROLLBACK TO bulk"); Exec("RELEASE bulk"); throw; }
        });
    }

    public void Dispose()
    {
        lock (this) { if (InTransaction) Rollback(); conn.Dispose(); }
    }

    // ---------- errors ----------
    static void Guard(Action a)
    {
        try { a(); }
        catch (SqliteException e) { throw Map(e.Message); }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException or IndexOutOfRangeException)
        { throw new SqlError(e.Message, 50000); }
    }

    static readonly (string re, int n, string msg)[] Errs = {
        (@"^#(\d+)#(.*)$", 0, null),
        (@"^no such table: (?:\w+\.)?(.+)$", 208, "Invalid object name '$1'."),
        (@"^no such column: (?:.*\.)?(.+)$", 207, "Invalid column name '$1'."),
        (@"^ambiguous column name: (?:.*\.)?(.+)$", 209, "Ambiguous column name '$1'."),
        (@"^no such function: (.+)$", 195, "'$1' is not a recognized built-in function name."),
        (@"^UNIQUE constraint failed: (.+)$", 2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key ($1)."),
        (@"^NOT NULL constraint failed: (.+)\.(.+)$", 515, "Cannot insert the value NULL into column '$2', table '$1'; column does not allow nulls. INSERT fails."),
        (@"^(?:table|index|view) [`""]?([^`""]+)[`""]? already exists$", 2714, "There is already an object named '$1' in the database."),
        (@"^no such index: (.+)$", 3701, "Cannot drop the index '$1', because it does not exist or you do not have permission.") };

    static SqlError Map(string m)
    {
        int i = m.IndexOf('\'');
        if (i >= 0 && m.EndsWith("'.")) m = m[(i + 1)..^2];
        foreach (var (re, n, msg) in Errs)
        {
            var x = Regex.Match(m, re, RegexOptions.Singleline);
            if (x.Success) return n == 0 ? new SqlError(x.Groups[2].Value, int.Parse(x.Groups[1].Value)) : new SqlError(x.Result(msg), n);
        }
        return new SqlError(m, 50000);
    }

    // ---------- running ----------
    void Batch(string sql, Frame f)
    {
        var r = new Tr(Lexer.Lex(sql), sql, Cat());
        var code = new List<Action<Frame>>();
        while (r.Cur.K != K.End) if (!r.Acc(";")) code.Add(Stmt(r));
        try { foreach (var a in code) a(f); } catch (Ret) { }
    }

    Tr At(Tr r, int at, Frame f) => new(r.T, r.Text, Cat(), at) { VarTy = n => f.V.TryGetValue(n, out var v) ? v.T : null };

    SqliteCommand Cmd(Tr t, string sql, Frame f, object[] caps = null)
    {
        if (t.UsesCat && filled != cat.Version) { cat.Fill(conn); filled = cat.Version; }
        var cmd = conn.CreateCommand(); cmd.CommandText = sql;
        foreach (var (pn, vn) in t.Used) cmd.Parameters.AddWithValue(pn, Val(f, vn) ?? DBNull.Value);
        for (int i = 0; caps != null && i < caps.Length; i++) cmd.Parameters.AddWithValue("@__c" + i, caps[i] ?? DBNull.Value);
        return cmd;
    }

    object Val(Frame f, string v) => v switch
    {
        "@@rowcount" => (long)rowCount, "@@fetch_status" => (long)fetch, "@@trancount" => InTransaction ? 1L : 0L, "@@error" => 0L,
        _ when v.StartsWith("@@") => null,
        _ => f.V.TryGetValue(v, out var x) ? x.V : throw new SqlError($"Must declare the scalar variable \"{v}\".", 137, 15)
    };

    (string[] names, List<object[]> rows) Query(Tr t, string sql, Frame f, object[] caps = null)
    {
        using var cmd = Cmd(t, sql, f, caps);
        using var rd = cmd.ExecuteReader();
        var names = Enumerable.Range(0, rd.FieldCount).Select(rd.GetName).ToArray();
        var rows = new List<object[]>();
        while (rd.Read()) { var a = new object[rd.FieldCount]; for (int i = 0; i < a.Length; i++) a[i] = rd.IsDBNull(i) ? null : rd.GetValue(i); rows.Add(a); }
        return (names, rows);
    }

    object Eval(Tr r, int at, Frame f)
    {
        var t = At(r, at, f); var x = t.Expr();
        return Query(t, "SELECT " + x.S, f).rows[0][0];
    }
    bool Truth(Tr r, int at, Frame f)
    {
        var t = At(r, at, f); var x = t.Expr();
        return Query(t, $"SELECT CASE WHEN {x.S} THEN 1 ELSE 0 END", f).rows[0][0] is 1L;
    }

    void Assign(Frame f, string name, string op, object val)
    {
        if (!f.V.TryGetValue(name, out var v)) throw new SqlError($"Must declare the scalar variable \"{name}\".", 137, 15);
        if (op == "+=") val = Fn.Add(v.V, val); else if (op == "-=") val = Fn.Sub(v.V, val);
        f.V[name] = (v.T, Fn.Conv(val, v.T));
    }

    void Dml(Tr r, int at, Frame f)
    {
        var t = At(r, at, f); var s = t.Dml();
        if (s.Items == null)
        {
            using var cmd = Cmd(t, s.Sql, f);
            rowCount = cmd.ExecuteNonQuery();
            emit(new Result { RowCount = rowCount });
            return;
        }
        var (names, rows) = Query(t, s.Sql, f);
        rowCount = rows.Count;
        if (s.Vars == null) { emit(MakeResult(s.Items, names, rows)); return; }
        foreach (var row in rows)
        {
            var vals = s.Rhs == null ? row : Query(t, s.Rhs, f, row).rows[0];
            for (int i = 0; i < s.Vars.Count; i++) Assign(f, s.Vars[i], "=", vals[i]);
        }
    }

    static Column ColOf(string name, Ty t) => new()
    {
        Name = name, Type = t.T, Nullable = !t.NotNull, Identity = t.Ident, Precision = t.T == SqlType.Decimal && t.Len > 0 ? t.Len : 38, Scale = t.T == SqlType.Decimal && t.Len > 0 ? t.Scale : -1,
        MaxLength = t.T == SqlType.NVarChar ? t.Len == 0 ? 4000 : t.Len : t.T == SqlType.VarBinary ? t.Len == 0 ? 8000 : t.Len : 4000
    };

    static Result MakeResult(List<Item> items, string[] names, List<object[]> rows)
    {
        var res = new Result { Columns = new(), RowCount = rows.Count };
        bool typed = items.Count == names.Length && !items.Contains(null);
        for (int i = 0; i < names.Length; i++)
        {
            var ty = typed ? items[i].T : null;
            if (ty == null)
            {
                var v = rows.Select(x => x[i]).FirstOrDefault(x => x != null);
                ty = Ty.Parse(v switch
                {
                    long => rows.All(x => x[i] is not long l || l is >= int.MinValue and <= int.MaxValue) ? "int" : "bigint",
                    double => "float", byte[] => "varbinary", _ => "nvarchar"
                });
            }
            var c = ColOf(typed ? items[i].Name : names[i], ty);
            if (c.Type == SqlType.NVarChar && c.MaxLength > 0 && rows.Any(x => Fn.Str(x[i])?.Length > c.MaxLength)) c.MaxLength = -1;
            res.Columns.Add(c);
        }
        foreach (var row in rows) res.Rows.Add(row.Select((v, i) => Fn.Out(v, res.Columns[i].Type)).ToArray());
        return res;
    }

    // ---------- statements ----------
    Action<Frame> Stmt(Tr r)
    {
        int at = r.P; var t = r.Cur;
        var k = t.K == K.Id && !t.Q ? t.V.ToUpperInvariant() : "";
        switch (k)
        {
            case "SELECT" or "INSERT" or "UPDATE" or "DELETE":
                r.Dml(); return f => Dml(r, at, f);
            case "IF" or "WHILE":
                {
                    r.P++; int c = r.P; r.Expr(); var body = Stmt(r);
                    // BREAK and CONTINUE have no case in this switch, so they end in the syntax
                    // error below, unlike SQL Server, which accepts them inside WHILE.
                    if (k == "WHILE") return f => { while (Truth(r, c, f)) body(f); };
                    var el = r.Acc("ELSE") ? Stmt(r) : null;
                    return f => { if (Truth(r, c, f)) body(f); else el?.Invoke(f); };
                }
            case "BEGIN":
                {
                    r.P++; var l = new List<Action<Frame>>();
                    while (!r.Acc("END")) { if (r.Cur.K == K.End) throw r.Err(); if (!r.Acc(";")) l.Add(Stmt(r)); }
                    return f => { foreach (var a in l) a(f); };
                }
            case "DECLARE": return Declare(r);
            case "SET": return Set(r);
            case "EXEC" or "EXECUTE": return ExecStmt(r);
            case "OPEN":
                {
                    r.P++; var n = r.Ident();
                    return f => { var c = Cur(f, n); var tr = At(c.R, c.At, f); c.Rows = Query(tr, tr.Select().Sql, f).rows; c.Pos = 0; };
                }
            case "FETCH":
                {
                    r.P++; r.Acc("NEXT"); r.Acc("FROM"); var n = r.Ident(); var into = new List<string>();
                    if (r.Acc("INTO")) do into.Add(r.VarName()); while (r.Acc(","));
                    return f =>
                    {
                        var c = Cur(f, n);
                        if (c.Rows == null || c.Pos >= c.Rows.Count) { fetch = -1; return; }
                        var row = c.Rows[c.Pos++]; fetch = 0;
                        for (int i = 0; i < into.Count; i++) Assign(f, into[i], "=", row[i]);
                    };
                }
            case "CLOSE" or "DEALLOCATE":
                {
                    r.P++; var n = r.Ident();
                    return f => { var c = Cur(f, n); c.Rows = null; if (k == "DEALLOCATE") f.C.Remove(n); };
                }
            case "RAISERROR":
                {
                    r.P++; r.Exp("("); var ps = new List<int>();
                    do { ps.Add(r.P); r.Expr(); } while (r.Acc(","));
                    r.Exp(")"); if (r.Acc("WITH")) r.Ident();
                    return f =>
                    {
                        var v = ps.Select(p => Eval(r, p, f)).ToList(); int i = 3;
                        var msg = Regex.Replace(Fn.Str(v[0]) ?? "", "%[sdi]", _ => i < v.Count ? Fn.Str(v[i++]) : "");
                        var sev = Fn.Long(v[1]);
                        // Severity 10 or lower is dropped here, whereas SQL Server returns it to
                        // the client as an informational message. The WITH option is read and
                        // ignored.
                        if (sev > 10) throw new SqlError(msg, 50000, (byte)sev);
                    };
                }
            case "RETURN": r.P++; return f => throw new Ret();
            case "CREATE" or "ALTER" or "DROP" or "TRUNCATE":
                { var a = Ddl(r); return f => { a(f); eng.Changed(); }; }
        }
        throw r.Err();
    }

    static Cursor Cur(Frame f, string n) => f.C.TryGetValue(n, out var c) ? c : throw new SqlError($"A cursor with the name '{n}' does not exist.", 16916);

    Action<Frame> Declare(Tr r)
    {
        r.P++;
        if (r.Cur.K == K.Id)
        {
            var n = r.Ident(); r.Exp("CURSOR");
            while (!r.Acc("FOR")) { if (r.Cur.K != K.Id) throw r.Err(); r.P++; }
            int at = r.P; r.Select();
            return f => f.C[n] = new Cursor { R = r, At = at };
        }
        var l = new List<(string v, string ty, int init)>();
        do
        {
            var v = r.VarName(); r.Acc("AS");
            if (r.Acc("CURSOR")) { l.Add((v, "nvarchar", -1)); continue; }
            var ty = r.TypeName(); int init = -1;
            if (r.Acc("=")) { init = r.P; r.Expr(); }
            l.Add((v, ty, init));
        } while (r.Acc(","));
        return f =>
        {
            foreach (var (v, ty, init) in l)
            {
                var t = Ty.Parse(ty);
                f.V[v] = (t, init >= 0 ? Fn.Conv(Eval(r, init, f), t) : f.V.TryGetValue(v, out var o) ? o.V : null);
            }
        };
    }

    Action<Frame> Set(Tr r)
    {
        r.P++;
        if (r.Cur.K == K.Var)
        {
            var v = r.VarName(); var op = r.Cur.V;
            if (r.Cur.K != K.Op || op is not ("=" or "+=" or "-=")) throw r.Err();
            r.P++; int at = r.P; r.Expr();
            return f => { Assign(f, v, op, Eval(r, at, f)); rowCount = 1; };
        }
        // SET options such as SET NOCOUNT ON are parsed and ignored, so none of them changes
        // behaviour as it would in SQL Server.
        r.Ident(); if (!r.Acc("ON")) r.Ident();
        return f => { };
    }

    Action<Frame> ExecStmt(Tr r)
    {
        r.P++;
        if (r.Acc("("))
        {
            int e = r.P; r.Expr(); r.Exp(")");
            return f => Batch(Fn.Str(Eval(r, e, f)) ?? "", new Frame());
        }
        if (r.Cur.K == K.Var && r.Is("=", 1)) r.P += 2;
        while (r.Acc(".")) { }
        var name = r.Ident();
        while (r.Acc(".")) if (r.Cur.K == K.Id) name = r.Ident();
        var args = new List<(string n, int at)>();
        if (r.Cur.K is K.Var or K.Str or K.Num || r.Is("-") || r.Is("NULL"))
            do
            {
                string n = null;
                if (r.Cur.K == K.Var && r.Is("=", 1)) { n = r.VarName(); r.P++; }
                args.Add((n, r.P)); r.Expr(); if (!r.Acc("OUTPUT")) r.Acc("OUT");
            } while (r.Acc(","));
        return f => Call(name, args.Select(a => (a.n, Eval(r, a.at, f))).ToList());
    }

    void Call(string name, List<(string n, object v)> a)
    {
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) { SpExecuteSql(a); return; }
        var def = Catalog.Rows(conn, "SELECT def FROM __objects WHERE type = 'P' AND name = @p0", Catalog.Bare(name)).FirstOrDefault()?[0] as string
            ?? throw new SqlError($"Could not find stored procedure '{name}'.", 2812);
        var r = new Tr(Lexer.Lex(def), def, Cat(), 1);
        if (!r.Acc("PROCEDURE")) r.Exp("PROC");
        r.Name();
        bool paren = r.Acc("(");
        var ps = new List<(string n, string shown, Ty t, int d)>();
        while (r.Cur.K == K.Var)
        {
            var shown = r.Cur.V; var n = r.VarName(); r.Acc("AS"); var t = Ty.Parse(r.TypeName()); int d = -1;
            if (r.Acc("=")) { d = r.P; r.Expr(); }
            if (!r.Acc("OUTPUT")) r.Acc("OUT");
            ps.Add((n, shown, t, d));
            if (!r.Acc(",")) break;
        }
        if (paren) r.Exp(")");
        r.Exp("AS");
        var body = new List<Action<Frame>>();
        while (r.Cur.K != K.End) if (!r.Acc(";")) body.Add(Stmt(r));
        var f = new Frame();
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i]; int k = a.FindIndex(x => x.n == p.n);
            if (k < 0 && i < a.Count && a[i].n == null) k = i;
            var v = k >= 0 ? a[k].v : p.d >= 0 ? Eval(r, p.d, f)
                : throw new SqlError($"Procedure or function '{name}' expects parameter '{p.shown}', which was not supplied.", 201);
            f.V[p.n] = (p.t, Fn.Conv(v, p.t));
        }
        try { foreach (var s in body) s(f); } catch (Ret) { }
    }

    void SpExecuteSql(List<(string n, object v)> a)
    {
        var f = new Frame();
        if (a.Count > 1)
        {
            var r = new Tr(Lexer.Lex(Fn.Str(a[1].v) ?? ""), "", null);
            var decl = new List<(string n, Ty t)>();
            while (r.Cur.K == K.Var) { decl.Add((r.VarName(), Ty.Parse(r.TypeName()))); if (!r.Acc("OUTPUT")) r.Acc("OUT"); if (!r.Acc(",")) break; }
            for (int i = 2; i < a.Count; i++)
            {
                var d = a[i].n == null ? decl[i - 2] : decl.Find(x => x.n == a[i].n);
                f.V[d.n] = (d.t, Fn.Conv(a[i].v, d.t));
            }
        }
        Batch(Fn.Str(a[0].v) ?? "", f);
    }

    // ---------- DDL ----------
    void AddObj(string name, string type, string parent, string cols = null, string def = null) =>
        Exec("INSERT INTO __objects(name, type, parent, cols, created, def) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", name, type, parent, cols, Fn.Fmt(DateTime.Now), def);

    Action<Frame> Ddl(Tr r)
    {
        int start = r.Cur.Pos;
        var k = r.T[r.P++].V.ToUpperInvariant();
        // TRUNCATE becomes a plain DELETE, so unlike SQL Server it does not reset the identity
        // seed of an AUTOINCREMENT column.
        if (k == "TRUNCATE") { r.Exp("TABLE"); var ts = r.Table(r.Name()).sql; return f => Exec("DELETE FROM " + ts); }
        var what = r.Cur.K == K.Id ? r.Cur.V.ToUpperInvariant() : "";
        if (k == "DROP")
        {
            r.P++;
            bool ie = r.Acc("IF") && r.Acc("EXISTS");
            var names = new List<List<string>>();
            do names.Add(r.Name()); while (r.Acc(","));
            if (what == "INDEX" && r.Acc("ON")) r.Name();
            return f =>
            {
                foreach (var p in names)
                {
                    var n = p[^1];
                    string Gone(string kind) => $"Cannot drop the {kind} '{string.Join(".", p)}', because it does not exist or you do not have permission.";
                    if (what == "TABLE")
                    {
                        if (Catalog.Rows(conn, "SELECT 1 FROM sqlite_schema WHERE type = 'table' AND name = @p0 COLLATE NOCASE", n).Count == 0)
                        { if (ie) continue; throw new SqlError(Gone("table"), 3701); }
                        Exec($"DROP TABLE {Tr.Qi(n)}");
                        Exec("DELETE FROM __objects WHERE (name = @p0 AND type = 'U') OR parent = @p0", n);
                    }
                    else if (what == "INDEX") Exec($"DROP INDEX {(ie ? "IF EXISTS " : "")}{Tr.Qi(n)}");
                    else if (what == "STATISTICS")
                    {
                        if (Exec("DELETE FROM __objects WHERE type = 'ST' AND name = @p0 AND parent = @p1", n, p.Count > 1 ? p[^2] : "") == 0) throw new SqlError(Gone("statistics"), 3701);
                    }
                    else throw new SqlError($"Incorrect syntax near '{what}'.", 102, 15);
                }
            };
        }
        bool uniq = r.Acc("UNIQUE"); if (!r.Acc("CLUSTERED")) r.Acc("NONCLUSTERED");
        if (k == "CREATE" && r.Acc("TABLE"))
        {
            int at = r.P; r.CreateTable();
            return f =>
            {
                var (n, sqls, cons) = At(r, at, f).CreateTable();
                foreach (var s in sqls) Exec(s);
                AddObj(n, "U", null);
                foreach (var (ty, cn) in cons) AddObj(cn, ty, n);
            };
        }
        if (k == "CREATE" && (r.Acc("INDEX") || r.Acc("STATISTICS")))
        {
            bool stats = r.T[r.P - 1].V.Equals("STATISTICS", StringComparison.OrdinalIgnoreCase);
            var n = r.Ident(); r.Exp("ON"); var (tk, ts) = r.Table(r.Name()); var cols = r.ColList();
            if (r.Acc("INCLUDE")) r.ColList();
            if (r.Acc("WITH")) { if (r.Is("(")) r.Skip(); else r.Ident(); }
            if (stats) return f => AddObj(n, "ST", Catalog.Bare(ts), Tr.Unq(cols).Replace(" ", ""));
            return f => Exec($"CREATE {(uniq ? "UNIQUE " : "")}INDEX {Tr.Qi(n)} ON {ts} ({cols})");
        }
        if (k == "ALTER" && r.Acc("TABLE"))
        {
            var tn = Catalog.Bare(r.Table(r.Name()).sql);
            // ALTER TABLE accepts only DROP CONSTRAINT here. Forms that SQL Server supports, such
            // as ADD or ALTER COLUMN, end in a syntax error.
            r.Exp("DROP"); r.Exp("CONSTRAINT"); var cn = r.Ident();
            return f =>
            {
                var ty = Catalog.Rows(conn, "SELECT type FROM __objects WHERE name = @p0 AND parent = @p1", cn, tn).FirstOrDefault()?[0] as string
                    ?? throw new SqlError($"'{cn}' is not a constraint.", 3728);
                if (ty == "UQ") Exec($"DROP INDEX IF EXISTS {Tr.Qi(cn)}");
                if (ty == "F") Exec($"DROP TRIGGER IF EXISTS {Tr.Qi(cn + "_INSERT")}; DROP TRIGGER IF EXISTS {Tr.Qi(cn + "_UPDATE")}");
                Exec("DELETE FROM __objects WHERE name = @p0 AND parent = @p1", cn, tn);
            };
        }
        // ALTER PROCEDURE, VIEW, FUNCTION and TRIGGER reach this error, though SQL Server supports
        // them.
        if (k != "CREATE" || !new[] { "PROCEDURE", "PROC", "VIEW", "FUNCTION", "TRIGGER" }.Any(r.Acc)) throw r.Err();
        var name = r.Name()[^1];
        string type = what switch { "VIEW" => "V", "TRIGGER" => "TR", "FUNCTION" => "FN", _ => "P" }, parent = null;
        int view = -1;
        if (type == "TR") { r.Exp("ON"); parent = Catalog.Bare(r.Table(r.Name()).sql); }
        if (type == "FN") { while (r.Cur.K != K.End && !r.Acc("RETURNS")) r.P++; type = r.Is("TABLE") ? "IF" : r.Cur.K == K.Var ? "TF" : "FN"; }
        if (type == "V") { while (!r.Acc("AS")) { if (r.Cur.K == K.End) throw r.Err(); r.P++; } view = r.P; r.Select(); }
        // A procedure body is skipped unparsed and kept as text, so its syntax errors show up only
        // when Call parses it, whereas SQL Server checks syntax at CREATE.
        r.P = r.T.Count - 1;
        var text = r.Text[start..];
        return f =>
        {
            if (Cat().ObjectId(name, null) != null) throw new SqlError($"There is already an object named '{name}' in the database.", 2714);
            if (view >= 0) Exec($"CREATE VIEW {Tr.Qi(name)} AS {At(r, view, f).Select().Sql}");
            else AddObj(name, type, parent, null, text);
        };
    }
}
