using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Xunit;

namespace UMS.Tests
{
    /// <summary>
    /// The stand-in SQL Server on a fresh database file, with the schema script loaded through SqlClient.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly string dbFile = Path.Combine(Path.GetTempPath(), "ums-" + Guid.NewGuid().ToString("N") + ".db");
        public readonly StandIn Server;

        public SqlServerFixture()
        {
            Server = new StandIn("SqlServer", dbFile);
            foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(StandIn.RepoRoot, "UserManagement", "Database", "Schema.sql")), @"^\s*GO\s*$", RegexOptions.Multiline))
                if (!string.IsNullOrWhiteSpace(batch))
                    Execute(batch);
        }

        /// <summary>
        /// A UserManagement set up as a caller sets it, with its shared connection open.
        /// </summary>
        public UserManagement.UserManagement NewUserManagement()
        {
            var um = new UserManagement.UserManagement
            {
                StudentsServer = "127.0.0.1," + Server.Port,
                StudentsServerDataBaseName = "UMS",
                StudentsServerUser = "sa",
                StudentsServerPassword = "Stand-in1",
                ConnectionTimeOut = 30,
                CommandTimeOut = 60,
                ScriptName = "UMS.Tests"
            };
            um.SQLDBConnection = um.Connect2SQLServerNoErrorHandling();
            return um;
        }

        /// <summary>
        /// Runs a batch that sets up a test's rows.
        /// </summary>
        public void Execute(string sql)
        {
            using (var connection = NewUserManagement().SQLDBConnection)
                new SqlCommand(sql, connection).ExecuteNonQuery();
        }

        public void Dispose()
        {
            Server.Dispose();
            File.Delete(dbFile);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture> { }
}
