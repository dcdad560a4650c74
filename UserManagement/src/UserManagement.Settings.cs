/*
 * Holds the connection, timeout, encryption and SMS settings that a caller sets on UserManagement
 * before use, and reads shared configuration from SQL Server. Mail accounts are read first, and
 * each domain service account is then joined to its mail account. GetDomainAccount loads that list
 * into DomainAccounts when it is null and searches it by domain name. Each query gets a connection
 * from Connect2SQLServerNoErrorHandlingAsync, disposes it when finished and runs with
 * CommandTimeOut. The file also builds SQL Server column definitions from .NET types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Common;
using Utilities;

namespace UserManagement
{
    /// <summary>
    /// Settings a caller sets before calling its methods, and the helpers the other partial files share.
    /// </summary>
    public partial class UserManagement
    {
        public string StudentsServer;
        public string StudentsServerDataBaseName;
        public string StudentsServerUser = "";
        public string StudentsServerPassword = "";
        public int ConnectionTimeOut;
        public int CommandTimeOut;
        public int MaxSQLRows;
        public string ScriptName;
        public bool UseLogFile;
        public bool SaveToSQLLog;
        public DateTime ProgramStartTime;
        public string GlobalProgramErrorMailBody;
        public string HasErrorStr;
        public object objLock = new object();
        public string EnCryptedKey;
        public string sPicHash;
        public string Encryption;
        public byte[] LoginSaltBytes;
        public string CountryCode;
        public int LocalNumberLength;
        public int MaxSMSLength;
        public string PageBreakStr;
        public List<string> TablesCreated = new List<string>();
        public List<ValuesFromTable> valuesFromTable = new List<ValuesFromTable>();

        /// <summary>
        /// CallerMemberName fills in the calling member's name at compile time. Inside an async
        /// method this is the method's own name, not that of its generated state machine. An
        /// argument passed explicitly is returned unchanged.
        /// </summary>
        private static string GetActualAsyncMethodName([CallerMemberName] string name = null) => name;

        /// <summary>
        /// The SQL Server column type of a .NET type; strings and other types become nvarchar(maxLength), -1 meaning max.
        /// </summary>
        public string ConvertDotNetTypeToSQLType(Type type, bool notNull, int maxLength, string defaultValue)
        {
            // A nullable type maps the same way as its underlying type, so int? also gives "int";
            // whether the column allows nulls depends only on notNull.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Types not listed here, such as char or TimeSpan, fall through to nvarchar, and
            // maxLength is used only in that case. For example, (typeof(string), true, 50, "''")
            // gives "nvarchar(50) not null default ''".
            string sqlType =
                type == typeof(int) ? "int" :
                type == typeof(long) ? "bigint" :
                type == typeof(short) ? "smallint" :
                type == typeof(byte) ? "tinyint" :
                type == typeof(bool) ? "bit" :
                type == typeof(DateTime) ? "datetime" :
                type == typeof(double) ? "float" :
                type == typeof(float) ? "real" :
                type == typeof(decimal) ? "decimal(18, 4)" :
                type == typeof(Guid) ? "uniqueidentifier" :
                type == typeof(byte[]) ? "varbinary(max)" : "nvarchar(" + (maxLength == -1 ? "max" : maxLength.ToString()) + ")";
            // defaultValue is appended verbatim, so a string or date default must arrive with its
            // quotes already in place.
            return sqlType + (notNull ? " not null" : "") + (string.IsNullOrEmpty(defaultValue) ? "" : " default " + defaultValue);
        }

        /// <summary>
        /// The invariant culture keeps the separators the same on every machine. The result has no
        /// quotes around it.
        /// </summary>
        public string ConvertDateToSQLDefaultString(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the mail accounts from the MailAccounts table.
        /// </summary>
        public async Task<List<MailAccount>> GetMailAccounts()
        {
            // A NULL in any column that is cast with (int) or (bool) throws InvalidCastException.
            // MailProvider accepts any integer, even one with no named member, because SMTPServer
            // (0) is its only member.
            var accounts = new List<MailAccount>();
            using (SqlConnection connection = await Connect2SQLServerNoErrorHandlingAsync())
            using (SqlDataReader reader = await new SqlCommand("Select * From MailAccounts", connection) { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    accounts.Add(new MailAccount()
                    {
                        ID = (int)reader["Mail_ID"],
                        Description = reader["Description"].ToString(),
                        MailAccountFrom = reader["MailAccountFrom"].ToString(),
                        MailAccountTo = reader["MailAccountTo"].ToString(),
                        MailServer = reader["MailAccountMailServer"].ToString(),
                        MailServerUserName = reader["MailServerUserName"].ToString(),
                        MailServerPassword = reader["MailServerPassword"].ToString(),
                        PortNumber = (int)reader["PortNumber"],
                        UseSSL = (bool)reader["UseSSL"],
                        UseGraph = (bool)reader["UseGraph"],
                        MailProvider = (MailProvider)(int)reader["MailProvider"]
                    });
                }
            }
            return accounts;
        }

        /// <summary>
        /// Reads the service accounts of the domains from the DomainAccounts table, each with its mail account.
        /// </summary>
        public async Task<List<DomainAccount>> GetDomainAccounts()
        {
            // Mail accounts are read to the end on their own connection before the domain query
            // opens its connection, so the two readers are never open together.
            var mailAccounts = await GetMailAccounts();
            var accounts = new List<DomainAccount>();
            using (SqlConnection connection = await Connect2SQLServerNoErrorHandlingAsync())
            using (SqlDataReader reader = await new SqlCommand("Select * From DomainAccounts", connection) { CommandTimeout = CommandTimeOut }.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    accounts.Add(new DomainAccount()
                    {
                        ID = (int)reader["DomainAccounts_ID"],
                        Description = reader["Description"].ToString(),
                        Username = reader["Username"].ToString(),
                        Password = reader["Password"].ToString(),
                        Domain = reader["Domain"].ToString(),
                        DisplayNameOnWeb = reader["DisplayNameOnWeb"].ToString(),
                        ShowOnWeb = (bool)reader["ShowOnWeb"],
                        MailAccount = mailAccounts.FirstOrDefault(x => reader["Mail_ID"] != DBNull.Value && x.ID == (int)reader["Mail_ID"])
                    });
                }
            }
            return accounts;
        }

        /// <summary>
        /// The service account of a domain, or null when the domain has none.
        /// </summary>
        public DomainAccount GetDomainAccount(string domain)
        {
            // This method loads the list only while DomainAccounts is null, so rows added to the
            // table later are not seen here. Running the async load on the thread pool and
            // blocking on it keeps this synchronous method from waiting on a captured
            // synchronization context.
            if (DomainAccounts == null)
                DomainAccounts = Task.Run(() => GetDomainAccounts()).GetAwaiter().GetResult();
            // The match ignores case. Domain comes from ToString, so a NULL database value becomes
            // "" rather than null, and a null argument matches nothing. With duplicate domains the
            // first one read wins, and the query sets no order.
            return DomainAccounts.FirstOrDefault(x => x.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Str holds a whole batch that runs as one command. When UseTransaction is false the
        /// transaction is null, and the command runs without one.
        /// </summary>
        public async Task PerformSQLNewConnectionNoErrorHandlingAsync(StringBuilder Str, bool UseTransaction)
        {
            using (SqlConnection connection = await Connect2SQLServerNoErrorHandlingAsync())
            using (SqlTransaction transaction = UseTransaction ? connection.BeginTransaction() : null)
            {
                await new SqlCommand(Str.ToString(), connection, transaction) { CommandTimeout = CommandTimeOut }.ExecuteNonQueryAsync();
                // Commit is reached only when the command succeeds. If the command throws,
                // disposing the uncommitted transaction rolls it back.
                transaction?.Commit();
            }
        }
    }
}
