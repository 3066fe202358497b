-- The tables' triggers: every change of a table that post-processing follows is recorded in
-- tblPostProcessQueue, and every changed column of the order tables in tblAuditPending.

-- A table or column name as the code spells it (PostgreSQL keeps them in lower case).
CREATE FUNCTION xs_Name(name text)
RETURNS text
AS $$
    SELECT coalesce((SELECT n FROM unnest(ARRAY[
        'tblProfile', 'CXTID', 'CompanyName', 'IsQboEnabled', 'AgingPeriod', 'StartPastDueEnforcementDay', 'StartCreditHoldEnforcementDay',
        'tblOrderRouteStops', 'PKID', 'OrderID', 'RouteID', 'PostDate', 'Sequence', 'DriverID', 'IsActive', 'StopTimeMin', 'StopTimeMax',
        'Lat', 'Lon', 'StopType', 'InvoiceNumber', 'Name', 'Address', 'City', 'State', 'PostalCode', 'ArrivalTime', 'CompletedTime', 'POD',
        'BookedAmount', 'PiecesCharge', 'WeightCharge', 'Rate', 'MiscCharge1', 'MiscCharge2', 'RouteSurchargePrice', 'Pieces', 'Weight',
        'MiscQty1', 'MiscQty2', 'MiscItem1', 'MiscItem2', 'tblOrder', 'Status', 'ReadyTimeFrom', 'ReadyTimeTo', 'DueTimeFrom', 'DueTimeTo',
        'SignatureImage', 'StopStatusCode', 'StopStatusComment', 'TimeStampOffset', 'OriginLat', 'OriginLon', 'DestLat', 'DestLon',
        'ParcelLength', 'ParcelHeight', 'ParcelWidth', 'tblOrderItems', 'LineNumber', 'Description', 'ASNBarcode', 'Invoices',
        'PalletNumber', 'Scanned', 'ScanTime', 'ManualScan', 'ParcelStatusCode', 'ParcelStatusComment', 'tblAssistedDispatch', 'Type',
        'ProviderName', 'ContentType', 'tblOrderStatus', 'PickedUp', 'Delivered', 'AtOrigin', 'AtDestination', 'tblCustomer', 'LocalName',
        'LocalAddress', 'LocalState', 'LocalZip', 'LocalPlus4', 'LocalPhone1', 'LocalPhone2', 'LocalFax', 'LocalEmail', 'LocalLat',
        'LocalLon', 'BillingAddress', 'BillingAddress2', 'BillingState', 'BillingZip', 'BillingPlus4', 'BillingPhone', 'BillingFax',
        'BillingEmail', 'BillingLat', 'BillingLon', 'BillingStatus', 'Notes', 'BillingTerms', 'UseLocalAsBilling', 'UpdatedBy', 'tblWorker',
        'LastName', 'FirstName', 'Address2', 'Zip', 'Email1', 'Phone', 'MobilePhone', 'FaxPhone', 'tblOrderDrivers', 'tblActiveDrivers',
        'tblDrivers', 'AssistedDispatch', 'VehicleID', 'tblVehicles', 'MaxWeight', 'Capacity', 'VehicleClass', 'tblRecurringRerate',
        'OrderActive', 'OrderBaseRate', 'OrderSurcharges', 'OrderItems', 'OrderReCalculateDistance', 'OrderAllowCharge', 'DriverActive',
        'DriverAllowCharge', 'DriverAllow2']) n WHERE lower(n) = $1), $1)
$$ LANGUAGE sql IMMUTABLE;

-- A row as a JSON object in the code's column names, bits as 1 or 0 as the handlers compare them.
CREATE FUNCTION xs_Row(r jsonb)
RETURNS jsonb
AS $$
    SELECT jsonb_object_agg(xs_Name(c.key), CASE jsonb_typeof(c.value) WHEN 'boolean' THEN to_jsonb(CASE WHEN c.value = 'true' THEN 1 ELSE 0 END) ELSE c.value END)
    FROM jsonb_each(r) c
$$ LANGUAGE sql STRICT;

-- Records the change with the row's key (the column the trigger names), its table and the row
-- after and before. What the engine writes back itself (xstream.writeback) is not recorded.
CREATE FUNCTION xs_PostProcessTrigger()
RETURNS trigger
AS $$
DECLARE
    after jsonb := xs_Row(to_jsonb(NEW));
    before jsonb := xs_Row(to_jsonb(OLD));
BEGIN
    IF current_setting('xstream.writeback', true) IS DISTINCT FROM 'on' THEN
        INSERT INTO tblPostProcessQueue (TableName, TriggerType, TablePKID, Inserted, Deleted)
        VALUES (xs_Name(TG_TABLE_NAME), TG_OP, coalesce(after, before) ->> TG_ARGV[0], after::text, before::text);
    END IF;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;

-- Records each column whose value the change set, changed or cleared, with the row's UpdatedBy
-- (or the database user).
CREATE FUNCTION xs_AuditTrigger()
RETURNS trigger
AS $$
DECLARE
    after jsonb := coalesce(jsonb_strip_nulls(xs_Row(to_jsonb(NEW))), '{}');
    before jsonb := coalesce(jsonb_strip_nulls(xs_Row(to_jsonb(OLD))), '{}');
BEGIN
    INSERT INTO tblAuditPending (OrderID, TableName, FieldName, OldValue, NewValue, UpdatedBy)
    SELECT coalesce(after ->> 'OrderID', before ->> 'OrderID')::numeric, xs_Name(TG_TABLE_NAME), f.key, before ->> f.key, after ->> f.key,
           coalesce(after ->> 'UpdatedBy', current_user)
    FROM (SELECT jsonb_object_keys(before) UNION SELECT jsonb_object_keys(after)) f(key)
    WHERE before -> f.key IS DISTINCT FROM after -> f.key
    ORDER BY f.key;
    RETURN NULL;
END
$$ LANGUAGE plpgsql;

CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblCustomer FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblWorker FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblProfile FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('CXTID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblOrder FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('OrderID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblOrderItems FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblOrderRouteStops FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblOrderStatus FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('OrderID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblOrderDrivers FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblActiveDrivers FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('DriverID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblDrivers FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('DriverID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblVehicles FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('VehicleID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblAssistedDispatch FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');
CREATE TRIGGER xs_PostProcess AFTER INSERT OR UPDATE OR DELETE ON tblRecurringRerate FOR EACH ROW EXECUTE FUNCTION xs_PostProcessTrigger('PKID');

CREATE TRIGGER xs_Audit AFTER INSERT OR UPDATE OR DELETE ON tblOrder FOR EACH ROW EXECUTE FUNCTION xs_AuditTrigger();
CREATE TRIGGER xs_Audit AFTER INSERT OR UPDATE OR DELETE ON tblOrderItems FOR EACH ROW EXECUTE FUNCTION xs_AuditTrigger();
CREATE TRIGGER xs_Audit AFTER INSERT OR UPDATE OR DELETE ON tblOrderRouteStops FOR EACH ROW EXECUTE FUNCTION xs_AuditTrigger();
CREATE TRIGGER xs_Audit AFTER INSERT OR UPDATE OR DELETE ON tblOrderStatus FOR EACH ROW EXECUTE FUNCTION xs_AuditTrigger();
CREATE TRIGGER xs_Audit AFTER INSERT OR UPDATE OR DELETE ON tblOrderDrivers FOR EACH ROW EXECUTE FUNCTION xs_AuditTrigger();
