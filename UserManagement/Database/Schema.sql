-- UMS database: the tables and columns the library reads and writes, and the two stored procedures it calls.
-- Batches are separated by lines that hold only GO.

CREATE TABLE ConfigurationTable (
    Number int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Template nvarchar(100) NULL,
    ADAttributes_ID int NULL,
    LastModified datetime NULL,
    FQDNAddUser nvarchar(255) NULL,
    DisableUsersNumericUpDown int NULL,
    PasswordSettings_ID int NULL,
    ActivitySettings_ID int NULL,
    Mail_ID int NULL,
    AddFirstChar2Path bit NOT NULL DEFAULT ((0)),
    AddLastChar2Path bit NOT NULL DEFAULT ((0))
)

CREATE TABLE PasswordSettings (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PasswordPreTextBox nvarchar(100) NULL,
    PasswordComboBox nvarchar(100) NULL,
    PasswordPostTextBox nvarchar(100) NULL,
    PasswordRandomCustom nvarchar(255) NULL,
    PasswordRandomCustomLength int NULL,
    MinimumLength int NULL,
    MaximumLength int NULL,
    NewPasswordEverytime bit NULL,
    RequireUppercaseCount int NULL,
    UppercaseChars nvarchar(100) NULL,
    RequireLowercaseCount int NULL,
    LowercaseChars nvarchar(100) NULL,
    RequireDigitCount int NULL,
    DigitChars nvarchar(100) NULL,
    RequireNonAlphanumericCount int NULL,
    NonAlphanumericChars nvarchar(100) NULL
)

CREATE TABLE ActivitySettings (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ActivitiesKeepAliveAfterEnd int NULL,
    ActivitiesCreateBeforeStart int NULL
)

CREATE TABLE Students (
    StudieNr nvarchar(100) NULL,
    Template nvarchar(100) NULL,
    PrimaryTemplate nvarchar(100) NULL,
    TemplateNumber int NULL,
    PrimaryTemplateNumber int NULL,
    UserTypes_ID int NULL,
    Action nvarchar(20) NULL,
    Fornavne nvarchar(100) NULL,
    Efternavn nvarchar(100) NULL,
    FullName nvarchar(200) NULL,
    CPR nvarchar(50) NULL,
    Aktivitet nvarchar(100) NULL,
    Kort_Betegnelse nvarchar(100) NULL,
    ActivityDescription nvarchar(255) NULL,
    StartDato nvarchar(20) NULL,
    SlutDato nvarchar(20) NULL,
    Aktiviteter_StartDato nvarchar(20) NULL,
    Aktiviteter_SlutDato nvarchar(20) NULL,
    InitialPassword nvarchar(100) NULL,
    AdminSystem nvarchar(100) NULL,
    AdminSystems_ID int NULL,
    UserType nvarchar(100) NULL,
    RecordType nvarchar(100) NULL,
    IDFromAdministrativeSystem nvarchar(100) NULL,
    CompanyName nvarchar(255) NULL,
    PrivateMail nvarchar(255) NULL,
    WorkMail nvarchar(255) NULL,
    AlternateEmail nvarchar(255) NULL,
    WorkPhoneNumber nvarchar(50) NULL,
    PhoneNumber nvarchar(50) NULL,
    MobilePhone nvarchar(50) NULL,
    PrivateMobilePhone nvarchar(50) NULL,
    WorkMobilePhone nvarchar(50) NULL,
    InternalPhone nvarchar(50) NULL,
    OtherInfo nvarchar(max) NULL,
    Guardian1Name nvarchar(200) NULL,
    Guardian1MobilePhoneNumber nvarchar(50) NULL,
    Guardian2MobilePhoneNumber nvarchar(50) NULL,
    Guardian1Mail nvarchar(255) NULL,
    Guardian2Mail nvarchar(255) NULL,
    Remarks nvarchar(max) NULL,
    UserDomain nvarchar(255) NULL,
    AD_Result nvarchar(100) NULL,
    Birthday nvarchar(20) NULL,
    NeverReceiveSMS bit NULL,
    PicturePrivacySetting int NULL,
    SecretAddress bit NULL,
    UNILogin nvarchar(100) NULL,
    Adresse nvarchar(255) NULL,
    Sted nvarchar(100) NULL,
    PostNummer nvarchar(20) NULL,
    City nvarchar(100) NULL,
    AfgangsDato nvarchar(20) NULL,
    AfdelingsNavn nvarchar(255) NULL,
    Lokation nvarchar(255) NULL,
    SchoolCommunityHomeRoomNumber nvarchar(50) NULL,
    SchoolCommunityHomeStartDate date NULL,
    SchoolCommunityHomeEndDate date NULL,
    Current_Education_StartDate date NULL,
    Current_Education_EndDate date NULL,
    Current_SchoolPeriod_StartDate date NULL,
    Current_SchoolPeriod_EndDate date NULL
)

