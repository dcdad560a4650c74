/*
 * Bulk-loads DataTables into SQL Server and copies guest and multiple-user records into the import
 * or live user tables, then deletes expired ones. It also builds encrypted image-handler URLs,
 * converts and resizes images, keeps the run log file and renders welcome letters. CreateLogFile
 * must run before Write2LogFile, or LogFile stays null and file lines are dropped. Write2LogFile
 * collects error text in GlobalProgramErrorMailBody whether or not file logging works.
 * WriteToJobLogs later reads the same file path back and stores it, with that error text, in
 * JobLogs. CloseLogFile ends the file and sets LogFile to null so later writes are ignored.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UMS.Common;
using Microsoft.Data.SqlClient;
using System.Data;
namespace UserManagement
{
    public partial class UserManagement
    {
        /// <summary>
        /// Sends every row of resultTable to DBTableName in one SqlBulkCopy run, logging start,
        /// stop and elapsed time. Each DataTable column is mapped by name to a destination field.
        /// When TableFieldNames is null, the field list is fetched from the database. On success
        /// the rows are cleared so the same table can be refilled for the next batch; if the copy
        /// throws, the rows stay in the table.
        /// </summary>
        public async Task PerformSQLAsync(DataTable resultTable, string DBTableName, string[] TableFieldNames=null, string AddOnLogLine="")
        {
            // An empty table returns at once, so nothing is logged and no connection is opened.
            if (resultTable.Rows.Count == 0)
                return;

            Write2LogFile("Insert start - " + DBTableName + (string.IsNullOrWhiteSpace(AddOnLogLine)?"":" - " + AddOnLogLine),"", false);

            if (TableFieldNames == null)
                TableFieldNames = await GetTableFieldNamesAsync(DBTableName);

            var stopWatch = new Stopwatch();

            stopWatch.Start();
            // TableLock takes a bulk update lock on the destination for the whole copy instead of
            // row locks.
            var sqlBulkCopyOptions = SqlBulkCopyOptions.TableLock;
            using (var bulkCopy = new SqlBulkCopy(GenerateConnectionString(""), sqlBulkCopyOptions))
            {
                // Rows are committed to the server in batches of MaxSQLRows; with SqlBulkCopy a
                // BatchSize of 0 sends everything as one batch.
                bulkCopy.BatchSize = MaxSQLRows;
                bulkCopy.DestinationTableName = DBTableName;
                bulkCopy.BulkCopyTimeout = CommandTimeOut;

                foreach (DataColumn column in resultTable.Columns)
                {
                    // Matching ignores case, so a column "fornavne" maps to a field "Fornavne";
                    // the first matching field name wins.
                    var fieldName=TableFieldNames.FirstOrDefault(x => x.ToLower()==column.ColumnName.ToLower());

                    if(string.IsNullOrWhiteSpace(fieldName))
                    {
                        // This is thrown while building the mappings, before WriteToServerAsync,
                        // so a single unknown column means no rows are inserted at all.
                        throw new Exception("Column not found = " + column.ColumnName);
                    }
                    bulkCopy.ColumnMappings.Add(column.ColumnName, fieldName);
                }

                try {
                    await bulkCopy.WriteToServerAsync(resultTable);
                } catch (SqlException ex)
                {
                    // Every SqlError is logged with SetError true, so each one also lands in
                    // GlobalProgramErrorMailBody; the bare throw then rethrows the original
                    // exception to the caller.
                    foreach (SqlError err in ex.Errors)
                    {
                        Write2LogFile("(" + GetActualAsyncMethodName() + ") Error", err.Message, true);
                    }
                    throw;
                }
            }
            stopWatch.Stop();
            TimeSpan ts = stopWatch.Elapsed;
            // Only the hour, minute and second components are shown, for example 75 seconds gives
            // "00:01:15"; whole days are not part of the text.
            var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
            Write2LogFile("Insert stop - " + DBTableName + (string.IsNullOrWhiteSpace(AddOnLogLine) ? "" : " - " + AddOnLogLine) + " = " + elapsedTime, "", false);
            // Clearing happens only after a successful write, letting callers reuse one DataTable
            // across repeated calls.
            resultTable.Rows.Clear();
        }

        /// <summary>
        /// Runs one command batch of three INSERT ... SELECT statements that copy current
        /// GuestUsers into either the ImportFromDB tables or the live Students and activity tables.
        /// A guest is current when its EndDato is today or later, or is null, and its UserName is
        /// not empty. LocalSQLDBConnection is used when given, otherwise SQLDBConnection; it must
        /// already be open for ExecuteNonQueryAsync.
        /// </summary>
        public async Task CopyGuestUsersToTables(bool CopyToImportFromDB, SqlConnection LocalSQLDBConnection=null)
        {
            string Tablename;
            string Tablename2;
            string Tablename3;

            // Both table sets are written with the same column lists, so only the names differ
            // between the two targets.
            if (CopyToImportFromDB)
            {
                Tablename = "ImportFromDB";
                Tablename2 = "ImportFromDB_Aktivitet";
                Tablename3 = "ImportFromDB_Aktivitet_Web";
            }
            else
            {
                Tablename = "Students";
                Tablename2 = "Table_Aktivitet";
                Tablename3 = "Table_Aktivitet_Web";
            }

            // Insert columns are filled by position, not alias: MailAddress goes to PrivateMail,
            // the first phone number goes to WorkPhoneNumber, ContactPerson to Guardian1Name and
            // FQDNAddUser to UserDomain. The NOT IN check only skips a UserName already stored
            // with the guest user type, so the same name under another type is still inserted.
            // Activity rows are keyed on Template and added only when absent, which lets the batch
            // be re-run without duplicating existing rows.
            var sqlcmd = new SqlCommand($@"
-- Insert into {Tablename}
Insert Into {Tablename} (Template, PrimaryTemplate, TemplateNumber, PrimaryTemplateNumber, UserTypes_ID, Action, StudieNr, Fornavne, Efternavn, FullName, CPR, Aktivitet, Kort_Betegnelse, StartDato, SlutDato, Aktiviteter_StartDato, Aktiviteter_SlutDato, InitialPassword, AdminSystem, UserType, RecordType, IDFromAdministrativeSystem, CompanyName, PrivateMail, WorkPhoneNumber, Guardian1Name, Remarks, UserDomain, MobilePhone)
Select Template, Template As PrimaryTemplate, ConfigurationTable.Number As TemplateNumber, ConfigurationTable.Number As PrimaryTemplateNumber, {(int)UserTypes.Guest} As UserTypes_ID
, 'Add' As Action, UserName As StudieNr, FirstName As Fornavne, LastName As Efternavn, RTrim(LTrim((FirstName + ' ' + LastName))) As Fullname, UserName As CPR, Template As Aktivitet, Template As Kort_Betegnelse
, Format(StartDato, 'dd-MM-yyyy') As StartDato, Format(EndDato, 'dd-MM-yyyy') As SlutDato, Format(StartDato, 'dd-MM-yyyy') As Aktiviteter_StartDato, Format(EndDato, 'dd-MM-yyyy') As Aktiviteter_SlutDato
, InitialPassword, 'Guest Users' As AdminSystem, 'Guest Users' As UserType, 'Guest Users' As RecordType, UserName As IDFromAdministrativeSystem, CompanyName, MailAddress
, (Select TOP 1 PhoneNumber From ActivitiesSMSPhoneNumbers where UserName = GuestUsers.UserName) As PhoneNumber
, ContactPerson, Remarks, ConfigurationTable.FQDNAddUser
, (Select TOP 1 PhoneNumber From ActivitiesSMSPhoneNumbers where UserName = GuestUsers.UserName) As MobilePhone
From GuestUsers
Join ConfigurationTable On (GuestUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(UserName Not In (Select Distinct StudieNr From {Tablename} Where (StudieNr = UserName) And (UserTypes_ID = {(int)UserTypes.Guest})))
And ((GuestUsers.EndDato >= Convert(Date, GetDate())) Or (GuestUsers.EndDato Is Null))
And (UserName <> '')

-- Insert into {Tablename2}
Insert Into {Tablename2} (AKTIVITET, Kort_Betegnelse, Semester, Betegnelse, Template, ActivityDomain, ADRunTemplate)
Select Distinct Template As Aktivitet, Template As Kort_Betegnelse, '' As Semester, Template As Betegnelse, Template, ConfigurationTable.FQDNAddUser As ActivityDomain, Template As ADRunTemplate
From GuestUsers
Join ConfigurationTable On (GuestUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(Template Not In (Select Distinct AKTIVITET From {Tablename2} Where (AKTIVITET = Template)))
And ((GuestUsers.EndDato >= Convert(Date, GetDate())) Or (GuestUsers.EndDato Is Null))
And (UserName <> '')

-- Insert into {Tablename3}
Insert Into {Tablename3} (AKTIVITET, Kort_Betegnelse, Betegnelse, AccessGroup)
Select Distinct Template As Aktivitet, Template As Kort_Betegnelse, Template As Betegnelse, '' As AccessGroup
From GuestUsers
Join ConfigurationTable On (GuestUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(Template Not In (Select Distinct AKTIVITET From {Tablename3} Where (AKTIVITET = Template)))
And ((GuestUsers.EndDato >= Convert(Date, GetDate())) Or (GuestUsers.EndDato Is Null))
And (UserName <> '')
", LocalSQLDBConnection??SQLDBConnection);


            // The whole three-statement batch shares this one timeout.
            sqlcmd.CommandTimeout = CommandTimeOut;
            await sqlcmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same three-step copy as CopyGuestUsersToTables, but reading MultipleUsers. Fornavne and
        /// FullName both get the UserName, and Efternavn gets an empty string. Aktivitet and the
        /// activity rows are keyed on GroupName instead of Template, and no company, mail or phone
        /// columns are written. Rows already present with the multiple-users type, or with the same
        /// GroupName in the activity tables, are skipped.
        /// </summary>
        public async Task CopyMultipleUsersToTables(bool CopyToImportFromDB, SqlConnection LocalSQLDBConnection = null)
        {
            string Tablename;
            string Tablename2;
            string Tablename3;

            if (CopyToImportFromDB)
            {
                Tablename = "ImportFromDB";
                Tablename2 = "ImportFromDB_Aktivitet";
                Tablename3 = "ImportFromDB_Aktivitet_Web";
            }
            else
            {
                Tablename = "Students";
                Tablename2 = "Table_Aktivitet";
                Tablename3 = "Table_Aktivitet_Web";
            }

            // The unnamed '' is the fifth select item after Fornavne, so by position it fills the
            // Efternavn column.
            var sqlcmd = new SqlCommand($@"
-- Insert into {Tablename}
Insert Into {Tablename} (Template, PrimaryTemplate, TemplateNumber, PrimaryTemplateNumber, UserTypes_ID, Action, StudieNr, Fornavne, Efternavn, FullName, CPR, Aktivitet, Kort_Betegnelse, StartDato, SlutDato, Aktiviteter_StartDato, Aktiviteter_SlutDato, InitialPassword, AdminSystem, UserType, RecordType, IDFromAdministrativeSystem, UserDomain)
Select Template, Template As PrimaryTemplate, ConfigurationTable.Number As TemplateNumber, ConfigurationTable.Number As PrimaryTemplateNumber, {(int)UserTypes.MultipleUsers} As UserTypes_ID
, 'Add' As Action, UserName As StudieNr, UserName As Fornavne, '', UserName As FullName, UserName As CPR, GroupName As Aktivitet, Template As Kort_Betegnelse
, Format(StartDato, 'dd-MM-yyyy') As StartDato, Format(EndDato, 'dd-MM-yyyy') As SlutDato, Format(StartDato, 'dd-MM-yyyy') As Aktiviteter_StartDato, Format(EndDato, 'dd-MM-yyyy') As Aktiviteter_SlutDato
, InitialPassword, 'Multiple Users' As AdminSystem, 'Multiple Users' As UserType, 'Multiple Users' As RecordType, UserName As IDFromAdministrativeSystem, ConfigurationTable.FQDNAddUser
From MultipleUsers
Join ConfigurationTable On (MultipleUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(UserName Not In (Select Distinct StudieNr From {Tablename} Where (StudieNr = UserName) And (UserTypes_ID = {(int)UserTypes.MultipleUsers})))
And ((MultipleUsers.EndDato >= Convert(Date, GetDate())) Or (MultipleUsers.EndDato Is Null)) 
And (UserName <> '')

-- Insert into {Tablename2}
Insert Into {Tablename2} (AKTIVITET, Kort_Betegnelse, Semester, Betegnelse, Template, ActivityDomain, ADRunTemplate)
Select Distinct GroupName As Aktivitet, Template As Kort_Betegnelse, '' As Semester, Template As Betegnelse, Template, ConfigurationTable.FQDNAddUser As ActivityDomain, Template As ADRunTemplate
From MultipleUsers
Join ConfigurationTable On (MultipleUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(GroupName Not In (Select Distinct AKTIVITET From {Tablename2} Where (AKTIVITET = GroupName)))
And ((MultipleUsers.EndDato >= Convert(Date, GetDate())) Or (MultipleUsers.EndDato Is Null))
And (UserName <> '')

-- Insert into {Tablename3}
Insert Into {Tablename3} (AKTIVITET, Kort_Betegnelse, Betegnelse, AccessGroup)
Select Distinct GroupName As Aktivitet, Template As Kort_Betegnelse, Template As Betegnelse, '' As AccessGroup
From MultipleUsers
Join ConfigurationTable On (MultipleUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(GroupName Not In (Select Distinct AKTIVITET From {Tablename3} Where (AKTIVITET = GroupName)))
And ((MultipleUsers.EndDato >= Convert(Date, GetDate())) Or (MultipleUsers.EndDato Is Null))
And (UserName <> '') 
", LocalSQLDBConnection ?? SQLDBConnection);


            sqlcmd.CommandTimeout = CommandTimeOut;
            await sqlcmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes guest users whose EndDato plus the ConfigurationTable grace days
        /// (DisableUsersNumericUpDown, null treated as 0) falls before today. For example, EndDato
        /// on the 10th with 3 grace days gives the 13th, so the row is deleted from the 14th on. A
        /// null EndDato makes DateAdd return null, and such rows are never deleted. This method
        /// always uses SQLDBConnection.
        /// </summary>
        public async Task DeleteGuestUsersFromDB()
        {
            var sqlcmd = new SqlCommand(@"
Delete GuestUsers
Where
(GuestUsers_ID In (
Select GuestUsers.GuestUsers_ID
From GuestUsers
Join ConfigurationTable On (GuestUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where
(DateAdd(day, IsNull(ConfigurationTable.DisableUsersNumericUpDown, 0), Convert(Date, EndDato)) < Convert(Date, GetDate())))
)
", SQLDBConnection);

            sqlcmd.CommandTimeout = CommandTimeOut;
            await sqlcmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same expiry rule as DeleteGuestUsersFromDB, applied to MultipleUsers through their
        /// ConfigurationTable row.
        /// </summary>
        public async Task DeleteMultipleUsersFromDB()
        {
            var sqlcmd = new SqlCommand(@"
Delete MultipleUsers
Where (MultipleUsers_ID In (
Select MultipleUsers.MultipleUsers_ID
From MultipleUsers
Join ConfigurationTable On (MultipleUsers.ConfigurationTable_ID = ConfigurationTable.Number)
Where 
(DateAdd(day, IsNull(ConfigurationTable.DisableUsersNumericUpDown, 0), Convert(Date, EndDato)) < Convert(Date, GetDate())))
)
", SQLDBConnection);


            sqlcmd.CommandTimeout = CommandTimeOut;
            await sqlcmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds a relative URL to the image handler. Each of id, type and username is encrypted
        /// with PasswordCrypto under sPicHash. Any '+' in the encrypted text is replaced by %2b,
        /// because a raw plus would be decoded as a space in the query string; other characters are
        /// left as they are. returndefault is written as "True" or "False".
        /// </summary>
        public string GetImage(string username, PictureTypes pictureType, string pictureID, bool returnDefault=true)
        {
            var url = "/webservices/getImage.ashx?id=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureID, sPicHash).Replace("+","%2b");
            url += "&type=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureType.ToString(), sPicHash).Replace("+","%2b");
            url += "&username=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(username, sPicHash).Replace("+","%2b");
            url += "&returndefault=" + returnDefault.ToString();
            return url;
        }

        /// <summary>
        /// Overload without the username parameter; the remaining parameters are encoded exactly as
        /// in the first overload.
        /// </summary>
        public string GetImage(PictureTypes pictureType, string pictureID, bool returnDefault = true)
        {
            var url = "/webservices/getImage.ashx?id=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureID, sPicHash).Replace("+", "%2b");
            url += "&type=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureType.ToString(), sPicHash).Replace("+", "%2b");
            url += "&returndefault=" + returnDefault.ToString();
            return url;
        }

        /// <summary>
        /// Adds picturesize as the enum's integer value, encrypted and escaped like the other
        /// parameters.
        /// </summary>
        public string GetImage(PictureTypes pictureType, string pictureID, PictureSize pictureSize, bool returnDefault = true)
        {
            var url = "/webservices/getImage.ashx?id=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureID, sPicHash).Replace("+", "%2b");
            url += "&type=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureType.ToString(), sPicHash).Replace("+", "%2b");
            url += "&picturesize=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(((int)pictureSize).ToString(), sPicHash).Replace("+", "%2b");
            url += "&returndefault=" + returnDefault.ToString();
            return url;
        }

        /// <summary>
        /// Same as the username overload of GetImage, but it points at the WebServicesAnonymous
        /// handler path.
        /// </summary>
        public string GetImageAnonymous(string username, PictureTypes pictureType, string pictureID, bool returnDefault = true)
        {
            var url = "/WebServicesAnonymous/getImage.ashx?id=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureID, sPicHash).Replace("+", "%2b");
            url += "&type=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureType.ToString(), sPicHash).Replace("+", "%2b");
            url += "&username=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(username, sPicHash).Replace("+", "%2b");
            url += "&returndefault=" + returnDefault.ToString();
            return url;
        }

        /// <summary>
        /// Anonymous handler URL carrying username and picturesize as well; the parameter order
        /// matches the other overloads, with picturesize before returndefault.
        /// </summary>
        public string GetImageAnonymous(string username, PictureTypes pictureType, string pictureID, PictureSize pictureSize, bool returnDefault = true)
        {
            var url = "/WebServicesAnonymous/getImage.ashx?id=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureID, sPicHash).Replace("+", "%2b");
            url += "&type=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(pictureType.ToString(), sPicHash).Replace("+", "%2b");
            url += "&username=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(username, sPicHash).Replace("+", "%2b");
            url += "&picturesize=" + UMS.Data.Utilities.PasswordCrypto.Encrypt(((int)pictureSize).ToString(), sPicHash).Replace("+", "%2b");
            url += "&returndefault=" + returnDefault.ToString();
            return url;
        }

        /// <summary>
        /// Encodes the image in the requested format into memory and returns that byte sequence as
        /// Base64 text.
        /// </summary>
        public string ImageToBase64(Image image, ImageFormat format)
        {
            //https://stackoverflow.com/questions/28410281/convert-system-drawing-image-to-a-base64-string
            using (var ms = new MemoryStream())
            {
                // Convert Image to byte[]
                image.Save(ms, format);
                var imageBytes = ms.ToArray();

                // Convert byte[] to Base64 String
                return Convert.ToBase64String(imageBytes);
            }
        }
        /// <summary>
        /// Passing image.RawFormat keeps the file's own encoding, so a JPEG file yields JPEG bytes
        /// rather than a re-encoding.
        /// </summary>
        public string ImageToBase64(string PicturePath)
        {
            // Image.FromFile keeps the file locked until the image is disposed.
            using (Image image = Image.FromFile(PicturePath))
                return ImageToBase64(image, image.RawFormat);
        }

        /// <summary>
        /// Decodes the Base64 text and loads an Image from a MemoryStream over those bytes. The
        /// stream is not disposed here because GDI+ needs the source stream to stay open for as
        /// long as the returned Image is in use.
        /// </summary>
        public Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            var imageBytes = Convert.FromBase64String(base64String);
            var ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            // Passing true asks GDI+ to validate the data as an image, so bytes that are not a
            // valid image raise an exception here.
            return Image.FromStream(ms, true);
        }

        /// <summary>
        /// Saves the image in the given format and returns the encoded bytes.
        /// </summary>
        public byte[] ImageToByteArray(Image imageIn, ImageFormat format)
        {
            //https://stackoverflow.com/questions/5603798/how-to-convert-image-to-byte
            var ms = new MemoryStream();
            imageIn.Save(ms, format);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the file and re-saves it in its own RawFormat; the file is unlocked once the using
        /// block disposes the image.
        /// </summary>
        public byte[] ImageToByteArray(string PicturePath)
        {
            using (Image image = Image.FromFile(PicturePath))
                return ImageToByteArray(image, image.RawFormat);
        }

        /// <summary>
        /// Draws the source image stretched onto a new width by height bitmap and saves it to
        /// imgFileName. The aspect ratio is not kept, so 400x300 resized to 100x100 is squeezed
        /// horizontally. The new bitmap copies the source PixelFormat, and Graphics.FromImage
        /// throws for indexed pixel formats, so such sources raise an exception.
        /// </summary>
        public void ResizeImageFromFileToFile(string fileName, string imgFileName, ImageFormat format, int width, int height)
        {
            // https://stackoverflow.com/questions/6501955/problem-in-resizing-an-image

            using (var image = Image.FromFile(fileName))
            {
                using var newImage = new Bitmap(width, height, image.PixelFormat);
                using var g = Graphics.FromImage(newImage);
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                var toFit = new Rectangle(0, 0, width, height);
                g.DrawImage(image, toFit);
                // The file is written in the format argument regardless of the extension of
                // imgFileName.
                newImage.Save(imgFileName, format);
            }
        }

        /// <summary>
        /// Stores the run in JobLogs only when both SQL logging and file logging are on and
        /// SQLDBConnection exists and is open; if any check fails, it silently does nothing.
        /// </summary>
        private void JobLogs()
        {
            if (SaveToSQLLog == false)
                return;

            if (UseLogFile == false)
                return;
            if (SQLDBConnection == null)
                return;
            if (SQLDBConnection.State != ConnectionState.Open)
                return;

            WriteToJobLogs();
        }

        /// <summary>
        /// Reads the whole run log file and inserts one JobLogs row. The row holds start and end
        /// times and the elapsed seconds rounded up, for example 12.2 s becomes 13. It also holds
        /// the log text and an error flag with the collected error text. The insert is run through
        /// SQLCommand with a 1800-second timeout.
        /// </summary>
        private void WriteToJobLogs()
        {
            var HasErrors = false;
            var EndTime = DateTime.Now;
            var RunTime = EndTime.Subtract(ProgramStartTime);
            string OccuredErrors = null;

            // Same path and encoding that CreateLogFile uses for the writer, so this reads back
            // exactly what Write2LogFile wrote.
            var objStreamReader = new StreamReader(Path + ScriptName + ".Log", Encoding.Default);
            var LogFileStr = objStreamReader.ReadToEnd();
            objStreamReader.Close();

            if (!string.IsNullOrWhiteSpace(GlobalProgramErrorMailBody) || !string.IsNullOrWhiteSpace(HasErrorStr))
            {
                HasErrors = true;
                // With mail body "A" and HasErrorStr "B", this gives "A", a newline, then "B".
                // With only the mail body set, no newline is added.
                OccuredErrors = GlobalProgramErrorMailBody + (!string.IsNullOrWhiteSpace(HasErrorStr) ? System.Environment.NewLine + HasErrorStr : "");
            }


            var DBSQLCmd = @"
Insert Into JobLogs (ProgramName, RunDate, RunStart, RunEnd, ElapsedSeconds, Log, HasErrors, OccuredErrors) Values 
(@ScriptName, GetDate(), @ProgramStartTime, @EndTime, @ElapsedSeconds, @LogFile, @HasErrors, @OccuredErrors) 
";
            var SQLParameterList = new List<SqlParameter>
            {
                new SqlParameter("ScriptName", ScriptName),
                new SqlParameter("ProgramStartTime", ProgramStartTime),
                new SqlParameter("EndTime", EndTime),
                new SqlParameter("ElapsedSeconds", Math.Ceiling(RunTime.TotalSeconds)),
                new SqlParameter("LogFile", LogFileStr),
                new SqlParameter("HasErrors", HasErrors)
            };
            // DBNull is used because a SqlParameter whose Value is null is treated as not
            // supplied, and the insert would then fail.
            if (OccuredErrors == null)
                SQLParameterList.Add(new SqlParameter("OccuredErrors", DBNull.Value));
            else
                SQLParameterList.Add(new SqlParameter("OccuredErrors", OccuredErrors));

            SQLCommand(DBSQLCmd, 1800, SQLParameterList);
        }

        /// <summary>
        /// Opens the log file for writing, replacing any earlier content, using the same path later
        /// read back by WriteToJobLogs.
        /// </summary>
        public void CreateLogFile()
        {
            if (UseLogFile == false)
                return;
            try
            {
                LogFile = new StreamWriter(Path + ScriptName + ".Log", false, Encoding.Default);
            }
            catch (Exception ex)
            {
                // Turning UseLogFile off sends later Write2LogFile calls down the in-memory-only
                // path, and the failure is reported to the event log instead.
                UseLogFile = false;
                objEventLog.WriteEntry(
                    "(" + MethodBase.GetCurrentMethod().Name + ") " + ScriptName + " Error" + System.Environment.NewLine +
                     string.Join(System.Environment.NewLine, ex), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Writes one timestamped line with the header, three tabs and the message, and records the
        /// line as a program error when SetError is true. An error is recorded only when Str is not
        /// blank. With file logging off, only that error recording happens. With logging on but
        /// LogFile null, the call returns without writing or recording anything.
        /// </summary>
        public void Write2LogFile(string StrHeader, string Str, bool SetError)
        {
            if (UseLogFile == false)
            {
                if (SetError && !string.IsNullOrWhiteSpace(Str))
                {
                    GlobalProgramErrorMailBody += StrHeader + "\t\t\t" + Str + System.Environment.NewLine;
                    ErrorRunningProgram = 1;
                }
                return;
            }

            if (LogFile == null)
                return;



            // objLock keeps concurrent callers, such as parallel async tasks, from interleaving
            // parts of their lines or their updates to GlobalProgramErrorMailBody.
            lock (objLock)
            {
                // Null characters are removed because they would otherwise be written into the
                // text log verbatim.
                LogFile.Write(DateTime.Now.ToString() + " - " + StrHeader.Replace("\0",""));

                if (!string.IsNullOrWhiteSpace(Str))
                {
                    Str = Str.Replace("\0", "");
                    // The tab separator is written only when a header exists, so a message with a
                    // blank header starts right after the timestamp and dash.
                    if (!string.IsNullOrWhiteSpace(StrHeader))
                        LogFile.Write("\t\t\t");
                    LogFile.WriteLine(Str);

                    if (SetError)
                    {
                        GlobalProgramErrorMailBody += StrHeader + "\t\t\t" + Str + System.Environment.NewLine;
                        ErrorRunningProgram = 1;
                    }
                }
                else
                    LogFile.WriteLine();

                // Flushing after each entry keeps the file complete if the process stops and when
                // the file is read back.
                LogFile.Flush();
            }
        }

        /// <summary>
        /// Writes a closing line while LogFile is still open, then closes it and sets it to null so
        /// later Write2LogFile calls return early.
        /// </summary>
        public void CloseLogFile()
        {
            if (UseLogFile == false)
                return;

            if (LogFile == null)
                return;

            Write2LogFile("Program Finished Running", "", false);
            LogFile.Close();
            LogFile.Dispose();
            LogFile = null;
        }

        /// <summary>
        /// Loads the ActivitiesWebMergeLists row with this ID, picks its HTML template column and
        /// hands the template to ReplaceVariablesTags to fill in per-user values. It returns ""
        /// when the row is missing or the chosen template is blank. Without ITRule the HTMLCode
        /// column is always used. With ITRule, Danish selects HTMLCodeDK and English HTMLCode, and
        /// any other LanguageID keeps HTMLCode.
        /// </summary>
        public async Task<string> GenerateWelcomeLetterV2(string[] UserNames, int ID, string Aktivitet, bool FutureUsers, bool ShowSSN, bool ShowEmployeeSSN, bool CSVExport, bool ITRule, int LanguageID, string ServerURL, string SLI_ID, UMS.Common.SortOrder Sort, MergeLetterOptions Options)
        {
            var CanBeUsedOnUserType = 0;

            var HTMLCodeColumn = "HTMLCode";
            string HTMLCodeStr = null;

            // The connection is disposed once the template string is read, before
            // ReplaceVariablesTags runs.
            using (var LocalSQLDBConnection = await Connect2SQLServerNoErrorHandlingAsync(""))
            {
                var sqlcmd = new SqlCommand($"Select * From ActivitiesWebMergeLists Where (ID = {ID})",
                    LocalSQLDBConnection);

                sqlcmd.CommandTimeout = CommandTimeOut;
                using (var myReader = await sqlcmd.ExecuteReaderAsync())
                {
                    if (myReader.HasRows == false)
                        return "";

                    // Only the first returned row is used.
                    myReader.Read();

                    // The direct int cast needs an integer column value; a database NULL here
                    // would throw.
                    CanBeUsedOnUserType = (int) myReader["CanBeUsedOnUserType"];
                    if (ITRule)
                    {
                        switch (LanguageID)
                        {
                            case (int) Languages.Danish:
                                HTMLCodeColumn = "HTMLCodeDK";
                                break;
                            case (int) Languages.English:
                                HTMLCodeColumn = "HTMLCode";
                                break;
                        }

                        // ToString turns a database NULL into "", so a null template counts as
                        // empty and triggers the fallback.
                        if (myReader[HTMLCodeColumn].ToString() == "")
                        {
                            var ITRuleLanguages = await GetITRuleLanguages(ID);
                            // The fallback takes the first language returned by
                            // GetITRuleLanguages. If that value is neither Danish nor English, the
                            // column chosen above stays in use.
                            LanguageID = Convert.ToInt32(ITRuleLanguages[0]);
                            switch (LanguageID)
                            {
                                case (int) Languages.Danish:
                                    HTMLCodeColumn = "HTMLCodeDK";
                                    break;
                                case (int) Languages.English:
                                    HTMLCodeColumn = "HTMLCode";
                                    break;
                            }
                        }
                    }

                    // The final column is read from the same reader row, before the connection is
                    // closed.
                    HTMLCodeStr = myReader[HTMLCodeColumn].ToString();

                    if (string.IsNullOrWhiteSpace(HTMLCodeStr))
                        return "";
                }
            }

            // IncludePageBreaks is passed on its own as well as inside Options; the final
            // LanguageID is not passed on.
            return await ReplaceVariablesTags(HTMLCodeStr, UserNames, SLI_ID, Aktivitet, FutureUsers, CSVExport, ShowSSN, ShowEmployeeSSN, ServerURL, Sort, Options.IncludePageBreaks, CanBeUsedOnUserType, Options);
        }
    }
}
