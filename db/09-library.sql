-- Library calls: the time zone of a postal code.

CREATE TABLE tblPostalCodeTimeZones (
    PostalCode text PRIMARY KEY,
    TimeZone text NOT NULL
);

-- The postal code's time zone and its offset from the server's, in whole hours, on PostDate.
CREATE FUNCTION spGetTimeZoneOffsetByPostalCode(PostalCode text, PostDate timestamp)
RETURNS TABLE ("TimeZone" text, "ServerOffset" int)
AS $$
    SELECT z.TimeZone,
           round(extract(epoch FROM ($2 AT TIME ZONE current_setting('TimeZone')) - ($2 AT TIME ZONE z.TimeZone)) / 3600)::int
    FROM tblPostalCodeTimeZones z WHERE z.PostalCode = $1
$$ LANGUAGE sql;