CREATE TABLE ImportFromDB (
    StudieNr nvarchar(100) NULL,
    Template nvarchar(100) NULL,
    PrimaryTemplate nvarchar(100) NULL,
    TemplateNumber int NULL,
    PrimaryTemplateNumber int NULL,
    UserTypes_ID int NULL,
    Action nvarchar(20) NULL,
    Fornavne nvarchar(100) NULL,
    Efternavn nvarchar(100) NULL,
    FullName nvarchar(200) NULL,
    CPR nvarchar(50) NULL,
    Aktivitet nvarchar(100) NULL,
    Kort_Betegnelse nvarchar(100) NULL,
    StartDato nvarchar(20) NULL,
    SlutDato nvarchar(20) NULL,
    Aktiviteter_StartDato nvarchar(20) NULL,
    Aktiviteter_SlutDato nvarchar(20) NULL,
    InitialPassword nvarchar(100) NULL,
    AdminSystem nvarchar(100) NULL,
    UserType nvarchar(100) NULL,
    RecordType nvarchar(100) NULL,
    IDFromAdministrativeSystem nvarchar(100) NULL,
    CompanyName nvarchar(255) NULL,
    PrivateMail nvarchar(255) NULL,
    WorkPhoneNumber nvarchar(50) NULL,
    MobilePhone nvarchar(50) NULL,
    Guardian1Name nvarchar(200) NULL,
    Remarks nvarchar(max) NULL,
    UserDomain nvarchar(255) NULL,
    AD_Result nvarchar(100) NULL
)

CREATE TABLE Students_Before_Criteria (
    CPR nvarchar(50) NULL,
    StudieNr nvarchar(100) NULL,
    Template nvarchar(100) NULL,
    UserTypes_ID int NULL,
    Fornavne nvarchar(100) NULL,
    Efternavn nvarchar(100) NULL,
    FullName nvarchar(200) NULL,
    MobilePhone nvarchar(50) NULL,
    PrivateMail nvarchar(255) NULL
)

CREATE TABLE ActivitiesSMSPhoneNumbers (
    UserName nvarchar(100) NULL,
    PhoneNumber nvarchar(50) NULL,
    Email nvarchar(255) NULL,
    Language int NULL,
    NeverReceiveSMS bit NULL,
    PicturePrivacySetting int NULL
)

CREATE TABLE ADAttributesConfigurationTable (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(100) NULL
)

CREATE TABLE ADAttributeTypes (
    ADAttributeType_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ADAttributeTypeName nvarchar(100) NULL
)

CREATE TABLE ADAttributes (
    ADAttribute_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ADAttributeName nvarchar(100) NULL,
    ADAttributeLength int NULL,
    ADAttributeType_ID int NULL
)

CREATE TABLE HowToUpdate (
    HowToUpdate_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HowToUpdateName nvarchar(100) NULL
)

