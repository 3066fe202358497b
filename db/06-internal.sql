-- Internal providers: audit trail, scheduled procedures, subscriptions, status alerts.

-- Changes waiting for the audit trail (written by the tables' triggers), and the audit trail.
CREATE TABLE tblAuditPending (
    PKID serial PRIMARY KEY,
    OrderID numeric(18, 0),
    TableName text,
    FieldName text,
    OldValue text,
    NewValue text,
    UpdatedBy text,
    UpdatedTime timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE tblAuditTrail (
    PKID serial PRIMARY KEY,
    PendingPKID int NOT NULL,
    OrderID numeric(18, 0),
    TableName text,
    FieldName text,
    OldValue text,
    NewValue text,
    UpdatedBy text,
    UpdatedTime timestamp,
    RecordedTime timestamp NOT NULL DEFAULT localtimestamp
);

CREATE FUNCTION spXS_GetPendingAuditChanges()
RETURNS TABLE ("PKID" int, "OrderID" numeric, "TableName" text, "FieldName" text, "OldValue" text, "NewValue" text, "UpdatedBy" text, "UpdatedTime" timestamp)
AS $$ SELECT PKID, OrderID, TableName, FieldName, OldValue, NewValue, UpdatedBy, UpdatedTime FROM tblAuditPending ORDER BY PKID $$ LANGUAGE sql;

-- Records one pending change in the audit trail and takes it off the pending list.
CREATE FUNCTION spXS_InsertAuditTrail(PKID int, OrderID numeric, TableName text, FieldName text, OldValue text, NewValue text, UpdatedBy text, UpdatedTime timestamp)
RETURNS void
AS $$
    INSERT INTO tblAuditTrail (PendingPKID, OrderID, TableName, FieldName, OldValue, NewValue, UpdatedBy, UpdatedTime) VALUES ($1, $2, $3, $4, $5, $6, $7, $8);
    DELETE FROM tblAuditPending p WHERE p.PKID = $1;
$$ LANGUAGE sql;

-- Stored procedures run on a schedule.
CREATE TABLE tblXSStoredProcedures (
    PKID serial PRIMARY KEY,
    ProcedureName text NOT NULL,
    IntervalMinutes int NOT NULL DEFAULT 1440,
    NextRun timestamp NOT NULL DEFAULT localtimestamp,
    Active boolean NOT NULL DEFAULT true,
    LastRun timestamp,
    LastResult text
);

CREATE FUNCTION spXS_GetDueStoredProcedures()
RETURNS TABLE ("PKID" int, "ProcedureName" text)
AS $$ SELECT PKID, ProcedureName FROM tblXSStoredProcedures WHERE Active AND NextRun <= localtimestamp ORDER BY PKID $$ LANGUAGE sql;

-- Records a run (an empty result is success) and moves the schedule to its first run after now.
CREATE FUNCTION spXS_UpdateStoredProcedureRun(PKID int, Result text DEFAULT NULL)
RETURNS void
AS $$
    UPDATE tblXSStoredProcedures s
    SET LastRun = localtimestamp, LastResult = $2,
        NextRun = xs_NextRun(s.NextRun, s.IntervalMinutes)
    WHERE s.PKID = $1
$$ LANGUAGE sql;

-- Mail subscriptions sent on a schedule.
CREATE TABLE tblSubscriptions (
    PKID serial PRIMARY KEY,
    Email text NOT NULL,
    Subject text,
    Body text,
    IntervalMinutes int NOT NULL DEFAULT 1440,
    NextSend timestamp NOT NULL DEFAULT localtimestamp,
    Active boolean NOT NULL DEFAULT true,
    LastSent timestamp
);

CREATE FUNCTION spXS_GetDueSubscriptions()
RETURNS TABLE ("PKID" int, "Email" text, "Subject" text, "Body" text)
AS $$ SELECT PKID, Email, Subject, Body FROM tblSubscriptions WHERE Active AND NextSend <= localtimestamp ORDER BY PKID $$ LANGUAGE sql;

CREATE FUNCTION spXS_UpdateSubscriptionSent(PKID int)
RETURNS void
AS $$
    UPDATE tblSubscriptions s
    SET LastSent = localtimestamp,
        NextSend = xs_NextRun(s.NextSend, s.IntervalMinutes)
    WHERE s.PKID = $1
$$ LANGUAGE sql;

-- Order and stop events to send status alerts (SMS) for; ActionType is a StatusAlert.ActionTypes
-- value, SmsTo a ;-separated list of phone numbers.
CREATE TABLE tblStatusAlerts (
    AlertID serial PRIMARY KEY,
    ActionType int NOT NULL,
    SmsTo text,
    OrderID numeric(18, 0),
    PKID int,
    EventTime timestamp NOT NULL DEFAULT localtimestamp,
    Pod text,
    InvoiceID text,
    ETA timestamp,
    Processed timestamp,
    Result text
);

-- The pending alerts with a column for each value the SMS templates name.
CREATE FUNCTION spXS_GetPendingStatusAlerts()
RETURNS TABLE ("AlertID" int, "ActionType" int, "SmsTo" text, "OrderID" numeric, "PKID" int, "Pod" text, "InvoiceID" text,
               "ETA" timestamp, "DeliverETA" timestamp, "UpdatedWhen" timestamp, "Ordered" timestamp, "Confirmed" timestamp,
               "PickedUp" timestamp, "Delivered" timestamp, "ArrivalTime" timestamp, "CompletedTime" timestamp,
               "AtDestination" timestamp, "AtOrigin" timestamp, "Canceled" timestamp, "CreatedWhen" timestamp, "ReceivedAtDock" timestamp)
AS $$
    SELECT AlertID, ActionType, SmsTo, OrderID, PKID, Pod, InvoiceID, ETA, ETA, EventTime, EventTime, EventTime, EventTime, EventTime,
           EventTime, EventTime, EventTime, EventTime, EventTime, EventTime, EventTime
    FROM tblStatusAlerts WHERE Processed IS NULL ORDER BY AlertID
$$ LANGUAGE sql;

CREATE FUNCTION spXS_UpdateStatusAlert(AlertID int, Result text DEFAULT NULL)
RETURNS void
AS $$ UPDATE tblStatusAlerts a SET Processed = localtimestamp, Result = $2 WHERE a.AlertID = $1 $$ LANGUAGE sql;

-- The instance's licence data: the base address of its web sites.
CREATE TABLE tblLicenseKey (
    LicenseKey text,
    WebSitesBaseUrl text
);

CREATE FUNCTION spGetLicenseKey()
RETURNS TABLE ("LicenseKey" text, "WebSitesBaseUrl" text)
AS $$ SELECT LicenseKey, WebSitesBaseUrl FROM tblLicenseKey $$ LANGUAGE sql;
