using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using LordeVan.Utilities.Security;
using log4net;
using Newtonsoft.Json;

namespace LordeVan.XStream.Library.Services
{
    public static class HttpService
    {
        #region Members

        /// <summary>
        /// Only DELETE is defined; its ToString, "DELETE", is both the request method and the start
        /// of the signed text.
        /// </summary>
        public enum HttpMethod { DELETE }

        private static string AUTHORIZATION_FORMAT = "Token {0}";
        private static string URI_FORMAT = "{0}://{1}";

        private static string CALL_FAILURE_LOG_FORMAT = "Failure while calling {0} {1}: {2}, {3}";
        private static string CALL_ERROR_LOG_FORMAT = "Exception while calling DELETE for [protocol, uri] = [{0}, {1}]";
        private static string NOT_FOUND_RESPONSE = "(404) Not Found";

        private const int MAX_RETRIES = 5;
        private static readonly notLog4Net _log = new notLog4Net(typeof(HttpService));

        #endregion Members
        #region Properties

        private static notLog4Net Log { get { return _log; } }

        #endregion Properties
        #region Methods

        /// <summary>
        /// Performs HTTP DELETE request
        /// </summary>
        public static void Delete(string domainAndProtocol, string endpointPath)
        {
            // Makes up to MAX_RETRIES attempts and stops on 200 OK, 204 No Content or 404.
            // GetResponse throws for 4xx/5xx codes, so most failures reach the catch. Another
            // success code is logged and retried.
            for(int attempt=0; attempt < MAX_RETRIES; attempt++)
            {
                try
                {
                    var URI = String.Format(URI_FORMAT, domainAndProtocol, endpointPath);
                    WebRequest request = WebRequest.Create(URI);
                    request.Method = HttpService.HttpMethod.DELETE.ToString();
                    // Only the method and the second argument are signed, e.g.
                    // "DELETEhost/api/items/7"; the scheme is not part of the signature.
                    var requestHash = Crypto.GetHMAC(request.Method + endpointPath, "HMAC_SECRET_PLACEHOLDER");
                    request.Headers["Authorization"] = String.Format(AUTHORIZATION_FORMAT, requestHash);
                    ((HttpWebRequest)request).Accept = "application/json";

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent) break;
                        else
                        {
                            using (Stream stream = response.GetResponseStream())
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                string receiveStream = sr.ReadToEnd();
                                // The null second argument means no exception is attached to this
                                // entry.
                                Log.Error(String.Format(CALL_FAILURE_LOG_FORMAT, request.Method, URI, response.StatusCode, receiveStream), null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The response of an error status is released with its connection.
                    (ex as WebException)?.Response?.Dispose();
                    string message = String.Format(CALL_ERROR_LOG_FORMAT, domainAndProtocol, endpointPath);
                    // A 404 is recognized from the exception's message text, not from a status
                    // code, and ends the call at debug level without a retry.
                    if (ex.Message?.Contains(NOT_FOUND_RESPONSE) ?? false)
                    {
                        Log.Debug(message, ex);
                        break;
                    }
                    else if (attempt == MAX_RETRIES - 1)
                    {
                        // Only the last attempt (index 4) logs at error level; earlier failures
                        // log as warnings.
                        Log.Error(message, ex);
                    }
                    else
                    {
                        Log.Warn(message, ex);
                    }
                }
                // The pause grows linearly: 100, 200, 300, 400, then 500 ms. A call that fails
                // every time waits 1.5 s in total, including a pause after the last attempt.
                Thread.Sleep(100 * (attempt + 1));
            }
        }

        #endregion Methods
    }
}
