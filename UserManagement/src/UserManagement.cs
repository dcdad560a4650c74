using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Common;

namespace UserManagement {

    /// <summary>
    /// A class to manage user accounts.
    /// </summary>
    public partial class UserManagement {

        public Product Product;
        public bool SQLConnectionEncryption;
        public SqlConnection SQLDBConnection;
        public string Path;
        public string PathToIniFile;
        public EventLog objEventLog;
        public static List<DomainAccount> DomainAccounts;
        public static List<MailAccount> MailAccounts;
        private int ErrorRunningProgram;
        public System.IO.StreamWriter LogFile;
        public const string ActivitiesCreateBeforeStartStr = "IsNull((Select ActivitiesCreateBeforeStart From ActivitySettings Where (ConfigurationTable.ActivitySettings_ID = ActivitySettings.ID)), 0)";
        public const string ActivitiesKeepAliveAfterEndStr = "IsNull((Select ActivitiesKeepAliveAfterEnd From ActivitySettings Where (ConfigurationTable.ActivitySettings_ID = ActivitySettings.ID)), 0)";

        /// <summary>
        /// Creates an SQL string by joining multiple tables to retrieve specific attributes for a given user name and Active Directory (AD) attribute.
        /// </summary>
        /// <param name="UserName">The user name for which to retrieve AD attributes.</param>
        /// <param name="ADAttribute">The specific AD attribute to be queried.</param>
        /// <param name="ADType">The type of AD object (e.g., user or group) whose attributes need to be retrieved.</param>
        /// <returns>An AD_Attribute object containing details about the retrieved attribute, or an empty instance if no data is found.</returns>
        public async Task<AD_Attribute> GetADAttributeFromDB(string UserName, string ADAttribute, string ADType) {
            SqlDataReader StudentsTable = null;
            bool UsePrimaryTemplate = true;

            AD_Attribute Result = new();
            // Uses its own connection, not SQLDBConnection, because several readers are opened one
            // after another while the rule reader stays open.
            using(SqlConnection LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync("")) {
                // Joins the attribute rules for the student's primary template. Only rows whose
                // template number equals the primary template number match here; the Replace below
                // depends on that filter text staying exactly as written.
                string SQLStr = "\r\nSelect Distinct\r\nConfigurationTable.Template, ADAttributes_HowToUpdate_ConfigurationTable.PreDBField, ADAttributes_HowToUpdate_ConfigurationTable.DBField, ADAttributes_HowToUpdate_ConfigurationTable.PostDBField\r\n, ADAttributes_HowToUpdate_ConfigurationTable.Append\r\n, ADAttributes.ADAttributeName, Convert(int, ADAttributes.ADAttributeLength) As ADAttributeLength, ADAttributeTypes.ADAttributeTypeName, HowToUpdate.HowToUpdateName\r\nFrom ADAttributes_HowToUpdate_ConfigurationTable\r\nJoin HowToUpdate On (ADAttributes_HowToUpdate_ConfigurationTable.HowToUpdate_ID = HowToUpdate.HowToUpdate_ID)\r\nJoin ADAttributes On (ADAttributes_HowToUpdate_ConfigurationTable.ADAttribute_ID = ADAttributes.ADAttribute_ID)\r\nJoin ADAttributeTypes On (ADAttributes.ADAttributeType_ID = ADAttributeTypes.ADAttributeType_ID)\r\nJoin ADAttributesConfigurationTable On (ADAttributesConfigurationTable.ID = ADAttributes_HowToUpdate_ConfigurationTable.ADAttributes_ID)\r\nJoin ConfigurationTable On (ConfigurationTable.ADAttributes_ID = ADAttributesConfigurationTable.ID)\r\nJoin Students On (Students.PrimaryTemplateNumber = ConfigurationTable.Number)\r\nWhere\r\n(StudieNr = @UserName)\r\nAnd (ADAttributeName  = @ADAttribute)\r\nAnd (Students.TemplateNumber = Students.PrimaryTemplateNumber)\r\n";

                // An ADType other than "user" or "group" adds no update filter, so rules for both
                // kinds of object are returned. A null ADType throws here.
                switch (ADType.ToLower()) {
                    case "user":
                        SQLStr += "And (ADAttributes_HowToUpdate_ConfigurationTable.UpdateUserADAttribute = 1)\r\n";
                        break;
                    case "group":
                        SQLStr += "And (ADAttributes_HowToUpdate_ConfigurationTable.UpdateGroupADAttribute = 1)\r\n";
                        break;
                }

                SqlCommand ADAttributesCmd = new(SQLStr, LocalSQLDBConnection) {
                    CommandTimeout = CommandTimeOut
                };
                ADAttributesCmd.Parameters.AddWithValue("@UserName", UserName ?? "");
                ADAttributesCmd.Parameters.AddWithValue("@ADAttribute", ADAttribute ?? "");

                SqlDataReader MatchADAttributeFieldsTable = await ADAttributesCmd.ExecuteReaderAsync();
                if (!MatchADAttributeFieldsTable.HasRows) {
                    MatchADAttributeFieldsTable.Close();
                    // With no row on the student's primary template, the same query runs again
                    // without that filter, so any template linked to the student can supply the
                    // attribute; UsePrimaryTemplate records which case applies for the value
                    // lookups below.
                    SQLStr = SQLStr.Replace("And (Students.TemplateNumber = Students.PrimaryTemplateNumber)", "");

                    ADAttributesCmd = new SqlCommand(SQLStr, LocalSQLDBConnection) {
                        CommandTimeout = CommandTimeOut
                    };
                    ADAttributesCmd.Parameters.AddWithValue("@UserName", UserName ?? "");
                    ADAttributesCmd.Parameters.AddWithValue("@ADAttribute", ADAttribute ?? "");
                    MatchADAttributeFieldsTable = await ADAttributesCmd.ExecuteReaderAsync();
                    UsePrimaryTemplate = false;
                }

                while (MatchADAttributeFieldsTable.Read()) {
                    string DBFieldValue = "";
                    // A DBField of "<not used>" skips the database lookup, so the attribute is
                    // built from PreDBField and PostDBField alone.
                    if (MatchADAttributeFieldsTable["DBField"].ToString().ToLower() != "<not used>") {
                        // A HowToUpdateName matched by neither case leaves StudentsTable as it
                        // was: still null on the first row, or a reader that is already closed.
                        switch (MatchADAttributeFieldsTable["HowToUpdateName"].ToString().ToLower()) {
                            case "first found occurrence":
                                // The primary-template filter is kept only when the rule itself
                                // was found through the primary template, so both queries look at
                                // the same set of rows.
                                if (UsePrimaryTemplate) {
                                    // The DBField name comes from the configuration table and is
                                    // placed into the SQL text as it stands, so it must be a valid
                                    // column of Students. The Order by makes "first" the lowest
                                    // value of that column, not the first row inserted.
                                    SQLStr = string.Format("Select Distinct {0} From Students Where (StudieNr = @UserName) And ({1} Is Not Null) And (Action = 'Add') And (Students.Template = Students.PrimaryTemplate) Order by {2}"
                                        , MatchADAttributeFieldsTable["DBField"], MatchADAttributeFieldsTable["DBField"], MatchADAttributeFieldsTable["DBField"]);
                                }
                                else {
                                    SQLStr = string.Format("Select Distinct {0} From Students Where (StudieNr = @UserName) And ({1} Is Not Null) And (Action = 'Add') Order by {2}"
                                        , MatchADAttributeFieldsTable["DBField"], MatchADAttributeFieldsTable["DBField"], MatchADAttributeFieldsTable["DBField"]);
                                }

                                // This reader runs on the same connection as
                                // MatchADAttributeFieldsTable while that reader is still open.
                                // This depends on the connection allowing more than one active
                                // result set.
                                StudentsTable = await new SqlCommand(SQLStr, LocalSQLDBConnection){ 
                                    CommandTimeout = CommandTimeOut, Parameters = { new SqlParameter("@UserName", UserName ?? "") }}.ExecuteReaderAsync();
                                if (StudentsTable.HasRows) {
                                    StudentsTable.Read();
                                    DBFieldValue = StudentsTable[MatchADAttributeFieldsTable["DBField"].ToString()].ToString();
                                }

                                break;
                            case "concatenate all occurrences":
                                // Joins every distinct non-null value with ";", for example values
                                // A and B give "A;B". There is no Order by, so the order of the
                                // parts is not fixed.
                                SQLStr = string.Format("Select Distinct {0} From Students Where (StudieNr = @UserName) And ({1} Is Not Null) And (Action = 'Add')", MatchADAttributeFieldsTable["DBField"], MatchADAttributeFieldsTable["DBField"]);
                                StudentsTable = await new SqlCommand(SQLStr, LocalSQLDBConnection){ CommandTimeout = CommandTimeOut, Parameters = { new SqlParameter("@UserName", UserName ?? "") }}.ExecuteReaderAsync();

                                while (StudentsTable.Read()) {
                                    DBFieldValue += ";" + StudentsTable[MatchADAttributeFieldsTable["DBField"].ToString()];
                                }

                                // Strips the leading ";" left by the loop. An empty result stays
                                // empty.
                                if (DBFieldValue.Length > 0)
                                    DBFieldValue = DBFieldValue.Substring(1);
                                break;
                        }

                        StudentsTable?.Close();
                    }

                    switch (MatchADAttributeFieldsTable["ADAttributeTypeName"].ToString().ToLower()) {
                        case "string":
                        case "integer":
                            // PreDBField and PostDBField are added before truncation, so a long
                            // suffix can be cut off. For example, a length of 5 with "ab" + "cdef"
                            // + "x" gives "abcde".
                            DBFieldValue = MatchADAttributeFieldsTable["PreDBField"] + DBFieldValue + MatchADAttributeFieldsTable["PostDBField"];
                            // A length of 0 means no limit. Otherwise the value is cut to the
                            // smaller of the limit and its own length, so Substring never runs
                            // past the end.
                            if ((int)MatchADAttributeFieldsTable["ADAttributeLength"] != 0) {
                                DBFieldValue = DBFieldValue.Substring(0, (int)MatchADAttributeFieldsTable["ADAttributeLength"] > DBFieldValue.Length ? DBFieldValue.Length : (int)MatchADAttributeFieldsTable["ADAttributeLength"]);
                            }

                            // An empty or whitespace value leaves Result as the empty instance,
                            // but the method still returns here and does not try later rows.
                            if (!string.IsNullOrWhiteSpace(DBFieldValue)) {
                                Result = new AD_Attribute() {
                                    Name = MatchADAttributeFieldsTable["ADAttributeName"].ToString(),
                                    Value = DBFieldValue,
                                    DBField = MatchADAttributeFieldsTable["DBField"].ToString(),
                                    Append = (bool)MatchADAttributeFieldsTable["Append"]
                                };
                            }

                            // Only the first rule row whose type is string or integer decides the
                            // result. Rows of other types are read and looked up, then ignored,
                            // and the loop moves on.
                            MatchADAttributeFieldsTable.Close();
                            return Result;
                    }
                }
                MatchADAttributeFieldsTable.Close();
            }

            // Reached when there is no matching rule or no row of string or integer type; the
            // caller then gets an empty AD_Attribute.
            return Result;
        }

