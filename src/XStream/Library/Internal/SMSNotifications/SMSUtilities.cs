/*
 * Sends status texts to an SMS web endpoint and holds a template for each alert action type.
 * SendSMSMessage checks its inputs and builds a token by hashing the account id with a fixed salt.
 * It then posts one JSON body per valid recipient through a WebClient that applies a caller-given
 * timeout, and runs each upload under a shared retry policy. SendSMSMessage does not read the
 * template list; it sends whatever text it is given.
 */
using LordeVan.Utilities.Alerts;
using LordeVan.Utilities.General;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace LordeVan.XStream.Library.Internal.SMSNotifications
{
    public class SMSUtilities
    {
        /// <summary>
        /// Appended to the account id before hashing in CalculateHash, so changing it changes the
        /// token sent with every request.
        /// </summary>
        private const string SALT = "<SMS_TOKEN_SALT>";

        /// <summary>
        /// Up to 5 retries, waiting 1 second first and 2 seconds longer each time: 1, 3, 5, 7 and 9
        /// seconds between attempts.
        /// </summary>
        private static readonly Incremental retryStrategy = new Incremental(5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        /// <summary>
        /// Static, so all instances share it; the detection strategy decides which exceptions are
        /// retried, and any it does not treat as transient are thrown after the first attempt.
        /// </summary>
        private static readonly RetryPolicy<Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.SqlDatabaseTransientErrorDetectionStrategy> retryPolicy =
            new RetryPolicy<Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling.SqlDatabaseTransientErrorDetectionStrategy>(retryStrategy);

        /// <summary>
        /// Templates keep their placeholders in square brackets and are not filled in here; order
        /// templates key on [OrderID], stop templates on [PKID], and each ends with the same
        /// opt-out line. This is a public instance field, so each SMSUtilities object gets its own
        /// list.
        /// </summary>
        public List<SMSMessage> SMSMessages = new List<SMSMessage>
        {
            #region SMS text message configuration
            new SMSMessage(StatusAlert.ActionTypes.Added, "Order [OrderID] was placed on [Ordered]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.Confirmed, "Order [OrderID] was confirmed on [Confirmed]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.PickedUp, "Order [OrderID] was picked up on [PickedUp]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.Delivered, "Order [OrderID] was delivered on [Delivered]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.SignedFor, "Order [OrderID] signed for by [Pod] on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.StopArriveTime, "Stop [PKID] driver arrived on [ArrivalTime]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopCompleted, "Stop [PKID] was completed on [CompletedTime]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopSignedFor, "Stop [PKID] signed for on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.AddressChanged, "Order [OrderID] address changed on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.AtDestination, "Order [OrderID] driver arrived at Del on [AtDestination]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.AtOrigin, "Order [OrderID] driver arrived at PU on [AtOrigin]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.Canceled, "Order [OrderID] cancelled on [Canceled]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.Dispatched, "Order [OrderID] dispatched on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.DriverUnAssigned, "Order [OrderID] driver unassigned on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.InvoiceAdded, "New invoice [InvoiceID] available. Please view/pay at [WebsitesBaseUrl]/rapidship/#/invoices;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.IsNext, "Order [OrderID] marked as next delivery on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.IsNextPickup, "Order [OrderID] marked as next pickup on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.ParcelDriverComment, "Order [OrderID] driver added parcel exception on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.RateChanged, "Order [OrderID] rate changed on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.ReceivedAtDock, "Order [OrderID] received at dock on [ReceivedAtDock]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StatusCodeAdded, "Order [OrderID] driver added status code on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StatusCodeUpdated, "Order [OrderID] driver updated status code on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.Updated, "Order [OrderID] status updated on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.Verified, "Order [OrderID] verified for billing on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.POD, "Order [OrderID] signed for by [Pod] on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.DeliveryETAUpdated, "Order [OrderID] ETA has updated to [DeliverETA]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[OrderID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.StopActivated, "Stop [PKID] activated on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),

            new SMSMessage(StatusAlert.ActionTypes.StopAssignedToDriver, "Stop [PKID] assigned to driver on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopCreated, "Stop [PKID] created on [CreatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopDeactivated, "Stop [PKID] deactivated on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopPod, "Stop [PKID] signed for by [Pod] on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopParcelDriverComment, "Stop [PKID] driver added parcel exception on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopStatusCodeAdded, "Stop [PKID] driver added status code on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopStatusCodeUpdated, "Stop [PKID] driver updated status code on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopUnassigned, "Stop [PKID] driver unassigned on [UpdatedWhen]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            new SMSMessage(StatusAlert.ActionTypes.StopETAUpdated, "Stop [PKID] ETA has updated to [ETA]. [WebsitesBaseUrl]/rapidship/#/track-order;trackingId=[PKID].\r\n\r\n\"STOP\" 2 End"),
            #endregion
        };

        /// <summary>
        /// WebClient has no timeout setting of its own, so this subclass sets one on each request
        /// it creates.
        /// </summary>
        private class MyWebClient : WebClient
        {
            /// <summary>
            /// In milliseconds; SendSMSMessage overwrites it with the caller's value before any
            /// upload.
            /// </summary>
            public int timeout = 10000;
            protected override WebRequest GetWebRequest(Uri uri)
            {
                // Runs for every request the client makes, so a timeout set after construction
                // still applies to the next upload.
                var w = base.GetWebRequest(uri);
                w.Timeout = timeout;
                return w;
            }
        }

        /// <summary>
        /// Nothing is sent when syradexID, smsTo or message is null or whitespace; the method
        /// returns without error. Recipients that fail the phone check are skipped silently.
        /// </summary>
        public void SendSMSMessage(string SMSurl, int timeout, string syradexID, string smsTo, string message)
        {
            // Declared outside the try so the catch can report the last payload built; it stays
            // empty if the failure happens before any recipient is processed.
            string json = string.Empty;

            // Any failure, including one left after the retries run out, is rethrown as an
            // ApplicationException that carries the URL, account id, payload and only the message
            // text of the original exception.
            try
            {
                if (!string.IsNullOrWhiteSpace(syradexID) && !string.IsNullOrWhiteSpace(smsTo) && !string.IsNullOrWhiteSpace(message))
                {
                    // Computed once per call and shared by all recipients; URL-encoded because
                    // Base64 output can contain '+', '/' and '=', which have meaning in a query
                    // string.
                    string ciphertextPassword = System.Web.HttpUtility.UrlEncode(CalculateHash(syradexID, SALT));

                    //Multiple recipients are separated by a semicolon.
                    string[] recipients = smsTo.Split(';');

                    // Trimming lets "555 123 4567; 555 987 6543;" split into two numbers without
                    // padding, plus an empty third entry.
                    foreach (string recipient in recipients.Select(r => r.Trim()))
                    {
                        // Split keeps empty entries, so a trailing ';' yields an entry that has to
                        // get through this check.
                        if (EmailUtility.IsValidPhone(recipient))
                        {
                            // Properties assigned through the dynamic JObject become JSON
                            // properties, so the body ends up with body, phoneNumber and token
                            // fields.
                            dynamic objSMS = new Newtonsoft.Json.Linq.JObject();

                            objSMS.body = message;
                            objSMS.phoneNumber = recipient;
                            // A fixed literal in the body; the hashed token goes in the query
                            // string instead.
                            objSMS.token = "String content";

                            // Overwritten for each recipient, so the catch reports the payload of
                            // the recipient whose upload failed.
                            json = objSMS.ToString();

                            // A new client for each recipient keeps the headers and query string
                            // from piling up duplicate entries across loop iterations.
                            using (var wc = new MyWebClient())
                            {
                                wc.timeout = timeout;

                                wc.Headers.Add("Content-Type", "application/json");

                                // Both values go in the URL query string rather than the JSON
                                // body.
                                wc.QueryString.Add("cxtid", syradexID);
                                wc.QueryString.Add("token", ciphertextPassword);
                                // A failure that escapes the retries leaves the loop through the
                                // catch, so later recipients in the list are not sent.
                                retryPolicy.ExecuteAction(() =>
                                {
                                    // UploadString with no method argument sends a POST; the
                                    // response text is discarded.
                                    wc.UploadString(SMSurl, json);
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                throw new ApplicationException("Failed to call, SMSurl: " + SMSurl + ", syradexID: " + syradexID + ", JSON: " + json + ", error: " + exc.Message);
            }
        }

        /// <summary>
        /// UTF-8 bytes of the id followed by the salt are hashed with SHA-512; the 64-byte digest
        /// becomes an 88-character Base64 string ending in "==".
        /// </summary>
        private string CalculateHash(string clearTextPassword, string salt)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(clearTextPassword + salt);
            var sm = new SHA512Managed();
            return Convert.ToBase64String(sm.ComputeHash(passwordBytes));
        }
    }
}
