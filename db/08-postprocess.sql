-- Post-processing of table changes (QuickBooks Online, assisted dispatch, re-rating) and
-- re-optimisation.

-- Table changes recorded by the tables' triggers: the row's key and its column values before
-- (Deleted) and after (Inserted) the change, as JSON objects.
CREATE TABLE tblPostProcessQueue (
    PKID serial PRIMARY KEY,
    TableName text NOT NULL,
    TriggerType text NOT NULL,
    TablePKID text,
    Inserted text,
    Deleted text,
    AddedTime timestamp NOT NULL DEFAULT localtimestamp,
    ProcessedTime timestamp
);

CREATE FUNCTION spXS_GetPendingPostProcess()
RETURNS TABLE ("PKID" int, "TableName" text, "TriggerType" text, "TablePKID" text, "Inserted" text, "Deleted" text)
AS $$ SELECT PKID, TableName, TriggerType, TablePKID, Inserted, Deleted FROM tblPostProcessQueue WHERE ProcessedTime IS NULL ORDER BY PKID $$ LANGUAGE sql;

CREATE FUNCTION spXS_MarkPostProcessed(PKID int)
RETURNS void
AS $$ UPDATE tblPostProcessQueue p SET ProcessedTime = localtimestamp WHERE p.PKID = $1 $$ LANGUAGE sql;

-- QuickBooks Online exports queued by the post-processing.
CREATE FUNCTION spInsertQueue(OrderRouteStopsPKID numeric, ActionType int, ContentType text, Data text, BeginProcessingTime timestamp, ConfigType text)
RETURNS void
AS $$ INSERT INTO tblQueue (OrderID, ActionType, ContentType, Data, BeginProcessingTime, ConfigType) VALUES ($1, $2, $3, $4, $5, $6) $$ LANGUAGE sql;

CREATE FUNCTION spXS_QueueDataIfNotAlreadyQueued(Pkid numeric, ActionType int, ContentType text, Data text, BeginProcessingTime timestamp, ConfigType text)
RETURNS void
AS $$
    INSERT INTO tblQueue (OrderID, ActionType, ContentType, Data, BeginProcessingTime, ConfigType)
    SELECT $1, $2, $3, $4, $5, $6
    WHERE NOT EXISTS (SELECT 1 FROM tblQueue q WHERE q.OrderID = $1 AND q.ActionType = $2 AND q.ConfigType = $6 AND q.CompletedTime IS NULL)
$$ LANGUAGE sql;

-- Queues the order's export when its invoice state is the one asked for ({0} in Data is the order).
CREATE FUNCTION spXS_ExportToQbBasedUponOrderInvoiceStatus(OrderId numeric, ActionType int, ContentType text, Data text, BeginProcessingTime timestamp, ConfigType text, QueueIfInvoiced boolean)
RETURNS void
AS $$
    INSERT INTO tblQueue (OrderID, ActionType, ContentType, Data, BeginProcessingTime, ConfigType)
    SELECT $1, $2, $3, replace($4, '{0}', $1::text), $5, $6
    WHERE (EXISTS (SELECT 1 FROM tblOrderRouteStops s WHERE s.OrderID = $1 AND s.InvoiceNumber IS NOT NULL)) = $7
$$ LANGUAGE sql;

-- Assisted dispatch providers (Type 0 on demand, 1 routed) and their queued events.
CREATE TABLE tblAssistedDispatch (
    PKID serial PRIMARY KEY,
    Type int NOT NULL,
    ProviderName text,
    ContentType text,
    IsActive boolean NOT NULL DEFAULT true
);

CREATE FUNCTION spGetAssistedDispatch(IsActive text DEFAULT '1')
RETURNS TABLE ("Type" int, "ProviderName" text, "ContentType" text)
AS $$ SELECT a.Type, a.ProviderName, a.ContentType FROM tblAssistedDispatch a WHERE a.IsActive = ($1 = '1') ORDER BY a.PKID $$ LANGUAGE sql;

