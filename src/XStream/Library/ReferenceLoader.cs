/*
 * Derives from MarshalByRefObject, so another AppDomain can call it through a proxy. All inputs
 * come from AppDomain.GetData keys and results go back through SetData under "reloadplugin",
 * "pluginIDs", "AssembliesCount" and "MemorySize". The caller therefore has to set the data before
 * calling and read it afterwards. The constructor creates a CxtbllAccess from the connection
 * settings once per domain. runPlugin runs a batch or queue plugin, and runThread runs one named
 * internal provider; during both, a 5000 ms timer keeps the memory figures current. checkPlugin
 * compares the SHA-256 of the loaded plugin image with an expected hash, and getPluginIDs lists
 * export descriptions from an assembly file.
 */
using LordeVan.General.PluginAssembly;
using LordeVan.Utilities;
using LordeVan.Utilities.General;
using LordeVan.Utilities.General.Exceptions;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library.Internal;
using LordeVan.XStream.Library.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Net.Security;
using HttpUtility = LordeVan.Utilities.General.HttpUtility;
using System.Web;

namespace LordeVan.XStream.Library
{
    public class ReferenceLoader : MarshalByRefObject, IDisposable
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(ReferenceLoader));
        /// <summary>
        /// Statics are per AppDomain, so this flag limits the CxtbllAccess setup in the constructor
        /// to the first instance created in each domain.
        /// </summary>
        static bool loaded = false;

        /// <summary>
        /// Takes the error e-mails of the plugins this domain runs.
        /// </summary>
        private readonly PluginErrorEmailController errorEmailController = new PluginErrorEmailController();

        /// <summary>
        /// Reads the domain settings in order. If a cast fails, for example because a value is not
        /// a string, the failure is logged and the settings not yet read stay empty. The
        /// CxtbllAccess constructor is chosen by which settings are present: connection string and
        /// instance, instance alone, or neither. The created object is not kept, so only its
        /// construction matters.
        /// </summary>
        public ReferenceLoader()
        {
            string connectionString = String.Empty;
            string instance = String.Empty;

            string serviceDBs = String.Empty;
            string syradexID = String.Empty;
            try
            {
                connectionString = (string)AppDomain.CurrentDomain.GetData("connectionString");
                instance = (String)AppDomain.CurrentDomain.GetData("instance");

                serviceDBs = (String)AppDomain.CurrentDomain.GetData("serviceDBs");
                syradexID = (String)AppDomain.CurrentDomain.GetData("syradexID");
            }
            catch (Exception ex)
            {
                // Values read before the failing cast appear here, and the rest are still empty
                // strings.
                this.Log.Error("Issue pulling in domain connection info, instance: " + instance + ", serviceDBs: " + serviceDBs + ", syradexID: " + syradexID, ex);
            }


            try
            {
                Tool.SetLogglyCustomVariables(serviceDBs, syradexID);
            }
            catch(Exception ex)
            {
                this.Log.Error("Issue calling SetLogglyCustomVariables, serviceDBs: " + serviceDBs + ", syradexID: " + syradexID, ex);
            }


            if (!loaded)
            {

                try
                {
                    if (!String.IsNullOrWhiteSpace(connectionString) && !String.IsNullOrWhiteSpace(instance))
                    {
                        new CxtbllAccess(connectionString, instance);
                    }
                    else
                        if (!String.IsNullOrWhiteSpace(instance))
                    {
                        new CxtbllAccess(instance);
                    }
                    else
                    {
                        new CxtbllAccess();
                    }
                }
                catch (Exception ex)
                {
                    this.Log.Error("Issue connecting to database, instance: " + instance + ".", ex);
                }
               
                // Set whether or not the connection attempt threw, so later instances in the same
                // domain do not retry a failed setup.
                loaded = true;
            }
        }

        private notLog4Net Log
        {
            get { return _log; }
        }


        /// <summary>
        /// Returns true when any interface name reported for the assembly bytes equals pluginId
        /// ignoring case, for example "IExport" against "iexport". It returns false for an empty
        /// list. The bytes are passed by ref, so the utility may replace the local array.
        /// </summary>
        public bool isPluginValid(byte[] pluginBytes, string pluginId)
        {
            PluginAssemblyUtility pau = new PluginAssemblyUtility();
            string[] ifaces = pau.getInterfacesFromBytes(ref pluginBytes);

            bool bValid = false;
            foreach(string p in ifaces)
            {
                if (p.Equals(pluginId, StringComparison.OrdinalIgnoreCase))
                {
                    bValid = true;
                    break;
                }
            }

            return bValid;
        }


        /// <summary>
        /// Publishes the domain's loaded assembly count and MonitoringSurvivedMemorySize as domain
        /// data. That property throws when AppDomain monitoring is not enabled. Both SetData calls
        /// come after both reads, so in that case neither key is written and the failure is logged
        /// at debug level.
        /// </summary>
        public static void gatherMemInfo(AppDomain domain)
        {
            try
            {
                int countAssemblies = domain.GetAssemblies().Count();
                long memUsage = domain.MonitoringSurvivedMemorySize;

                domain.SetData("AssembliesCount", countAssemblies);
                domain.SetData("MemorySize", memUsage);
            }
            catch(Exception ex)
            {
                _log.Debug("runPlugin failed to get AssembliesCount/MonitoringTotalAllocatedMemorySize", ex);
            }
            
        }


        /// <summary>
        /// Runs one batch or queue plugin using settings from domain data. "jsonRow" holds a
        /// DataTable as JSON whose first row carries the plugin configuration. Every exception is
        /// logged rather than thrown, so the calling domain sees no failure.
        /// </summary>
        public void runPlugin(PLUGINTYPE pluginType)
        {
            System.Timers.Timer cT = new System.Timers.Timer();
            
            try
            {
                

                this.Log.Debug(String.Format("runPlugin, entering, pluginType: {0}", pluginType), null);

                AppDomain domain = AppDomain.CurrentDomain;

                domain.GetAssemblies();

                gatherMemInfo(domain);

                // The handler runs on a timer thread every 5000 ms while the plugin runs. The
                // finally block disposes the timer on both success and failure.
                cT.Elapsed += (a, b) =>
                {
                    gatherMemInfo(domain);
                };

                cT.Interval = 5000;
                cT.Enabled = true;

                AssemblyResolveUtils.Initialize();


                
                // An empty table makes Rows[0] throw; the outer catch logs it and no plugin runs.
                DataTable jsonRow = (DataTable)JsonConvert.DeserializeObject(
                    (string)AppDomain.CurrentDomain.GetData("jsonRow"), typeof(DataTable));
                DataRow row = jsonRow.Rows[0];

                String connectionString = (string)domain.GetData("connectionString");
                String instance = (String)domain.GetData("instance");
                String domainName = (String)domain.GetData("domainName");

                string configType = row["ConfigType"].ToString();

                String pluginId = (string)domain.GetData("pluginId");
                string pluginPKID = (string)domain.GetData("pluginPKID");

                string syradexId = (string)domain.GetData("syradexID");
                string serviceDBs = (string)domain.GetData("serviceDBs");

                // Unboxing requires isHosted to be stored as a bool. A missing value throws
                // NullReferenceException here and ends the run through the outer catch.
                bool isHosted = (bool)domain.GetData("isHosted");

                string instancePluginAssemblyName = (string)domain.GetData("instancePluginAssemblyName");


                try
                {

                    // CASE 19917 fix, load assembly early to get correct IFace definitions from plugins
                    // to ensure Tool.getObject matches correct plugin interface
                    if (!String.IsNullOrWhiteSpace(instancePluginAssemblyName))
                    {
                        
                        // Matches by case-insensitive substring of the module scope name and takes
                        // the first hit in GetAssemblies order.
                        Assembly pluginAssembly = domain.GetAssemblies().FirstOrDefault(r => r.ManifestModule.ScopeName.IndexOf(instancePluginAssemblyName, StringComparison.OrdinalIgnoreCase) != -1);

                        if (pluginAssembly == null)
                        {
                            // The plugin is loaded only when it is not already in the domain, and
                            // the search is then repeated.
                            PluginHostProvider.LoadPlugin(pluginId, pluginPKID, connectionString, instance, syradexId, serviceDBs, isHosted);
                            pluginAssembly = domain.GetAssemblies().FirstOrDefault(r => r.ManifestModule.ScopeName.IndexOf(instancePluginAssemblyName, StringComparison.OrdinalIgnoreCase) != -1);

                        }

                        if (pluginAssembly != null)
                        {

                            // Picks the XStreamLib assembly that the plugin itself references,
                            // which may differ from the one this class was built against.
                            AssemblyName refAssembly = pluginAssembly.GetReferencedAssemblies().FirstOrDefault(r => r.Name.IndexOf("XStreamLib", StringComparison.OrdinalIgnoreCase) != -1);

                            this.Log.Debug(String.Format("pluginAssembly != null: {0}, pluginAssembly.FullName: {1}, refAssembly != null: {2}, refAssembly.FullName: {3}",
                                pluginAssembly != null, pluginAssembly.FullName, refAssembly != null, refAssembly?.FullName), null);

                            if (refAssembly != null)
                            {

                                // Looks for a loaded assembly whose simple name contains the
                                // referenced full name. If none matches, Assembly.Load loads it by
                                // that full name.
                                Assembly xstreamLib = domain.GetAssemblies().FirstOrDefault(r => r.GetName().Name.IndexOf(refAssembly.FullName, StringComparison.OrdinalIgnoreCase) != -1);

                                this.Log.Debug(String.Format("AFter trying refAssembly FullName load, xstreamLib != null: {0}, refAssembly.FullName: {1}", xstreamLib != null, refAssembly.FullName), null);


                                if (xstreamLib == null)
                                {
                                    xstreamLib = Assembly.Load(refAssembly.FullName);
                                }


                                this.Log.Debug(String.Format("AFter trying Assembly Name load, xstreamLib != null: {0}", xstreamLib != null), null);


                                // With throwOnError true, a missing type throws into the catch
                                // below. Invoking the two-string constructor through the plugin's
                                // copy of the library runs that copy's constructor with the same
                                // connection string and instance.
                                var typeXstream = xstreamLib.GetType("LordeVan.XStream.Library.CxtbllAccess", throwOnError: true, ignoreCase: true);

                                var argTypes = new[] { typeof(string), typeof(string) };
                                typeXstream.GetConstructor(argTypes).Invoke(new object[] { connectionString, instance });

                                this.Log.Debug("After constructor invoke", null);
                            }
                            else
                            {
                                this.Log.Debug("RefAssembly == null - something went wrong.", null);
                            }
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    // Preload failures are logged only at debug level, and dispatch to the plugin
                    // type still proceeds.
                    this.Log.Debug(ex, null);
                } 


                // BATCH and QUEUE get argument arrays of the same length. The fourth slot holds
                // domainName for BATCH and configType for QUEUE. Any other plugin type does
                // nothing.
                switch (pluginType)
                {
                    case PLUGINTYPE.BATCH:

                        HostBatchProvider commandBatch = new HostBatchProvider();
                        commandBatch.RunSingleBatch(new object[] { pluginType, row, instance, domainName, errorEmailController, domainName, connectionString, syradexId, serviceDBs, isHosted });

                        break;
                    case PLUGINTYPE.QUEUE:

                        Exporter commandQueue = new Exporter();
                        commandQueue.ExportData(new object[] { pluginType, row, instance, configType, errorEmailController, domainName, connectionString, syradexId, serviceDBs, isHosted });

                        break;


                    default:
                        break;

                }
                // Refreshes the memory figures once more after the plugin returns.
                gatherMemInfo(domain);


            }
            catch (Exception ex)
            {
                this.Log.Error(ex);
            }
            finally
            {
                if(cT != null)
                {
                    cT.Dispose();
                    cT = null;
                }
                this.Log.Debug("runPLugin, Exiting");
            }
        }



        /// <summary>
        /// Returns "0x" followed by the uppercase hex SHA-1 digest: 20 bytes become 40 digits, 42
        /// characters in all. A null input gives an empty string. "x2" pads each byte, so 10
        /// becomes "0a" and then "0A".
        /// </summary>
        private string getHash(byte[] bs)
        {
            string ret = string.Empty;
            if (bs != null)
            {

                bs = System.Security.Cryptography.SHA1.Create().ComputeHash(bs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (byte b in bs)
                {
                    sb.Append(b.ToString("x2").ToUpper());
                }
                ret = "0x" + sb.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Same format with SHA-256: 32 bytes become 64 hex digits, so the result is 66 characters.
        /// Null gives an empty string.
        /// </summary>
        private string getHash256(byte[] bs)
        {
            string ret = string.Empty;
            if (bs != null)
            {
                bs = System.Security.Cryptography.SHA256.Create().ComputeHash(bs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (byte b in bs)
                {
                    sb.Append(b.ToString("x2").ToUpper());
                }
                ret = "0x" + sb.ToString();
            }
            return ret;
        }


        /// <summary>
        /// Runs the internal provider named by "internalProvider" with the "jsonRow" array. The
        /// name match in the switch is exact and case-sensitive, and an unknown name does nothing.
        /// A CxtbllAccess is created with four settings before dispatch. Failures are logged with
        /// the provider name and not thrown.
        /// </summary>
        public void runThread()
        {
            string providerName = string.Empty;

            System.Timers.Timer t = new System.Timers.Timer();

            try
            {
                AppDomain domain = AppDomain.CurrentDomain;

                gatherMemInfo(domain);

                t.Elapsed += (a, b) =>
                {
                    gatherMemInfo(domain);
                };

                t.Interval = 5000;
                t.Enabled = true;


                providerName = (string)domain.GetData("internalProvider");

                string instance = (string)domain.GetData("instance");

                object[] json = (object[])JsonConvert.DeserializeObject(
                    (string)AppDomain.CurrentDomain.GetData("jsonRow"), typeof(object[]));

                String threadName = (string)domain.GetData("threadName");

                string connectionString = (string)domain.GetData("connectionString");
                // ToString accepts any stored type, but a missing syradexID throws
                // NullReferenceException and ends the run.
                string syradexId = domain.GetData("syradexID").ToString();
                bool isHosted = (bool)domain.GetData("isHosted");
                string SMSnotificationsURL = (string)domain.GetData("SMSnotificationsURL");
                // Unboxing needs an int. A missing value, or one stored as another type such as
                // long, throws and stops every provider, including those that never use the
                // timeout.
                int SMSnotificationsURLtimeout = (int)domain.GetData("SMSnotificationsURLtimeout");
                string profileSettings = (string)domain.GetData("ProfileSettings");


                new CxtbllAccess(connectionString, instance, syradexId, isHosted);

                this.Log.Debug("runThread, threadName: " + threadName + "internalProvider: , " + providerName + ", instance: " + instance + ", syradexID: " + syradexId);


                switch (providerName)
                {
                    case "AuditTrailProvider":
                        {
                            // Each of the three parallel providers reads its own key. Because of
                            // ToString, both the int 8 and the string "8" give 8.
                            var maxParallelism = 4;
                            // The default of 4 stays when the setting is missing or not a number.
                            if (int.TryParse(domain.GetData("MaxParallelism_AuditTrail")?.ToString(), out int auditTrailSetting)) maxParallelism = auditTrailSetting;

                            AuditTrailProvider auditTrailProvider = new AuditTrailProvider(maxParallelism);

                            auditTrailProvider.Process(json);
                            break;
                        }
                    case "PostProcessProvider":
                        {
                            var maxParallelism = 4;
                            if (int.TryParse(domain.GetData("MaxParallelism_PostProcess")?.ToString(), out int postProcessSetting)) maxParallelism = postProcessSetting;

                            PostProcessProvider postProcessProvider = new PostProcessProvider(maxParallelism, profileSettings);

                            postProcessProvider.Process(json);
                            break;
                        }
                    case "StatusAlertProvider":
                        {
                            // Unlike the other providers, this one receives no json array; its
                            // inputs come only from the profile and notification settings.
                            var statusAlertProcessor = new StatusAlertProcessor(profileSettings, SMSnotificationsURL, SMSnotificationsURLtimeout);

                            statusAlertProcessor.Process();

                            break;
                        }
                    case "StoredProcedureProvider":
                        {
                            var storedProcedureProvider = new StoredProcedureProvider();

                            storedProcedureProvider.Process(json);

                            break;
                        }
                    case "DatabaseExecutionProvider":
                        {
                            var databaseExecutionProvider = new DatabaseExecutionProvider();

                            databaseExecutionProvider.Process(json);

                            break;
                        }
                    case "PushNotificationsProvider":
                        {   
                            var pushNotificationsProvider = new PushNotificationsProvider();

                            pushNotificationsProvider.Process(json);

                            break;
                        }
                    case "WebPushNotificationsProvider":
                        {
                            var webPushNotificationsProvider = new WebPushNotificationsProvider();

                            webPushNotificationsProvider.Process(json);

                            break;
                        }

                    case "SubscriptionsProvider":
                        {
                            var subscriptionsProvider = new SubscriptionsProvider();

                            subscriptionsProvider.Process(json);

                            break;
                        }

                    case "ReoptimizationProvider":
                        {
                            var maxParallelism = 4;
                            if (int.TryParse(domain.GetData("MaxParallelism_ReOptimization")?.ToString(), out int reOptimizationSetting)) maxParallelism = reOptimizationSetting;

                            var reOptimizationProvider = new ReoptimizationProvider(maxParallelism, profileSettings);

                            reOptimizationProvider.Process(json);

                            break;
                        }
                    case "ApplePushNotificationCertificationProvider":
                        {
                            var appleCertProvider = new ApplePushNotificationCertificationProvider();

                            appleCertProvider.Process(json);

                            break;
                        }
                    case "PluginUpdateProvider":
                        {
                            var pluginUpdateProvider = new PluginUpdateProvider();

                            pluginUpdateProvider.Process(json);

                            break;
                        }


                    default:
                        break;

                }

                try

                {
                    gatherMemInfo(domain);

                }
                catch(Exception ex)
                {
                    this.Log.Debug("runThread failed to get AssembliesCount/MonitoringTotalAllocatedMemorySize", ex);
                }

            }
            catch (Exception ex)
            {

                // Any failure, including a bad cast of domain data, ends here. The caller is not
                // told through an exception.
                this.Log.Error("runThread, failed internalProvider: " + providerName, ex);


            }
            finally
            {
                // Runs on both success and failure, so the timer never outlives the call.
                this.Log.Debug("runThread, Exiting internalProvider: " + providerName);
                if (t != null)
                {
                    t.Dispose();
                    t = null;
                }
            }

        }

        /// <summary>
        /// Writes "reloadplugin" as true only when the loaded plugin's image no longer hashes to
        /// "instancePluginAssemblyBinaryHash". The value stays false when either setting is blank,
        /// the plugin assembly is not loaded, or any step throws.
        /// </summary>
        internal void checkPlugin()
        {
            bool bReloadPlugin = false;


            AppDomain domain = AppDomain.CurrentDomain;

            try
            {
                string connectionString = (string)domain.GetData("connectionstring");
                string instance = (string)domain.GetData("instance");
                string pluginKey = (string)domain.GetData("pluginPKID");

                string instancePluginAssemblyName = (string)domain.GetData("instancePluginAssemblyName");
                string instancePluginAssemblyHash = (string)domain.GetData("instancePluginAssemblyBinaryHash");

                if (!String.IsNullOrWhiteSpace(instancePluginAssemblyName) && !String.IsNullOrWhiteSpace(instancePluginAssemblyHash))
                {
                    Assembly pluginAssembly = domain.GetAssemblies().FirstOrDefault(r => r.ManifestModule.ScopeName.IndexOf(instancePluginAssemblyName, StringComparison.OrdinalIgnoreCase) != -1);

                    if (pluginAssembly != null)
                    {

                        // Reads the loaded image through the non-public GetRawBytes method by
                        // reflection.
                        MethodInfo getRawBytes = pluginAssembly.GetType().GetMethod("GetRawBytes", BindingFlags.Instance | BindingFlags.NonPublic);
                        // Mono has no GetRawBytes; there the image kept when the plugin was loaded
                        // is hashed.
                        byte[] bytes = getRawBytes != null ? (byte[])getRawBytes.Invoke(pluginAssembly, null) : (byte[])domain.GetData("rawbytes:" + pluginAssembly.FullName);
                        string hashKey = getHash256(bytes);

                        // The comparison is ordinal and case-sensitive, so the expected hash must
                        // use getHash256's "0x" plus uppercase form; "0xab…" against "0xAB…"
                        // counts as changed. If no image bytes were found, the empty hash never
                        // equals the non-blank expected value, so a reload is requested.
                        bReloadPlugin = !hashKey.Equals(instancePluginAssemblyHash);

                    }
                }

            }
            catch (Exception ex)
            {
                this.Log.Warn("CheckPlugin failed", ex);


            }
            finally
            {
                this.Log.Debug(String.Format("Check Plugin Exiting, bReloadPlugin: {0}", bReloadPlugin));
                // Being in finally guarantees the caller finds a bool under this key after every
                // call.
                domain.SetData("reloadplugin", bReloadPlugin);
            }
        }


        /// <summary>
        /// Loads the assembly file named by "filename" into this domain and collects the
        /// Description of the first PluginExportTypeAttribute on each type, including inherited
        /// ones. It stores the list under "pluginIDs" as a JSON array such as ["A","B"]. Types
        /// whose attribute lookup throws are skipped. If loading or GetTypes throws, the error is
        /// logged and "pluginIDs" is not written.
        /// </summary>
        internal void getPluginIDs()
        {
            List<String> ids = new List<string>();
            try
            {
                AppDomain domain = AppDomain.CurrentDomain;

                string assemblyFilename = (string)domain.GetData("filename");

                AssemblyResolveUtils.Initialize(domain);



                // Loading from the bytes read into memory means the file is not held open by the
                // loaded assembly.
                var interfaces = domain.Load(File.ReadAllBytes(assemblyFilename)).GetTypes();

                foreach (Type type in interfaces)
                {
                    try
                    {
                        var attributes = type.GetCustomAttributes(typeof(PluginExportTypeAttribute), inherit: true);

                        if (attributes.Length > 0)
                        {
                            var attribute = (PluginExportTypeAttribute)attributes[0];
                            ids.Add(attribute.Description);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                string formattedResult = JsonConvert.SerializeObject(ids);
                AppDomain.CurrentDomain.SetData("pluginIDs", formattedResult);

            }
            catch (Exception ex)
            {
                this.Log.Error(ex);
            }

        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only records that disposal happened, and a second call finds the flag set and does
        /// nothing. The disposing argument is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Explicit implementation, so disposal needs a cast to IDisposable or a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
