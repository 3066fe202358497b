/*
 * Sends browser web push notifications for pending queue entries. Process fetches a batch of queue
 * rows and passes it to PushWeb, which parses each row's JSON Data and matches it to a stored
 * subscription by user name; SendWebPush then builds and sends the payload and returns a status
 * that Process uses to complete the row. Every stored-procedure call goes through the one lazily
 * created data access object in syradex. Failures are logged and become "Error" results rather
 * than exceptions, and a 401 or 403 from the push service deletes the stored subscription.
 */
using LordeVan.Utilities.General;
using LordeVan.Utilities.Security;
using LordeVan.Utilities.Web;
using LordeVan.XStream.Interfaces;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using WebPush;


namespace LordeVan.XStream.Library.Internal
{
    internal class WebPushNotificationProcessor : IQueueEntryProcessor, IDisposable
    {
        CxtbllAccess syradex;
        /// <summary>
        /// The private Log property and the explicit IQueueEntryProcessor.Log both return this one
        /// instance, so all output from this processor goes through one logger.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof(PushNotificationsProcessor));

        //THESE ARE VAPID KEYS, THIS IS VERY VERY IMPORTANT
        static string publicKey = "VAPID_PUBLIC_KEY_PLACEHOLDER"; 
        /// <summary>
        /// Used with the subject to build VapidDetails for every send. The public key must match
        /// the one browsers subscribed with, otherwise push services reject the signed request.
        /// </summary>
        static string privateKey = "VAPID_PRIVATE_KEY_PLACEHOLDER";

        private static notLog4Net Log
        {
            get { return _log; }
        }

        notLog4Net IQueueEntryProcessor.Log
        {
            get { return _log; }
        }

        /// <summary>
        /// JsonConvert writes these property names as they are, so their casing is the casing of
        /// the JSON keys. badge and vibrate are never assigned here, so they serialize with their
        /// default null value.
        /// </summary>
        public class WebPushNotificationPayload
        {
            public string title { get; set; }
            public string body { get; set; }
            public WebPushNotificationPayloadData data { get; set; }
            public string icon { get; set; }
            public string image { get; set; }
            public string badge { get; set; }
            public string vibrate { get; set; }
        }

        /// <summary>
        /// trackingId carries the queue entry's id. VPOD carries an attachment id only when
        /// SendWebPush found an image file, and an empty string otherwise.
        /// </summary>
        public class WebPushNotificationPayloadData
        {
            public string trackingId { get; set; }

            public string VPOD { get; set; }
        }

        /// <summary>
        /// Filled by GetVPOD from its stored procedure. SendWebPush reads only FileName and
        /// AttachmentID from it.
        /// </summary>
        public class WebPushNotificationVPOD
        {
            public string FileName { get; set; }

            public string AttachmentID { get; set; }

            public string S3FilePath { get; set; }

        }

        /// <summary>
        /// One queue row merged with the subscription matched to it. row is kept so the send result
        /// can be tied back to the queue entry that Process completes.
        /// </summary>
        public class WebPushNotification
        {
            public string CustId { get; set; }

            public string InterUser { get; set; }

            public string message { get; set; }

            public string trigger { get; set; }

            public string entityType { get; set; }

            public string entityAction { get; set; }

            public string id { get; set; }

            public string Endpoint { get; set; }

            public string p256dh { get; set; }

            public string Auth { get; set; }

            public string CredentialPKID { get; set; }

            public DataRow row { get; set; }
        }

        /// <summary>
        /// One row of spGetWebNotificationCredential. InterId comes from the UserID column and is
        /// compared with a queue row's RemoteUsername in PushWeb.
        /// </summary>
        public class WebPushNotificationCredentials
        {
            public string InterId { get; set; }

            public string Endpoint { get; set; }

            public string p256dh { get; set; }

            public string Auth { get; set; }

            public string PKID { get; set; }
        }

        /// <summary>
        /// status is set by SendWebPush to "Success" or "Error". row is the queue row that Process
        /// passes to CompleteQueueEntryProcessing.
        /// </summary>
        public class PushNotificationResults
        {
            public string status { get; set; }
            public DataRow row { get; set; }
        }

        /// <summary>
        /// Creates the data access object on first access and stores it in syradex. The methods
        /// below make the same null check directly on the field, so one instance serves the whole
        /// processor.
        /// </summary>
        public CxtbllAccess objSyradexBll
        {
            get
            {
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                return syradex;
            }
        }