CREATE FUNCTION spInsertQueueAssistedDispatch(OrderRouteStopsPKID numeric, ActionType int, ContentType text, Data text, BeginProcessingTime timestamp, SoapAction text, URL text, ConfigType text)
RETURNS void
AS $$ INSERT INTO tblQueue (OrderID, ActionType, ContentType, Data, BeginProcessingTime, SoapAction, URL, ConfigType) VALUES ($1, $2, $3, $4, $5, $6, $7, $8) $$ LANGUAGE sql;

-- Order status events (tblOrderStatus) and on-demand orders.
CREATE TABLE tblOrderStatus (
    OrderID numeric(18, 0) PRIMARY KEY,
    PickedUp timestamp,
    Delivered timestamp,
    AtOrigin timestamp,
    AtDestination timestamp
);

CREATE FUNCTION spRO_GetOnDemandOrderInfo(orderId numeric)
RETURNS TABLE ("AtOrigin" timestamp, "AtDestination" timestamp)
AS $$ SELECT s.AtOrigin, s.AtDestination FROM tblOrderStatus s WHERE s.OrderID = $1 $$ LANGUAGE sql;

-- IsActive as 1 or 0, as the caller compares it.
CREATE FUNCTION spRO_GetRouteStopsForOnDemandOrder(orderid numeric)
RETURNS TABLE ("PKID" int, "DriverID" int, "ArrivalTime" timestamp, "IsActive" int, "stopType" smallint)
AS $$ SELECT s.PKID, s.DriverID, s.ArrivalTime, CASE WHEN s.IsActive THEN 1 ELSE 0 END, s.StopType FROM tblOrderRouteStops s WHERE s.OrderID = $1 ORDER BY s.PKID $$ LANGUAGE sql;

-- The other tables post-processing follows: customers and workers (QuickBooks Online), drivers
-- and vehicles (assisted dispatch) and an order's recurring re-rating flags.
CREATE TABLE tblCustomer (
    PKID serial PRIMARY KEY,
    LocalName text, LocalAddress text, LocalState text, LocalZip text, LocalPlus4 text, LocalPhone1 text,
    LocalPhone2 text, LocalFax text, LocalEmail text, LocalLat numeric(9, 6), LocalLon numeric(9, 6),
    BillingAddress text, BillingAddress2 text, BillingState text, BillingZip text, BillingPlus4 text,
    BillingPhone text, BillingFax text, BillingEmail text, BillingLat numeric(9, 6), BillingLon numeric(9, 6),
    BillingStatus int, Notes text, BillingTerms text, UseLocalAsBilling boolean NOT NULL DEFAULT false,
    StartPastDueEnforcementDay int, StartCreditHoldEnforcementDay int, UpdatedBy text
);

CREATE TABLE tblWorker (
    PKID serial PRIMARY KEY,
    LastName text, FirstName text, Address text, Address2 text, City text, Zip text, State text, Notes text,
    Email1 text, Phone text, MobilePhone text, FaxPhone text, UpdatedBy text
);

CREATE TABLE tblOrderDrivers (
    PKID serial PRIMARY KEY,
    OrderID numeric(18, 0) NOT NULL,
    DriverID int
);

CREATE TABLE tblActiveDrivers (
    DriverID int PRIMARY KEY
);

CREATE TABLE tblDrivers (
    DriverID int PRIMARY KEY,
    AssistedDispatch boolean NOT NULL DEFAULT false,
    VehicleID int
);

CREATE TABLE tblVehicles (
    VehicleID int PRIMARY KEY,
    MaxWeight numeric(12, 2),
    Capacity numeric(12, 2),
    VehicleClass text,
    Description text
);

