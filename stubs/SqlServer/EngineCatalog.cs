// Stand-in (test double) for SQL Server: the catalog (sys.*, INFORMATION_SCHEMA.*, OBJECT_ID...) computed from the SQLite database.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Builds a snapshot, per version, of the user tables, indexes and __objects records, with a column
/// type for each table column. It answers OBJECT_ID, OBJECTPROPERTY, COLUMNPROPERTY and IDENT_SEED
/// from that snapshot. CreateSys attaches in-memory sys and INFORMATION_SCHEMA databases with fixed
/// table shapes, and Fill rewrites their rows from a built snapshot.
/// </summary>
sealed class Obj { public long Id; public string Name, Type, Parent, Cols, Created; }

/// <summary>A snapshot of tables, their SQL Server column types and the objects recorded in __objects.</summary>
sealed class Catalog
{
    static readonly string[] Sys = {
        "sys.objects(object_id int,name nvarchar(128),type nvarchar(2),parent_object_id int,schema_id int,create_date datetime,modify_date datetime,is_ms_shipped bit)",
        "sys.tables(object_id int,name nvarchar(128),type nvarchar(2),parent_object_id int,schema_id int,create_date datetime,modify_date datetime,is_ms_shipped bit)",
        "sys.columns(object_id int,name nvarchar(128),column_id int,is_nullable bit,is_identity bit)",
        "sys.indexes(object_id int,name nvarchar(128),index_id int,type int,type_desc nvarchar(60),is_unique bit,is_primary_key bit,is_unique_constraint bit)",
        "sys.stats(object_id int,name nvarchar(128),stats_id int,user_created bit)",
        "sys.stats_columns(object_id int,stats_id int,stats_column_id int,column_id int)",
        "sys.sysobjects(id int,name nvarchar(128),xtype nvarchar(2),type nvarchar(2),parent_obj int,crdate datetime)",
        "sys.syscolumns(id int,name nvarchar(128),colid int)",
        "INFORMATION_SCHEMA.TABLES(TABLE_CATALOG nvarchar(128),TABLE_SCHEMA nvarchar(128),TABLE_NAME nvarchar(128),TABLE_TYPE nvarchar(10))",
        "INFORMATION_SCHEMA.COLUMNS(TABLE_CATALOG nvarchar(128),TABLE_SCHEMA nvarchar(128),TABLE_NAME nvarchar(128),COLUMN_NAME nvarchar(128),ORDINAL_POSITION int,COLUMN_DEFAULT nvarchar(4000),IS_NULLABLE nvarchar(3),DATA_TYPE nvarchar(128),CHARACTER_MAXIMUM_LENGTH int)",
        "INFORMATION_SCHEMA.TABLE_CONSTRAINTS(CONSTRAINT_CATALOG nvarchar(128),CONSTRAINT_SCHEMA nvarchar(128),CONSTRAINT_NAME nvarchar(128),TABLE_CATALOG nvarchar(128),TABLE_SCHEMA nvarchar(128),TABLE_NAME nvarchar(128),CONSTRAINT_TYPE nvarchar(11))" };

    public int Version;
    public readonly Dictionary<string, List<Item>> Tabs = new();
    public readonly List<Obj> Objs = new();
    readonly List<(string name, string table, bool unique)> idx = new();
    string db;

    public List<Item> Cols(string key) => Tabs.GetValueOrDefault(key);

    static (string name, List<Item> cols) Def(string d)
    {
        int i = d.IndexOf('(');
        return (d[..i], d[(i + 1)..^1].Split(',').Select(c => c.Split(' ')).Select(c => new Item(c[0], Ty.Parse(c[1]))).ToList());
    }
    static string Sql(string name) => string.Join(".", name.Split('.').Select(Tr.Qi));

    public static int Exec(SqliteConnection c, string sql, params object[] ps)
    {
        using var cmd = Cmd(c, sql, ps); return cmd.ExecuteNonQuery();
    }
    public static List<object[]> Rows(SqliteConnection c, string sql, params object[] ps)
    {
        using var cmd = Cmd(c, sql, ps); using var r = cmd.ExecuteReader();
        var l = new List<object[]>();
        while (r.Read()) { var a = new object[r.FieldCount]; for (int i = 0; i < a.Length; i++) a[i] = r.IsDBNull(i) ? null : r.GetValue(i); l.Add(a); }
        return l;
    }
    static SqliteCommand Cmd(SqliteConnection c, string sql, object[] ps)
    {
        var cmd = c.CreateCommand(); cmd.CommandText = sql;
        for (int i = 0; i < ps.Length; i++) cmd.Parameters.AddWithValue("@p" + i, Fn.Native(ps[i]) ?? DBNull.Value);
        return cmd;
    }

