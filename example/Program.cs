// A short example of a caller of UMS: it points UserManagement at a SQL Server, loads the schema script and a
// few rows, then generates two users' passwords, builds an SMS text and a welcome letter for them and prints them.
// Usage: mono Example.exe <server,port> <Schema.sql>
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UMS.Common;

// CommandTimeOut becomes each SqlCommand's CommandTimeout, in seconds.
var um = new UserManagement.UserManagement
{
    StudentsServer = args[0],
    StudentsServerDataBaseName = "UMS",
    StudentsServerUser = "sa",
    StudentsServerPassword = "Example1",
    ConnectionTimeOut = 30,
    CommandTimeOut = 60,
    ScriptName = "Example",
    MaxSMSLength = 160
};
// This connection is opened once for the SQLCommandAsync calls below and is closed at the end of
// the program.
um.SQLDBConnection = await um.Connect2SQLServerNoErrorHandlingAsync();

// GO is a client-side batch separator, not T-SQL, so the script is split at lines holding only GO.
// Multiline makes ^ and $ match at each line, and blank pieces before the first GO or after the
// last are skipped.
foreach (string batch in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline))
    if (!string.IsNullOrWhiteSpace(batch))
        await um.SQLCommandAsync(batch);

// The password rules ask for 10 to 12 characters, with 2 uppercase letters, 2 lowercase letters, 2
// digits and 1 symbol. PasswordSettings_ID 1 assumes the inserted settings row is the first in a
// fresh database. UserTypes_ID 1 is UserTypes.Student.
await um.SQLCommandAsync(@"
Insert Into PasswordSettings (PasswordComboBox, PasswordPreTextBox, MinimumLength, MaximumLength, RequireUppercaseCount, UppercaseChars,
    RequireLowercaseCount, LowercaseChars, RequireDigitCount, DigitChars, RequireNonAlphanumericCount, NonAlphanumericChars)
Values ('Password generator', 'Ex-', 10, 12, 2, 'ABCDEFGHJKLMNPQRSTUVWXYZ', 2, 'abcdefghijkmnopqrstuvwxyz', 2, '23456789', 1, '!#%&')
Insert Into ConfigurationTable (Template, FQDNAddUser, PasswordSettings_ID) Values ('Students 2026', 'school.local', 1)
Insert Into Students (StudieNr, Template, PrimaryTemplate, TemplateNumber, PrimaryTemplateNumber, Action, UserTypes_ID, NeverReceiveSMS, Fornavne, Efternavn, FullName, MobilePhone, PrivateMail)
Values ('anna26', 'Students 2026', 'Students 2026', 1, 1, 'Add', 1, 'False', 'Anna', 'Ahl', 'Anna Ahl', '+4512345678', 'anna@example.com'),
       ('bo26', 'Students 2026', 'Students 2026', 1, 1, 'Add', 1, 'False', 'Bo', 'Bak', 'Bo Bak', '+4587654321', 'bo@example.com')
Insert Into ActivitiesWebMergeLists (Name, CanBeUsedOnUserType, HTMLCode) Values ('Welcome', 0, '<p>Welcome <Firstname> <Lastname>, your user name is <Username>.</p>')
");

string[] users = { "anna26", "bo26" };
foreach (var password in await um.GeneratePassword(new List<string>(users)))
    Console.WriteLine($"Password of {password.Key}: {password.Value}");

foreach (var sms in await um.GenerateSMS("", "Hi <First name>, your user name is <Username>.", users, "", false))
    Console.WriteLine($"SMS to {sms.PhoneNumber} ({sms.EMail}): {sms.Message}");

Console.WriteLine("Welcome letter:");
// (int)Languages.English passes 1.
Console.WriteLine(await um.GenerateWelcomeLetterV2(users, 1, "", false, false, false, false, false, (int)Languages.English, "", "", SortOrder.Surname,
    new UserManagement.UserManagement.MergeLetterOptions { IncludePageBreaks = false }));
um.SQLDBConnection.Close();
