-- Queue exports: the stops whose events RR Donnelley receives.

CREATE TABLE tblOrderRouteStops (
    PKID serial PRIMARY KEY,
    OrderID numeric(18, 0),
    RouteID text,
    PostDate date,
    Sequence int,
    DriverID int,
    IsActive boolean NOT NULL DEFAULT true,
    StopTimeMin timestamp,
    StopTimeMax timestamp,
    Lat numeric(9, 6),
    Lon numeric(9, 6),
    StopType smallint,
    InvoiceNumber text,
    Name text,
    Address text,
    City text,
    State text,
    PostalCode text,
    ArrivalTime timestamp,
    CompletedTime timestamp,
    POD text,
    BookedAmount numeric(12, 2),
    PiecesCharge numeric(12, 2),
    WeightCharge numeric(12, 2),
    Rate numeric(12, 2),
    MiscCharge1 numeric(12, 2),
    MiscCharge2 numeric(12, 2),
    RouteSurchargePrice numeric(12, 2),
    Pieces int,
    Weight numeric(12, 2),
    MiscQty1 numeric(12, 2),
    MiscQty2 numeric(12, 2),
    MiscItem1 text,
    MiscItem2 text
);

-- The stop of an RR Donnelley event (R received, P proof of arrival, D delivered).
CREATE FUNCTION spGetRRDonnellyData(OrderRouteStopID int, Event text)
RETURNS TABLE ("OrderRouteStopID" int, "OrderID" numeric, "Event" text, "Name" text, "Address" text, "City" text, "State" text,
               "PostalCode" text, "ArrivalTime" timestamp, "CompletedTime" timestamp, "POD" text)
AS $$
    SELECT s.PKID, s.OrderID, $2, s.Name, s.Address, s.City, s.State, s.PostalCode, s.ArrivalTime, s.CompletedTime, s.POD
    FROM tblOrderRouteStops s WHERE s.PKID = $1
$$ LANGUAGE sql;

-- Orders and their items (parcels), as the Cardinal updates and the post-processing read them.
CREATE TABLE tblOrder (
    OrderID numeric(18, 0) PRIMARY KEY,
    Status int,
    ReadyTimeFrom timestamp,
    ReadyTimeTo timestamp,
    DueTimeFrom timestamp,
    DueTimeTo timestamp,
    POD text,
    SignatureImage text,
    StopStatusCode text,
    StopStatusComment text,
    CompletedTime timestamp,
    TimeStampOffset int,
    OriginLat numeric(9, 6),
    OriginLon numeric(9, 6),
    DestLat numeric(9, 6),
    DestLon numeric(9, 6),
    Weight numeric(12, 2),
    ParcelLength numeric(12, 2),
    ParcelHeight numeric(12, 2),
    ParcelWidth numeric(12, 2)
);

CREATE TABLE tblOrderItems (
    PKID serial PRIMARY KEY,
    OrderID numeric(18, 0) NOT NULL,
    LineNumber text,
    Description text,
    ASNBarcode text,
    Invoices text,
    PalletNumber text,
    Scanned int,
    ScanTime timestamp,
    ManualScan int,
    ParcelStatusCode text,
    ParcelStatusComment text
);

-- One row per item of the order: its line, when it was scanned (or now) and how.
CREATE FUNCTION spGetCardinalOrderItemActivityData(OrderID numeric)
RETURNS TABLE ("lineNumber" text, "effectiveDatetime" timestamp, "TimeStampOffset" int, "scanned" int, "ScanTime" timestamp,
               "palletNumber" text, "ManualScan" int)
AS $$
    SELECT i.LineNumber, coalesce(i.ScanTime, localtimestamp), o.TimeStampOffset, i.Scanned, i.ScanTime, i.PalletNumber, i.ManualScan
    FROM tblOrderItems i LEFT JOIN tblOrder o ON o.OrderID = i.OrderID
    WHERE i.OrderID = $1 ORDER BY i.PKID
$$ LANGUAGE sql;

-- One row per item of the order with the order's proof of delivery, signature and stop status.
CREATE FUNCTION spGetCardinalServiceOrderData(OrderID numeric)
RETURNS TABLE ("StopStatusCode" text, "StopStatusComment" text, "description" text, "fullASNBarcode" text, "invoices" text,
               "Scanned" int, "ScanTime" timestamp, "ParcelStatusCode" text, "ParcelStatusComment" text, "lineNumber" text,
               "POD" text, "SignatureImage" text, "palletNumber" text, "ManualScan" int, "CompletedTime" timestamp, "TimeStampOffset" int)
AS $$
    SELECT o.StopStatusCode, o.StopStatusComment, i.Description, i.ASNBarcode, i.Invoices, i.Scanned, i.ScanTime, i.ParcelStatusCode,
           i.ParcelStatusComment, i.LineNumber, o.POD, o.SignatureImage, i.PalletNumber, i.ManualScan, coalesce(o.CompletedTime, localtimestamp), o.TimeStampOffset
    FROM tblOrderItems i JOIN tblOrder o ON o.OrderID = i.OrderID
    WHERE i.OrderID = $1 ORDER BY i.PKID
$$ LANGUAGE sql;