    public static void CreateSys(SqliteConnection c)
    {
        Exec(c, "ATTACH ':memory:' AS sys; ATTACH ':memory:' AS INFORMATION_SCHEMA");
        foreach (var (n, cols) in Sys.Select(Def))
            Exec(c, $"CREATE TABLE {Sql(n)} ({string.Join(", ", cols.Select(x => Tr.Qi(x.Name) + " " + x.T.Name + (x.T.IsChar ? $"({x.T.Len}) COLLATE NOCASE" : "")))})");
    }

    public static Catalog Build(SqliteConnection c, int version, string db)
    {
        var k = new Catalog { Version = version, db = db };
        const string user = "type IN ('table','view') AND name NOT LIKE 'sqlite%' AND name <> '__objects'";
        Exec(c, $"INSERT INTO __objects(name, type, created) SELECT name, CASE type WHEN 'view' THEN 'V' ELSE 'U' END, getdate() FROM sqlite_schema s WHERE {user} AND NOT EXISTS (SELECT 1 FROM __objects o WHERE o.name = s.name AND o.type IN ('U', 'V'))");
        foreach (var r in Rows(c, "SELECT id, name, type, parent, cols, created FROM __objects ORDER BY id"))
            k.Objs.Add(new Obj { Id = (long)r[0], Name = (string)r[1], Type = (string)r[2], Parent = r[3] as string, Cols = r[4] as string, Created = r[5] as string });
        foreach (var r in Rows(c, $"SELECT name, sql FROM sqlite_schema WHERE {user}"))
        {
            bool auto = (r[1] as string ?? "").Contains("AUTOINCREMENT");
            k.Tabs[((string)r[0]).ToLowerInvariant()] = Rows(c, "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0)", r[0]).Select(p =>
            {
                var t = Ty.Parse((string)p[1]);
                t.Ident = auto && (long)p[4] == 1 && (string)p[1] == "INTEGER";
                t.NotNull = (long)p[2] == 1 || t.Ident; t.Dflt = Dflt(p[3] as string);
                return new Item((string)p[0], t);
            }).ToList();
        }
        foreach (var r in Rows(c, "SELECT name, tbl_name, sql FROM sqlite_schema WHERE type = 'index' AND sql IS NOT NULL"))
            k.idx.Add(((string)r[0], (string)r[1], ((string)r[2]).StartsWith("CREATE UNIQUE", StringComparison.OrdinalIgnoreCase)));
        foreach (var (n, cols) in Sys.Select(Def)) k.Tabs[n.ToLowerInvariant()] = cols;
        return k;
    }

