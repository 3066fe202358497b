/*
 * Reads the Apple push settings from appSettings and sends each pending push-notification queue
 * entry through a PushSharp broker. For each entry the processor records the first attempt, parses
 * the entry's JSON Data, builds a production broker with the certificate bytes chosen by
 * nsmVersion, queues one alert with the default sound and stops the broker. A failure callback or
 * a thrown exception fills in the result. The entry is then completed in either case, with any
 * failure text stored and counted as an attempt.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PushSharp.Apple;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// The Apple push settings, from appSettings: the certificates' folder and file names (NSM2 and
    /// NSM3), the minutes a downloaded certificate stays cached, the certificates' password.
    /// </summary>
    internal static class PushNotificationSettings
    {
        public static string PushNotificationsCertExpires { get { return GetSetting("PushNotificationsCertExpires", "1440"); } }
        public static string PushNotificationsAppleCertPath { get { return GetSetting("PushNotificationsAppleCertPath", "Certificates"); } }
        public static string PushNotificationsAppleCert { get { return GetSetting("PushNotificationsAppleCert", "ApplePushNSM2.p12"); } }
        public static string PushNotificationsAppleCertNsm3 { get { return GetSetting("PushNotificationsAppleCertNsm3", "ApplePushNSM3.p12"); } }
        public static string PushNotificationsAppleCertPassword { get { return GetSetting("PushNotificationsAppleCertPassword", ""); } }

        private static string GetSetting(string configKey, string defaultValue)
        {
            // Only a missing key falls back to the default; a key that is present with an empty
            // value returns the empty string.
            return ConfigurationManager.AppSettings[configKey] ?? defaultValue;
        }
    }

    /// <summary>
    /// Sends the pending mobile push entries (ActionType PushNotification, Data
    /// {"deviceToken", "alert", "nsmVersion"}) to Apple through PushSharp, with the NSM3 or NSM2
    /// certificate from the cache, or from its file when the cache has none, and completes each (a
    /// refused one with the broker's error).
    /// </summary>
    public class PushNotificationsProcessor : IQueueEntryProcessor, IDisposable
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(PushNotificationsProcessor));
        private CxtbllAccess syradex;
        public PushNoficationsCerts pncs = new PushNoficationsCerts();

        notLog4Net IQueueEntryProcessor.Log
        {
            get { return _log; }
        }

        public CxtbllAccess objSyradexBll
        {
            // Created on first use and then reused for every call this processor makes.
            get { return syradex ?? (syradex = new CxtbllAccess()); }
        }

        /// <summary>
        /// Only the exact string NSM3 selects the NSM3 file; any other value, including a missing
        /// nsmVersion, selects NSM2. The combined path is the cache key: a cached entry without
        /// data falls through to the file, and a missing file yields null.
        /// </summary>
        private byte[] Certificate(string nsmVersion)
        {
            string file = Path.Combine(PushNotificationSettings.PushNotificationsAppleCertPath,
                nsmVersion == "NSM3" ? PushNotificationSettings.PushNotificationsAppleCertNsm3 : PushNotificationSettings.PushNotificationsAppleCert);
            if (pncs != null && pncs.Certs.TryGetValue(file, out PushNotificationCert cached) && cached.CertFileData != null)
            {
                return cached.CertFileData;
            }
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        public void Process()
        {
            DataTable queue = objSyradexBll.FetchSP("spGetPendingQueueEntries", new List<Parameter>
            {
                new Parameter("@ActionTypes", SqlDbType.Int, GeneralUtility.ActionTypes.PushNotification),
                new Parameter("@LimitByBeginProcessingTime", SqlDbType.Bit, 1)
            }).Tables[0];

            foreach (DataRow row in queue.Rows)
            {
                string result = null;
                try
                {
                    // Marked before parsing, so an entry whose Data is malformed still has its
                    // first attempt recorded.
                    this.MarkOriginalAttempt(row);
                    JObject data = JObject.Parse(row["Data"].ToString());
                    var broker = new ApnsServiceBroker(new ApnsConfiguration(ApnsConfiguration.ApnsServerEnvironment.Production,
                        Certificate((string)data["nsmVersion"]), PushNotificationSettings.PushNotificationsAppleCertPassword));
                    // The callback writes into this loop iteration's result, preferring the inner
                    // exception's message.
                    broker.OnNotificationFailed += (notification, error) => result = error.InnerException?.Message ?? error.Message;
                    broker.Start();
                    broker.QueueNotification(new ApnsNotification
                    {
                        DeviceToken = (string)data["deviceToken"],
                        Payload = new JObject(new JProperty("aps", new JObject(new JProperty("alert", (string)data["alert"]), new JProperty("sound", "default"))))
                    });
                    broker.Stop();
                }
                catch (Exception ex)
                {
                    _log.Warn("Push notification " + row["QueueID"] + " was not sent.", ex);
                    result = ex.Message;
                }
                // completeEntry is true, so the entry is completed even when result holds an
                // error; that failure is also counted as an attempt, since
                // attemptsAtProcessingHadError is false.
                this.CompleteQueueEntryProcessing(row, result, false, 0, 0, 0, true);
            }
        }

        public void Dispose()
        {
        }
    }
}