CREATE TABLE ADAttributes_HowToUpdate_ConfigurationTable (
    ADAttributes_HowToUpdate_ConfigurationTable_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ADAttributes_ID int NULL,
    ADAttribute_ID int NULL,
    HowToUpdate_ID int NULL,
    PreDBField nvarchar(255) NULL,
    DBField nvarchar(255) NULL,
    PostDBField nvarchar(255) NULL,
    Append bit NOT NULL DEFAULT ((0)),
    UpdateUserADAttribute bit NOT NULL DEFAULT ((0)),
    UpdateGroupADAttribute bit NOT NULL DEFAULT ((0))
)

CREATE TABLE GuestUsers (
    GuestUsers_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ConfigurationTable_ID int NULL,
    UserName nvarchar(100) NULL,
    FirstName nvarchar(100) NULL,
    LastName nvarchar(100) NULL,
    StartDato date NULL,
    EndDato date NULL,
    InitialPassword nvarchar(100) NULL,
    CompanyName nvarchar(255) NULL,
    MailAddress nvarchar(255) NULL,
    ContactPerson nvarchar(200) NULL,
    Remarks nvarchar(max) NULL
)

CREATE TABLE MultipleUsers (
    MultipleUsers_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ConfigurationTable_ID int NULL,
    UserName nvarchar(100) NULL,
    GroupName nvarchar(100) NULL,
    StartDato date NULL,
    EndDato date NULL,
    InitialPassword nvarchar(100) NULL
)

CREATE TABLE Table_Aktivitet (
    AKTIVITET nvarchar(100) NULL,
    Kort_Betegnelse nvarchar(100) NULL,
    Semester nvarchar(50) NULL,
    Betegnelse nvarchar(255) NULL,
    Template nvarchar(100) NULL,
    ActivityDomain nvarchar(255) NULL,
    ADRunTemplate nvarchar(100) NULL
)

CREATE TABLE ImportFromDB_Aktivitet (
    AKTIVITET nvarchar(100) NULL,
    Kort_Betegnelse nvarchar(100) NULL,
    Semester nvarchar(50) NULL,
    Betegnelse nvarchar(255) NULL,
    Template nvarchar(100) NULL,
    ActivityDomain nvarchar(255) NULL,
    ADRunTemplate nvarchar(100) NULL
)

CREATE TABLE Table_Aktivitet_Web (
    AKTIVITET nvarchar(100) NULL,
    Kort_Betegnelse nvarchar(100) NULL,
    Betegnelse nvarchar(255) NULL,
    AccessGroup nvarchar(255) NULL
)

CREATE TABLE ImportFromDB_Aktivitet_Web (
    AKTIVITET nvarchar(100) NULL,
    Kort_Betegnelse nvarchar(100) NULL,
    Betegnelse nvarchar(255) NULL,
    AccessGroup nvarchar(255) NULL
)

CREATE TABLE ImportFromDB_SkemaBrikker (SkemaBegivenhed_ID nvarchar(100) NULL)
CREATE TABLE SkemaBrikkerNewEntries (SkemaBegivenhed_ID nvarchar(100) NULL)

CREATE TABLE GoogleApps_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE Moodle_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE Moodle_CohortsRunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE Canvas_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE Office365SharePoint_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE ELearningForce_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE Office365OneNoteClassNotebook_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE itslearning_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)
CREATE TABLE Office365Teams_RunStatus (Status nvarchar(100) NULL, RunDate datetime NULL)

CREATE TABLE GoogleApps_DriveRemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE GoogleApps_SitesRemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE GoogleApps_ClassroomRemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE Moodle_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE Moodle_CohortsRemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE Canvas_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE Office365SharePoint_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE ELearningForce_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE Office365OneNoteClassNotebook_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE itslearning_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)
CREATE TABLE Office365Teams_RemoveLog (Name nvarchar(255) NULL, WhenRemoved datetime NULL)

