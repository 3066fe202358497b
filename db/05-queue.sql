-- Queue exports: the stops whose events RR Donnelley receives.

CREATE TABLE tblOrderRouteStops (
    PKID serial PRIMARY KEY,
    OrderID numeric(18, 0),
    StopType smallint,
    Name text,
    Address text,
    City text,
    State text,
    PostalCode text,
    ArrivalTime timestamp,
    CompletedTime timestamp,
    POD text
);

-- The stop of an RR Donnelley event (R received, P proof of arrival, D delivered).
CREATE FUNCTION spGetRRDonnellyData(OrderRouteStopID int, Event text)
RETURNS TABLE ("OrderRouteStopID" int, "OrderID" numeric, "Event" text, "Name" text, "Address" text, "City" text, "State" text,
               "PostalCode" text, "ArrivalTime" timestamp, "CompletedTime" timestamp, "POD" text)
AS $$
    SELECT s.PKID, s.OrderID, $2, s.Name, s.Address, s.City, s.State, s.PostalCode, s.ArrivalTime, s.CompletedTime, s.POD
    FROM tblOrderRouteStops s WHERE s.PKID = $1
$$ LANGUAGE sql;
