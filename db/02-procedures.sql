-- Stored procedures the instance discovery and the engine start read.

CREATE FUNCTION spXS_GetProfile()
RETURNS TABLE ("CXTID" text, "dbversion" text, "CompanyName" text, "IsQboEnabled" boolean)
AS $$ SELECT CXTID, dbversion, CompanyName, IsQboEnabled FROM tblProfile $$ LANGUAGE sql;

CREATE FUNCTION spGetServerTime()
RETURNS TABLE ("ServerTime" timestamp, "Offset" bigint, "DaylightTimeObserved" boolean)
AS $$
    SELECT localtimestamp,
           (EXTRACT(timezone FROM now()) / 60)::bigint,
           EXTRACT(timezone FROM now()) <> EXTRACT(timezone FROM date_trunc('year', now()))
$$ LANGUAGE sql;

CREATE FUNCTION spXS_GetPlugins(IncludeAssembly boolean DEFAULT false)
RETURNS TABLE ("PKID" int, "PluginID" text, "AssemblyName" text, "AssemblyBinary" bytea, "AssemblyVersion" text, "UpdatedWhen" timestamp)
AS $$
    SELECT PKID, PluginID, AssemblyName, CASE WHEN IncludeAssembly THEN AssemblyBinary END, AssemblyVersion, UpdatedWhen
    FROM tblXSPlugins ORDER BY PKID
$$ LANGUAGE sql;

CREATE FUNCTION spXS_GetPlugin(PKID int DEFAULT NULL, PluginID text DEFAULT NULL, IncludeAssembly boolean DEFAULT false)
RETURNS TABLE ("PKID" int, "PluginID" text, "AssemblyName" text, "AssemblyBinary" bytea, "AssemblyVersion" text, "UpdatedWhen" timestamp)
AS $$
    SELECT p.PKID, p.PluginID, p.AssemblyName, CASE WHEN $3 THEN p.AssemblyBinary END, p.AssemblyVersion, p.UpdatedWhen
    FROM tblXSPlugins p
    WHERE ($1 IS NULL OR p.PKID = $1) AND ($2 IS NULL OR p.PluginID = $2)
    ORDER BY p.PKID
$$ LANGUAGE sql;

CREATE FUNCTION spXS_InsertPlugin(PluginID text, AssemblyName text, AssemblyBinary bytea, AssemblyVersion text, UpdatedBy text DEFAULT 'X Stream')
RETURNS void
AS $$
    INSERT INTO tblXSPlugins (PluginID, AssemblyName, AssemblyBinary, AssemblyVersion, UpdatedBy) VALUES ($1, $2, $3, $4, $5)
$$ LANGUAGE sql;

