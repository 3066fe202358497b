-- Procedures of the engine's batch and queue runs.

-- One row per ConfigType that has pending entries, with its config columns when it has a config row.
CREATE FUNCTION spGetExportValues()
RETURNS TABLE ("ConfigType" text, "ConfigXML" text, "PluginExportType" text, "PluginExportPKID" int)
AS $$
    SELECT q.ConfigType, c.ConfigXML, c.PluginExportType, c.PluginExportPKID
    FROM (SELECT DISTINCT ConfigType FROM tblQueue WHERE CompletedTime IS NULL AND ConfigType IS NOT NULL) q
    LEFT JOIN tblImportExportConfig c ON c.ConfigType = q.ConfigType
    ORDER BY q.ConfigType
$$ LANGUAGE sql;

-- The first run after now of a schedule due at NextRun that runs every Minutes.
CREATE FUNCTION xs_NextRun(NextRun timestamp, Minutes int)
RETURNS timestamp
AS $$ SELECT $1 + make_interval(mins => $2 * (floor(extract(epoch FROM localtimestamp - $1) / 60 / $2)::int + 1)) $$ LANGUAGE sql;

-- The schedule moves on to its first run after now.
CREATE FUNCTION spXS_UpdateNextRun(ScheduleID int, Note text DEFAULT NULL)
RETURNS void
AS $$
    UPDATE tblRecurringExports r
    SET NextRun = xs_NextRun(r.NextRun, r.RecurrenceMinutes),
        LastRun = localtimestamp, FailedAttempts = 0, LastResult = $2
    WHERE r.ScheduleID = $1
$$ LANGUAGE sql;

CREATE FUNCTION spXS_UpdateAttemptFailed(ScheduleID int, Message text DEFAULT NULL)
RETURNS void
AS $$
    UPDATE tblRecurringExports r
    SET LastAttempted = localtimestamp, FailedAttempts = r.FailedAttempts + 1, LastResult = $2
    WHERE r.ScheduleID = $1
$$ LANGUAGE sql;

CREATE FUNCTION spXS_MarkOriginalAttempt(QueueID int)
RETURNS void
AS $$ UPDATE tblQueue q SET FirstAttempted = coalesce(q.FirstAttempted, localtimestamp) WHERE q.QueueID = $1 $$ LANGUAGE sql;

-- Completes the entry, or records a failed attempt (counted when CountAttempt is set).
CREATE FUNCTION spXS_CompleteQueueEntry(QueueID int, Result text, Completed boolean, CountAttempt boolean,
                                        Status int DEFAULT 0, StatusLevel int DEFAULT 0, StatusCode int DEFAULT 0)
RETURNS void
AS $$
    UPDATE tblQueue q
    SET LastResult = coalesce(nullif($2, ''), q.LastResult),
        CompletedTime = CASE WHEN $3 THEN localtimestamp END,
        NumAttempts = q.NumAttempts + CASE WHEN $4 THEN 1 ELSE 0 END,
        LastAttempted = CASE WHEN $3 THEN q.LastAttempted ELSE localtimestamp END,
        Status = $5, StatusLevel = $6, StatusCode = $7
    WHERE q.QueueID = $1
$$ LANGUAGE sql;

-- Locks the entry for sending (lockTime) or, with success, records the result and completes it.
CREATE FUNCTION spUpdateQueueEntry(queueId int, lockTime timestamp, lastResult text DEFAULT NULL, success boolean DEFAULT NULL)
RETURNS void
AS $$
    UPDATE tblQueue q
    SET LockTime = $2,
        LastResult = coalesce($3, q.LastResult),
        CompletedTime = CASE WHEN $4 THEN localtimestamp ELSE q.CompletedTime END
    WHERE q.QueueID = $1
$$ LANGUAGE sql;