        /// <summary>
        /// Checks if the specified AD attribute is used in the given template for either users or groups.
        /// </summary>
        /// <param name="Template">The name of the AD template to check.</param>
        /// <param name="ADAttribute">The name of the Active Directory attribute to search for.</param>
        /// <param name="ADType">The type of AD entity (e.g., "user" or "group") whose attributes should be checked.</param>
        /// <returns>True if the specified AD attribute is used in the template; otherwise, false.</returns>
        public async Task<bool> CheckIfADAttributeIsUsedOnTemplate(string Template, string ADAttribute, string ADType) {
            bool Result = false;

            // Unlike GetADAttributeFromDB, this does not look at Students. It only checks whether
            // the template has a matching rule, and Top 1 stops at the first one.
            string SQLStr = "\r\nSelect Top 1 ConfigurationTable.Number\r\nFrom ADAttributes_HowToUpdate_ConfigurationTable\r\nJoin HowToUpdate On (ADAttributes_HowToUpdate_ConfigurationTable.HowToUpdate_ID = HowToUpdate.HowToUpdate_ID)\r\nJoin ADAttributes On (ADAttributes_HowToUpdate_ConfigurationTable.ADAttribute_ID = ADAttributes.ADAttribute_ID)\r\nJoin ADAttributeTypes On (ADAttributes.ADAttributeType_ID = ADAttributeTypes.ADAttributeType_ID)\r\nJoin ADAttributesConfigurationTable On (ADAttributesConfigurationTable.ID = ADAttributes_HowToUpdate_ConfigurationTable.ADAttributes_ID)\r\nJoin ConfigurationTable On (ConfigurationTable.ADAttributes_ID = ADAttributesConfigurationTable.ID)\r\nWhere\r\n(ConfigurationTable.Template = @Template)\r\nAnd (ADAttributeName  = @ADAttribute)\r\n";
            switch (ADType.ToLower()) {
                case "user":
                    SQLStr += "And (ADAttributes_HowToUpdate_ConfigurationTable.UpdateUserADAttribute = 1)\r\n";
                    break;
                case "group":
                    SQLStr += "And (ADAttributes_HowToUpdate_ConfigurationTable.UpdateGroupADAttribute = 1)\r\n";
                    break;
            }

            // Runs on the shared SQLDBConnection, so that connection must already be open.
            SqlCommand ADAttributesCmd = new(SQLStr, SQLDBConnection) {
                CommandTimeout = CommandTimeOut
            };
            ADAttributesCmd.Parameters.AddWithValue("@Template", Template ?? "");
            ADAttributesCmd.Parameters.AddWithValue("@ADAttribute", ADAttribute ?? "");

            SqlDataReader ADAttributeTable = await ADAttributesCmd.ExecuteReaderAsync();
            if (ADAttributeTable.HasRows)
                Result = true;
            ADAttributeTable.Close();
            return Result;
        }

