/*
 * Helpers for the partial UserManagement class: they read SQL Server schema data, build and run
 * table-creation, copy, insert and update statements, check for marker "CheckRecord" rows, and
 * convert values such as passwords, numbers, phone numbers, XML and elapsed times. The statement
 * builders rely on the schema lookups. CopyTable reads both tables' column lists through
 * GetTableFieldNames, and CopyTable_Execute runs the SQL it returns. SaveToDB picks its key column
 * from GetTableIDColumn. Every database method except GetTableCreatedDate runs on the shared
 * SQLDBConnection, which must be open first. CreateTable records each table it makes in
 * TablesCreated and skips any name already recorded.
 */
#region Old Code
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.Data.Controllers;
using UMS.EnumAttributes;
using Utilities;

namespace UserManagement
{
public partial class UserManagement
{
    /// <summary>
    /// Gets Names of fields in a Database Table asynchronously.
    /// </summary>
    /// <param name="TableName">Name of Table.</param>
    /// <returns>Array of fieldnames.</returns>
    public async Task<string[]> GetTableFieldNamesAsync(string TableName)
    {
        // Reads the column names of the named table in ordinal order from INFORMATION_SCHEMA. A
        // null name becomes an empty string, which matches no table. The rows are filtered by
        // table name only, not by schema.
        var dr         = await (new SqlCommand("\r\nselect column_name\r\nfrom INFORMATION_SCHEMA.COLUMNS\r\nwhere table_name = @TableName \r\norder by ordinal_position \r\n", SQLDBConnection) { CommandTimeout = this.CommandTimeOut, Parameters = { new SqlParameter("@TableName", TableName ?? "") } }).ExecuteReaderAsync();

        // No rows means the table does not exist or has no visible columns. The reader is closed
        // before throwing so the shared connection is not left with an open reader.
        if (!dr.HasRows)
        {
            dr.Close();
            throw new Exception("Error getting table columns from "+TableName);
        }

        var  lst = new List<string>();

        while (dr.Read())
        {
            // Each name is read as text. The list keeps the order from the query, so index 0 is
            // the first column of the table.
            lst.Add(dr["column_name"].ToString());
        }

        dr.Close();


        return lst.ToArray();
    }

    /// <summary>
    /// Backward compatible, synchronous version.
    /// </summary>
    public string[] GetTableFieldNames(string TableName)
    {
        // Blocks until the asynchronous version finishes.
        return Task.Run(async () => await GetTableFieldNamesAsync(TableName)).GetAwaiter().GetResult();
    }



