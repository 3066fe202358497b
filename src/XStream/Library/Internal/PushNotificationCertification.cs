/*
 * Downloads push notification certificate files from a licensing web service, keeps them on disk,
 * and records their bytes in a shared in-memory cache. Process takes a named mutex without
 * waiting, so a run is skipped while another holder owns it, and then calls
 * GetPushNotificationCertifications for two cert paths, each with its own nsmVersion query value.
 * Each download goes through a retry policy and is kept only if it is larger than 1000 bytes. The
 * file is replaced behind a .bak backup that is restored if the write fails, and the new bytes are
 * put into pncs by UpdateCertData. pncs must be assigned before Process runs, because
 * UpdateCertData reads its Certs dictionary.
 */
using LordeVan.XStream.Library.Tools;
using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Web;
using System.Web.Routing;
using System.Xml;

namespace LordeVan.XStream.Library.Internal
{
    public class PushNotificationCertification
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(PushNotificationCertification));

        /// <summary>
        /// Because the mutex is named, every process that opens this name shares the same lock, not
        /// just threads in this process.
        /// </summary>
        public static readonly string MUTEX_NAME = "PushNotificationCertification";

        /// <summary>
        /// Allows up to 5 retries, waiting 1 second and then 2 seconds longer each time: 1, 3, 5, 7
        /// and 9 seconds.
        /// </summary>
        private static readonly Incremental retryStrategy = new Incremental(5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        /// <summary>
        /// Only exceptions that this detection strategy classifies as transient are retried; any
        /// other exception goes straight to the catch blocks around the download.
        /// </summary>
        private static readonly RetryPolicy<SqlDatabaseTransientErrorDetectionStrategy> retryPolicy = new RetryPolicy<SqlDatabaseTransientErrorDetectionStrategy>(retryStrategy);

        /// <summary>
        /// Static, so every instance shares the handle that OpenMutex caches and Process assigns.
        /// </summary>
        private static Mutex mut;

        /// <summary>
        /// Cache keyed by certificate file path; UpdateCertData writes into its Certs dictionary.
        /// </summary>
        public PushNoficationsCerts pncs;

        public PushNotificationCertification()
        {
        }

        /// <summary>
        /// Opens the named mutex if it already exists, otherwise creates it without taking
        /// ownership; the caller still has to acquire it with WaitOne.
        /// </summary>
        public static Mutex OpenMutex()
        {
            // The handle opened once is kept for later calls.
            if (mut == null && !Mutex.TryOpenExisting(MUTEX_NAME, out mut))
            {
                mut = new Mutex(false, MUTEX_NAME);
            }
            return mut;
        }

        /// <summary>
        /// Only exceptions thrown before the try block, such as reading the file's last write time,
        /// reach the caller. Exceptions from the download and save are logged here, and the .bak
        /// cleanup at the end runs on every other path.
        /// </summary>
        public void GetPushNotificationCertifications(string certFilePath, string endpoint, string nsmVersion)
        {
            using (var wc = new WebClient())
            {
                wc.BaseAddress = PushNotificationCertificationSettings.NextstopLicensingBaseUrl + "/";
                wc.QueryString.Add("nsmVersion", nsmVersion);
                // The key defaults to null, so the header is sent only when the setting has a
                // non-empty value.
                if (!String.IsNullOrEmpty(PushNotificationCertificationSettings.NextstopLicensingKey))
                {
                    var token = Tool.getCXTIDLoggly(null, null);
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes($"{token}:{PushNotificationCertificationSettings.NextstopLicensingKey}");
                    // The header value is the bare Base64 of "token:key", with no scheme prefix in
                    // front of it.
                    wc.Headers[HttpRequestHeader.Authorization] = Convert.ToBase64String(bytes);
                }

                if (File.Exists(certFilePath))
                {
                    DateTime lastWrite = File.GetLastWriteTimeUtc(certFilePath);
                    // The "O" format gives a round-trip UTC timestamp such as
                    // yyyy-MM-ddTHH:mm:ss.fffffffZ; it is omitted when no cert file exists yet.
                    wc.QueryString.Add("lastUpdated", lastWrite.ToString("O"));
                }

                try
                {
                    byte[] newCert = null;
                    retryPolicy.ExecuteAction(() =>
                    {
                        // The closure assigns newCert, so a later successful attempt overwrites
                        // the result of an earlier one.
                        newCert = wc.DownloadData(endpoint);
                    });

                    // Making sure the file is larger than 1KB to protect from empty or corrupt cert
                    if (newCert != null && newCert.Length > 1000)
                    {
                        try
                        {
                            // Delete the .bak file if possible
                            if (File.Exists(certFilePath + ".bak"))
                            {
                                File.Delete(certFilePath + ".bak");
                            }

                            // If the file exists, then back it up first for safety
                            if (File.Exists(certFilePath))
                            {
                                // Moving the file, rather than copying it, leaves the old cert
                                // intact as .bak until the new bytes are written.
                                File.Move(certFilePath, certFilePath + ".bak");
                            }

                            File.WriteAllBytes(certFilePath, newCert);

                            // update the cached cert data with the new cert
                            UpdateCertData(certFilePath, newCert);
                        }
                        catch (Exception e)
                        {
                            // A failure can come from the delete, the move, the write or the cache
                            // update; in each case the old file is restored from .bak when one
                            // exists.
                            _log.Error("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", failed to save new cert to: " + certFilePath, e);

                            // put the file back if it fails, in place of a new file written before the failure
                            if (File.Exists(certFilePath + ".bak"))
                            {
                                // Deleting a missing file does not throw, so this works whether or
                                // not the write created the new file; if the restore itself
                                // throws, the outer catch logs it.
                                File.Delete(certFilePath);
                                File.Move(certFilePath + ".bak", certFilePath);
                            }
                        }
                    }
                    else
                    {
                        // Reached for a null download or one of 1000 bytes or fewer; the existing
                        // file and the cache are left unchanged.
                        _log.Warn("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", there was no content in the Apple push notification certification.");
                    }
                }
                catch (WebException we) // catch WebException and just log that the file was not available
                {
                    // Stays false unless the service's fault text says "no content", which is what
                    // controls the error logging below.
                    bool noContent = false;
                    try
                    {
                        if (we.Response != null && we.Response.ContentLength > 0)
                        {
                            // The "as" cast yields null for any stream that is not a MemoryStream;
                            // the body is then not parsed and the exception is logged as an error.
                            using (var stream = we.Response.GetResponseStream() as MemoryStream)
                            {
                                if (stream != null)
                                {
                                    var doc = new XmlDocument();
                                    // Setting the resolver to null stops the parser from fetching
                                    // external DTDs or entities.
                                    doc.XmlResolver = null;
                                    doc.Load(stream);
                                    // local-name() matches the elements regardless of namespace
                                    // prefix, so a SOAP fault such as
                                    // <s:Fault><s:Reason><s:Text>No Content</s:Text> yields "No
                                    // Content".
                                    var responseText = doc.DocumentElement?.SelectSingleNode("/*[local-name()='Fault']/*[local-name()='Reason']/*[local-name()='Text']")?.InnerText;
                                    if (responseText != null)
                                    {
                                        // no content is a normal use case, so don't log an error
                                        if (responseText.ToLower() == "no content")
                                        {
                                            noContent = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (!noContent)
                        {
                            _log.Error("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", there was no content in the Apple push notification certification.", we);
                        }
                    }
                    catch (Exception e)
                    {
                        // A body that fails to parse leaves noContent false, so the WebException
                        // is also logged below.
                        _log.Error("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", failed to read response string", e);
                    }

                    if (!noContent)
                    {
                        _log.Error("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", WebException occurred - failed to download cert file to " + certFilePath + ", putting original file back.", we);
                    }
                }
                catch (Exception e)
                {
                    // Catches any other failure, including exceptions that the retry policy
                    // rethrows and a failed restore of the .bak file.
                    _log.Error("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", Exception occurred - failed to save cert file to " + certFilePath + ", putting original file back.", e);
                }

                // Runs after success as well, so only the new cert is left on disk once the save
                // succeeds.
                try
                {
                    // Delete the .bak file if possible     
                    if (File.Exists(certFilePath + ".bak"))
                    {
                        File.Delete(certFilePath + ".bak");
                    }
                }
                catch (Exception e)
                {
                    _log.Error("PushNotificationCertification, baseaddress: " + wc.BaseAddress + ", endpoint: " + endpoint + ", failed to cleanup files: " + certFilePath + ".bak", e);
                }
            }
        }

        /// <summary>
        /// The cache entry for the path gets the new bytes and an expiry of now plus the configured
        /// number of minutes.
        /// </summary>
        private void UpdateCertData(string certFilePath, byte[] certFileData)
        {
            // A setting that cannot be parsed falls back to 1440 minutes (one day); a setting of
            // "60" makes the entry expire one hour from now.
            if (!double.TryParse(PushNotificationSettings.PushNotificationsCertExpires, out double minutes))
            { minutes = double.Parse("1440"); }
            PushNotificationCert pnc = null;
            if (pncs.Certs.TryGetValue(certFilePath, out pnc))
            {
                pnc.CertFileData = certFileData;
                pnc.Expiration = DateTime.UtcNow.AddMinutes(minutes);
                // The existing object is changed in place, and TryUpdate is given that same
                // reference as both the new and the comparison value.
                pncs.Certs.TryUpdate(certFilePath, pnc, pnc);
            }
            else
            {
                pnc = new PushNotificationCert();
                pnc.CertFileData = certFileData;
                pnc.Expiration = DateTime.UtcNow.AddMinutes(minutes);
                pncs.Certs.TryAdd(certFilePath, pnc);
            }
        }

        /// <summary>
        /// WaitOne with TimeSpan.Zero returns at once, so a call made while the mutex is held
        /// elsewhere does nothing. ReleaseMutex is called only on the path where the mutex was
        /// acquired.
        /// </summary>
        public void Process()
        {
            try
            {
                mut = OpenMutex();
                if (mut.WaitOne(TimeSpan.Zero))
                {
                    try
                    {
                        // The two downloads run in order, NSM2 first, so an exception escaping the
                        // first call skips the second.
                        string certFilePath = string.Empty;
                        try
                        {
                            // the nsm 2.1 work document is using the original certification
                            // this will emulate the original nsm 2.1 runtime's cert request
                            certFilePath = Path.Combine(PushNotificationSettings.PushNotificationsAppleCertPath, PushNotificationSettings.PushNotificationsAppleCert);
                            GetPushNotificationCertifications(certFilePath, "mobileapp/certification", "NSM2");

                            // the nsm 3+ work document is using a new certification
                            certFilePath = Path.Combine(PushNotificationSettings.PushNotificationsAppleCertPath, PushNotificationSettings.PushNotificationsAppleCertNsm3);
                            GetPushNotificationCertifications(certFilePath, "mobileapp/certification", "NSM3");
                        }
                        catch (Exception e)
                        {
                            _log.Error("PushNotificationCertification, there was a problem retrieving the Apple push notification certification.", e);
                        }

                    }
                    finally
                    {
                        mut.ReleaseMutex();
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error($"PushNotificationCertification Process failed", e);
            }

        }
    }
    /// <summary>
    /// Reads the licensing service settings from appSettings, falling back to built-in defaults
    /// when a key is missing.
    /// </summary>
    internal static class PushNotificationCertificationSettings
    {
        public const string KEY_NextstopLicensingProtocol = "nextstopLicensingProtocol";
        public const string KEY_NextstopLicensingDomain = "nextstopLicensingDomain";
        public const string KEY_NextstopLicensingWebServicePath = "nextstopLicensingWebServicePath";
        public const string KEY_NextstopLicensingKey = "nextstopLicensingKey";

        public static string NextstopLicensingProtocol { get { return GetSetting(KEY_NextstopLicensingProtocol, "https"); } }
        public static string NextstopLicensingDomain { get { return GetSetting(KEY_NextstopLicensingDomain, "licensing-service.example"); } }

        public static string NextstopLicensingKey { get { return GetSetting(KEY_NextstopLicensingKey, null); } }
        public static string NextstopLicensingWebServicePath { get { return GetSetting(KEY_NextstopLicensingWebServicePath, @"/NextstopLicensing/NextstopLicensing.svc"); } }

        public static string NextstopLicensingBaseUrl { get { return NextstopLicensingProtocol + "://" + NextstopLicensingDomain + NextstopLicensingWebServicePath; } }

        /// <summary>
        /// An empty configured value is returned as it is rather than replaced by the default; only
        /// a missing key or a null value falls back.
        /// </summary>
        private static string GetSetting(string configKey, string defaultValue)
        {
            if (ConfigurationManager.AppSettings.AllKeys.Contains(configKey)
                && ConfigurationManager.AppSettings[configKey] != null)
            {
                return ConfigurationManager.AppSettings[configKey];
            }
            return defaultValue;
        }
    }
}
