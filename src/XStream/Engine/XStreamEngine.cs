/*
 * Schedules plugin work across every database instance. The constructor imports plugin files and
 * loads the catalogue and profiles once. Run then polls every 100 ms: DoWork starts batch and
 * queue plugins one thread per domain name, and DoImportantProcesses hands each configured
 * internal provider to InternalUtils. Profiles are reloaded periodically. On stop, both thread
 * sets get a shared 30-second join window before the AppDomain utilities close.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Threading;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Internal;
using LordeVan.XStream.Library.Tools;

namespace LordeVan.XStream.Engine
{
    /// <summary>
    /// The engine: finds the instances, imports plugins from ./Plugins, caches the plugin catalogue
    /// and the profiles, then runs pending batches and queue exports every DoWorkInterval_MS and the
    /// internal providers every DoImportantProcessesInterval_MS, each in its own AppDomain on a
    /// thread named after it.
    /// </summary>
    public class XStreamEngine
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(XStreamEngine));
        private readonly XStreamAppConfigSettings settings;
        private readonly AppDomainUtils au;
        private readonly InternalUtils iu;
        /// <summary>
        /// Running batch and queue threads, keyed by domain name, so that each name has at most one
        /// live thread.
        /// </summary>
        private readonly ThreadSafeManager<Thread> workThreads = new ThreadSafeManager<Thread>(_log);
        /// <summary>
        /// Each internal provider maps to its run delay and start delay in milliseconds, stored in
        /// that order.
        /// </summary>
        private readonly List<KeyValuePair<string, int[]>> providers = new List<KeyValuePair<string, int[]>>();
        private readonly string databaseExecutionSql;
        private readonly List<string> instances;
        private readonly string serviceDBs;

        public XStreamEngine(XStreamAppConfigSettings settings)
        {
            this.settings = settings;
            au = new AppDomainUtils(settings);
            // InternalUtils shares the same AppDomainUtils and keeps its own thread set, which Run
            // also joins on stop.
            iu = new InternalUtils { au = au, instanceThreads = new ThreadSafeManager<Thread>(_log) };
            databaseExecutionSql = ConfigurationManager.AppSettings["DatabaseExecutionSQL"] ?? "";
            ReadProviders(ConfigurationManager.AppSettings["InternalProviders"] ?? "");

            // When no instances are found, the engine still runs but has nothing to do.
            instances = CxtbllAccess.SQLServerInstances ?? new List<string>();
            // The comma-joined list of instances is passed on to every import and plugin run.
            serviceDBs = string.Join(",", instances);
            _log.Info("XStream starting, instances: " + serviceDBs);

            // Importing first means newly dropped plugin files are part of the catalogue loaded
            // next. A failed catalogue or profile load is only logged.
            ImportPlugins();
            try
            {
                au.LoadInstancePlugins(instances, true);
                au.LoadProfiles(instances);
            }
            catch (Exception ex)
            {
                _log.Error("Loading the plugin catalogue and profiles failed.", ex);
            }
        }

        /// <summary>
        /// "Name=delayMs:startDelayMs;..." - the internal providers to run and how often. Without a
        /// delay the push providers run every PushNotificationDelay_SEC, the others every
        /// DoImportantProcessesInterval_MS.
        /// </summary>
        private void ReadProviders(string value)
        {
            // Entries may be separated by ";", "," or newlines. Example:
            // "Foo=5000:1000;PushNotificationsX" gives Foo with delays [5000, 1000] and
            // PushNotificationsX with [PushNotificationDelay·1000, 0]. A delay that is not a
            // number throws and ends the constructor. A name that is repeated is added twice.
            foreach (string entry in value.Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('=');
                string name = parts[0].Trim();
                if (name.Length == 0) continue;
                string[] delays = parts.Length > 1 ? parts[1].Split(':') : new string[0];
                int delay = delays.Length > 0 && delays[0].Trim().Length > 0 ? int.Parse(delays[0].Trim()) : name.Contains("PushNotifications") ? settings.PushNotificationDelay * 1000 : settings.ImportantProcessProcessingInterval;
                int startDelay = delays.Length > 1 ? int.Parse(delays[1].Trim()) : 0;
                providers.Add(new KeyValuePair<string, int[]>(name, new[] { delay, startDelay }));
            }
        }

        private void ImportPlugins()
        {
            string[] files = PluginHostProvider.GetPluginAssemblyFileNames();
            if (files == null || files.Length == 0) return;
            foreach (string instance in instances)
            {
                try
                {
                    // The instance is set on shared static state before any database call that
                    // uses it.
                    CxtbllAccess.Instance = instance;
                    PluginHostProvider.ImportPluginsFromFileToDB(files, instance, CxtbllAccess.getConnectionString(instance), CxtID(instance), serviceDBs);
                }
                catch (Exception ex)
                {
                    _log.Error("Plugin import failed, instance: " + instance, ex);
                }
            }
            // The files are deleted after all instances have been tried, even when an import for
            // one of them failed.
            PluginHostProvider.DeleteFiles(files);
        }

        public void Run(WaitHandle stop)
        {
            // Work and internal processes run on the first pass, while the profile reload waits
            // one interval.
            DateTime nextWork = DateTime.UtcNow;
            DateTime nextImportant = DateTime.UtcNow;
            DateTime nextProfiles = DateTime.UtcNow.AddSeconds(settings.tblProfileCheckInterval_SEC);
            // The stop event is polled every 100 ms. Each interval is measured from the end of a
            // pass, so a long pass pushes back the next one.
            while (!stop.WaitOne(100))
            {
                if (DateTime.UtcNow >= nextWork)
                {
                    DoWork();
                    nextWork = DateTime.UtcNow.AddMilliseconds(settings.InstanceProcessingInterval);
                }
                if (DateTime.UtcNow >= nextImportant)
                {
                    DoImportantProcesses();
                    nextImportant = DateTime.UtcNow.AddMilliseconds(settings.ImportantProcessProcessingInterval);
                }
                // An interval of zero or less turns off profile reloading.
                if (settings.tblProfileCheckInterval_SEC > 0 && DateTime.UtcNow >= nextProfiles)
                {
                    try
                    {
                        au.LoadProfiles(instances);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Reloading the profiles failed.", ex);
                    }
                    nextProfiles = DateTime.UtcNow.AddSeconds(settings.tblProfileCheckInterval_SEC);
                }
            }
            _log.Info("XStream stopping.");
            // One deadline is shared by all threads, so the wait per thread shrinks as time
            // passes. The value is clamped at zero because a negative timeout would throw.
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            var running = new List<Thread>(workThreads.GetAllItemsFromInstanceList());
            running.AddRange(iu.instanceThreads.GetAllItemsFromInstanceList());
            foreach (Thread thread in running)
            {
                if (thread.IsAlive) thread.Join(TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks)));
            }
            au.Close();
        }

        /// <summary>
        /// Starts each pending recurring export (spGetPendingRecurringExports) and each queue export
        /// with pending entries (spGetExportValues) unless its domain's thread is still running,
        /// after importing what is in ./Plugins.
        /// </summary>
        private void DoWork()
        {
            // Plugin files dropped in while the engine runs are imported on every pass.
            ImportPlugins();
            foreach (string instance in instances)
            {
                try
                {
                    foreach (DataRow row in new HostBatchProvider().GetPendingBatches(instance).Rows)
                    {
                        StartWork(PLUGINTYPE.BATCH, row, instance);
                    }
                    // CxtbllAccess reads the static instance, so it must be set before FetchSP.
                    CxtbllAccess.Instance = instance;
                    foreach (DataRow row in new CxtbllAccess().FetchSP("spGetExportValues").Tables[0].Rows)
                    {
                        StartWork(PLUGINTYPE.QUEUE, row, instance);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one instance is logged and the loop moves on to the next
                    // instance.
                    _log.Error("DoWork failed, instance: " + instance, ex);
                }
            }
        }

        private void StartWork(PLUGINTYPE pluginType, DataRow row, string instance)
        {
            // For instance "A", type BATCH and ConfigType "Orders", the name is "A_BATCH_Orders",
            // which is both the thread's key and its name.
            string domainName = instance + "_" + pluginType + "_" + row["ConfigType"];
            Thread running = workThreads.GetItemFromInstanceList(domainName);
            if (running != null)
            {
                // While the previous run is still alive, this pass skips the work.
                if (running.IsAlive) return;
                // A finished thread's entry is removed so the new thread can be added under the
                // same name.
                workThreads.SafelyRemoveItemFromInstanceList(domainName);
            }
            var thread = new Thread(au.runAppDomainPlugin) { Name = domainName };
            // The thread starts only when the add succeeds.
            if (workThreads.SafelyAddItemToInstanceList(domainName, thread))
            {
                // A thread started with an argument takes a single object, so all the arguments
                // travel in one array.
                thread.Start(new object[] { pluginType, row, instance, row["ConfigType"].ToString(), null, domainName, CxtbllAccess.getConnectionString(instance), CxtID(instance), serviceDBs, CxtbllAccess.Hosted });
            }
        }

        private void DoImportantProcesses()
        {
            foreach (string instance in instances)
            {
                foreach (KeyValuePair<string, int[]> provider in providers)
                {
                    // Thread naming and start-up timing for the provider are left to
                    // InternalUtils.
                    iu.runInternalThread(au, instance + "_" + provider.Key, instance, provider.Value[0], provider.Value[1], serviceDBs, CxtbllAccess.Hosted, provider.Key, databaseExecutionSql);
                }
            }
        }

        private static string CxtID(string instance)
        {
            // An instance with no ID gets an empty string.
            return CxtbllAccess.cxtids.ContainsKey(instance) ? CxtbllAccess.cxtids[instance] : string.Empty;
        }
    }
}