-- Updates the plugin and queues a PluginUpdate entry (ActionType 22, OrderID the plugin's PKID), so
-- that the engines running on this database reload its domains.
CREATE FUNCTION spXS_UpdatePlugin(PKID int, PluginID text, AssemblyName text, AssemblyBinary bytea, AssemblyVersion text, UpdatedBy text DEFAULT 'X Stream')
RETURNS void
AS $$
    UPDATE tblXSPlugins
    SET PluginID = $2, AssemblyName = $3, AssemblyBinary = $4, AssemblyVersion = $5, UpdatedBy = $6, UpdatedWhen = localtimestamp
    WHERE tblXSPlugins.PKID = $1;
    INSERT INTO tblQueue (OrderID, ActionType) VALUES ($1, 22);
$$ LANGUAGE sql;

CREATE FUNCTION spGetPendingRecurringExports()
RETURNS TABLE ("PKID" int, "ScheduleID" int, "ExportType" int, "ConfigType" text, "ConfigXML" text, "PluginExportType" text, "PluginExportPKID" int, "NextRun" timestamp)
AS $$
    SELECT PKID, ScheduleID, ExportType, ConfigType, ConfigXML, PluginExportType, PluginExportPKID, NextRun
    FROM tblRecurringExports WHERE Active AND NextRun <= localtimestamp ORDER BY NextRun, PKID
$$ LANGUAGE sql;

-- Every parameter is optional: callers filter by ConfigType, or by ActionTypes with a limit.
CREATE FUNCTION spGetPendingQueueEntries(ConfigType text DEFAULT NULL, ActionTypes int DEFAULT NULL, LimitByBeginProcessingTime boolean DEFAULT false, "limit" int DEFAULT NULL)
RETURNS TABLE ("QueueID" int, "OrderID" numeric, "ActionType" int, "ConfigType" text, "ContentType" text, "Data" text, "URL" text,
               "SoapAction" text, "RemoteUsername" text, "RemotePassword" text, "AddedToQueueTime" timestamp,
               "BeginProcessingTime" timestamp, "NumAttempts" int, "LastAttempted" timestamp, "LastResult" text, "CurrentTime" timestamp)
AS $$
    SELECT q.QueueID, q.OrderID, q.ActionType, q.ConfigType, q.ContentType, q.Data, q.URL, q.SoapAction, q.RemoteUsername,
           q.RemotePassword, q.AddedToQueueTime, q.BeginProcessingTime, q.NumAttempts, q.LastAttempted, q.LastResult, localtimestamp
    FROM tblQueue q
    WHERE q.CompletedTime IS NULL
      AND ($1 IS NULL OR q.ConfigType = $1)
      AND ($2 IS NULL OR q.ActionType = $2)
      AND (NOT $3 OR q.BeginProcessingTime IS NULL OR q.BeginProcessingTime <= localtimestamp)
    ORDER BY q.QueueID
    LIMIT $4
$$ LANGUAGE sql;

CREATE FUNCTION spGetImportExportConfig(ConfigType text)
RETURNS TABLE ("ConfigType" text, "ConfigXML" text)
AS $$ SELECT c.ConfigType, c.ConfigXML FROM tblImportExportConfig c WHERE c.ConfigType = $1 $$ LANGUAGE sql;

CREATE FUNCTION spGetExportType(ConfigType text)
RETURNS TABLE ("PluginExportType" text, "PluginExportPKID" int)
AS $$
    SELECT c.PluginExportType, c.PluginExportPKID FROM tblImportExportConfig c
    WHERE c.ConfigType = $1 AND c.PluginExportType IS NOT NULL
$$ LANGUAGE sql;

-- The SQL Server type name and length of a procedure's parameter (none when it has no such parameter).
CREATE FUNCTION spCheckSPParamExist(SPName text, SPParam text)
RETURNS TABLE ("DATA_TYPE" text, "CHARACTER_MAXIMUM_LENGTH" int)
AS $$
    SELECT CASE p.data_type
             WHEN 'integer' THEN 'int' WHEN 'smallint' THEN 'smallint' WHEN 'bigint' THEN 'bigint'
             WHEN 'numeric' THEN 'decimal' WHEN 'boolean' THEN 'bit' WHEN 'bytea' THEN 'varbinary'
             WHEN 'double precision' THEN 'float' WHEN 'real' THEN 'real' WHEN 'date' THEN 'date'
             WHEN 'timestamp without time zone' THEN 'datetime' WHEN 'timestamp with time zone' THEN 'datetimeoffset'
             ELSE 'varchar' END,
           CASE WHEN p.data_type IN ('text', 'character varying', 'character', 'bytea') THEN -1 END
    FROM information_schema.routines r
    JOIN information_schema.parameters p ON p.specific_schema = r.specific_schema AND p.specific_name = r.specific_name
    WHERE r.routine_schema = current_schema() AND r.routine_name = lower($1)
      AND p.parameter_name = lower(ltrim($2, '@'))
    LIMIT 1
$$ LANGUAGE sql;

CREATE FUNCTION spInsertMailOutbox(ReturnEmailAddress text, ReturnName text, ToEmail text, Subject text, Body text,
                                   CCEmailAddress text DEFAULT NULL, Attachment bytea DEFAULT NULL, AttachmentFileName text DEFAULT NULL)
RETURNS void
AS $$
    INSERT INTO tblMailOutbox (ReturnEmailAddress, ReturnName, ToEmail, Subject, Body, CCEmailAddress, Attachment, AttachmentFileName)
    VALUES ($1, $2, $3, $4, $5, $6, $7, $8)
$$ LANGUAGE sql;
