-- Batch exports: the proof-of-delivery lines SynoLin exports, and the audit of each export.

-- A delivered stop's proof of delivery: its export line and its signature (SVG).
CREATE TABLE tblPOD (
    PKID serial PRIMARY KEY,
    CustID text NOT NULL,
    PostDate date NOT NULL,
    ExportLine text NOT NULL,
    Signature text
);

CREATE TABLE tblXSExportAudit (
    AuditID serial PRIMARY KEY,
    ScheduleID int,
    CustID text,
    PostDate date,
    ExportedTime timestamp NOT NULL DEFAULT localtimestamp
);

CREATE TABLE tblXSExportAuditPOD (
    AuditID int NOT NULL REFERENCES tblXSExportAudit,
    PODPKID int NOT NULL REFERENCES tblPOD
);

-- The customer's POD lines of the day (only signed ones when RequireSigs is 1), recorded under a
-- new audit: table 0 the lines (Export), table 1 the AuditID.
CREATE FUNCTION spXS_SynoLinExport(PostDate date, CustId text, RequireSigs text DEFAULT '1', ScheduleID int DEFAULT NULL)
RETURNS SETOF refcursor
AS $$
#variable_conflict use_column
DECLARE
    audit int;
    lines refcursor := 'export';
    ids refcursor := 'audit';
BEGIN
    INSERT INTO tblXSExportAudit (ScheduleID, CustID, PostDate) VALUES ($4, $2, $1) RETURNING AuditID INTO audit;
    INSERT INTO tblXSExportAuditPOD (AuditID, PODPKID)
        SELECT audit, p.PKID FROM tblPOD p
        WHERE p.CustID = $2 AND p.PostDate = $1 AND ($3 <> '1' OR p.Signature IS NOT NULL);
    OPEN lines FOR SELECT p.ExportLine AS "Export" FROM tblPOD p JOIN tblXSExportAuditPOD a ON a.PODPKID = p.PKID WHERE a.AuditID = audit ORDER BY p.PKID;
    RETURN NEXT lines;
    OPEN ids FOR SELECT audit AS "AuditID";
    RETURN NEXT ids;
END
$$ LANGUAGE plpgsql;

CREATE FUNCTION spXS_SynoLinExport_Signature(AuditID int)
RETURNS TABLE ("PKID" int, "Signature" text)
AS $$
    SELECT p.PKID, p.Signature FROM tblPOD p JOIN tblXSExportAuditPOD a ON a.PODPKID = p.PKID
    WHERE a.AuditID = $1 AND p.Signature IS NOT NULL ORDER BY p.PKID
$$ LANGUAGE sql;

-- QueuePostProcessorTool: the completed entries (of a ConfigType, or all) not yet post-processed.
CREATE FUNCTION spXS_GetCompletedQueueEntries(ConfigType text DEFAULT NULL)
RETURNS TABLE ("QueueID" int, "OrderID" numeric, "ActionType" int, "ConfigType" text, "CompletedTime" timestamp)
AS $$
    SELECT q.QueueID, q.OrderID, q.ActionType, q.ConfigType, q.CompletedTime FROM tblQueue q
    WHERE q.CompletedTime IS NOT NULL AND q.PostProcessed IS NULL AND ($1 IS NULL OR q.ConfigType = $1)
    ORDER BY q.QueueID
$$ LANGUAGE sql;

CREATE FUNCTION spXS_MarkQueueEntryPostProcessed(QueueID int)
RETURNS void
AS $$ UPDATE tblQueue q SET PostProcessed = localtimestamp WHERE q.QueueID = $1 $$ LANGUAGE sql;