CREATE TABLE JobLogs (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProgramName nvarchar(255) NULL,
    RunDate datetime NULL,
    RunStart datetime NULL,
    RunEnd datetime NULL,
    ElapsedSeconds float NULL,
    Log nvarchar(max) NULL,
    HasErrors bit NULL,
    OccuredErrors nvarchar(max) NULL
)

CREATE TABLE ActivitiesWebMergeLists (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(255) NULL,
    CanBeUsedOnUserType int NULL,
    HTMLCode nvarchar(max) NULL,
    HTMLCodeDK nvarchar(max) NULL
)

CREATE TABLE Passwords (
    UserName nvarchar(50) NOT NULL PRIMARY KEY,
    Password nvarchar(max) COLLATE Latin1_General_CS_AS NULL,
    ChangedDateTime datetime NULL,
    IgnoreSystemName nvarchar(100) NULL
)

CREATE TABLE UserInitialPasswords (
    UserName nvarchar(100) NULL,
    Domain nvarchar(255) NULL,
    Password nvarchar(100) COLLATE Latin1_General_CS_AS NULL
)

CREATE TABLE MailAccounts (
    Mail_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Description nvarchar(255) NULL,
    MailAccountFrom nvarchar(255) NULL,
    MailAccountTo nvarchar(255) NULL,
    MailAccountMailServer nvarchar(255) NULL,
    MailServerUserName nvarchar(255) NULL,
    MailServerPassword nvarchar(255) NULL,
    PortNumber int NOT NULL DEFAULT ((25)),
    UseSSL bit NOT NULL DEFAULT ((0)),
    UseGraph bit NOT NULL DEFAULT ((0)),
    MailProvider int NOT NULL DEFAULT ((0))
)

CREATE TABLE DomainAccounts (
    DomainAccounts_ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Description nvarchar(255) NULL,
    Username nvarchar(255) NULL,
    Password nvarchar(255) NULL,
    Domain nvarchar(255) NULL,
    DisplayNameOnWeb nvarchar(255) NULL,
    ShowOnWeb bit NOT NULL DEFAULT ((0)),
    Mail_ID int NULL
)

CREATE TABLE Table_DatabaseInformation (
    Number int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GlobalMailAddress int NULL
)

CREATE TABLE ExportUserInfoToAdminSystems (
    UserName nvarchar(100) NULL,
    DateTimeStamp datetime NULL,
    WorkPhoneNumber nvarchar(50) NULL,
    PrivateMobilePhone nvarchar(50) NULL,
    PhoneNumber nvarchar(50) NULL,
    PrivateMail nvarchar(255) NULL,
    WorkMobilePhone nvarchar(50) NULL,
    WorkMail nvarchar(255) NULL,
    OtherInfo nvarchar(max) NULL
)

-- One row per metadata value a program sends for a settings id; DBField names a Students column.
CREATE TABLE MetaDataDefinitions (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MetadataProgram int NOT NULL,
    SettingsID int NOT NULL,
    KeyName nvarchar(100) NULL,
    ObjectName nvarchar(100) NULL,
    DBField nvarchar(100) NULL,
    StaticTextPre nvarchar(255) NULL,
    StaticTextPost nvarchar(255) NULL,
    Required bit NOT NULL DEFAULT ((0)),
    Upload bit NOT NULL DEFAULT ((0))
)
GO

-- Stores a user's new password with its change time; the same password again is an error.
CREATE PROCEDURE SPSavePasswordChange
    @UserName nvarchar(50),
    @Password nvarchar(100),
    @ChangedDateTime datetime,
    @IgnoreSystemName nvarchar(100)
