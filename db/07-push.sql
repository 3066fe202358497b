-- Push notifications: browser subscriptions (web push) and the attachments they can show.

CREATE TABLE tblPushInfo (
    PKID serial PRIMARY KEY,
    UserID text NOT NULL,
    Endpoint text NOT NULL,
    p256dh text NOT NULL,
    Auth text NOT NULL
);

CREATE FUNCTION spGetWebNotificationCredential()
RETURNS TABLE ("PKID" int, "UserID" text, "Endpoint" text, "p256dh" text, "Auth" text)
AS $$ SELECT PKID, UserID, Endpoint, p256dh, Auth FROM tblPushInfo ORDER BY PKID $$ LANGUAGE sql;

CREATE FUNCTION spDeleteWebPushNotificationUser(PKID text)
RETURNS void
AS $$ DELETE FROM tblPushInfo p WHERE p.PKID::text = $1 $$ LANGUAGE sql;

-- Files attached to orders and stops (proof of delivery images).
CREATE TABLE tblAttachments (
    AttachmentID serial PRIMARY KEY,
    EntityID text NOT NULL,
    EntityType text,
    FileName text NOT NULL,
    S3FilePath text
);

-- The proof of delivery attachments of an order or stop.
CREATE FUNCTION spWebPushNotificationGetVPOD(ORDER_ID text, TYPE text)
RETURNS TABLE ("AttachmentID" int, "FileName" text, "S3FilePath" text)
AS $$
    SELECT a.AttachmentID, a.FileName, a.S3FilePath FROM tblAttachments a
    WHERE a.EntityID = $1 AND ($2 IS NULL OR a.EntityType IS NULL OR a.EntityType = $2)
    ORDER BY a.AttachmentID
$$ LANGUAGE sql;