        /// <summary>
        /// Runs one batch. Any exception from the fetch or from handling the results is logged as a
        /// warning and swallowed, so the caller always gets a normal return.
        /// </summary>
        public void Process()
        {
            try
            {
                Log.Debug("Process Entering");
                string SP = "spGetPendingQueueEntries";
                List<Parameter> parameters = new List<Parameter>();
                parameters.Add(new Parameter("@ActionTypes", SqlDbType.Int, GeneralUtility.ActionTypes.WebPushNotification));
                parameters.Add(new Parameter("@LimitByBeginProcessingTime", SqlDbType.Bit, 1));
                // Caps the batch at 1000 pending entries of the web push action type.
                parameters.Add(new Parameter("@Limit", SqlDbType.Int, 1000));
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                using (DataTable queue = syradex.FetchSP(SP, parameters).Tables[0])
                {

                    // With an empty queue PushWeb is not called, so no credentials are fetched.
                    if (queue.Rows.Count > 0)
                    {
                        // PushWeb returns results only for rows that reached SendWebPush. Rows
                        // that failed parsing or had no endpoint were already completed inside
                        // PushWeb.
                        foreach (PushNotificationResults rest in PushWeb(queue))
                        {
                            Log.Debug("Process rest.status: " + rest.status);
                            // SendWebPush sets "Success" or "Error" on each of its paths. Both
                            // statuses complete the row with the same trailing arguments and
                            // differ only in the message.
                            if (rest.status.Equals("Success"))
                            {
                                string response = null;
                                this.CompleteQueueEntryProcessing(rest.row, response, false, 11, 0, 1, true);
                            }
                            else if (rest.status.Equals("Error"))
                            {
                                // Reads QueueID from the row only to put it in the message passed
                                // to the completion call.
                                string message = ("Error processing queue row: " + rest.row["QueueID"]);
                                this.CompleteQueueEntryProcessing(rest.row, message, false, 11, 0, 1, true);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Process Error while proccessing WebpushNotifications", ex);
            }
            Log.Debug("Process Exiting");
        }

        /// <summary>
        /// Returns every stored subscription, one object per row. If the procedure call fails, the
        /// warning is logged and an empty list is returned, so callers never get null.
        /// </summary>
        public List<WebPushNotificationCredentials> GetCredentials()
        {
            string SP = "spGetWebNotificationCredential";
            List<WebPushNotificationCredentials> information = new List<WebPushNotificationCredentials>();

            try
            {
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                using (DataTable table = syradex.FetchSP(SP).Tables[0])
                {
                    if (table.Rows.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            WebPushNotificationCredentials credential = new WebPushNotificationCredentials();

                            // Each column value is converted with ToString, so a DBNull value
                            // becomes an empty string rather than null.
                            credential.Auth = row["Auth"].ToString();
                            credential.Endpoint = row["Endpoint"].ToString();
                            credential.InterId = row["UserID"].ToString();
                            credential.p256dh = row["p256dh"].ToString();
                            credential.PKID = row["PKID"].ToString();

                            information.Add(credential);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Process Error while proccessing SP (" + SP + ") in web notification method GetCredentials", ex);
            }

            return information;
        }

        /// <summary>
        /// Works in two phases. First every row is parsed and matched to a credential; then the
        /// collected pushes are sent one at a time, in row order. Only the sent pushes produce
        /// entries in the returned list.
        /// </summary>
        public List<PushNotificationResults> PushWeb(DataTable queue)
        {
            List<PushNotificationResults> results = new List<PushNotificationResults>();
            List<WebPushNotification> webPushes = new List<WebPushNotification>();
            List<WebPushNotificationCredentials> credentials = new List<WebPushNotificationCredentials>();

            // Fetched once for the whole batch. If the fetch failed and returned an empty list, no
            // row matches, and every row takes the no-endpoint path below.
            credentials = GetCredentials();

            foreach (DataRow row in queue.Rows)
            {
                try
                {
                    // Runs before the Data is parsed, so rows whose JSON later fails are still
                    // marked.
                    this.MarkOriginalAttempt(row);
                    // Data must hold a JSON object. Invalid JSON or a non-object makes Parse
                    // throw, and the row goes to the catch below.
                    JObject queueData = JObject.Parse(row["Data"].ToString());
                    WebPushNotification web = new WebPushNotification();

                    web.row = row;
                    // SelectToken returns null for a missing key, and ToString on that null
                    // throws. A row missing any of CustID, message, trigger, entityType or id
                    // therefore ends in the catch and is not sent.
                    web.CustId = ((JToken)queueData).SelectToken("CustID").ToString();
                    web.InterUser = row["RemoteUsername"].ToString();
                    web.message =  ((JToken)queueData).SelectToken("message").ToString();
                    web.trigger = ((JToken)queueData).SelectToken("trigger").ToString();
                    web.entityType = ((JToken)queueData).SelectToken("entityType").ToString();
                    web.entityAction = ((JToken)queueData).SelectToken("entityAction").ToString();
                    // id serves as the order or stop number in the title, as trackingId in the
                    // payload data, and as the key for the file lookup.
                    web.id = ((JToken)queueData).SelectToken("id").ToString();

                    // The loop does not stop at a match, so the last matching credential wins. For
                    // example, if rows for user u1 list endpoint E1 and then E2, only E2 receives
                    // the push. The comparison is an exact, case-sensitive string match.
                    foreach(WebPushNotificationCredentials credential in credentials)
                    {
                        if(credential.InterId == web.InterUser)
                        {
                            web.Endpoint = credential.Endpoint;
                            web.Auth = credential.Auth;
                            web.p256dh = credential.p256dh;
                            web.CredentialPKID = credential.PKID;
                        }
                    }

                    // Endpoint is still null when no credential matched, and empty when the
                    // matched row had a DBNull endpoint. Both cases complete the row here without
                    // sending.
                    if(string.IsNullOrWhiteSpace(web.Endpoint))
                    {
                        //credential don't have a valid Endpoint
                        this.CompleteQueueEntryProcessing(row, "", false, 1, 0, 1, true);
                    }
                    else  
                    {
                        webPushes.Add(web);
                    }

                }
                catch (Exception ex)
                {
                    // The row is completed here and never added to webPushes, so it produces no
                    // result for Process.
                    string message = ("Error processing queue row: " + row["QueueID"]);
                    Log.Warn(message + " in method PushWeb ", ex);
                    this.CompleteQueueEntryProcessing(row, message, false, 11, 0, 1, true);
                }
            }

            // Sends happen only after the whole batch has been parsed. Each send makes its own
            // database calls for the domain and, for some triggers, the file lookup.
            foreach (WebPushNotification webpush in webPushes)
            {
               results.Add(SendWebPush(webpush));
            }

           
            return results;
        }

        /// <summary>
        /// Looks up the file attached to an order or stop. When several rows come back, each
        /// overwrites the fields, so the last row wins. On no rows or on failure, the returned
        /// object has null fields.
        /// </summary>
        public WebPushNotificationVPOD GetVPOD(string OrderId, string entityType)
        {
            string SP = "spWebPushNotificationGetVPOD";
            WebPushNotificationVPOD info = new WebPushNotificationVPOD();

            try
            {
                List<Parameter> parameters = new List<Parameter>();
                parameters.Add(new Parameter("@ORDER_ID", SqlDbType.VarChar, OrderId, 75));
                parameters.Add(new Parameter("@TYPE", SqlDbType.VarChar, entityType, 75));
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                using (DataTable table = syradex.FetchSP(SP, parameters).Tables[0])
                {
                    if (table.Rows.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {

                            info.FileName = row["FileName"].ToString();
                            info.S3FilePath = row["S3FilePath"].ToString();
                            info.AttachmentID = row["AttachmentID"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Process Error while proccessing SP (" + SP + ") in web notification method GetVPOD", ex);
            }

            return info;
        }

        /// <summary>
        /// Returns the WebSitesBaseUrl from the last row of spGetLicenseKey, always ending in a
        /// slash, for example a base of B becomes B/.
        /// </summary>
        public string GetUserDomain()
        {
            string Url = string.Empty;
            string SP = "spGetLicenseKey";
            try
            {
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                using (DataTable table = syradex.FetchSP(SP).Tables[0])
                {
                    if (table.Rows.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {

                            Url = row["WebSitesBaseUrl"].ToString();
                        }
                    }
                }

                // The trailing slash matters because paths such as "rapidship/..." and
                // "SyradexWebService/..." are appended right after it with no separator.
                if(Url[Url.Length - 1] != '/')
                {
                    Url += '/';
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Process Error while proccessing SP (" + SP + ") in web notification method GetUserDomain", ex);
            }

            return Url;
        }

        /// <summary>
        /// Builds the notification for one queue row, sends it, and reports the outcome. Every path
        /// sets the status to "Success" or "Error" and attaches the row.
        /// </summary>
        public PushNotificationResults SendWebPush(WebPushNotification push)
        {
            PushNotificationResults result = new PushNotificationResults();
            string status = String.Empty;
            string message = String.Empty;

            try
            {
                string subject = "mailto:noreplay@push-sender.example";

                try
                {
                    var pushSubscription = new PushSubscription(push.Endpoint, push.p256dh, push.Auth);
                    var vapidDetails = new VapidDetails(subject, publicKey, privateKey);
                    // The push client encrypts the payload with the subscription's p256dh and auth
                    // keys and signs the request with the VAPID details.
                    var webClient = new WebPushClient();

                    // The base URL is read from the database once for each push, not once per
                    // batch.
                    string Domain = GetUserDomain();
                    string icon = String.Empty;
                    // With an empty domain the icon stays an empty string rather than a relative
                    // path.
                    if(!String.IsNullOrEmpty(Domain))
                    {
                        icon = Domain + "rapidship/customizations/icons/favicon.ico";
                    }

                    WebPushNotificationPayloadData data = new WebPushNotificationPayloadData();
                    data.trackingId = push.id;
                    data.VPOD = String.Empty;

                    // Only these two triggers look for a file. For other triggers data.VPOD stays
                    // empty and no image is added.
                    if(push.trigger == "Delivered" || push.trigger == "CompletedTime")
                    {
                        WebPushNotificationVPOD VPOD = GetVPOD(push.id, push.entityType);

                        List<String> formats = new List<string> { ".jpg" , ".png", ".gif", ".jpeg", ".ico", ".cur", ".bmp" };
                        // The extension check ignores case. For example, photo.JPG gives .JPG,
                        // which lowercases to .jpg and is in the list, so the attachment id is
                        // used; report.pdf is skipped. A null FileName from a failed lookup also
                        // fails here.
                        if(!String.IsNullOrWhiteSpace(VPOD.FileName) && VPOD.FileName.Length > 0 && formats.Contains(System.IO.Path.GetExtension(VPOD.FileName).ToLower()))
                        {
                            data.VPOD = VPOD.AttachmentID;
                        }
                    }

                    // Order triggers produce "Order ID" titles and stop triggers produce "Stop ID"
                    // titles. A trigger not listed leaves message empty, so the notification is
                    // sent with an empty title.
                    switch(push.trigger)
                    {
                        case "AtDestination":
                            {
                                message = "Order ID " + push.id + " - Arrived at Destination";
                            }
                            break;
                        case "AtOrigin":
                            {
                                message = "Order ID " + push.id + " - Arrived at Origin";
                            }
                            break;
                        case "PickedUp":
                            {
                                message = "Order ID " + push.id + " - Order Picked Up";
                            }
                            break;
                        case "Confirmed":
                            {
                                message = "Order ID " + push.id + " - Driver Confirmed";
                            }
                            break;
                        case "Delivered":
                            {
                                message = "Order ID " + push.id + " - Order Delivered";
                            }
                            break;
                        case "DeliverETA":
                            {
                                message = "Order ID " + push.id + " - Deliver ETA";
                            }
                            break;
                        case "PickupETA":
                            {
                                message = "Order ID " + push.id + " - Pickup ETA";
                            }
                            break;
                        case "CompletedTime":
                            {
                                message = "Stop ID " + push.id + " - Completed";
                            }
                            break;
                        case "ArrivalTime":
                            {
                                message = "Stop ID " + push.id + " - Arrived";
                            }
                            break;
                        case "ETA":
                            {
                                message = "Stop ID " + push.id + " - ETA";
                            }
                            break;
                    }

                    WebPushNotificationPayload webPushNotification = new WebPushNotificationPayload();

                    webPushNotification.icon = icon;
                    webPushNotification.title = message;
                    webPushNotification.body = push.message;

                    // An image link is built only when an image attachment was found above.
                    if (!String.IsNullOrWhiteSpace(data.VPOD))
                    {
                        // The check keeps the service path from being appended twice. For example,
                        // base B/ becomes B/SyradexWebService/CXTWCF.svc/, and the image becomes
                        // B/SyradexWebService/CXTWCF.svc/v2/Files/{attachment}/Stream/{current
                        // Unix time}.
                        if (Domain.Contains("SyradexWebService/CXTWCF.svc") == false)
                        {
                            Domain += "SyradexWebService/CXTWCF.svc/";
                        }
                        webPushNotification.image = string.Format("{0}v2/Files/{1}/Stream/{2}", Domain, data.VPOD, DateTimeUtility.ToUnixTime(DateTime.UtcNow));
                        // The signature covers "GET" plus the path without protocol and domain. It
                        // is appended as the last path segment, so the URL it signs is the one
                        // before the appended slash.
                        string signature = QueryStringUtility.GetUrlWithoutProtocolAndDomain(webPushNotification.image);
                        signature = Crypto.GetHMAC("GET" + signature, "HMAC_KEY_PLACEHOLDER");
                        webPushNotification.image = webPushNotification.image + "/" + signature;
                    }
                    webPushNotification.data = data;

                    // Wraps the payload in a notification property. For example, the result reads
                    // {"notification":{"title":"Order ID 42 - Order
                    // Delivered","body":...,"data":{"trackingId":"42","VPOD":""},...}}.
                    string webPushNotificationPayload = "{\"notification\":" + JsonConvert.SerializeObject(webPushNotification) + "}";
                    webPushNotificationPayload = webPushNotificationPayload.Replace('"', '"');

                    HttpResponseMessage pushResponse = webClient.SendNotification(pushSubscription, webPushNotificationPayload, vapidDetails);

                    // Only 200 and 201 count as delivered. Any other code goes to HandleResponse,
                    // which always throws.
                    if (pushResponse.StatusCode == HttpStatusCode.Created || pushResponse.StatusCode == HttpStatusCode.OK)
                    {
                        status = "Success";
                    }
                    else
                    {
                        // HandleResponse never returns normally. Its WebPushException lands in the
                        // catch below and sets the status to "Error".
                        HandleResponse(pushResponse, pushSubscription);
                    }
                }
                catch (WebPushException pushEx)
                {
                    // Catches exceptions raised by the push client itself as well as those thrown
                    // by HandleResponse.
                    Log.Warn($"push Web had an issue, Http code : {pushEx.StatusCode}, message : {pushEx.CodeMessage}" , pushEx);

                    status = "Error";

                    // For these two codes the stored subscription is deleted, so later batches
                    // find no endpoint for that credential.
                    if(pushEx.CodeStatus == 403 || pushEx.CodeStatus == 401)
                    {
                        DeleteUser(push.CredentialPKID);
                    }
                }
            }
            catch (Exception ex)
            {
                result.status = "Error";
                result.row = push.row;
                Log.Warn("Error while sending web push notification in method SendWebPush() : ", ex);
                return result;
            }
            // Reached after a successful send or after a WebPushException was handled.
            result.status = status;
            result.row = push.row;
            return result;
        }

        /// <summary>
        /// Deletes one stored subscription by its PKID. Failures are logged as warnings and
        /// swallowed, so the send that triggered the delete still returns its Error result.
        /// </summary>
        public void DeleteUser(string pkid)
        {
            string SP = "spDeleteWebPushNotificationUser";

            try
            {
                List<Parameter> parameters = new List<Parameter>();
                parameters.Add(new Parameter("@PKID", SqlDbType.VarChar, pkid, 100));
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                // FetchSP runs the delete procedure; its returned data is not used.
                syradex.FetchSP(SP, parameters);

                // Logged only after the procedure call returned without an exception.
                Log.Error("User of table tblPushInfo PKID ( " + pkid + " ) was delete because it was expired or invalid");
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to delete user with pkid " + pkid + " with sp " + SP + " in method DeleteUser", ex);
            }

            return;
        }

        /// <summary>
        /// Turns a failed push response into an exception. The log text is chosen by status code,
        /// and the exception carries the status code, the headers, the subscription and the numeric
        /// code.
        /// </summary>
        public void HandleResponse(HttpResponseMessage response, PushSubscription subscription)
        {
            int errorCode = (int)response.StatusCode;
            string errorMessage = String.Empty;

            switch (response.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    errorMessage =
                        "Bad Request (code 400 - indicates that the request could not be understood by the server. System.Net.HttpStatusCode.BadRequest is sent when no other error is applicable, or if the exact error is unknown or does not have its own error code.)";
                    break;
                case HttpStatusCode.RequestEntityTooLarge:
                    errorMessage =
                        "Payload too large (code 413 - indicates that the request is too large for the server to process.)";
                    break;
                // The case is written as a cast of the number 429.
                case (HttpStatusCode)429:
                    errorMessage =
                        "Too many request.";
                    break;
                case HttpStatusCode.NotFound:
                    errorMessage =
                        "Code 404. Equivalent to HTTP status 404. 'NotFound' indicates that  the requested resource does not exist on the server";
                    break;
                case HttpStatusCode.Gone:
                    errorMessage =
                        "Gone (code 410 - indicates that the requested resource is no longer available.)";
                    break;
                case HttpStatusCode.SwitchingProtocols:
                    errorMessage =
                        "SwitchingProtocols (code 101 - indicates that the protocol version or protocol is being changed.)";
                    break;
                case HttpStatusCode.OK:
                    errorMessage =
                        "OK (code 200 - indicates that the request succeeded and that the requested information is in the response. This is the most common status code to receive.)";
                    break;
                case HttpStatusCode.Created:
                    errorMessage =
                        "Created (code 201 - indicates that the request resulted in a new resource created before the response was sent.)";
                    break;
                case HttpStatusCode.Accepted:
                    errorMessage =
                        "Accepted (code 202 - indicates that the request has been accepted for further processing.)";
                    break;
                case HttpStatusCode.NonAuthoritativeInformation:
                    errorMessage =
                        "NonAuthoritativeInformation (code 203 - indicates that the returned metainformation is from a cached copy instead of the origin server and therefore may be incorrect.)";
                    break;
                case HttpStatusCode.NoContent:
                    errorMessage =
                        "NoContent (code 204 - indicates that the request has been successfully processed and that the response is intentionally blank.)";
                    break;
                case HttpStatusCode.ResetContent:
                    errorMessage =
                        "ResetContent (code 205 - indicates that the client should reset (not reload) the current resource.)";
                    break;
                case HttpStatusCode.PartialContent:
                    errorMessage =
                        "PartialContent (code 206 - indicates that the response is a partial response as requested by a GET request that includes a byte range.)";
                    break;
                case HttpStatusCode.MultipleChoices:
                    errorMessage =
                        "MultipleChoices (code 300 - indicates that the requested information has multiple representations. The default action is to treat this status as a redirect and follow the contents of the Location header associated with this response.)";
                    break;
                case HttpStatusCode.MovedPermanently:
                    errorMessage =
                        "MovedPermanently (code 301 - the requested information has been moved to the URI specified in the Location header. The default action when this status is received is to follow the Location header associated with the response.)";
                    break;
                case HttpStatusCode.Forbidden:
                    errorMessage =
                        "Forbidden (code 403 - indicates that the server refuses to fulfill the request.)";
                    break;
                case HttpStatusCode.Unauthorized:
                    errorMessage =
                        "Unauthorized (code 401 - indicates that the requested resource requires authentication. The WWW-Authenticate header contains the details of how to perform the authentication.)";
                    break;
                case HttpStatusCode.RequestTimeout:
                    errorMessage =
                        "RequestTimeout (code 408 - indicates that the client did not send a request within the time the server was expecting the request.)";
                    break;
                case HttpStatusCode.InternalServerError:
                    errorMessage =
                        "InternalServerError (code 500 - indicates that a generic error has occurred on the server.)";
                    break;
                case HttpStatusCode.ServiceUnavailable:
                    errorMessage =
                        "ServiceUnavailable (code 503 - indicates that the server is temporarily unavailable, usually due to high load or maintenance.)";
                    break;
                case HttpStatusCode.Found:
                    errorMessage =
                        "Found (code 302 - indicates that  the requested information is located at the URI specified in the Location header. The default action when this status is received is to follow the Location header associated with the response. When the original request method was POST, the redirected request will use the GET method.)";
                    break;
                case HttpStatusCode.SeeOther:
                    errorMessage =
                        "SeeOther (code 303 - automatically redirects the client to the URI specified in the Location header as the result of a POST. The request to the resource specified by the Location header will be made with a GET.)";
                    break;
                case HttpStatusCode.NotModified:
                    errorMessage =
                        "NotModified (code 304 - indicates that the client's cached copy is up to date. The contents of the resource are not transferred.)";
                    break;
                case HttpStatusCode.UseProxy:
                    errorMessage =
                        "UseProxy (code 305 - indicates that the request should use the proxy server at the URI specified in the Location  header.)";
                    break;
                case HttpStatusCode.Unused:
                    errorMessage =
                        "Unused (code 306 - is a proposed extension to the HTTP/1.1 specification that is not fully specified.)";
                    break;
                case HttpStatusCode.TemporaryRedirect:
                    errorMessage =
                        "TemporaryRedirect (code 307 - indicates that the request information is located at the URI specified in the Location header. The default action when this status is received is to follow the Location header associated with the response. When the original request method was POST, the redirected request will also use the POST method.)";
                    break;
                case HttpStatusCode.PaymentRequired:
                    errorMessage =
                        "PaymentRequired (code 402 - is reserved for future use.)";
                    break;
                case HttpStatusCode.MethodNotAllowed:
                    errorMessage =
                        "MethodNotAllowed (code 405 - indicates that the request method (POST or GET) is not allowed on the requested resource.)";
                    break;
                case HttpStatusCode.NotAcceptable:
                    errorMessage =
                        "NotAcceptable (code 406 - indicates that the client has indicated with Accept headers that it will not accept any of the available representations of the resource.)";
                    break;
                case HttpStatusCode.ProxyAuthenticationRequired:
                    errorMessage =
                        "ProxyAuthenticationRequired (code 407 - indicates that the requested proxy requires authentication. The Proxy-authenticate header contains the details of how to perform the authentication.)";
                    break;
                case HttpStatusCode.Conflict:
                    errorMessage =
                        "ProxyAuthenticationRequired (code 409 - indicates that the request could not be carried out because of a conflict on the server.)";
                    break;
                case HttpStatusCode.LengthRequired:
                    errorMessage =
                        "LengthRequired (code 411 - indicates that the required Content-length header is missing.)";
                    break;
                case HttpStatusCode.PreconditionFailed:
                    errorMessage =
                        "PreconditionFailed (code 412 - indicates that a condition set for this request failed, and the request cannot be carried out. Conditions are set with conditional request headers like If-Match, If-None-Match, or If-Unmodified-Since.)";
                    break;
                case HttpStatusCode.RequestUriTooLong:
                    errorMessage =
                        "RequestUriTooLong (code 414 - indicates that the URI is too long.)";
                    break;
                case HttpStatusCode.UnsupportedMediaType:
                    errorMessage =
                        "UnsupportedMediaType (code 415 - indicates that the request is an unsupported type.)";
                    break;
                case HttpStatusCode.RequestedRangeNotSatisfiable:
                    errorMessage =
                        "RequestedRangeNotSatisfiable (code 416 - indicates that the range of data requested from the resource cannot be returned, either because the beginning of the range is before the beginning of the resource, or the end of the range is after the end of the resource.)";
                    break;
                case HttpStatusCode.ExpectationFailed:
                    errorMessage =
                        "ExpectationFailed (code 417 - indicates that an expectation given in an Expect header could not be met by the server.)";
                    break;
                case HttpStatusCode.UpgradeRequired:
                    errorMessage =
                        "UpgradeRequired (code 426 - indicates that the client should switch to a different protocol such as TLS/1.0.)";
                    break;
                case HttpStatusCode.NotImplemented:
                    errorMessage =
                        "NotImplemented (code 501 - indicates that the server does not support the requested function.)";
                    break;
                case HttpStatusCode.BadGateway:
                    errorMessage =
                        "BadGateway (code 502 - indicates that an intermediate proxy server received a bad response from another proxy or the origin server.)";
                    break;
                case HttpStatusCode.GatewayTimeout:
                    errorMessage =
                        "GatewayTimeout (code 504 - indicates that an intermediate proxy server timed out while waiting for a response from another proxy or the origin server.)";
                    break;
                case HttpStatusCode.HttpVersionNotSupported:
                    errorMessage =
                        "HttpVersionNotSupported (code 505 - indicates that the requested HTTP version is not supported by the server.)";
                    break;
                // Codes without a case get their enum name, or the bare number when the enum has
                // no name for it.
                default:
                    errorMessage = "default : " + response.StatusCode.ToString();
                    break;
            }

            // Thrown on every path, so callers must expect an exception for any response passed
            // in.
            throw new WebPushException(
                errorMessage, response.StatusCode, response.Headers, subscription, errorCode);
        }

        #region IDisposable Support
        /// <summary>
        /// Records that Dispose ran. Nothing else is held or released by this class.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Runs the dispose logic with disposing set to true. Later calls find disposedValue
            // already set and do nothing.
            Dispose(true);
        }
        #endregion

    }
}
