-- XStream database, plainest PostgreSQL form. Names follow the code; the SQL Server stand-in
-- (stubs/SqlServer) calls each stored procedure as the function of the same name.

CREATE TABLE tblProfile (
    CXTID text PRIMARY KEY,
    dbversion text NOT NULL DEFAULT '1.0',
    CompanyName text,
    IsQboEnabled boolean NOT NULL DEFAULT false,
    AgingPeriod int,
    StartPastDueEnforcementDay int,
    StartCreditHoldEnforcementDay int
);

CREATE TABLE tblXSPlugins (
    PKID serial PRIMARY KEY,
    PluginID text NOT NULL,
    AssemblyName text NOT NULL,
    AssemblyBinary bytea,
    AssemblyVersion text,
    UpdatedBy text,
    UpdatedWhen timestamp NOT NULL DEFAULT localtimestamp
);

-- One row per configured export: its settings and, for plugin exports, the plugin to run.
CREATE TABLE tblImportExportConfig (
    ConfigType text PRIMARY KEY,
    ConfigXML text,
    PluginExportType text,
    PluginExportPKID int
);

-- Recurring (batch) exports and their schedule.
CREATE TABLE tblRecurringExports (
    PKID serial PRIMARY KEY,
    ScheduleID int NOT NULL,
    ExportType int NOT NULL,
    ConfigType text,
    ConfigXML text,
    PluginExportType text,
    PluginExportPKID int,
    NextRun timestamp NOT NULL DEFAULT localtimestamp,
    RecurrenceMinutes int NOT NULL DEFAULT 1440,
    Active boolean NOT NULL DEFAULT true,
    LastRun timestamp,
    LastAttempted timestamp,
    FailedAttempts int NOT NULL DEFAULT 0,
    LastResult text
);

CREATE TABLE tblQueue (
    QueueID serial PRIMARY KEY,
    OrderID numeric(18, 0),
    ActionType int NOT NULL,
    ConfigType text,
    ContentType text,
    Data text,
    URL text,
    SoapAction text,
    RemoteUsername text,
    RemotePassword text,
    AddedToQueueTime timestamp NOT NULL DEFAULT localtimestamp,
    BeginProcessingTime timestamp,
    NumAttempts int NOT NULL DEFAULT 0,
    LastAttempted timestamp,
    LockTime timestamp,
    LastResult text,
    FirstAttempted timestamp,
    Status int,
    StatusLevel int,
    StatusCode int,
    CompletedTime timestamp,
    PostProcessed timestamp
);

CREATE TABLE tblMailOutbox (
    PKID serial PRIMARY KEY,
    ReturnEmailAddress text,
    ReturnName text,
    ToEmail text,
    Subject text,
    Body text,
    CCEmailAddress text,
    Attachment bytea,
    AttachmentFileName text,
    AddedTime timestamp NOT NULL DEFAULT localtimestamp
);