AS
BEGIN
    IF EXISTS (SELECT * FROM Passwords WHERE (UserName = @UserName) AND (Password = @Password))
    BEGIN
        RAISERROR('The new password was the same as the current password of %s.', 16, 1, @UserName)
        RETURN
    END
    UPDATE Passwords SET Password = @Password, ChangedDateTime = @ChangedDateTime, IgnoreSystemName = @IgnoreSystemName WHERE (UserName = @UserName)
    IF @@ROWCOUNT = 0
        INSERT INTO Passwords (UserName, Password, ChangedDateTime, IgnoreSystemName) VALUES (@UserName, @Password, @ChangedDateTime, @IgnoreSystemName)
END
GO

-- One row per metadata definition of the program and settings id. Value is the user's value of the
-- definition's Students column (DBField), all distinct values joined by @Separator when @JoinValues is set,
-- otherwise the first one. @SQLSentence, when given, is an extra condition on the user's Students rows.
CREATE PROCEDURE SP_Get_MetaDataNew
    @MetadataProgram int,
    @Username nvarchar(100),
    @JoinValues bit,
    @Separator nvarchar(10),
    @SQLSentence nvarchar(max),
    @SettingsID int
AS
BEGIN
    DECLARE @Values nvarchar(max) = ''
    DECLARE @Filter nvarchar(max) = ''
    DECLARE @ID int
    DECLARE @DBField nvarchar(100)
    DECLARE @sql nvarchar(max)
    IF IsNull(@SQLSentence, '') <> ''
        SET @Filter = ' And (' + @SQLSentence + ')'

    DECLARE Fields_Cursor CURSOR LOCAL FAST_FORWARD FOR
    SELECT MetaDataDefinitions.ID, MetaDataDefinitions.DBField
    FROM MetaDataDefinitions
    JOIN INFORMATION_SCHEMA.COLUMNS ON (COLUMN_NAME = MetaDataDefinitions.DBField) AND (TABLE_NAME = 'Students')
    WHERE (MetadataProgram = @MetadataProgram) AND (SettingsID = @SettingsID)
    OPEN Fields_Cursor
    FETCH NEXT FROM Fields_Cursor INTO @ID, @DBField
    WHILE @@FETCH_STATUS = 0
    BEGIN
        SET @sql = 'From Students Where (StudieNr = @Username) And (' + QUOTENAME(@DBField) + ' Is Not Null)' + @Filter
        IF @JoinValues = 1
            SET @sql = '(Select String_Agg(Convert(nvarchar(max), v), @Separator) From (Select Distinct ' + QUOTENAME(@DBField) + ' As v ' + @sql + ') d)'
        ELSE
            SET @sql = '(Select Top 1 Convert(nvarchar(max), ' + QUOTENAME(@DBField) + ') ' + @sql + ')'
        SET @Values = @Values + ' Union All Select ' + Convert(nvarchar(20), @ID) + ', ' + @sql
        FETCH NEXT FROM Fields_Cursor INTO @ID, @DBField
    END
    CLOSE Fields_Cursor
    DEALLOCATE Fields_Cursor

    SET @sql = 'Select m.DBField, Convert(bit, Case When v.ID Is Null Then 0 Else 1 End) As FoundInTable, m.KeyName, m.ObjectName, m.Required, m.Upload, m.StaticTextPost, m.StaticTextPre'
        + ', IsNull(v.Value, '''') As Value'
        + ', (Select Top 1 PrimaryTemplate From Students Where StudieNr = @Username) As Template'
        + ', (Select Top 1 PrimaryTemplateNumber From Students Where StudieNr = @Username) As TemplateNumber'
        + ' From MetaDataDefinitions m Left Join (Select Null As ID, Convert(nvarchar(max), Null) As Value' + @Values + ') v On (v.ID = m.ID)'
        + ' Where (m.MetadataProgram = @MetadataProgram) And (m.SettingsID = @SettingsID) Order By m.ID'
    EXEC sp_executesql @sql, N'@MetadataProgram int, @Username nvarchar(100), @Separator nvarchar(10), @SettingsID int', @MetadataProgram, @Username, @Separator, @SettingsID
END
GO