    /// <summary>A SQLite default expression as SQL Server shows COLUMN_DEFAULT: ((0)), ('x'), (getdate()).</summary>
    static string Dflt(string s)
    {
        if (s == null) return null;
        while (s.Length > 1 && s[0] == '(' && s[^1] == ')') s = s[1..^1].Trim();
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _) ? $"(({s}))" : $"({s})";
    }

    public static string Bare(string s) => (s.Split('.').LastOrDefault(x => x != "") ?? "").Trim().Trim('[', ']', '"', '`');

    Obj Find(object id) => id == null ? null : Objs.FirstOrDefault(o => o.Id == Fn.Long(id));
    public object ObjectId(string name, string type)
    {
        if (name == null) return null;
        // The schema part of the name is dropped, so 'other.T' finds a table T, where SQL Server
        // would look only in schema other.
        var n = Bare(name); type = type?.Trim();
        return Objs.FirstOrDefault(o => o.Name.Equals(n, StringComparison.OrdinalIgnoreCase) && (type == null ? o.Type != "ST" : o.Type.Equals(type, StringComparison.OrdinalIgnoreCase)))?.Id;
    }
    public object ObjectProperty(object id, string prop)
    {
        var o = Find(id);
        if (o == null) return null;
        var t = prop?.ToLowerInvariant() switch { "istable" or "isusertable" => "U", "isview" => "V", "isprocedure" => "P", "istrigger" => "TR", _ => null };
        return t == null ? null : o.Type == t ? 1L : 0L;
    }
    public object ColumnProperty(object id, string col, string prop)
    {
        var o = Find(id);
        var c = o == null ? null : Cols(o.Name.ToLowerInvariant())?.FirstOrDefault(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
        if (c == null) return null;
        return prop?.ToLowerInvariant() switch { "isidentity" => c.T.Ident ? 1L : 0L, "allowsnull" => c.T.NotNull ? 0L : 1L, _ => null };
    }
    /// <summary>
    /// IDENT_SEED gives 1 for any table with an identity column, whatever seed was declared, while
    /// SQL Server returns the declared seed.
    /// </summary>
    public object IdentSeed(string name) => name != null && Objs.Any(o => o.Type == "U" && o.Name.Equals(Bare(name), StringComparison.OrdinalIgnoreCase))
        && Cols(Bare(name).ToLowerInvariant())?.Any(c => c.T.Ident) == true ? 1L : null;

    /// <summary>Writes the snapshot into this connection's attached sys and INFORMATION_SCHEMA tables.</summary>
    public void Fill(SqliteConnection c)
    {
        var rows = Sys.ToDictionary(d => Def(d).name.ToLowerInvariant(), _ => new List<object[]>());
        void R(string t, params object[] v) => rows[t].Add(v);
        long Id(string name) => Objs.FirstOrDefault(o => o.Type == "U" && o.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
        foreach (var o in Objs)
        {
            long pid = o.Parent == null ? 0 : Id(o.Parent);
            var cols = o.Type is "U" or "V" ? Cols(o.Name.ToLowerInvariant()) : null;
            if (o.Type == "ST")
            {
                R("sys.stats", pid, o.Name, o.Id, 1);
                int k = 0; var tc = Cols(o.Parent.ToLowerInvariant());
                foreach (var cn in o.Cols.Split(',')) R("sys.stats_columns", pid, o.Id, ++k, tc.FindIndex(x => x.Name.Equals(cn, StringComparison.OrdinalIgnoreCase)) + 1);
                continue;
            }
            R("sys.objects", o.Id, o.Name, o.Type, pid, 1, o.Created, o.Created, 0);
            R("sys.sysobjects", o.Id, o.Name, o.Type, o.Type, pid, o.Created);
            if (o.Type == "U") R("sys.tables", o.Id, o.Name, o.Type, 0, 1, o.Created, o.Created, 0);
            if (o.Type == "PK") R("sys.indexes", pid, o.Name, 1, 1, "CLUSTERED", true, true, false);
            if (o.Type is "PK" or "UQ" or "F" or "C")
                R("information_schema.table_constraints", db, "dbo", o.Name, db, "dbo", o.Parent, o.Type switch { "PK" => "PRIMARY KEY", "UQ" => "UNIQUE", "F" => "FOREIGN KEY", _ => "CHECK" });
            if (cols == null) continue;
            R("information_schema.tables", db, "dbo", o.Name, o.Type == "U" ? "BASE TABLE" : "VIEW");
            int i = 0;
            foreach (var col in cols)
            {
                var t = col.T; i++;
                R("sys.columns", o.Id, col.Name, i, !t.NotNull, t.Ident);
                R("sys.syscolumns", o.Id, col.Name, i);
                R("information_schema.columns", db, "dbo", o.Name, col.Name, i, t.Dflt, t.NotNull ? "NO" : "YES", t.Name,
                    t.T is SqlType.NVarChar or SqlType.VarBinary ? t.Len == 0 ? 1 : t.Len : null);
            }
        }
        int ix = 1;
        foreach (var (n, t, u) in idx)
            R("sys.indexes", Id(t), n, ++ix, 2, "NONCLUSTERED", u, false, Objs.Any(o => o.Type == "UQ" && o.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));
        foreach (var (n, cols) in Sys.Select(Def))
        {
            Exec(c, $"DELETE FROM {Sql(n)}");
            var ins = $"INSERT INTO {Sql(n)} VALUES ({string.Join(", ", cols.Select((_, j) => "@p" + j))})";
            foreach (var r in rows[n.ToLowerInvariant()]) Exec(c, ins, r);
        }
    }
}
