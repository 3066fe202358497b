/*
 * Asks a web service to re-rate one order. OrderRate refreshes the connection fields and builds a
 * JSON payload from a settings string. It then reads the base URL through GetUserDomain, which
 * relies on those fields being set first, and adds the service path and endpoint. Posting sends
 * the request and reports any error inside its returned PostingAnswer rather than throwing.
 * OrderRate waits on that result and turns a captured error or a non-success status into a thrown
 * exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using log4net;
using System.Net.Http;
using System.Data;
using System.Web;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace LordeVan.XStream.Library.Internal
{
	internal class Rate
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(PostProcess));
        private static string AUTHORIZATION_FORMAT = "Token {0}";
        /// <summary>
        /// Set by OrderRate on each call and read by GetUserDomain, so GetUserDomain must run after
        /// OrderRate has refreshed it.
        /// </summary>
        private string connectionString = string.Empty;
        private string instanceName = string.Empty;

        /// <summary>
        /// Call the LOGIX method named OrderRate to rate orders
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="RateType">"ReccuringRate"</param>
        /// <param name="data">
        ///     data for mode "ReccuringRate" is the JSON string of ReccuringRerateSetting
        /// </param>
        public void OrderRate(string OrderId, string data, string endpoint, string RateType, string username = null, string password = null)
        {
            PostingAnswer PostingAnswer;
            string payload;
            string uri;

            try
            {
                CxtbllAccess cxtbllAccess = new CxtbllAccess();
                //Requering the connectionString and instanceName in case the Thread has change subOrder manager
                connectionString = CxtbllAccess.getConnectionString();
                instanceName = CxtbllAccess.Instance;
                // Any RateType other than "ReccuringRate" leaves the payload empty, so an empty
                // body is posted.
                payload = string.Empty;                

                if (RateType == "ReccuringRate")
                {
                    payload = GetReccuringRateObject(data, OrderId);                    
                }                

                //Creating uri
                string urlWS = GetUserDomain();                
                // The service path is appended only when the base URL lacks it, so a base ending
                // in "/" becomes base + "CxtWebService/CXTWCF.svc/" + endpoint.
                if (!urlWS.Contains("CxtWebService/CXTWCF.svc"))
                {
                    urlWS += "CxtWebService/CXTWCF.svc/";
                }

                uri = urlWS + endpoint;

                //Calling LOGIX web method
                PostingAnswer = new PostingAnswer();
                // The task blocks on Posting's Result and the caller blocks on the task, so
                // OrderRate stays synchronous. The captured PostingAnswer is read only after Wait
                // returns.
                var postingTask = new Task(() =>
                {
                    PostingAnswer = Posting(payload, endpoint, uri, username, password).Result;
                });

                postingTask.Start();
                postingTask.Wait();

                // When an exception was captured, no response was stored, so this check must come
                // before the status check.
                if (PostingAnswer.exception != null)
                {
                    throw new Exception("Error from method Posting while posting to endpoint " + endpoint, PostingAnswer.exception);
                }

                // Posting disposed the response, but its status and reason remain readable, and
                // the body was already copied into responseBody.
                if (!PostingAnswer.response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("Error in method OrderRate with orderId/PKID {0}," +
                                                        " the post to {1} return  the status code ({2}), see : {3}, {4}",
                                                        OrderId,
                                                        uri,
                                                        PostingAnswer.response.StatusCode,
                                                        PostingAnswer.response.ReasonPhrase,
                                                        PostingAnswer.responseBody), PostingAnswer.exception);
                }

                //Done
                _log.Info("Call to endpoint: " + endpoint + " successful, see " + PostingAnswer.responseBody);
            }
            catch (Exception exception)
            {
                _log.Error("Error with orderId/PKID " + OrderId + " in the method OrderRate, " + exception.Message, exception);
                // Also wraps the exceptions thrown above, so the logged message carries the order
                // id followed by the inner message.
                throw new Exception("Error with orderId/PKID " + OrderId + " in the method OrderRate, " + exception.Message, exception);
            }
        }       

        /// <summary>
        /// Post payload to the uri with a HTTPClient
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="uri"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public async Task<PostingAnswer> Posting(string payload, string endpoint, string uri, string username, string password)
        {
            PostingAnswer PostingAnswer = new PostingAnswer();

            try
            {
                // The content header is then reparsed so that it reads plain application/json,
                // without the charset parameter StringContent adds.
                HttpContent ContentBody = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                HttpClient client = new HttpClient();               
                ContentBody.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
                
                // Basic authentication is used only when both username and password are non-empty;
                // otherwise the request is signed.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    //Use Basic Authentication when username and password are included in input connection string
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password)));
                }
                else
                {
                    //Use HMAC Keyed Authentication
                    string signature = LordeVan.Utilities.Security.Crypto.GetHMAC(HttpMethod.Post.ToString() + "/CxtWebService/CXTWCF.svc/" + endpoint, "HMAC_SECRET_PLACEHOLDER");
                    // The signature covers "POST" plus the fixed service path and endpoint, not
                    // the full uri. It is sent with a "Token " prefix.
                    signature = string.Format(AUTHORIZATION_FORMAT, signature);
                    client.DefaultRequestHeaders.Add("Authorization", signature);
                }

                // The client is disposed after this single request.
                using (client)
                using (HttpResponseMessage response = await client.PostAsync(uri, ContentBody))
                {
                    PostingAnswer.response = response;
                    PostingAnswer.responseBody = await response.Content.ReadAsStringAsync();
                }
            }
            catch (WebException wEx)
            {
                // Every failure is stored rather than thrown, and response then stays null.
                // Callers must check exception before reading response.
                PostingAnswer.exception = wEx;
            }
            catch (Exception ex)
            {
                PostingAnswer.exception = ex;
            }

            return PostingAnswer;
        }

        /// <summary>
        ///  class for Posting answer
        /// </summary>
        public class PostingAnswer
        {
            public HttpResponseMessage response { get; set; }
            public string responseBody { get; set; }
            public Exception exception { get; set; }
        }

        /// <summary>
        /// Get the Url in SP "spGetLicenseKey" "WebSitesBaseUrl"
        /// return the base web sites url ending with "/"
        /// </summary>
        /// <returns></returns>
        private string GetUserDomain()
        {
            //Result
            string baseWebSitesUrl = string.Empty;

            string sp = "spGetLicenseKey";

            try
            {
                CxtbllAccess cxtbllAccess = new CxtbllAccess(connectionString, instanceName);
                // When there are several rows, each overwrites the last, so the final row's
                // WebSitesBaseUrl wins.
                using (DataTable dtDomain = cxtbllAccess.FetchSP(sp).Tables[0])
                {
                    if (dtDomain.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtDomain.Rows)
                        {
                            baseWebSitesUrl = dr["WebSitesBaseUrl"].ToString();
                        }
                    }
                }

                //Calibre ending "/" char
                if (baseWebSitesUrl[baseWebSitesUrl.Length - 1] != '/')
                {
                    baseWebSitesUrl += "/";
                }
            }
            catch (Exception exception)
            {
                throw new Exception("Process Error while processing SP (" + sp + ") in Rate method GetUserDomain", exception);
            }

            return baseWebSitesUrl;
        }

        /// <summary>
        /// Build up the payload in JSON format for reccuring rate
        /// </summary>
        /// <param name="data"></param>
        /// <param name="OrderId"></param>
        /// <returns></returns>
        private string GetReccuringRateObject(string data, string OrderId)
        {
            //Result
            JObject payload = null;

            try
            {
                // A null or malformed data string throws here and is rewrapped below with this
                // method's name.
                ReccuringRerateSetting reccuringRerateSetting = JsonConvert.DeserializeObject<ReccuringRerateSetting>(data);

                //RateOrderFlags
                ReccuringReratePayloadFlags payloadFlags = new ReccuringReratePayloadFlags();
                //orderIds
                JArray orderIds = new JArray();

                //Build payload
                orderIds.Add(Decimal.Parse(OrderId)); //Order_id in JSON have to be decimal for thr LOGIX Web Service server
                payloadFlags.isRecurringOrder = false;
                payloadFlags.rateDistance = false;
                payloadFlags.effectiveDate = 0;
                // Only the exact string "1" enables the order flags; any other value leaves all
                // four false. Each setting goes through Int16 to bool: "1" and "2" give true, "0"
                // gives false, null gives 0 and so false, and "" throws.
                if (reccuringRerateSetting.OrderActive == "1")
                {
                    payloadFlags.recalculateBase = Convert.ToBoolean(Convert.ToInt16(reccuringRerateSetting.OrderBaseRate));
                    payloadFlags.recalculateItems = Convert.ToBoolean(Convert.ToInt16(reccuringRerateSetting.OrderItems));
                    payloadFlags.recalculateSurcharges = Convert.ToBoolean(Convert.ToInt16(reccuringRerateSetting.OrderSurcharges));
                    payloadFlags.allowReratingLocked = Convert.ToBoolean(Convert.ToInt16(reccuringRerateSetting.OrderAllowCharge));
                }

                // The driver flags are set whatever OrderActive holds. applyDistanceOverrides and
                // updateTimeWindows are never assigned and serialize as false.
                payloadFlags.rateDriverPay = Convert.ToBoolean(Convert.ToInt16(reccuringRerateSetting.DriverActive));
                payloadFlags.rateDriverPayWithOverrides = Convert.ToBoolean(Convert.ToInt16(reccuringRerateSetting.DriverAllow2));

                //Build
                payload = new JObject(
                            new JProperty("orderIds", new JArray(orderIds)),
                            new JProperty("rateOrderFlags", JObject.FromObject(payloadFlags))
                            );
            }
            catch (Exception exception)
            {
                throw new Exception("Error in the method GetReccuringRateObject, " + exception.Message, exception);
            }

            //Done
            return payload.ToString();
        }

        /// <summary>
        /// data of the payload in JSON format for reccuring rate
        /// </summary>
        public class ReccuringRerateSetting
        {
            /// <summary>
            /// Each value is a numeric string that GetReccuringRateObject converts to a flag;
            /// OrderActive gates the four order flags.
            /// </summary>
            public string OrderActive { get; set; }
            public string OrderBaseRate { get; set; }
            public string OrderSurcharges { get; set; }
            public string OrderItems { get; set; }
            public string OrderReCalculateDistance { get; set; }
            public string OrderAllowCharge { get; set; }

            public string DriverActive { get; set; }
            public string DriverAllowCharge { get; set; }
            public string DriverAllow2 { get; set; }

        }

        /// <summary>
        /// JObject.FromObject writes these property names unchanged, so they become the keys of
        /// rateOrderFlags in the posted JSON.
        /// </summary>
        public class ReccuringReratePayloadFlags
        {
            public bool recalculateBase { get; set; }
            public bool recalculateItems { get; set; }
            public bool recalculateSurcharges { get; set; }
            public bool isRecurringOrder { get; set; }
            public int effectiveDate { get; set; }
            public bool allowReratingLocked { get; set; }
            public bool rateDriverPay { get; set; }
            public bool rateDistance { get; set; }
            public bool applyDistanceOverrides { get; set; }
            public bool rateDriverPayWithOverrides { get; set; }
            public bool updateTimeWindows { get; set; }
        }

       
    }
}
