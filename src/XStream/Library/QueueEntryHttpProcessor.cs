/*
 * Delivers one queued HTTP post. ProcessQueueEntry reads the target URL, payload, content type,
 * SOAP action and credentials from a queue row and passes them to ProcessQueueEntryHttpPost. That
 * method calls spUpdateQueueEntry to set a lock time on the entry, sends the data with
 * HttpUtility.SendHttp, and then calls the same procedure again to replace the lock time, store
 * the response text and set success. A failed post is logged and rethrown. An
 * HttpResponseException that reaches ProcessQueueEntry becomes its return value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LordeVan.Utilities;
using LordeVan.Utilities.General;
using LordeVan.Utilities.General.Exceptions;
using LordeVan.XStream.Library.Internal;
using LordeVan.XStream.Library.Tools;
using Ionic.Zip;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace LordeVan.XStream.Library
{
    public class QueueEntryHttpProcessor : HostContact
    {

        private static readonly notLog4Net _log = new notLog4Net(typeof(QueueEntryHttpProcessor));
        private static notLog4Net Log
        {
            get { return _log; }
        }

        public override void UpdateSettings()
        {



        }

        /// <summary>
        /// Returns null when the post completes. When an HttpResponseException escapes, it returns
        /// that exception's Response text. Any other exception propagates to the caller, including
        /// an unparsable QueueID from int.Parse.
        /// </summary>
        public override string ProcessQueueEntry(DataRow queueRow)
        {
            string returnValue = null;

            try
            {
                ProcessQueueEntryHttpPost(
                    int.Parse(queueRow["QueueID"].ToString()),
                    queueRow["URL"].ToString(),
                    queueRow["Data"].ToString(),
                    queueRow["ContentType"].ToString(),
                    queueRow["SoapAction"].ToString(),
                    queueRow["RemoteUsername"].ToString(),
                    queueRow["RemotePassword"].ToString());
            }
            catch (HttpResponseException ex)
            {

                returnValue = ex.Response;
            }

            return returnValue;
        }



        /// <summary>
        /// The second stored procedure call runs only if SendHttp returns. A failed post therefore
        /// leaves the entry with the lock time from the first call, and no lastResult is written
        /// here.
        /// </summary>
        private void ProcessQueueEntryHttpPost(int queueId, string url, string data, string contentType, string soapAction, string username, string password)
        {

            CxtbllAccess bllSyradexAccess = new CxtbllAccess();
            List<Parameter> parameters = new List<Parameter>();
            parameters.Add(new Parameter("queueId", SqlDbType.Int, queueId));
            parameters.Add(new Parameter("lockTime", SqlDbType.DateTime, GeneralUtility.SyradexNow()));
            bllSyradexAccess.FetchSP("spUpdateQueueEntry", parameters);

            Log.Debug("Posting data to " + url);
            string results = "";
            try
            {
                // Values passed from ProcessQueueEntry come from ToString on DataRow values, where
                // DBNull gives an empty string, so Trim has a non-null string in that path.
                results = LordeVan.Utilities.General.HttpUtility.SendHttp(data, url, contentType, soapAction, username.Trim(), password.Trim());
            }
            catch (Exception ex)
            {
                Log.Error("Error posting data to: " + url, ex);
                // The bare throw keeps the original exception, so an HttpResponseException still
                // reaches ProcessQueueEntry's catch.
                throw;
            }

            Log.Debug("Post completed, updating queue entry");
            parameters = new List<Parameter>();
            parameters.Add(new Parameter("queueId", SqlDbType.Int, queueId));
            // This fixed DateTime overwrites the lock time written before the post.
            parameters.Add(new Parameter("lockTime", SqlDbType.DateTime, new DateTime(1900, 1, 1, 0, 0, 0)));
            parameters.Add(new Parameter("lastResult", SqlDbType.Text, results));
            parameters.Add(new Parameter("success", SqlDbType.Bit, 1));

            bllSyradexAccess.FetchSP("spUpdateQueueEntry", parameters);
        }
    }
}