    /// <summary>
    /// Creates new table in GBSecondary Database.
    /// </summary>
    /// <typeparam name="T">Class you want to use.</typeparam>
    /// <param name="TableName">Name of table.</param>
    /// <returns></returns>
    public async Task CreateTable<T>(string TableName)
    {
        // Forwards to the Type overload with AddID left false, so tables made this way get no
        // identity column.
        await CreateTable(typeof(T), TableName);
    }
    /// <summary>
    /// Creates new table in GBSecondary Database.
    /// </summary>
    /// <param name="type">Class you want to use.</param>
    /// <param name="TableName">Name of table.</param>
    /// <param name="AddID">Add ID column to table.</param>
    /// <returns></returns>
    public async Task CreateTable(Type type, string TableName, bool AddID = false)
    {
        // TablesCreated caches names made by this instance. A second call with the same name
        // returns at once, without dropping or rebuilding the table, even if the type differs.
        if (TablesCreated.Contains(TableName))
        {
            return;
        }



        // Builds a script that drops any existing table of that name and then opens the CREATE
        // TABLE column list. Only the existence test uses the @TableName parameter; the name is
        // pasted directly into the DROP and CREATE parts. With AddID, an int identity column
        // starting at 1 and stepping by 1 becomes a nonclustered primary key ahead of the property
        // columns.
        string  sqlstr          = "\r\nIF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE (TABLE_NAME = @TableName))\r\n    Drop Table "+TableName+"\r\n\r\nCreate Table dbo."+TableName+" (\r\n"+(AddID ? "ID Int Not Null Primary Key NonClustered IDENTITY (1,1)," : "")+"\r\n";
        var     SqlTableStr     = new StringBuilder();
        
        PropertyInfo[] prop = type.GetProperties();

        foreach (var propertyInfo in prop)
        {
            // Default length passed to the type converter when a property has no attribute or the
            // attribute gives a length of 0.
            int MaxLengthValue = 100;
            // The optional DBFieldAttribute on the property supplies a column name override, a
            // length and a nullability flag.
            DBFieldAttribute FieldData = EnumHelper.GetDBFieldAttribute(propertyInfo);

            // Only property types whose namespace is exactly System (primitives, string, DateTime,
            // Nullable<> and the like) become typed columns. Enums are handled below. Properties
            // of any other type get no column.
            if (propertyInfo.PropertyType.Namespace == "System")
            {
                if (propertyInfo.PropertyType.IsGenericType && (
                                                                propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                                                                || propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(IList<>)
                                                               )
                   )
                {
                    continue;
                }



                if (FieldData != null)
                {

                    // Length mapping: int.MaxValue becomes -1 and 0 becomes 100; any other value
                    // passes through. For example, FieldLength 50 gives 50 and FieldLength 0 gives
                    // 100.
                    MaxLengthValue = FieldData.FieldLength;
                    if (FieldData.FieldLength == Int32.MaxValue) MaxLengthValue = -1;
                    else if (FieldData.FieldLength == 0) MaxLengthValue         = 100;

                    // A blank FieldName in the attribute falls back to the property name, so the
                    // attribute can change the length or nullability without renaming the column.
                    string FieldName = String.IsNullOrWhiteSpace(FieldData.FieldName) ? propertyInfo.Name : FieldData.FieldName;

                    // The second argument asks for NOT NULL when the attribute disallows nulls.
                    // Each column line ends with a comma and is appended in the order the
                    // properties were returned.
                    SqlTableStr.AppendLine("[" + FieldName + "] " + ConvertDotNetTypeToSQLType(propertyInfo.PropertyType, !FieldData.AllowNull, MaxLengthValue, "") + ",");

                }
                else
                {
                    // Without an attribute, the column is declared nullable-by-default with length
                    // 100 and the property name.
                    SqlTableStr.AppendLine("[" + propertyInfo.Name + "] " + ConvertDotNetTypeToSQLType(propertyInfo.PropertyType, false, MaxLengthValue, "") + ",");
                }
            }
            else if (propertyInfo.PropertyType.IsEnum)
            {
                // Enums are stored as their int value. "not null" is added only when an attribute
                // is present and sets AllowNull to false.
                SqlTableStr.AppendLine("[" + propertyInfo.Name + "] " + @"int " + (FieldData != null && !FieldData.AllowNull ? "not null" : "") + ",");
            }
        }

        // Closes the column list and completes the script that runs as one batch.
        sqlstr += SqlTableStr.ToString()+")\r\n"; 
        var sqlcmd = new SqlCommand(sqlstr, SQLDBConnection);
        sqlcmd.CommandTimeout = CommandTimeOut;
        sqlcmd.Parameters.AddWithValue("@TableName", TableName ?? "");

        await sqlcmd.ExecuteNonQueryAsync();
        // The table is recorded only after the batch succeeds, so a failed create can be retried
        // on a later call.
        TablesCreated.Add(TableName);
    }
    /// <summary>
    /// Cleanup Remove Log of items that have been gone from Database for more than 180 days.
    /// </summary>
    /// <param name="UMSProgram"></param>
    /// <returns></returns>
    public async Task CleanUpRemoveLog(UMSPrograms UMSProgram)
    {
        // Picks the per-program remove-log table. Enum members without a case here, or with an
        // empty case, leave the name empty.
        string TableName = "";
        switch (UMSProgram)
        {
            case UMSPrograms.GoogleApps_Drive:
                TableName = "GoogleApps_DriveRemoveLog";
                break;
            case UMSPrograms.GoogleApps_Sites:
                TableName = "GoogleApps_SitesRemoveLog";
                break;
            case UMSPrograms.GoogleApps_Classroom:
                TableName = "GoogleApps_ClassroomRemoveLog";
                break;
            case UMSPrograms.Moodle:
                TableName = "Moodle_RemoveLog";
                break;
            case UMSPrograms.Moodle_Cohorts:
                TableName = "Moodle_CohortsRemoveLog";
                break;
            case UMSPrograms.Canvas:
                TableName = "Canvas_RemoveLog";
                break;
            case UMSPrograms.Office365_SharePoint:
                TableName = "Office365SharePoint_RemoveLog";
                break;
            case UMSPrograms.ELearningForce:
                TableName = "ELearningForce_RemoveLog";
                break;
            case UMSPrograms.Office365_OneNote_ClassNotebook:
                TableName = "Office365OneNoteClassNotebook_RemoveLog";
                break;
            case UMSPrograms.itsLearning:
                TableName = "itslearning_RemoveLog";
                break;
            case UMSPrograms.Office365_Teams:
                TableName = "Office365Teams_RemoveLog";
                break;
            case UMSPrograms.GoogleApps:
                break;
            case UMSPrograms.GoogleMail:
                break;
            case UMSPrograms.Office365:
                break;
            case UMSPrograms.Office365Mail:
                break;
            case UMSPrograms.AzureAD:
                break;
            case UMSPrograms.AzureMail:
                break;
            case UMSPrograms.Studienaevnet:
                break;
            case UMSPrograms.NetdrevDivers:
                break;
            case UMSPrograms.ImportFromLMS:
                break;
        }

        // In T-SQL, GetDate() - 180 subtracts 180 days from the current datetime, so only rows
        // whose WhenRemoved is older than that are deleted.
        SqlCommand SQLCommand = new SqlCommand("Delete "+TableName+" Where (WhenRemoved < GetDate() - 180)", SQLDBConnection);
        SQLCommand.CommandTimeout = this.CommandTimeOut;

        await SQLCommand.ExecuteNonQueryAsync();

    }
    /// <summary>
    /// Get Table Created date via a new Database Connection.
    /// </summary>
    /// <param name="TableName"></param>
    /// <returns></returns>
    public async Task<DateTime> GetTableCreatedDate(string TableName)
    {
        string SQLstr;
        // Opens a separate connection that the using block disposes. This leaves the shared
        // SQLDBConnection and any reader on it untouched.
        using (SqlConnection LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
        {
            // The name is matched with LIKE, so % and _ in TableName act as wildcards and can
            // match several tables.
            SQLstr = "\r\nSelect create_date \r\nFrom sys.tables \r\nwhere \r\n(Name Like @TableName) \r\n";

            var cmd = new SqlCommand(SQLstr, LocalSQLDBConnection);
            cmd.CommandTimeout = this.CommandTimeOut;
            cmd.Parameters.AddWithValue("@TableName", TableName ?? "");

            using (SqlDataReader drTables = await cmd.ExecuteReaderAsync())
            {
                // DateTime.MinValue is the "not found" result; callers compare against it instead
                // of catching an exception.
                if (!drTables.HasRows)
                {
                    return DateTime.MinValue;
                }
                drTables.Read();
                
                // Only the first matching row is read. With several matches, which one comes first
                // is not fixed by the query.
                return (DateTime)drTables["create_date"];
            }
        }

    }

    /// <summary>
    /// Get Most recent last modified date for ConfigurationTable template.
    /// </summary>
    /// <returns></returns>
    public async Task<DateTime> GetTemplateMaxLastModifiedDate()
    {
        // An aggregate without GROUP BY always returns exactly one row, so the HasRows check below
        // passes even when ConfigurationTable is empty.
        string  SQLstr  = "Select Max(LastModified) As MaxLastModified From ConfigurationTable";

        var     cmd     = new SqlCommand(SQLstr, SQLDBConnection) {CommandTimeout = this.CommandTimeOut};
        var     drMaxLastModified = await cmd.ExecuteReaderAsync();
        if (!drMaxLastModified.HasRows)
        {
            drMaxLastModified.Close();
            return DateTime.MinValue;
        }

        drMaxLastModified.Read();

        // On an empty table MAX returns NULL, which arrives as DBNull and fails the DateTime
        // pattern, so the result falls back to DateTime.MinValue.
        DateTime Result = drMaxLastModified["MaxLastModified"] is DateTime MaxLastModified ? MaxLastModified : DateTime.MinValue;

        drMaxLastModified.Close();
        return Result;

    }

    /// <summary>
    /// Copies table from one location to another.<br/>
    /// Copies all the fields that are similar from source to Destination table.
    /// </summary>
    /// <param name="SourceTableName">Gets table in either GBSecondary or DGLConnect.</param>
    /// <param name="DestinationTableName"></param>
    /// <param name="ExcludedColumns">Columns you dont want to copy.</param>
    /// <param name="Where">Where clause.</param>
    /// <returns>SQL string.</returns>
    public async Task<string> CopyTable(string SourceTableName, string DestinationTableName, List<string> ExcludedColumns, string Where = "")
    {
        // An empty string means "nothing to copy". CopyTable_Execute treats it as a signal to skip
        // execution.
        if (!await DoesTableExist(SourceTableName))
        {
            return "";
        }
        if (!await DoesTableExist(DestinationTableName))
        {
            return "";
        }



        // These calls block on the async lookup and throw if a table has no columns, rather than
        // returning null.
        string[] SourceTableFieldNames      = GetTableFieldNames(SourceTableName);
        string[] DestinationTableFieldNames = GetTableFieldNames(DestinationTableName);
        if (SourceTableFieldNames == null || DestinationTableFieldNames == null)
        {
            return "";
        }

        for (int i = 0; i < SourceTableFieldNames.Length; i++)
        {
            // Source names are lowercased in place so the Contains check below compares names
            // case-insensitively.
            SourceTableFieldNames[i] = SourceTableFieldNames[i].ToLower();
        }
        for (int i = 0; i < ExcludedColumns.Count; i++)
        {
            // The caller's ExcludedColumns list is changed in place: its entries stay lowercased
            // after the call.
            ExcludedColumns[i] = ExcludedColumns[i].ToLower();
        }

        string sqlstr = "";
        // Columns are taken in destination order using the destination's own spelling. For
        // example, destination ID, Name, Age with source id, name and excluded "ID" gives ",
        // Name".
        foreach (string s in DestinationTableFieldNames)
        {
            if (SourceTableFieldNames.Contains(s.ToLower()))
            {
                if (!ExcludedColumns.Contains(s.ToLower()))
                {
                    sqlstr = sqlstr + ", " + s;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(sqlstr))
        {
            return "";
        }
        // Drops the leading ", " added before the first column name.
        sqlstr = sqlstr.Substring(2);

        
        // The same column list is used on both sides, so column i of the SELECT feeds column i of
        // the INSERT. The Where text is inserted verbatim after a WHERE keyword when it is not
        // blank.
        sqlstr = "\r\nInsert Into " + DestinationTableName + " (" + sqlstr + ")\r\nSelect " + sqlstr + "\r\nFrom "+ SourceTableName + "\r\n"+(!string.IsNullOrWhiteSpace(Where) ? "Where \r\n"+Where+"" : "")+"\r\n";

        return sqlstr;
    }
    /// <summary>
    /// Copies table from one location to another.<br/>
    /// Copies all the fields that are similar from source to Destination table.
    /// </summary>
    /// <param name="SourceTableName">Gets table in either GBSecondary or DGLConnect.</param>
    /// <param name="DestinationTableName">Gets table in either GBSecondary or DGLConnect.</param>
    /// <param name="ExcludedColumns">Columns you dont want to copy.</param>
    /// <param name="Where"></param>
    /// <returns></returns>
    public async Task CopyTable_Execute(string SourceTableName, string DestinationTableName, List<string> ExcludedColumns, string Where = "")
    {
        // The statement is built first; an empty result (a missing table or no shared columns)
        // means nothing is run.
        string sqlstr = await CopyTable(SourceTableName, DestinationTableName, ExcludedColumns, Where);

        if (string.IsNullOrWhiteSpace(sqlstr))
        {
            return;
        }

        SqlCommand SQLCommand = new SqlCommand(sqlstr, SQLDBConnection);
        SQLCommand.CommandTimeout = this.CommandTimeOut;
        await SQLCommand.ExecuteNonQueryAsync();
    }


    /// <summary>
    /// Get table id column Name.
    /// </summary>
    /// <param name="TableName"></param>
    /// <returns></returns>
    public string GetTableIDColumn(string TableName)
    {
        // Matching is case-insensitive because the name is lowercased before the switch. Unlisted
        // tables use "ID" as their key column.
        switch (TableName.ToLower())
        {
            case "configurationtable":
            case "table_databaseinformation":
                return "Number";

            case "domainaccounts":
                return "DomainAccounts_ID";

            case "adattributes_howtoupdate_configurationtable":
                return "ADAttributes_HowToUpdate_ConfigurationTable_ID";

            case "skemabrikkeradminservers":
                return "SkemaBrikkerAdminServers_ID";

            case "sygehus_systemtype":
                return "SystemTypeID";

            case "resetpasswordallowed":
                return "ResetPasswordAllowed_ID";

            case "resetpasswordfor":
                return "ResetPasswordFor_ID";

            case "resetpasswordcombined":
                return "ResetPasswordCombined_ID";

            case "disableenablefor":
                return "DisableEnableFor_ID";

            case "disableenableallowed":
                return "DisableEnableAllowed_ID";

            case "disableenablecombined":
                return "DisableEnableCombined_ID";

            case "activitieswebadgroups":
                return "ActivitiesWebADGroups_ID";

            case "skemabrikkerexchangesettings":
                return "SkemaBrikkerExchangeSettings_ID";

            case "examsadminservers":
                return "ExamsAdminServers_ID";

            case "moveuserdirs":
                return "MoveUserDirsID";

            case "mailaccounts":
                return "Mail_ID";

            case "languages":
                return "LCID";
            
            default:
                return "ID";
        }
    }
    /// <summary>
    /// Saves current Object to Database. You must generate list of SqlParameters.
    /// </summary>
    /// <param name="ID"></param>
    /// <param name="TableName"></param>
    /// <param name="SqlParameters"></param>
    /// <param name="UpdateFirstRow">First get ID from database if not specified, then updates first row in database.</param>
    /// <returns></returns>
    public async Task<int> SaveToDB(int ID, string TableName, List<SqlParameter> SqlParameters, bool UpdateFirstRow = false)
    {
        string          SQLstr;
        SqlCommand      sqlCmd;


        // The key column used both to find the first row and in the UPDATE's WHERE clause.
        string IDField = GetTableIDColumn(TableName);

        if (UpdateFirstRow && ID == 0)
        {
            // Without ORDER BY, the "first row" is whichever row the server returns first. If the
            // table is empty, ID stays 0 and the save becomes an insert.
            SQLstr = "Select "+IDField+" From " + TableName;
            sqlCmd = new SqlCommand(SQLstr, SQLDBConnection);

            var               dr = await sqlCmd.ExecuteReaderAsync();
            if (dr.HasRows)
            {
                dr.Read();
                ID = Convert.ToInt32(dr[IDField]);
            }
            dr.Close();
        }


        // ID 0 means a new row. Parameter names serve both as bracketed column names and, with @
        // added, as placeholders, so they are given without @. There must be at least one
        // parameter, because the last two characters are cut off as the separator. Example with
        // Name and Age: "Insert Into [T] ([Name], [Age]) Values (@Name, @Age)".
        if (ID == 0)
        {
            SQLstr = "Insert Into [" + TableName + "] (";
            foreach (SqlParameter sp in SqlParameters)
            {
                SQLstr += "[" + sp.ParameterName + "]" + ", ";
            }
            SQLstr  = SQLstr.Substring(0, SQLstr.Length - 2) + ")\r\nValues\r\n(";
            foreach (SqlParameter sp in SqlParameters)
            {
                SQLstr += "@" + sp.ParameterName + ", ";
            }
            SQLstr  = SQLstr.Substring(0, SQLstr.Length - 2) + ")\r\n";

            // Appending this SELECT to the same batch makes ExecuteScalar return the identity
            // value the INSERT just created.
            SQLstr += "SELECT Convert(int, SCOPE_IDENTITY()) As ID\r\n";

        }
        else
        {
            // Example with Name and ID 7: "Update [T] Set [Name] = @Name Where (ID = 7)". The ID
            // is a number written straight into the text.
            SQLstr = "Update [" + TableName + "] Set ";
            foreach (SqlParameter sp in SqlParameters)
            {
                SQLstr += "[" + sp.ParameterName + "] = " + "@" + sp.ParameterName + ", ";
            }

            SQLstr  = SQLstr.Substring(0, SQLstr.Length - 2) +
                      $"\r\n Where ({IDField} = {ID})";
        }

        sqlCmd = new SqlCommand();

        foreach (SqlParameter sp in SqlParameters)
        {
            // A null Value would make SqlClient treat the parameter as not supplied, so null is
            // turned into DBNull to store SQL NULL.
            if (sp.Value == null)
            {
                sp.Value = DBNull.Value;
            }
            else if (sp.Value.GetType() == typeof(Bitmap))
            {    
                // An exact Bitmap value is saved to bytes in its own RawFormat and sent as an
                // image column. The passed SqlParameter objects are changed in place.
                MemoryStream ms = new MemoryStream();
                ((Bitmap)sp.Value).Save(ms, ((Bitmap)sp.Value).RawFormat);
                sp.Value = ms.ToArray();
                sp.SqlDbType = SqlDbType.Image;
            }

            // A SqlParameter can belong to only one command's collection, so the same list cannot
            // be reused on another command while this one holds it.
            sqlCmd.Parameters.Add(sp);
        }


        sqlCmd.Connection  = SQLDBConnection;
        sqlCmd.CommandText = SQLstr;

        if (ID == 0)
        {
            // For an insert, the scalar is the new identity; it becomes the return value so
            // callers can update that row later.
            ID = Convert.ToInt32(await sqlCmd.ExecuteScalarAsync());

            return ID;
        }


        await sqlCmd.ExecuteNonQueryAsync();


        return ID;
    }

    /// <summary>
    /// Throws error message if check record is not found.
    /// </summary>
    /// <param name="Check4"></param>
    /// <returns></returns>
    public async Task CheckDatabaseStatus(string Check4)
    {
        // Looks for the marker row whose Template and CPR are both 'CheckRecord' and whose
        // AD_Result equals the expected status.
        string          SQLstr = "Select * From dbo.ImportFromDB Where (Template = 'CheckRecord') And (CPR = 'CheckRecord') And (AD_Result = @Check4)";
        
        SqlCommand      sqlCmd = new SqlCommand(SQLstr, SQLDBConnection) { CommandTimeout = this.CommandTimeOut };
        sqlCmd.Parameters.AddWithValue("@Check4", Check4 ?? "");
        SqlDataReader   dr     = await sqlCmd.ExecuteReaderAsync();

        // A missing marker row is reported by exception, so callers use this as a guard before
        // working on the data.
        if (!dr.HasRows)
        {
            dr.Close();
            throw new Exception("Could not find CheckRecord record");
        }
        dr.Close();

    }
    /// <summary>
    /// Throws error message if the run status of the program is not found.
    /// </summary>
    /// <param name="Check4"></param>
    /// <param name="UMSProgram"></param>
    /// <returns></returns>
    public async Task CheckDatabaseStatus(string Check4, UMSPrograms UMSProgram)
    {
        // Maps the program to its run-status table. The three Drive, Sites and Classroom members
        // share one table. Members with an empty case leave the name empty.
        string TableName = "";
        switch (UMSProgram)
        {
            case UMSPrograms.GoogleApps_Drive:
                TableName = "GoogleApps_RunStatus";
                break;
            case UMSPrograms.GoogleApps_Sites:
                TableName = "GoogleApps_RunStatus";
                break;
            case UMSPrograms.GoogleApps_Classroom:
                TableName = "GoogleApps_RunStatus";
                break;
            case UMSPrograms.Moodle:
                TableName = "Moodle_RunStatus";
                break;
            case UMSPrograms.Moodle_Cohorts:
                TableName = "Moodle_CohortsRunStatus";
                break;
            case UMSPrograms.Canvas:
                TableName = "Canvas_RunStatus";
                break;
            case UMSPrograms.Office365_SharePoint:
                TableName = "Office365SharePoint_RunStatus";
                break;
            case UMSPrograms.ELearningForce:
                TableName = "ELearningForce_RunStatus";
                break;
            case UMSPrograms.Office365_OneNote_ClassNotebook:
                TableName = "Office365OneNoteClassNotebook_RunStatus";
                break;
            case UMSPrograms.itsLearning:
                TableName = "itslearning_RunStatus";
                break;
            case UMSPrograms.Office365_Teams:
                TableName = "Office365Teams_RunStatus";
                break;
            case UMSPrograms.GoogleApps:
                break;
            case UMSPrograms.GoogleMail:
                break;
            case UMSPrograms.Office365:
                break;
            case UMSPrograms.Office365Mail:
                break;
            case UMSPrograms.AzureAD:
                break;
            case UMSPrograms.AzureMail:
                break;
            case UMSPrograms.Studienaevnet:
                break;
            case UMSPrograms.NetdrevDivers:
                break;
            case UMSPrograms.ImportFromLMS:
                break;
        }

        // The marker here is any row whose Status equals Check4; a null Check4 is compared as an
        // empty string.
        var     SQLCommand  = new SqlCommand("Select * From "+ TableName +" Where (Status = @Check4)", SQLDBConnection);
        SQLCommand.CommandTimeout = this.CommandTimeOut;
        SQLCommand.Parameters.AddWithValue("@Check4", Check4 ?? "");
        SqlDataReader  dr   = await SQLCommand.ExecuteReaderAsync();
        if (!dr.HasRows)
        {
            dr.Close();
            throw new Exception("Could not find CheckRecord record");
        }
        dr.Close();

    }
    /// <summary>
    /// Check if User has missing something in database.
    /// </summary>
    /// <returns></returns>
    public async Task CheckDatabaseStatusStudentsTable()
    {
        // A missing table and a missing marker row give the same message, so callers get one
        // remedy for both.
        if (!await DoesTableExist("Students"))
        {
            throw new Exception("Error database data is not valid. Run GetStudents to correct this.");
        }




        // "Top 1 1" only tests whether the marker row exists, without reading any column.
        SqlCommand      SQLCommand = new SqlCommand("Select Top 1 1 From dbo.Students Where (Template = 'CheckRecord') And (CPR = 'CheckRecord') And (AD_Result = 'FinalSuccess')", SQLDBConnection);
        SQLCommand.CommandTimeout = this.CommandTimeOut;
        SqlDataReader   dr         = await SQLCommand.ExecuteReaderAsync();

        if (!dr.HasRows)
        {
            dr.Close();
            throw new Exception("Error database data is not valid. Run GetStudents to correct this.");
        }
        dr.Close();

    }
    /// <summary>
    /// Get check record from ImportFromDB_SkemaBrikker.
    /// </summary>
    /// <param name="Check4"></param>
    /// <returns></returns>
    public async Task CheckSkemaBrikkerDatabaseStatus(string Check4)
    {
        // Passes when any row has SkemaBegivenhed_ID equal to Check4; otherwise it throws.
        SqlCommand      SQLCommand =
            new SqlCommand("Select * From dbo.ImportFromDB_SkemaBrikker Where (SkemaBegivenhed_ID = @Check4)", SQLDBConnection);
        SQLCommand.CommandTimeout = this.CommandTimeOut;
        SQLCommand.Parameters.AddWithValue("@Check4", Check4 ?? "");
        SqlDataReader   dr         = await SQLCommand.ExecuteReaderAsync();

        if (!dr.HasRows)
        {
            dr.Close();
            throw new Exception("Could not find check record.");
        }
        dr.Close();

    }
    /// <summary>
    /// Checks whether the timetable blocks check record exists.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> DoesAnyTimeTableBlocksExist()
    {
        // A missing table counts as "no blocks", so callers need not check the table first.
        if (!await DoesTableExist("SkemaBrikkerNewEntries"))
        {
            return false;
        }



        // True only when the literal marker id exists in SkemaBrikkerNewEntries.
        SqlCommand      SQLCommand =
            new SqlCommand("Select Distinct SkemaBegivenhed_ID From SkemaBrikkerNewEntries Where (SkemaBegivenhed_ID = 'CheckRecord = FinalSuccess')", SQLDBConnection);
        SQLCommand.CommandTimeout = this.CommandTimeOut;
        SqlDataReader   dr         = await SQLCommand.ExecuteReaderAsync();

        if (!dr.HasRows)
        {
            dr.Close();
            return false;
        }
        dr.Close();

        return true;

    }



    /// <summary>
    /// Convert password to a string that only contains numbers and spaces.
    /// </summary>
    /// <param name="Password"></param>
    /// <returns></returns>
    public string EnCryptPasswordToDBString(string Password)
    {
        // Writes each character's UTF-16 code as a decimal number separated by single spaces; for
        // example, "Ab" becomes "65 98". Null input throws when Length is read.
        var sReturn = "";
        // The codes are written without any XOR, while DeCryptPasswordFromDBString applies
        // CryptVBS after turning the codes back into characters.
        for (int i = 0, loopTo = Password.Length; i < loopTo; i++)
            sReturn = sReturn + " " + ((int)Password[i]).ToString();
        sReturn = sReturn.Trim();

        return sReturn;
    }


    /// <summary>
    /// Convert and DeCrypt password from database decode string.
    /// </summary>
    /// <param name="EnCryptedPassword"></param>
    /// <returns></returns>
    public string DeCryptPasswordFromDBString(string EnCryptedPassword)
    {
        string tmpstr = "";

        // Blank or whitespace input returns an empty string before any parsing.
        if (string.IsNullOrWhiteSpace(EnCryptedPassword))
        {
            return tmpstr;
        }

        // Reverses the number list: "65 98" becomes "Ab". Any token that is not a number makes
        // Convert.ToInt32 throw.
        foreach (string str in EnCryptedPassword.Trim().Split(new[] { " " }, StringSplitOptions.None))
        {
            tmpstr += ((char)Convert.ToInt32(str)).ToString();
        }

        // The rebuilt characters are XORed with EnCryptedKey through CryptVBS before being
        // returned.
        return CryptVBS(tmpstr, this.EnCryptedKey);
    }
    /// <summary>
    /// Crypts VB syntax.
    /// </summary>
    /// <param name="Text"></param>
    /// <param name="Key"></param>
    /// <returns></returns>
    public string CryptVBS(
        string Text,
        string Key)
    {
        int KeyLength,
            i;
        int j = 0;
        var ret = "";

        KeyLength = Key.Length;

        for (i = 0; i < Text.Length; i++)
        {
            // The key position advances two steps per character, wrapping at the key length, and
            // the character after that position is used. For a key of length 6, j runs 2, 4, 0, 2,
            // so key indexes 3, 5, 1, 3 are used.
            j = (j + 2) % KeyLength;
            char TextChar = Text[i];
            int KeyChar = Key[j + 1];

            // XOR with the same key character is its own inverse, so running CryptVBS twice with
            // the same key returns the original text.
            ret = ret + ((char)(TextChar ^ KeyChar)).ToString();
        }

        return ret;
    }

    /// <summary>
    /// Checks if expression is a number.
    /// </summary>
    /// <param name="expression"></param>
    /// <param name="AllowDecimalPoint"></param>
    /// <returns></returns>
    public bool IsNumber(
        string expression, 
        bool AllowDecimalPoint = true)
    {
        // Accepts any mix of numeric characters, '+', '-' and, when allowed, '.'. Their position
        // and count are not checked, so "1.2.3" and "+-5" pass. An empty string also returns true
        // because the loop never runs.
        foreach (char chr in expression)
        {
            if (!(char.IsNumber(chr) || chr == '+' || chr == '-'))
            {
                if (!AllowDecimalPoint || chr != '.')
                {
                    return false;
                }
            }
        }

        return true;
    }
    /// <summary>
    /// Check if Number is a numeric var.
    /// </summary>
    /// <param name="expression"></param>
    /// <returns></returns>
    public bool IsNumeric(string expression)
    {
        // Null, empty and whitespace-only strings are rejected before any parsing.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return false;
        }

        if (expression != null)
        {
            double resultDouble;
            // NumberStyles.Any with the invariant culture accepts signs, a '.' decimal point,
            // thousands separators, exponents and currency symbols.
            if (Double.TryParse(expression, NumberStyles.Any, CultureInfo.InvariantCulture, out resultDouble))
            {
                return true;
            }

            // skip the first two characters to convert a hex string ("0x1A") to a string "1A"

            if (expression.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                long resultLong;
                // Hex with a 0x prefix: "0x1A" is parsed as "1A" and accepted.
                if (Int64.TryParse(expression.Substring("0x".Length), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out resultLong))
                {
                    return true;
                }
            }
            else if (expression.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
            {
                long resultLong;
                // The &H prefix is handled the same way, so "&HFF" is accepted.
                if (long.TryParse(expression.Substring("&H".Length), System.Globalization.NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out resultLong))
                {
                    return true;
                }
            }
        }
        else
        {
            double resultDouble;
            if (Double.TryParse(expression, out resultDouble))
            {
                return true;
            }
        }

        bool boolValue;
        // "True" and "false" in any case also count as numeric here.
        if (Boolean.TryParse(expression, out boolValue))
        {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Check string contains only digits (0-9)
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public bool OnlyDigits(string input)
    {
        // One or more digits from start to end. \d matches any Unicode decimal digit, not only
        // 0-9, and an empty string returns false.
        return Regex.IsMatch(input, @"^\d+$");
    }

    /// <summary>
    /// Returns Elapsed Time from start and end time.
    /// </summary>
    /// <param name="StartTime"></param>
    /// <param name="EndTime"></param>
    /// <returns></returns>
    public string GetElapsedTime(
        DateTime StartTime,
        DateTime EndTime)
    {
        TimeSpan RunTime = EndTime.Subtract(StartTime);

        // Hours are the total whole hours, and minutes and seconds are remainders. For example, 25
        // h 3 min 4 s gives "25:03:04".
        return $"{(int)RunTime.TotalHours:00}:{(int)RunTime.TotalMinutes % 60:00}:{(int)RunTime.TotalSeconds % 60:00}";
    }

    /// <summary>
    /// Convert string to XML safe string.
    /// </summary>
    /// <param name="Str"></param>
    /// <returns></returns>
    public string ConvertString2XML(
        string Str)
    {
        // The ampersand is replaced first; otherwise the & in the entities added next would be
        // escaped a second time.
        Str = Str.Replace("&", "&amp;");

        Str = Str.Replace("\"", "&quot;");
        Str = Str.Replace("'", "&apos;");
        Str = Str.Replace("<", "&lt;");
        Str = Str.Replace(">", "&gt;");

        return Str;
    }
    /// <summary>
    /// Convert XML safe string to string.
    /// </summary>
    /// <param name="XMLStr"></param>
    /// <returns></returns>
    public string ConvertXML2String(
        string XMLStr)
    {
        XMLStr = XMLStr.Replace("&quot;", "\"");
        XMLStr = XMLStr.Replace("&apos;", "'");
        XMLStr = XMLStr.Replace("&lt;", "<");
        XMLStr = XMLStr.Replace("&gt;", ">");
        // &amp; is decoded last, so "&amp;lt;" becomes the literal "&lt;" and not "<".
        XMLStr = XMLStr.Replace("&amp;", "&");

        return XMLStr;
    }




    /// <summary>
    /// convert serializer class to xml string.
    /// </summary>
    /// <param name="objectToConvert"></param>
    /// <param name="Settings"></param>
    /// <param name="RemoveXmlSerializerNamespaces"></param>
    /// <returns></returns>
    public string ConvertObjectToXmlString(object objectToConvert,
                                           XmlWriterSettings Settings,
                                           bool RemoveXmlSerializerNamespaces)
    {
        var retstr = "";

        using (var mem = new MemoryStream())
        {
            var xs = new XmlSerializer(objectToConvert.GetType());

            // With no settings given, the output is indented, uses Encoding.Default and has no XML
            // declaration.
            if (Settings == null)
            {
                Settings = new XmlWriterSettings()
                {
                    Indent              = true,
                    Encoding            = Encoding.Default,
                    OmitXmlDeclaration  = true
                };
            }

            // Swaps UTF-8, UTF-32 and UTF-16 for versions that write no byte-order mark, so the
            // decoded buffer starts with markup. This replaces the Encoding on the caller's own
            // Settings object.
            if (Settings.Encoding.EncodingName == Encoding.UTF8.EncodingName)
            {
                Settings.Encoding = new UTF8Encoding(false);
            }
            else if (Settings.Encoding.EncodingName == Encoding.UTF32.EncodingName)
            {
                Settings.Encoding = new UTF32Encoding(false, false);
            }
            else if (Settings.Encoding.EncodingName == Encoding.Unicode.EncodingName)
            {
                Settings.Encoding = new UnicodeEncoding(false, false);
            }


            XmlWriter xw = XmlWriter.Create(mem, Settings);
            if (RemoveXmlSerializerNamespaces)
            {
                var ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // its default xsi and xsd namespace declarations to the root.
                ns.Add("", "");
                xs.Serialize(xw, objectToConvert, ns);
            }
            else
            {
                xs.Serialize(xw, objectToConvert);
            }

            // GetBuffer can be larger than the data, so only mem.Length bytes are decoded.
            // Reparsing into an XElement drops any declaration and returns indented text.
            retstr = new XElement(XElement.Parse(Settings.Encoding.GetString(mem.GetBuffer(), 0, (int)mem.Length).Trim())).ToString();
        }

        return retstr;
    }
    /// <summary>
    /// Convert class to Xml string
    /// </summary>
    /// <param name="objectToConvert"></param>
    /// <returns></returns>
    public string ConvertObjectToXmlString(object objectToConvert)
    {
        // Writes through a StringWriter, whose output is a UTF-16 string, then reparses it so the
        // result is just the indented root element.
        var xs = new XmlSerializer(objectToConvert.GetType());

        var myStringWriter = new StringWriter();
        XmlWriter xw = XmlWriter.Create(myStringWriter);
        xs.Serialize(xw, objectToConvert);

        return new XElement(XElement.Parse(myStringWriter.ToString())).ToString();
    }
    /// <summary>
    /// Convert Xml string to Class
    /// </summary>
    /// <param name="XMLStr"></param>
    /// <param name="ObjectType"></param>
    /// <returns></returns>
    public object ConvertToClass(
        string XMLStr,
        object ObjectType)
    {
        var xdoc = new XmlDocument();
        // ObjectType is an instance; its runtime type selects the serializer.
        var xser = new XmlSerializer(ObjectType.GetType());

        // Loading into an XmlDocument first makes malformed XML throw an XmlException before
        // deserializing starts.
        xdoc.LoadXml(XMLStr);

        // The string is re-encoded as UTF-8 bytes for the serializer's reader.
        var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(XMLStr)));

        return xser.Deserialize(reader);
    }

    
    /// <summary>
    /// Checks if mail adress is valid, return true if it is.
    /// </summary>
    /// <param name="mailadress"></param>
    /// <returns></returns>
    public static bool CheckIfMailAdressIsValid(string mailadress)
    {
        try
        {
            var address = new System.Net.Mail.MailAddress(mailadress);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }

        return true;
    }
   


    /// <summary>
    /// Checks for first digits and remove Local Country Code.
    /// </summary>
    /// <param name="SenderNumber"></param>
    /// <param name="AddCountryCode"></param>
    /// <returns></returns>
    public string SMSStripLocalCountryCode(
        string SenderNumber, 
        bool AddCountryCode)
    {
        bool boolAddCountryCode = false;
        // Spaces are removed first, so "+99 1234 5678" is handled as "+9912345678".
        SenderNumber = SenderNumber.Replace(" ", "");

        string Test = SenderNumber;
        // A leading "+" or "00" marks an international number and is stripped into Test.
        if (Test.Substring(0, 1) == "+")
        {
            boolAddCountryCode = true;
            Test = Test.Substring(1);
        }
        else if (Test.Substring(0, 2) == "00")
        {
            Test = Test.Substring(2);
            boolAddCountryCode = true;
        }

        // When the length equals country code plus local length and the prefix matches
        // CountryCode, only the local part is returned. For example, with CountryCode "99" and a
        // local length of 8, "+9912345678" becomes "12345678". A full-length number with a
        // different prefix is returned unchanged.
        if (Test.Length == CountryCode.Length + LocalNumberLength)
        {
            if (Test.Substring(0, CountryCode.Length) == CountryCode)
            {
                SenderNumber = Test.Substring(CountryCode.Length);
            }
        }
        else 
        {
            // For any other length the stripped digits are kept, and "00" is put back only when
            // the input had a prefix and AddCountryCode is true.
            SenderNumber = Test;
            if (boolAddCountryCode)
            {
                if (AddCountryCode)
                {
                    SenderNumber = "00" + SenderNumber;
                }
            }
        }

        return SenderNumber;
    }


    /// <summary>
    /// Returns lowest length parameter value
    /// </summary>
    /// <param name="length1">length of first Number</param>
    /// <param name="str2">second string</param>
    /// <returns></returns>
    public int LowestLength(int length1, string str2)
    {
        // Returns the smaller of length1 and the string's length; for example, (10, "abc") gives
        // 3.
        if (length1 > str2.Length) return str2.Length;
        return length1;
    }
    





    /// <summary>
    /// Perform Database inserts synchronously.
    /// </summary>
    /// <param name="resultTable"></param>
    /// <param name="DBTableName"></param>
    /// <param name="TableFieldNames"></param>
    /// <param name="AddOnLogLine"></param>
    public void PerformSQL(DataTable resultTable, string DBTableName, string[] TableFieldNames,
        string AddOnLogLine = "")
    {
        // Runs the async insert on the thread pool and blocks until it finishes; exceptions are
        // rethrown unwrapped by GetResult.
        Task.Run(async () => await PerformSQLAsync(resultTable, DBTableName, TableFieldNames, AddOnLogLine)).GetAwaiter().GetResult();
    }
}
}
#endregion
