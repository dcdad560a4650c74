// Stand-in SQL Server (test double): the seam between the TDS front end (Tds*.cs, Program.cs)
// and the T-SQL-on-SQLite engine (Engine*.cs).
namespace SqlServerStandIn;

/// <summary>SQL Server column types the front end can put on the wire.</summary>
public enum SqlType { Int, BigInt, SmallInt, TinyInt, Bit, Float, Decimal, DateTime, Date, DateTime2, NVarChar, VarBinary, UniqueIdentifier }

public sealed class Column
{
    public string Name = "";
    public SqlType Type = SqlType.NVarChar;
    /// <summary>Characters for NVarChar, bytes for VarBinary; -1 means max.</summary>
    public int MaxLength = 4000;
    /// <summary>Decimal precision and scale as declared; Scale -1 when undeclared (taken from the values).</summary>
    public int Precision = 38, Scale = -1;
    public bool Nullable = true;
    public bool Identity;
}

/// <summary>One statement's outcome: a result set (Columns not null, Rows may be empty) and/or a row count.</summary>
public sealed class Result
{
    public List<Column> Columns;
    public List<object[]> Rows = new();
    /// <summary>Rows affected, or -1 when the statement counts none.</summary>
    public int RowCount = -1;
}

/// <summary>An error that goes back to the client as an ERROR token.</summary>
public sealed class SqlError : Exception
{
    public int Number;
    public byte Class;
    public SqlError(string message, int number = 50000, byte severity = 16) : base(message) { Number = number; Class = severity; }
}

public interface IEngine
{
    ISession Open();
}

/// <summary>One client connection's view of the database. Values are null (DBNull) or
/// int, long, short, byte, bool, double, decimal, DateTime, string, byte[], Guid.</summary>
public interface ISession : IDisposable
{
    /// <summary>Runs a T-SQL batch; parameter names carry their '@'. Each result is emitted
    /// as it is produced; an error is thrown after the results before it were emitted.</summary>
    void Execute(string sql, IReadOnlyDictionary<string, object> parameters, Action<Result> emit);
    /// <summary>Runs a stored procedure by name (RPC by name).</summary>
    void ExecuteProcedure(string name, IReadOnlyDictionary<string, object> parameters, Action<Result> emit);
    void Begin();
    void Commit();
    void Rollback();
    bool InTransaction { get; }
    /// <summary>The columns of a table, in order (for SqlBulkCopy's metadata query).</summary>
    IReadOnlyList<Column> GetColumns(string table);
    void BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object[]> rows);
}