CREATE TABLE tblRecurringRerate (
    PKID serial PRIMARY KEY,
    OrderID numeric(18, 0) NOT NULL,
    OrderActive boolean NOT NULL DEFAULT false, OrderBaseRate boolean NOT NULL DEFAULT false,
    OrderSurcharges boolean NOT NULL DEFAULT false, OrderItems boolean NOT NULL DEFAULT false,
    OrderReCalculateDistance boolean NOT NULL DEFAULT false, OrderAllowCharge boolean NOT NULL DEFAULT false,
    DriverActive boolean NOT NULL DEFAULT false, DriverAllowCharge boolean NOT NULL DEFAULT false,
    DriverAllow2 boolean NOT NULL DEFAULT false
);

-- Re-optimisation requests: a route (RouteID, PostDate) or a stop (PKID), or an on-demand order.
CREATE TABLE tblReOptimizationRequests (
    RequestID serial PRIMARY KEY,
    RequestType text NOT NULL,
    RouteID text,
    PostDate date,
    PKID numeric(18, 0),
    OrderID numeric(18, 0),
    AddedTime timestamp NOT NULL DEFAULT localtimestamp,
    ProcessedTime timestamp,
    Result text
);

CREATE FUNCTION spInsertRouteReOptimizationRequest(PKID numeric, PostDate timestamp DEFAULT NULL, RouteID text DEFAULT NULL)
RETURNS void
AS $$ INSERT INTO tblReOptimizationRequests (RequestType, PKID, PostDate, RouteID) VALUES ('Route', $1, $2::date, $3) $$ LANGUAGE sql;

CREATE FUNCTION spInsertOnDemandReOptimizationRequest(orderid numeric)
RETURNS void
AS $$ INSERT INTO tblReOptimizationRequests (RequestType, OrderID) VALUES ('OnDemand', $1) $$ LANGUAGE sql;

CREATE FUNCTION spRO_GetPendingReOptimizationRequests()
RETURNS TABLE ("RequestID" int, "RequestType" text, "RouteID" text, "PostDate" date, "PKID" numeric, "OrderID" numeric)
AS $$ SELECT RequestID, RequestType, RouteID, PostDate, PKID, OrderID FROM tblReOptimizationRequests WHERE ProcessedTime IS NULL ORDER BY RequestID $$ LANGUAGE sql;

-- Stand-in for the route optimiser (not in the code): the live stops of the routes the request
-- names (its route, the route of its stop, or the routes of its on-demand order's stops) are
-- sequenced by time window, and the request is marked done with the number of stops sequenced.
-- The new sequence is a write-back of the engine's: the tables' triggers do not post-process it.
CREATE FUNCTION spRO_ReOptimize(RequestID int)
RETURNS TABLE ("Sequenced" int)
AS $$
    SELECT set_config('xstream.writeback', 'on', true);
    WITH request AS (SELECT * FROM tblReOptimizationRequests r WHERE r.RequestID = $1),
    routes AS (
        SELECT r.RouteID, r.PostDate FROM request r WHERE r.RouteID IS NOT NULL
        UNION SELECT s.RouteID, s.PostDate FROM tblOrderRouteStops s JOIN request r ON r.RouteID IS NULL AND (s.PKID = r.PKID OR s.OrderID = r.OrderID)
    ),
    ordered AS (
        SELECT s.PKID, row_number() OVER (PARTITION BY s.RouteID, s.PostDate ORDER BY s.StopTimeMin NULLS LAST, s.StopTimeMax NULLS LAST, s.PKID) AS n
        FROM tblOrderRouteStops s JOIN routes t ON t.RouteID = s.RouteID AND t.PostDate IS NOT DISTINCT FROM s.PostDate
        WHERE s.IsActive AND s.CompletedTime IS NULL
    ),
    sequenced AS (UPDATE tblOrderRouteStops s SET Sequence = o.n FROM ordered o WHERE s.PKID = o.PKID RETURNING s.PKID),
    done AS (UPDATE tblReOptimizationRequests r SET ProcessedTime = localtimestamp, Result = (SELECT count(*) FROM sequenced) || ' stops sequenced' WHERE r.RequestID = $1 RETURNING r.RequestID)
    SELECT (SELECT count(*) FROM sequenced)::int FROM done
$$ LANGUAGE sql;