        /// <summary>
        /// Executes a SQL command synchronously with optional parameters and command timeout.
        /// </summary>
        /// <param name="SQLStr">The SQL statement to execute.</param>
        /// <param name="CommandTimeOut">The amount of seconds before the command execution times out. Default is 1800 seconds (30 minutes).</param>
        /// <param name="parameters">A list of SQL parameters to be included in the command. Default is null, meaning no parameters are used.</param>
        public void SQLCommand(string SQLStr, int CommandTimeOut = 1800, List<SqlParameter> parameters = null) {
            // Blocks the caller until the asynchronous command finishes. Task.Run keeps the await
            // off the caller's synchronization context, and an exception from the command is
            // rethrown here unwrapped.
            Task.Run(async () => {
                await SQLCommandAsync(SQLStr, CommandTimeOut, parameters);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Executes a SQL command asynchronously with specified parameters and timeout setting.
        /// </summary>
        /// <param name="SQLStr">The SQL string representing the command to execute.</param>
        /// <param name="CommandTimeOut">The amount of seconds before the command execution times out. Default is 1800 seconds (30 minutes).</param>
        /// <param name="parameters">A list of SQL parameters to be added to the command. Default is null, meaning no parameters will be passed.</param>
        public async Task SQLCommandAsync(string SQLStr, int CommandTimeOut = 1800, List<SqlParameter> parameters = null) {
            using(SqlCommand SQLCmd = new(SQLStr, SQLDBConnection) {
                      CommandTimeout = CommandTimeOut
                  }) {
                if (parameters != null) {
                    foreach (SqlParameter x in parameters) {
                        SQLCmd.Parameters.Add(x);
                    }
                }

                // Each SqlParameter object can belong to only one command, so a list passed in
                // here cannot be used for another command.
                await SQLCmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Deletes all statistics on the given column of a table.
        /// </summary>
        /// <param name="TableName">The name of the table from which to delete statistics.</param>
        /// <param name="ColumnName">The name of the column within the table for which statistics are to be deleted.</param>
        public async Task DeleteStatisticsFromTable(string TableName, string ColumnName) {
            // Every statistics object that covers the column is dropped, including ones spread
            // over several columns. The table name is placed into the DROP text inside brackets
            // and with schema dbo.
            await SQLCommandAsync("\r\nDeclare @TableName NvarChar(1000) = @Table\r\nDeclare @sql nvarchar(max) = ''\r\ndeclare @IndexName nvarchar(max) = ''\r\n\r\nDECLARE @MainStudents_Cursor CURSOR \r\nDeclare Fields_Cursor CURSOR LOCAL FAST_FORWARD For  \r\nSELECT Distinct sys.stats.Name\r\nFROM sys.tables\r\nJOIN SYS.columns ON sys.tables.object_id = SYS.columns.object_id\r\nJoin sys.stats On sys.stats.object_id = sys.tables.object_id\r\nJoin sys.stats_columns On sys.stats_columns.object_id = sys.stats.object_id \r\n\tAnd sys.stats_columns.stats_id = sys.stats.stats_id\r\n\tAnd sys.stats_columns.column_id = SYS.columns.column_id\r\n\r\nWHERE \r\nsys.tables.object_id = OBJECT_ID(@TableName)\r\nAnd SYS.columns.name = @ColumnName\r\nOrder by sys.stats.name\r\nOPEN Fields_Cursor \r\nFETCH NEXT FROM Fields_Cursor INTO @IndexName\r\nWhile @@FETCH_STATUS = 0\r\nBEGIN\r\n    Set @sql = N'DROP STATISTICS [dbo].[' + @TableName + '].[' + @IndexName + ']'\r\n    Exec sp_executesql @sql\r\nFETCH NEXT FROM Fields_Cursor INTO @IndexName\r\nEnd\r\nCLOSE Fields_Cursor\r\nDEALLOCATE Fields_Cursor\r\n", 1800, new List<SqlParameter> {
                new SqlParameter("@Table", TableName ?? ""),
                new SqlParameter("@ColumnName", ColumnName ?? "")
            });
        }

        /// <summary>
        /// Checks if the specified table exists in the database.
        /// </summary>
        /// <param name="TableName">The name of the table to check for existence.</param>
        /// <returns>True if the table exists; otherwise, false.</returns>
        public async Task<bool> DoesTableExist(string TableName) {
            // The name is first matched against INFORMATION_SCHEMA without regard to case. If
            // nothing matches, @TableName is NULL, OBJECT_ID returns NULL and the result is false.
            // Type 'U' limits the match to user tables.
            SqlCommand DoesTableExistCmd = new("\r\nDeclare @TableName NvarChar(1000) = (SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE(Lower(TABLE_NAME) = Lower(@Table)))\r\nSELECT Top 1 1 FROM sys.objects WHERE object_id = OBJECT_ID(@TableName, 'U')\r\n", SQLDBConnection) {
                CommandTimeout = CommandTimeOut
            };
            DoesTableExistCmd.Parameters.AddWithValue("@Table", TableName ?? "");


            SqlDataReader CheckfortableTable = await DoesTableExistCmd.ExecuteReaderAsync();
            if (!CheckfortableTable.HasRows) {
                CheckfortableTable.Close();
                return false;
            }

            CheckfortableTable.Close();
            return true;
        }

        /// <summary>
        /// Synchronously checks if a specified column exists within a given table.
        /// </summary>
        /// <param name="TableName">The name of the table to check.</param>
        /// <param name="ColumnName">The name of the column to check for existence.</param>
        /// <returns>True if the column exists in the specified table; otherwise, false.</returns>
        public bool DoesColumnExistInTable(string TableName, string ColumnName) {
            return Task.Run(async () => await DoesColumnExistInTableAsync(TableName, ColumnName)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously checks if a specific column exists within a table in the database.
        /// </summary>
        /// <param name="TableName">The name of the table to check for the column's existence.</param>
        /// <param name="ColumnName">The name of the column to check for existence within the specified table.</param>
        /// <returns>A task that represents the asynchronous operation, returning true if the column exists, otherwise false.</returns>
        public async Task<bool> DoesColumnExistInTableAsync(string TableName, string ColumnName) {
            // Compares names without regard to case and across every schema, so a column in a
            // table of the same name in another schema also counts.
            SqlCommand DoesColumnExistInTableCmd = new("\r\nSelect COLUMN_NAME\r\nFrom INFORMATION_SCHEMA.COLUMNS\r\nWhere\r\n(Lower(TABLE_NAME) = Lower(@TableName))\r\nAnd(Lower(COLUMN_NAME) = Lower(@ColumnName))\r\n", SQLDBConnection) {
                CommandTimeout = CommandTimeOut
            };
            DoesColumnExistInTableCmd.Parameters.AddWithValue("@TableName", TableName ?? "");
            DoesColumnExistInTableCmd.Parameters.AddWithValue("@ColumnName", ColumnName ?? "");

            SqlDataReader InformationSchemaColumnsTable = await DoesColumnExistInTableCmd.ExecuteReaderAsync();
            if (InformationSchemaColumnsTable.HasRows) {
                InformationSchemaColumnsTable.Close();
                return true;
            }

            InformationSchemaColumnsTable.Close();
            return false;
        }

        /// <summary>
        /// Checks if a stored procedure exists in the database by its name.
        /// </summary>
        /// <param name="StoredProcedureName">The name of the stored procedure to check for existence.</param>
        /// <returns>True if the stored procedure exists; otherwise, false.</returns>
        public bool DoesStoredProcedureExist(string StoredProcedureName) {
            return Task.Run(async () => await DoesStoredProcedureExistAsync(StoredProcedureName)).GetAwaiter().GetResult();

        }

        /// <summary>
        /// Checks if a specified stored procedure exists in the database.
        /// </summary>
        /// <param name="StoredProcedureName">The name of the stored procedure to check for existence.</param>
        /// <returns>True if the stored procedure exists, otherwise false.</returns>
        public async Task<bool> DoesStoredProcedureExistAsync(string StoredProcedureName) {
            // Type 'P' finds only T-SQL stored procedures, not CLR procedures.
            SqlDataReader StoredProcedureTable = await new SqlCommand("SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@Name, 'P')", SQLDBConnection) { Parameters = { new SqlParameter("@Name", StoredProcedureName ?? "") } }.ExecuteReaderAsync();
            if (!StoredProcedureTable.HasRows) {
                StoredProcedureTable.Close();
                return false;
            }

            StoredProcedureTable.Close();
            return true;
        }

        /// <summary>
        /// Checks if an index exists in a specified table.
        /// </summary>
        /// <param name="IndexName">The name of the index to check for existence.</param>
        /// <param name="TableName">The name of the table in which to search for the index.</param>
        /// <returns>True if the index exists in the specified table, otherwise false.</returns>
        public async Task<bool> DoesIndexExist(string IndexName, string TableName) {
            // If the table is not found, OBJECT_ID(NULL) is NULL, no index row matches, and the
            // result is false.
            SqlDataReader IndexTable = await new SqlCommand("\r\nDeclare @TableName NvarChar(1000) = (SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE (Lower(TABLE_NAME) = Lower(@Table)))\r\nSELECT * FROM sys.indexes WHERE Lower(name) = Lower(@IndexName) AND object_id = OBJECT_ID(@TableName)\r\n", SQLDBConnection) {
                Parameters = { new SqlParameter("@Table", TableName ?? ""), new SqlParameter("@IndexName", IndexName ?? "") }
            }.ExecuteReaderAsync();
            if (!IndexTable.HasRows) {
                IndexTable.Close();
                return false;
            }

            IndexTable.Close();
            return true;
        }

        /// <summary>
        /// Deletes all non-primary index instances from the specified table in the database.
        /// </summary>
        /// <param name="TableName">The name of the table from which to delete indexes.</param>
        public async Task DeleteAllIndexesFromTable(string TableName) {
            // Primary key indexes and heaps are skipped, so only secondary indexes are dropped.
            // The lookup by table name ignores schema, but the DROP always names dbo.
            await SQLCommandAsync("\r\nDeclare @TableName NvarChar(1000) = (SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE (Lower(TABLE_NAME) = Lower(@Table)))\r\n\r\ndeclare @IndexName sysname\r\nDeclare @sql nvarchar(max) = ''\r\n       \r\nDECLARE @MainStudents_Cursor CURSOR \r\nDeclare Fields_Cursor CURSOR LOCAL FAST_FORWARD For  \r\nSelect sys.[indexes].[name] \r\nFROM sys.[tables]\r\nJOIN sys.[indexes] On sys.[tables].[object_id] = sys.[indexes].[object_id] \r\nWHERE \r\n(sys.[tables].[is_ms_shipped] = 0)\r\nAnd (sys.[indexes].[type_desc] <> 'HEAP')\r\nAnd (sys.[tables].[name] = @TableName) \r\nAnd (sys.[indexes].is_primary_key = 'False') \r\nOrder By sys.[indexes].[name]\r\nOPEN Fields_Cursor \r\nFETCH NEXT FROM Fields_Cursor INTO @IndexName\r\nWhile @@FETCH_STATUS = 0\r\nBEGIN\r\n    Set @sql = N'drop index [' + @IndexName + '] On [dbo].[' + @TableName + ']'\r\n    Exec sp_executesql @sql\r\nFETCH NEXT FROM Fields_Cursor INTO @IndexName\r\nEnd\r\nCLOSE Fields_Cursor\r\nDEALLOCATE Fields_Cursor\r\n", 1800, new List<SqlParameter> {
                new SqlParameter("@Table", TableName ?? "")
            });
        }

        /// <summary>
        /// Checks if a specific table has any rows.
        /// </summary>
        /// <param name="Tablename">The name of the table to check.</param>
        /// <returns>True if the specified table contains one or more rows; otherwise, false.</returns>
        public async Task<bool> DoesTableHaveRows(string Tablename) {
            // Tablename is joined straight into the SQL text, so it has to be a valid table name
            // written in SQL form, with brackets if it needs them.
            SqlCommand DoesTableHaveRowsCmd = new("Select Top 1 * From " + Tablename, SQLDBConnection) {
                CommandTimeout = CommandTimeOut
            };

            SqlDataReader Table = await DoesTableHaveRowsCmd.ExecuteReaderAsync();
            if (Table.HasRows) {
                Table.Close();
                return true;
            }

            Table.Close();
            return false;
        }

        /// <summary>
        /// Synchronously checks if a view exists in the database using its name.
        /// </summary>
        /// <param name="ViewName">The name of the view to check for existence.</param>
        /// <returns>True if the view exists, otherwise false.</returns>
        public bool DoesViewExist(string ViewName) {
            return Task.Run(async () => await DoesViewExistAsync(ViewName)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks if a specified view exists in the database.
        /// </summary>
        /// <param name="ViewName">The name of the view to check for existence.</param>
        /// <returns>True if the view exists, otherwise false.</returns>
        public async Task<bool> DoesViewExistAsync(string ViewName) {
            SqlDataReader ViewTable = await new SqlCommand("SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@Name, 'V')", SQLDBConnection) { Parameters = { new SqlParameter("@Name", ViewName ?? "") } }.ExecuteReaderAsync();
            if (!ViewTable.HasRows) {
                ViewTable.Close();
                return false;
            }

            ViewTable.Close();
            return true;
        }

        /// <summary>
        /// Deletes all foreign key constraints from a specified table.
        /// </summary>
        /// <param name="TableName">The name of the table from which to delete the foreign key constraints.</param>
        public async Task DeleteAllForeignKeyConstraintsFromTable(string TableName) {
            // Drops only foreign keys declared on this table. Foreign keys in other tables that
            // point at it stay in place.
            await SQLCommandAsync("\r\nDeclare @TableName NvarChar(1000) = (SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE (Lower(TABLE_NAME) = Lower(@Table)))\r\n\r\ndeclare @ConstraintName sysname\r\nDeclare @sql nvarchar(max) = ''\r\n       \r\nDECLARE @MainStudents_Cursor CURSOR \r\nDeclare Fields_Cursor CURSOR LOCAL FAST_FORWARD For  \r\nSelect INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME \r\nFrom INFORMATION_SCHEMA.TABLE_CONSTRAINTS \r\nWhere\r\nINFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_TYPE = 'FOREIGN KEY'\r\nAnd INFORMATION_SCHEMA.TABLE_CONSTRAINTS.TABLE_NAME = @TableName\r\nOrder By INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME\r\nOPEN Fields_Cursor \r\nFETCH NEXT FROM Fields_Cursor INTO @ConstraintName\r\nWhile @@FETCH_STATUS = 0\r\nBEGIN\r\n    Set @sql = N'alter table [' + @TableName + '] drop constraint [' + @ConstraintName + ']'\r\n    Exec sp_executesql @sql\r\nFETCH NEXT FROM Fields_Cursor INTO @ConstraintName\r\nEnd\r\nCLOSE Fields_Cursor\r\nDEALLOCATE Fields_Cursor\r\n", 1800, new List<SqlParameter> {
                new SqlParameter("@Table", TableName ?? "")
            });
        }

        /// <summary>
        /// Checks if a specified user-defined function exists in the database.
        /// </summary>
        /// <param name="FunctionName">The name of the function to check for existence.</param>
        /// <returns>True if the function exists; otherwise, false.</returns>
        public bool DoesUserDefinedFunctionExist(string FunctionName) {
            return Task.Run(async () => await DoesUserDefinedFunctionExistAsync(FunctionName)).GetAwaiter().GetResult();

        }

        /// <summary>
        /// Checks if a specified user-defined function exists in the database.
        /// </summary>
        /// <param name="FunctionName">The name of the function to check for existence.</param>
        /// <returns>True if the function exists, otherwise false.</returns>
        public async Task<bool> DoesUserDefinedFunctionExistAsync(string FunctionName) {
            // Type 'TF' matches only table-valued functions. Scalar functions and inline table
            // functions are not found.
            SqlDataReader FunctionTable = await new SqlCommand("SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@Name, 'TF')", SQLDBConnection) { Parameters = { new SqlParameter("@Name", FunctionName ?? "") } }.ExecuteReaderAsync();
            if (!FunctionTable.HasRows) {
                FunctionTable.Close();
                return false;
            }

            FunctionTable.Close();
            return true;
        }

        /// <summary>
        /// Checks if a unique constraint exists in the database with the given name.
        /// </summary>
        /// <param name="ConstraintName">The name of the unique constraint to check for existence.</param>
        /// <returns>True if the unique constraint exists; otherwise, false.</returns>
        public bool DoesUniqueConstraintExist(string ConstraintName) {
            return Task.Run(async () => await DoesUniqueConstraintExistAsync(ConstraintName)).GetAwaiter().GetResult();

        }

        /// <summary>
        /// Checks if a unique constraint exists in the database.
        /// </summary>
        /// <param name="ConstraintName">The name of the constraint to check for existence.</param>
        /// <returns>True if the unique constraint exists, otherwise false.</returns>
        public async Task<bool> DoesUniqueConstraintExistAsync(string ConstraintName) {
            // Type 'UQ' matches unique constraints only. A unique index created without a
            // constraint is not found.
            SqlDataReader ConstraintTable = await new SqlCommand("SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@Name, 'UQ')", SQLDBConnection) { Parameters = { new SqlParameter("@Name", ConstraintName ?? "") } }.ExecuteReaderAsync();
            if (!ConstraintTable.HasRows) {
                ConstraintTable.Close();
                return false;
            }

            ConstraintTable.Close();
            return true;
        }

        /// <summary>
        /// Checks if a trigger with the specified name exists in the database.
        /// </summary>
        /// <param name="TriggerName">The name of the trigger to check for existence.</param>
        /// <returns>True if the trigger exists; otherwise, false.</returns>
        public bool DoesTriggerExist(string TriggerName) {
            return Task.Run(async () => await DoesTriggerExistAsync(TriggerName)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks if a trigger with the specified name exists in the database.
        /// </summary>
        /// <param name="TriggerName">The name of the trigger to check for existence.</param>
        /// <returns>True if the trigger exists, otherwise false.</returns>
        public async Task<bool> DoesTriggerExistAsync(string TriggerName) {
            SqlDataReader TriggerTable = await new SqlCommand("SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@Name, 'TR')", SQLDBConnection) { Parameters = { new SqlParameter("@Name", TriggerName ?? "") } }.ExecuteReaderAsync();
            if (!TriggerTable.HasRows) {
                TriggerTable.Close();
                return false;
            }

            TriggerTable.Close();
            return true;
        }

        /// <summary>
        /// Retrieves a table from the specified source with optional exclusion of certain columns.
        /// </summary>
        /// <param name="TableName">The name of the source table to retrieve.</param>
        /// <param name="ExcludedColumns">An optional array of column names to exclude from the returned data table.</param>
        /// <returns>A DataTable containing the data from the specified source with the specified columns excluded.</returns>
        public DataTable GetTable(string TableName, string[] ExcludedColumns = null) {
            ExcludedColumns ??= Array.Empty<string>();

            // Builds a Top 0 select of every non-identity column in ordinal order, so the first
            // result has the table's schema and no rows. The second result gives the default, type
            // and maximum length of each of those columns. If no columns match, @Names stays NULL,
            // the dynamic SQL becomes NULL and no first result comes back, so Tables[0] below
            // would not exist.
            SqlCommand EntireTableCmd = new("\r\nDECLARE @Names VARCHAR(Max) \r\nSELECT @Names = COALESCE(@Names + ', ', '') + '[' + COLUMN_NAME + ']'\r\nFrom INFORMATION_SCHEMA.COLUMNS\r\nWhere\r\nTABLE_NAME = @TableName \r\nAnd COLUMN_NAME Not In (\r\n\tselect sys.syscolumns.name\r\n\tfrom sys.sysobjects\r\n\tJoin sys.syscolumns on sys.sysobjects.id = sys.syscolumns.id\r\n\twhere\r\n\tcolumnproperty(sys.sysobjects.id, sys.syscolumns.name, 'isIdentity') = 1\r\n\tand objectproperty(sys.sysobjects.id, 'isTable') = 1\r\n\tAnd (sys.sysobjects.name = @TableName)\r\n\tAnd sys.sysobjects.name In (\r\n\t\tSELECT TABLE_NAME\r\n\t\tFROM INFORMATION_SCHEMA.TABLES\r\n\t\tWHERE \r\n\t\t(TABLE_TYPE = 'BASE TABLE')\r\n\t\tAnd (IDENT_SEED(TABLE_NAME) Is Not Null)\r\n\t\tAnd (Lower(TABLE_NAME) = Lower(@TableName)) \r\n\t)\r\n)\r\nOrder By ORDINAL_POSITION\r\n\r\nDeclare @SelectSql NVarChar(Max) = 'Select Top 0 ' + @Names + ' From ' + QUOTENAME(@TableName)\r\nExec(@SelectSql)\r\n\r\n\r\nSelect COLUMN_NAME, COLUMN_DEFAULT, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH\r\nFrom INFORMATION_SCHEMA.COLUMNS\r\nWhere\r\nTABLE_NAME = @TableName \r\nAnd COLUMN_NAME Not In (\r\n\tselect sys.syscolumns.name\r\n\tfrom sys.sysobjects\r\n\tJoin sys.syscolumns on sys.sysobjects.id = sys.syscolumns.id\r\n\twhere\r\n\tcolumnproperty(sys.sysobjects.id, sys.syscolumns.name, 'isIdentity') = 1\r\n\tand objectproperty(sys.sysobjects.id, 'isTable') = 1\r\n\tAnd (sys.sysobjects.name = @TableName)\r\n\tAnd sys.sysobjects.name In (\r\n\t\tSELECT TABLE_NAME\r\n\t\tFROM INFORMATION_SCHEMA.TABLES\r\n\t\tWHERE \r\n\t\t(TABLE_TYPE = 'BASE TABLE')\r\n\t\tAnd (IDENT_SEED(TABLE_NAME) Is Not Null)\r\n\t\tAnd (Lower(TABLE_NAME) = Lower(@TableName)) \r\n\t)\r\n)\r\nOrder By ORDINAL_POSITION\r\n", SQLDBConnection);
            EntireTableCmd.Parameters.AddWithValue("@TableName", TableName ?? "");

            DataSet EntireTableDataSet = new();
            // Fill copies the two result sets into Tables[0] and Tables[1] in the order they are
            // returned.
            new SqlDataAdapter(EntireTableCmd).Fill(EntireTableDataSet);

            EntireTableDataSet.Tables[0].CreateDataReader().GetSchemaTable();

            List<string> ColumnNames = new();
            foreach (DataColumn Column in EntireTableDataSet.Tables[0].Columns) {
                // Excluded names are matched without regard to case. Names that do not exist are
                // ignored.
                if (!ExcludedColumns.Contains(Column.ColumnName, StringComparer.OrdinalIgnoreCase)) {
                    ColumnNames.Add(Column.ColumnName);
                }
            }

            // ToTable with distinct set to false keeps only the chosen columns, in the original
            // column order.
            DataTable Result = EntireTableDataSet.Tables[0].DefaultView.ToTable(false, ColumnNames.ToArray()).Copy();

            foreach (DataRow Row in EntireTableDataSet.Tables[1].Rows) {

                if (!ExcludedColumns.Contains(Row["COLUMN_NAME"].ToString(), StringComparer.OrdinalIgnoreCase)) {
                    // The lookup uses the same column names as the template, so Column is found
                    // for every column that was not excluded.
                    DataColumn Column = Result.Columns[Row["COLUMN_NAME"].ToString()];
                    if (Row["COLUMN_DEFAULT"] != DBNull.Value) {
                        if (Column.DataType == typeof(System.Boolean)) {
                            switch (Row["COLUMN_DEFAULT"].ToString().ToLower()) {
                                // SQL Server keeps bit defaults wrapped in parentheses, for
                                // example ((1)) or ('true'). Any other form leaves the column
                                // without a default.
                                case {} when Row["COLUMN_DEFAULT"].ToString().ToLower().Equals("('false')") || Row["COLUMN_DEFAULT"].ToString().ToLower().Equals("((0))"):
                                    Column.DefaultValue = false;
                                    break;
                                case {} when Row["COLUMN_DEFAULT"].ToString().ToLower().Equals("('true')") || Row["COLUMN_DEFAULT"].ToString().ToLower().Equals("((1))"):
                                    Column.DefaultValue = true;
                                    break;
                            }
                        } else if (Column.DataType == typeof(System.Int32)) {
                            if (Row["COLUMN_DEFAULT"].ToString().Contains("((")) {
                                // Turns a stored default of ((5)) into "5". The DataColumn
                                // converts the string to Int32 when it is set.
                                Column.DefaultValue = Row["COLUMN_DEFAULT"].ToString().Replace("((", "").Replace("))", "");
                            } else {
                                Column.DefaultValue = Row["COLUMN_DEFAULT"];
                            }
                        } else if (Column.DataType == typeof(System.String)) {
                            string defaultValue = Row["COLUMN_DEFAULT"].ToString();
                            // Removes the wrapping from a stored string default, for example
                            // (N'abc') gives abc and ('abc') gives abc. Any other form has one
                            // parenthesis removed from each end. Quotes doubled inside the value
                            // are not undoubled.
                            if (defaultValue.StartsWith("(N'")) {
                                defaultValue = defaultValue.Remove(0, 3);
                                defaultValue = defaultValue.Remove(defaultValue.Length - 2, 2);
                            } else if (defaultValue.StartsWith("('")) {
                                defaultValue = defaultValue.Remove(0, 2);
                                defaultValue = defaultValue.Remove(defaultValue.Length - 2, 2);
                            } else {
                                defaultValue = defaultValue.Remove(0, 1);
                                defaultValue = defaultValue.Remove(defaultValue.Length - 1, 1);
                            }

                            Column.DefaultValue = defaultValue;
                        }
                    }

                    // MaxLength is set only on string columns. For max-length types SQL Server
                    // reports -1, which DataColumn treats as no limit.
                    if (Row["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value && Column.DataType == typeof(System.String)) {
                        Column.MaxLength = (int)Row["CHARACTER_MAXIMUM_LENGTH"];
                    }
                }
            }

            return Result;
        }
    }
}
