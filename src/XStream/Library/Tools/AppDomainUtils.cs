/*
 * Hosts plugins and internal threads in child application domains, watches their processor time,
 * memory and assembly counts, and reports on them. The constructor registers a repeating
 * thread-pool wait whose timeout runs SampleData every sampling interval. SampleData adds one
 * sample per domain to a shared list; once the logging interval has passed, LogData groups those
 * samples per domain, compares them with thresholds reloaded from a watched config file, writes a
 * report and may raise an alert. runAppDomainPlugin and runAppDomainInternalThread reuse or create
 * a domain keyed by name in pluginDomains, pass inputs through SetData and run a loader inside it;
 * a domain flagged with unloadDomain is recreated on its next run. Close stops sampling, writes a
 * last report and unloads every domain.
 */
using LordeVan.XStream.Library.Internal;
using log4net.Appender;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// One instance owns the sampling timer, the domain registry and the plugin caches, so every
    /// run and sampling call for the process is expected to go through the same object.
    /// </summary>
    public class AppDomainUtils
    {
        /// <summary>
        /// Samples written by logUsage on every sampling tick and drained by LogData. LogData
        /// removes only the items it copied, so samples added while a report is being built wait
        /// for the next report.
        /// </summary>
        readonly SynchronizedCollection<AppDomainUtilsLogging> appDomainUtilsLoggingList = new SynchronizedCollection<AppDomainUtilsLogging>();
        /// <summary>
        /// One entry per domain name, matched without regard to case. It keeps the cumulative
        /// processor time and peak memory seen at the previous report and is never pruned, so the
        /// per-report processor and memory changes are measured against the last report for that
        /// name.
        /// </summary>
        readonly SynchronizedCollection<AppDomainUtilsLoggingHistory> appDomainUtilsLoggingHistoryList = new SynchronizedCollection<AppDomainUtilsLoggingHistory>();
        /// <summary>
        /// Registry of live child domains keyed by the domain name or thread name passed to the run
        /// methods. Entries are removed only after a successful unload, so a domain that fails to
        /// unload stays listed.
        /// </summary>
        ConcurrentDictionary<string, AppDomainUtilsPluginDomain> pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
        /// <summary>
        /// Held by SampleData for a whole tick, and by runAppDomainPlugin while it unloads a
        /// domain, so a domain is never sampled while it is being unloaded.
        /// </summary>
        readonly object syncObjectSample = new object();
        /// <summary>
        /// Handle for the repeating wait on exit; Close unregisters it so no further sampling
        /// callbacks are queued.
        /// </summary>
        RegisteredWaitHandle rwh;
        /// <summary>
        /// The wait is on this event, but SampleData acts only on timeouts, so a signal produces no
        /// sample.
        /// </summary>
        AutoResetEvent exit;
        /// <summary>
        /// Seconds between reports; compared with TotalSeconds of the time since lastLogEvent.
        /// </summary>
        private int LoggingInterval { get; set; }
        /// <summary>
        /// Seconds between samples; multiplied by 1000 when the wait is registered.
        /// </summary>
        private int SamplingInterval { get; set; }
        /// <summary>
        /// Minimum seconds between two alerts sent by queueThenSendExceptionEmail.
        /// </summary>
        private int FatalLoggingInterval { get; set; }
        /// <summary>
        /// Time of the last report; both SampleData and LogData measure the logging interval from
        /// it.
        /// </summary>
        private DateTime lastLogEvent;
        /// <summary>
        /// Starts at DateTime.MinValue so the first alert is never held back by
        /// FatalLoggingInterval.
        /// </summary>
        private DateTime lastMessageSent { get; set; }
        /// <summary>
        /// This and the next two limits are not used here; runAppDomainInternalThread passes them
        /// into each internal thread domain through SetData.
        /// </summary>
        private int MaxParallelism_PostProcess { get; set; }
        private int MaxParallelism_AuditTrail { get; set; }
        private int MaxParallelism_Reoptimization { get; set; }
        /// <summary>
        /// Number of completed plugin runs after which a domain is recycled; zero turns the check
        /// off.
        /// </summary>
        private int MaxOccurrences { get; set; }
        /// <summary>
        /// Seconds allowed between two runs of a plugin domain before it is recycled; zero turns
        /// the check off.
        /// </summary>
        private int MaxLifeTime_SEC { get; set; }
        /// <summary>
        /// Current threshold section. Null turns off every threshold check in SampleData and
        /// LogData.
        /// </summary>
        private DomainThresholds domainThresholds { get; set; }
        private string SMSnotificationsURL { get; set; }
        private int SMSnotificationsURLtimeout { get; set; }
        /// <summary>
        /// Profile table of each instance serialized to JSON, keyed by instance, filled by
        /// LoadProfiles and handed to internal thread domains.
        /// </summary>
        public ConcurrentDictionary<string, string> ProfileSettings = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Serialized into every internal thread domain before it runs and replaced by whatever
        /// that domain leaves behind, so changes made in one run reach the next.
        /// </summary>
        public PushNoficationsCerts _pushNoficationsCerts = new PushNoficationsCerts();
        private static readonly notLog4Net _log = new notLog4Net(typeof(AppDomainUtils));
        bool closing = false;

        /// <summary>
        /// Plugin metadata per instance, keyed by instance and then by integer PKID; used to pass
        /// the assembly name and binary hash into plugin domains.
        /// </summary>
        public ConcurrentDictionary<string, PluginsList> instancePlugins = new ConcurrentDictionary<string, PluginsList>();
        private notLog4Net Log
        {
            get
            {
                return _log;
            }
        }
        /// <summary>
        /// Sets up monitoring, the sampling timer and the threshold watcher from the settings. The
        /// interval check runs before the wait is registered, so invalid settings throw without
        /// leaving a timer behind.
        /// </summary>
        public AppDomainUtils(XStreamAppConfigSettings settings)
        {
            // Per-domain processor time and survived memory are only readable after monitoring is
            // switched on, and once on it cannot be switched off for the process.
            // Mono does not implement domain monitoring; its samples then read zero.
            try
            {
                System.AppDomain.MonitoringIsEnabled = true;
            }
            catch (NotImplementedException) { }

            // The sampling interval must be strictly shorter: 30 and 60 seconds pass, 60 and 60
            // throw, because a report needs at least one sample taken since the last one.
            if ((settings.AppDomainsSamplingInterval) >= (settings.AppDomainsLoggingInterval))
            {
                throw new ArgumentOutOfRangeException("AppDomainUtils - the sampling interval must be less than the logging interval");
            }

            exit = new AutoResetEvent(false);
            if (rwh == null)
            {
                // The timeout is given in milliseconds, so a 30-second interval becomes 30,000 ms;
                // passing false for executeOnlyOnce makes SampleData fire again after each timeout
                // until Close unregisters the wait.
                rwh = ThreadPool.RegisterWaitForSingleObject(
                    exit,
                    new WaitOrTimerCallback(SampleData),
                    null,
                    (settings.AppDomainsSamplingInterval) * 1000,
                    false);
            }

            LoggingInterval = settings.AppDomainsLoggingInterval;
            SamplingInterval = settings.AppDomainsSamplingInterval;
            closing = false;
            FatalLoggingInterval = settings.FatalLoggingInterval;
            MaxParallelism_PostProcess = settings.MaxParallelism_PostProcess;
            MaxParallelism_AuditTrail = settings.MaxParallelism_AuditTrail;
            MaxParallelism_Reoptimization = settings.MaxParallelism_Reoptimization;
            MaxOccurrences = settings.AppDomainMaxOccurrences;
            MaxLifeTime_SEC = settings.AppDomainMaxLifetime_SEC;
            // Starting the clock now means the first report comes one full logging interval after
            // construction, not on the first sample.
            lastLogEvent = DateTime.Now;
            lastMessageSent = DateTime.MinValue;

            // Starting thresholds come from the settings; the watcher below replaces them whenever
            // the threshold file is written or deleted.
            domainThresholds = settings.domainThresholds;

            if (fileSystemWatcherThresholds == null)
            {
                // The map is kept in a field so the change handler can reopen the same file each
                // time it fires.
                configFileMap.ExeConfigFilename = settings.thresholdConfig;

                fileSystemWatcherThresholds = new FileSystemWatcher();
                fileSystemWatcherThresholds.Path = Path.GetDirectoryName(settings.thresholdConfig);
                fileSystemWatcherThresholds.Filter = Path.GetFileName(settings.thresholdConfig);

                // Content writes raise Changed; the file name filter lets a delete raise Deleted.
                fileSystemWatcherThresholds.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;

                // Writes and deletions go to the same handler, which checks whether the file still
                // exists to tell them apart.
                fileSystemWatcherThresholds.Changed += FileSystemWatcherThresholds_Changed;
                fileSystemWatcherThresholds.Deleted += FileSystemWatcherThresholds_Changed;

                fileSystemWatcherThresholds.EnableRaisingEvents = true;
            }

            SMSnotificationsURL = settings.SMSnotificationsURL;
            SMSnotificationsURLtimeout = settings.SMSnotificationsURLtimeout;
        }
        FileSystemWatcher fileSystemWatcherThresholds = null;
        ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();

        /// <summary>
        /// Reloads the DomainThresholds section when the watched file changes. If the file is gone,
        /// thresholds become null and every threshold check stops until the file returns. Errors
        /// are swallowed; an error while opening leaves the previous thresholds in place, and a
        /// section of another type sets them to null through the as cast.
        /// </summary>
        private void FileSystemWatcherThresholds_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (File.Exists(e.FullPath))
                {
                    Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
                    domainThresholds = cfg?.GetSection("DomainThresholds") as DomainThresholds;
                }
                else
                {
                    domainThresholds = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The order matters: closing is set first so SampleData, logUsage and the run methods
        /// return early; the wait is unregistered so no new ticks start; LogData(true) forces a
        /// final report whatever the interval; and tries of zero unloads every domain, running or
        /// not.
        /// </summary>
        public void Close()
        {
            closing = true;
            if (rwh != null)
            {
                rwh.Unregister(null);
            }

            LogData(true);
            UnloadAppDomains("Close", 0);
            // The watcher raises no threshold events after close.
            fileSystemWatcherThresholds?.Dispose();
        }

        /// <summary>
        /// With tries of zero every registered domain is unloaded; any other value is logged as an
        /// error and only domains whose IsRunning flag is off are unloaded.
        /// </summary>
        public bool UnloadAppDomains(string fromMethod, int tries)
        {
            if (tries != 0)
            {
                Log.Error($"UnloadAppDomains, from: {fromMethod}, tries: {tries}");
            }

            string domainName = string.Empty;
            // Enumerates a copy so entries can be removed from pluginDomains during the loop.
            Dictionary<string, AppDomainUtilsPluginDomain> clone = new Dictionary<string, AppDomainUtilsPluginDomain>(pluginDomains);

            foreach (KeyValuePair<string, AppDomainUtilsPluginDomain> kv in clone)
            {
                domainName = kv.Key;

                if (!string.IsNullOrWhiteSpace(domainName))
                {
                    // For example, a retry with tries 2 leaves a domain whose IsRunning is true
                    // alone and unloads one that is idle.
                    if ((tries == 0) || (!clone[domainName].IsRunning))
                    {
                        try
                        {
                            System.AppDomain.Unload(kv.Value.Domain);
                            // The entry is dropped only after Unload returns, so a domain that
                            // fails to unload stays registered and a later call can try again.
                            pluginDomains.TryRemove(domainName, out AppDomainUtilsPluginDomain cur);
                        }
                        catch (CannotUnloadAppDomainException cuade)
                        {
                            Log.Error($"Failed to unload domain: {domainName}, tries: {tries}", cuade);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"General exception unloading domain: {domainName}, tries: {tries}", ex);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the periodic report from the queued samples. It runs when shuttingDown is true or
        /// the logging interval has passed, groups samples per domain, turns cumulative processor
        /// time into per-interval use through the history list, compares each domain with its
        /// thresholds and collects an HTML alert for any domain over its limits. The finally block
        /// always drains the copied samples, applies the process-wide memory limit, writes the
        /// report and sends the alert.
        /// </summary>
        private void LogData(bool shuttingDown = false)
        {
            List<string> messages = new List<string>();
            System.Text.StringBuilder exceptionMessage = new System.Text.StringBuilder();

            TimeSpan timeSinceLastLog = DateTime.Now.Subtract(lastLogEvent);
            // Works on a copy so samples added by a concurrent tick neither change this report nor
            // get lost; only the copied items are removed at the end.
            List<AppDomainUtilsLogging> appDomainUtilsLoggingClone = new List<AppDomainUtilsLogging>(appDomainUtilsLoggingList);
            Log.Debug($"LogData, shutting down: {shuttingDown}, loggingInterval: {LoggingInterval}, TotalSeconds: {timeSinceLastLog.TotalSeconds} <<<<<<<<<<<<<<<<<<<<<<<<<");

            double totalCPUtime = 0;
            double totalSURVIVEDmemory = 0;
            int totalAppDomainsCount = 0;
            int totalAssemblyCount = 0;
            double processRAM = 0;

            List<string> exceptionSubject = new List<string>();
            AppDomainUtilsLogger adl = new AppDomainUtilsLogger();

            try
            {
                // During shutdown the interval is ignored, so the last samples are always
                // reported.
                if (shuttingDown || timeSinceLastLog.TotalSeconds >= LoggingInterval)
                {
                    lastLogEvent = DateTime.Now;

                    if (appDomainUtilsLoggingClone.Count > 0)
                    {
                        messages.Add($"\r\nLogData - start, samplingInterval: {SamplingInterval} sec, loggingInterval: {LoggingInterval} sec, time since last logging: {Convert.ToUInt64(timeSinceLastLog.TotalSeconds)} sec, number of Events: {appDomainUtilsLoggingClone.Count}, shuttingDown: {shuttingDown}");

                        // Processor time from monitoring is cumulative, so its maximum is the
                        // latest reading; memory is reported both as peak and average over the
                        // interval's samples.
                        var domainUsage = from d in appDomainUtilsLoggingClone
                                   group d by d.DomainName
                                       into grp
                                   select new
                                   {
                                       DomainName = grp.Key,
                                       SurvivedMemoryMax = grp.Max(t => t.SurvivedMemory),
                                       SurvivedMemoryAvg = grp.Average(t => t.SurvivedMemory),
                                       ProcessorTime = grp.Max(t => t.TotalProcessorTime),
                                       AssembliesCount = grp.Max(t => t.AssembliesCount)
                                   };

                        domainUsage = domainUsage.OrderBy(p => p.DomainName);

                        // Length of the longest domain name, used to pad names so the columns in
                        // the text report line up.
                        var domainNameLongest = appDomainUtilsLoggingClone.OrderByDescending(s => s.DomainName.Length).First().DomainName.Length;

                        foreach (var group in domainUsage)
                        {
                            try
                            {
                                double processorTime = group.ProcessorTime;
                                double chgValue = 0;

                                AppDomainUtilsLoggingHistory found = null;
                                try
                                {
                                    // Matching ignores case, so names differing only in case share
                                    // one history entry.
                                    found = appDomainUtilsLoggingHistoryList.Where(o => string.Compare(o.DomainName, group.DomainName, true) == 0).FirstOrDefault();
                                }
                                catch (Exception)
                                {
                                }

                                if (found != null)
                                {
                                    // History holds the previous cumulative processor time, so the
                                    // difference is the time used since the last report. For
                                    // example 12,500 ms now against 10,000 ms before gives 2,500
                                    // ms. A negative difference means the counter restarted, as
                                    // happens when a domain is recreated under the same name; the
                                    // new domain's total is then the interval value.
                                    processorTime = processorTime - found.TotalProcessorTime < 0 ? processorTime : processorTime - found.TotalProcessorTime;
                                    // Change in peak memory since the previous report; for example
                                    // 150 MB now against 120 MB before gives 30 MB, and a drop
                                    // gives a negative value.
                                    chgValue = (group.SurvivedMemoryMax - found.TotalSurvivedMemory);

                                    found.TotalProcessorTime = group.ProcessorTime;
                                    found.TotalSurvivedMemory = group.SurvivedMemoryMax;

                                    // The assembly count is stored in history only the first time
                                    // it is non-zero.
                                    if (found.AssembliesCount == 0)
                                    {
                                        found.AssembliesCount = group.AssembliesCount;
                                    }
                                }
                                else
                                {
                                    // A domain seen for the first time gets a history entry with
                                    // its full cumulative values, so its first report shows the
                                    // total processor time since the domain started.
                                    AppDomainUtilsLoggingHistory appDomainUtilsLoggingHistory = new AppDomainUtilsLoggingHistory();
                                    appDomainUtilsLoggingHistory.DomainName = group.DomainName;
                                    appDomainUtilsLoggingHistory.TotalProcessorTime = group.ProcessorTime;
                                    appDomainUtilsLoggingHistory.TotalSurvivedMemory = group.SurvivedMemoryMax;
                                    if (appDomainUtilsLoggingHistory.AssembliesCount == 0)
                                    {
                                        appDomainUtilsLoggingHistory.AssembliesCount = group.AssembliesCount;
                                    }
                                    appDomainUtilsLoggingHistoryList.Add(appDomainUtilsLoggingHistory);
                                }

                                totalSURVIVEDmemory += group.SurvivedMemoryMax;
                                totalCPUtime += processorTime;
                                totalAssemblyCount += group.AssembliesCount;

                                double domainMemoryMax = Math.Round(group.SurvivedMemoryMax, 2);
                                // Processor use as a percent of wall-clock time since the last
                                // report; 2,500 ms of processor time over 60,000 ms gives 4.17.
                                // Work on several cores can push it past 100.
                                double domainCPUcore = Math.Round((processorTime / timeSinceLastLog.TotalMilliseconds) * 100, 2);

                                // The entry sampled under this name stands for the main domain;
                                // its maxMB is replaced by the whole process working set in MB. If
                                // reading it fails the value stays -1, and processRAM keeps its
                                // last value.
                                if (group.DomainName == "XStream.exe")
                                {
                                    domainMemoryMax = -1;

                                    try
                                    {
                                        domainMemoryMax = (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024.0 / 1024.0);
                                        processRAM = domainMemoryMax;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // Without a matching threshold the limits equal the measured
                                // values, and because the comparison below is strict the domain
                                // never counts as over its limit.
                                double domainCPUcoreMax = domainCPUcore;
                                double domainMemoryMaxMax = domainMemoryMax;

                                if (domainThresholds != null)
                                {
                                    //get domain specific
                                    ThresholdElement threshold = domainThresholds?.Thresholds.FirstOrDefault(x => string.Equals(x.Domain.Trim(), group.DomainName, StringComparison.OrdinalIgnoreCase));

                                    if (threshold != null)
                                    {
                                        domainCPUcoreMax = threshold.Threshold_processorCore_PER;
                                        domainMemoryMaxMax = threshold.Threshold_memorymax_MB;
                                    }
                                    else
                                    {
                                        //get default threshold
                                        threshold = domainThresholds?.Thresholds.FirstOrDefault(x => string.Equals(x.Domain.Trim(), "DEFAULT", StringComparison.OrdinalIgnoreCase));

                                        if (threshold != null)
                                        {
                                            domainCPUcoreMax = threshold.Threshold_processorCore_PER;
                                            domainMemoryMaxMax = threshold.Threshold_memorymax_MB;
                                        }
                                    }
                                }

                                // Each domain adds several fragments to messages; they are joined
                                // with tabs into one log entry at the end.
                                messages.Add("\r\n\tDomain:  " + group.DomainName.PadRight(domainNameLongest));
                                messages.Add("   maxMB: " + domainMemoryMax.ToString("F").Trim().PadLeft(13));
                                messages.Add("   avgMB: " + Math.Round(group.SurvivedMemoryAvg, 2).ToString("F").Trim().PadLeft(13));
                                messages.Add("   chgMB: " + Math.Round(chgValue, 2).ToString("F").Trim().PadLeft(13));
                                messages.Add("   totProcTime(ms): " + ((long)processorTime).ToString().Trim().PadLeft(13));
                                messages.Add("   procCore%: " + domainCPUcore.ToString("F").Trim().PadLeft(13));
                                messages.Add("   asmCnt: " + group.AssembliesCount.ToString().Trim().PadLeft(8));
                                messages.Add("   prcMax: " + domainCPUcoreMax.ToString().Trim().PadLeft(8));
                                messages.Add("   memMax: " + domainMemoryMaxMax.ToString().Trim().PadLeft(8));

                                // Limits must be exceeded, not just reached: a 500 MB limit is
                                // crossed at 512.30 MB but not at 500.00. Each domain over a limit
                                // adds its own HTML table to the alert body.
                                if ((domainMemoryMax > domainMemoryMaxMax) || (domainCPUcore > domainCPUcoreMax))
                                {
                                    // Names of domains over a limit; one name becomes the alert
                                    // subject, two or more give a general subject.
                                    exceptionSubject.Add(group.DomainName.PadRight(domainNameLongest));

                                    exceptionMessage.AppendLine("<table cellpadding=2 cellspacing=2>");
                                    exceptionMessage.AppendLine("<tr><td colspan=2><br><hr></td></tr>");

                                    if (domainMemoryMax > domainMemoryMaxMax)
                                    {
                                        exceptionMessage.AppendLine(string.Format("<tr><th colspan=2 align=left>MAX memory threshold ({0} MB) reached.</th></tr>", domainMemoryMaxMax));
                                    }

                                    if (domainCPUcore > domainCPUcoreMax)
                                    {
                                        exceptionMessage.AppendLine(string.Format("<tr><th colspan=2 align=left>MAX processor threshold ({0} %) reached.</th></tr>", domainCPUcoreMax));
                                    }

                                    exceptionMessage.AppendLine("<tr><th align=right>Date</th><td align=left>" + DateTime.UtcNow.ToString("MM/dd/yyyy hh:mm:ss tt") + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>Domain</th><td align=left>" + group.DomainName.PadRight(domainNameLongest) + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>maxMB</th><td align=left>" + domainMemoryMax.ToString("F").Trim().PadLeft(13) + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>avgMB</th><td align=left>" + Math.Round(group.SurvivedMemoryAvg, 2).ToString("F").Trim().PadLeft(13) + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>chgMB</th><td align=left>" + Math.Round(chgValue, 2).ToString("F").Trim().PadLeft(13) + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>totProcTime(ms)</th><td align=left>" + ((long)processorTime).ToString().Trim().PadLeft(13) + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>procCore%</th><td align=left>" + domainCPUcore.ToString("F").Trim().PadLeft(13) + "</td></tr>");
                                    exceptionMessage.AppendLine("<tr><th align=right>asmCnt</th><td align=left>" + group.AssembliesCount.ToString().Trim().PadLeft(8) + "</td></tr>");

                                    exceptionMessage.AppendLine("</table>");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("LogData - group DomainName: " + group.DomainName + " building messages failed", ex);
                            }
                        }

                        // Counts the grouped domains, so repeated samples of one domain count
                        // once.
                        totalAppDomainsCount = domainUsage.Count();

                        messages.Add(string.Format("\r\n Total # of AppDomains: {0}", totalAppDomainsCount));
                        messages.Add(string.Format("\r\n Total CPU ms: {0}", totalCPUtime));
                        messages.Add(string.Format("\r\n Total Assemblies: {0}", totalAssemblyCount));
                        messages.Add(string.Format("\r\n Total Process RAM: {0}", processRAM));
                    }
                    else
                    {
                        adl.logData("LogData - no items in appDomainUtilsLoggingList");
                    }
                }
                else
                {
                    // Logs whether the interval had passed, which on this path is always false.
                    adl.logData(string.Format("LogData - no logging created, time elapsed was: {0}", (timeSinceLastLog.TotalSeconds >= LoggingInterval)));
                }
            }
            catch (Exception oEx)
            {
                Log.Error("LogData - failed", oEx);
            }
            finally
            {
                // Removes exactly the copied samples by reference, even when building the report
                // failed.
                foreach (AppDomainUtilsLogging appDomainUtilsLogging in appDomainUtilsLoggingClone)
                {
                    try
                    {
                        appDomainUtilsLoggingList.Remove(appDomainUtilsLogging);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to remove item from appDomainUtilsLoggingList.", ex);
                    }
                }

                // A process-wide limit under the name XSTREAM: if the working set read for this
                // report exceeds it, every registered domain is flagged and recreated on its next
                // run. processRAM stays zero when no report was built, so this check only acts on
                // a reporting pass.
                if (domainThresholds != null)
                {
                    //get XStream domain specific
                    ThresholdElement threshold = domainThresholds?.Thresholds.FirstOrDefault(x => string.Equals(x.Domain.Trim(), "XSTREAM", StringComparison.OrdinalIgnoreCase));

                    if (threshold != null)
                    {
                        if (processRAM > threshold.Threshold_memorymax_MB)
                        {
                            foreach (AppDomainUtilsPluginDomain item in pluginDomains.Values)
                            {
                                try
                                {
                                    item.unloadDomain = true;
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                }

                // Writes one log entry only when a report was built; the no-data and not-yet-due
                // cases were logged above.
                if (messages.Count > 0)
                {
                    messages.Add("\r\nLogData - end\r\n\r\n");

                    Tool.SetLogglyCustomVariables("AppDomainUtils", "AppDomainUtils");

                    adl.logData(string.Join("\t", messages.ToArray()));
                }

                // The alert is tagged with the first registered domain that has a non-empty CXTID;
                // if none has one, a new empty domain object is passed and sendExceptionLog looks
                // up the ID itself.
                if (exceptionMessage.Length > 0)
                {
                    AppDomainUtilsPluginDomain pluginDomain = new AppDomainUtilsPluginDomain();

                    foreach (AppDomainUtilsPluginDomain item in pluginDomains.Values)
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(item.CXTID))
                            {
                                pluginDomain = item;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Could not attach a value to AppDomainUtilsPluginDomain object : ", ex);
                        }
                    }

                    string exSubject = "Multi process";

                    if (exceptionSubject.Count == 1)
                    {
                        exSubject = exceptionSubject[0];
                    }

                    // A totals table is added after the per-domain tables, so the alert shows the
                    // same totals as the text report.
                    exceptionMessage.AppendLine("<table cellpadding=2 cellspacing=2>");
                    exceptionMessage.AppendLine("<tr><td colspan=2><hr></td></tr>");
                    exceptionMessage.AppendLine(string.Format("<tr><th align=right>Total # of AppDomains</th><td align=left>{0}</td></tr>", totalAppDomainsCount));
                    exceptionMessage.AppendLine(string.Format("<tr><th align=right>Total CPU ms</th><td align=left>{0}</td></tr>", totalCPUtime));
                    exceptionMessage.AppendLine(string.Format("<tr><th align=right>Total assemblies</th><td align=left>{0}</td></tr>", totalAssemblyCount));
                    exceptionMessage.AppendLine("</table>");
                    // Whether the alert goes out depends on FatalLoggingInterval; a suppressed
                    // alert is dropped, not kept for later.
                    queueThenSendExceptionEmail(exceptionMessage, pluginDomain, exSubject);
                }
            }
        }

        /// <summary>
        /// Fetches the profile of each instance and keeps it as JSON per instance. Every result
        /// table is serialized, and each one overwrites the instance's entry, so with several
        /// tables the last one is kept.
        /// </summary>
        public void LoadProfiles(List<string> instances)
        {
            foreach (string instance in instances)
            {
                CxtbllAccess cxt = new CxtbllAccess(instance);

                using (DataSet ds = cxt.FetchSP("spXS_GetProfile"))
                {
                    foreach (DataTable t in ds.Tables)
                    {
                        //Store the results in the variable
                        string json = Newtonsoft.Json.JsonConvert.SerializeObject(t);

                        if (ProfileSettings.ContainsKey(instance))
                        {
                            ProfileSettings[instance] = json;
                        }
                        else
                        {
                            ProfileSettings.TryAdd(instance, json);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Timer callback that records one sample per registered domain and one for the main
        /// domain, then triggers LogData when the logging interval has passed. It does nothing
        /// after Close or on a signal, and TryEnter with a zero timeout skips the tick while a
        /// previous tick still holds the lock, so a slow tick drops samples instead of queueing
        /// them.
        /// </summary>
        private void SampleData(Object state, bool timeout)
        {
            if (closing)
            {
                return;
            }
            if (!timeout)
            {
                return;
            }

            if (Monitor.TryEnter(syncObjectSample, 0))
            {
                try
                {
                    Log.Debug($"SampleData");

                    // Copies the registry, leaving out null entries, so domains added or removed
                    // during sampling do not affect the loop.
                    var pluginDomainsSnapshot = (from kv in pluginDomains where kv.Value != null select new { name = kv.Key, plugin = kv.Value }).ToDictionary(kv => kv.name, kv => kv.plugin).Values;

                    foreach (AppDomainUtilsPluginDomain plugin in pluginDomainsSnapshot)
                    {
                        if ((plugin != null) && (plugin.Domain != null))
                        {
                            string domainName = plugin.Domain.FriendlyName;

                            try
                            {
                                double memMb = 0;
                                double processorMilliseconds = 0;
                                int assemblyCount = 0;

                                AppDomain childDomain = plugin.Domain;

                                try
                                {
                                    // Processor time comes from domain monitoring, while memory
                                    // and assembly count come from values the child domain stores
                                    // under MemorySize and AssembliesCount. A missing or
                                    // unparseable value reads as zero; memory is divided twice by
                                    // 1024 to turn bytes into MB, so 52,428,800 becomes 50.
                                    processorMilliseconds = childDomain.MonitoringTotalProcessorTime.TotalMilliseconds;

                                    double.TryParse(childDomain.GetData("MemorySize") != null ? childDomain.GetData("MemorySize").ToString() : "0", out memMb);
                                    memMb = (memMb / 1024) / 1024;

                                    int.TryParse(childDomain.GetData("AssembliesCount") != null ? childDomain.GetData("AssembliesCount").ToString() : "0", out assemblyCount);
                                }
                                catch (Exception ex)
                                {
                                    Log.Debug("SampleData, failed to get " + domainName + " domain monitoring information.", ex);
                                }

                                // A sample is queued even when reading failed, carrying zeros for
                                // what could not be read.
                                logUsage(domainName, processorMilliseconds, memMb, assemblyCount);

                                if (domainThresholds != null)
                                {
                                    //get domain specific
                                    ThresholdElement threshold = domainThresholds?.Thresholds.FirstOrDefault(x => string.Equals(x.Domain.Trim(), domainName, StringComparison.OrdinalIgnoreCase));

                                    if (threshold != null)
                                    {
                                        // Here reaching the limit is enough, unlike the strict
                                        // comparison in LogData; the flagged domain keeps running
                                        // until its next run replaces it.
                                        if (memMb >= threshold.Threshold_memorymax_MB)
                                        {
                                            Log.Debug($"Domain: {domainName}, has reached the memory threshold: {threshold.Threshold_memorymax_MB}.");

                                            plugin.unloadDomain = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Debug("SampleData, failed to get " + domainName + " domain information.", ex);
                            }
                        }
                    }

                    double memMBXStream = 0;
                    double processorMillisecondsXStream = 0;
                    int assemblyCountXStream = 0;

                    // The main domain is measured directly: the assembly count from its loaded
                    // assemblies and memory from the survived-memory counter converted to MB.
                    AppDomain xStreamDomain = System.AppDomain.CurrentDomain;

                    try
                    {
                        assemblyCountXStream = xStreamDomain.GetAssemblies().Count();

                        memMBXStream = xStreamDomain.MonitoringSurvivedMemorySize / 1024.0 / 1024.0;
                        processorMillisecondsXStream = xStreamDomain.MonitoringTotalProcessorTime.TotalMilliseconds;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("SampleData, failed to get XStream domain monitoring information.", ex);
                    }

                    // This name is what LogData checks for when it swaps the memory figure for the
                    // process working set.
                    logUsage("XStream.exe", processorMillisecondsXStream, memMBXStream, assemblyCountXStream);
                }
                catch (Exception ex)
                {
                    Log.Info(ex);
                }
                finally
                {
                    // Runs inside the lock, so a report is never built at the same time as another
                    // tick's sampling.
                    TimeSpan timeSinceLastLog = DateTime.Now.Subtract(lastLogEvent);
                    if (timeSinceLastLog.TotalSeconds >= LoggingInterval)
                    {
                        LogData();
                    }

                    Log.Debug("SampleData Exit");

                    Monitor.Exit(syncObjectSample);
                }
            }
        }

        /// <summary>
        /// Queues one sample with a trimmed name, so names that differ only in surrounding spaces
        /// group together in LogData. Nothing is recorded after Close.
        /// </summary>
        private void logUsage(string domainName, double TotalProcessorTime, double SurvivedMemory, int AssembliesCount)
        {
            if (closing)
            {
                return;
            }

            try
            {
                AppDomainUtilsLogging appDomainUtilsLogging = new AppDomainUtilsLogging();
                appDomainUtilsLogging.DomainName = domainName.Trim();
                appDomainUtilsLogging.TotalProcessorTime = TotalProcessorTime;
                appDomainUtilsLogging.SurvivedMemory = SurvivedMemory;
                appDomainUtilsLogging.AssembliesCount = AssembliesCount;

                appDomainUtilsLoggingList.Add(appDomainUtilsLogging);
            }
            catch (Exception ex)
            {
                Log.Error("logUsage, domainName: " + domainName + " failed", ex);
            }
        }

        /// <summary>
        /// Runs one plugin export in its own domain. It reuses the registered domain for the name
        /// unless it is flagged or a version check finds a newer assembly, in which case the domain
        /// is unloaded and recreated. Inputs go through SetData, a ReferenceLoader created inside
        /// the domain runs the plugin, and afterwards the domain may be recycled by run count or
        /// time between runs. Every failure is caught and logged, so the caller sees no exception.
        /// </summary>
        public void runAppDomainPlugin(Object parameters)
        {
            if (closing)
            {
                return;
            }

            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException("runAppDomainPlugin - parameters is null");
                }

                // Expected array layout: 0 plugin type, 1 data row, 2 instance, 5 domain name, 6
                // connection string, 7 CXTID, 8 service databases, 9 hosted flag; slots 3 and 4
                // are not read here. A wrong type in any slot throws and ends up in the outer
                // catch.
                object[] p = (object[])parameters;

                PLUGINTYPE pluginType = (PLUGINTYPE)p[0];
                DataRow row = (DataRow)p[1];
                string instance = (string)p[2];
                string domainName = (string)p[5];
                string connectionString = (string)p[6];
                string cxtID = (string)p[7];
                string serviceDBs = (string)p[8];
                bool isHosted = (bool)p[9];

                if (row == null)
                {
                    throw new ArgumentNullException("runAppDomainPlugin - row is null, instance: " + instance + ", domainName: " + domainName + ", cxtID: " + cxtID + ", serviceDBs: " + serviceDBs);
                }

                // The row must have PluginExportType, ConfigXML and PluginExportPKID columns; a
                // missing column throws before any domain is touched.
                string pluginId = row["PluginExportType"].ToString();
                string configXml = row["ConfigXML"].ToString();
                string pluginPKID = row["PluginExportPKID"].ToString();

                string envInformation = Assembly.GetExecutingAssembly().CodeBase;

                // The child shares the host's base directory and configuration file, and
                // MultiDomain loading lets domains share loaded assembly code.
                AppDomainSetup ads = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    PrivateBinPath = envInformation,
                    LoaderOptimization = LoaderOptimization.MultiDomain,
                    ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
                };

                Log.Debug("runAppDomainPlugin, domainName: " + domainName + ", instance: " + instance);

                if (pluginDomains == null)
                {
                    pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
                }

                AppDomain childDomain = null;
                Evidence evidence = new Evidence(AppDomain.CurrentDomain.Evidence);

                if (pluginDomains.ContainsKey(domainName))
                {
                    AppDomainUtilsPluginDomain plugin = pluginDomains[domainName];

                    // The version check is skipped when the domain is already flagged or the row
                    // has no PKID; a failing check throws out of this method and no plugin runs.
                    if (!plugin.unloadDomain && (!string.IsNullOrWhiteSpace(pluginPKID)))
                    {
                        plugin.unloadDomain = CheckCurrentPluginVersion(plugin.Domain, connectionString, instance, pluginPKID, cxtID, serviceDBs);
                    }

                    if (!plugin.unloadDomain)
                    {
                        childDomain = plugin.Domain;

                        if (childDomain == null)
                        {
                            throw new ArgumentNullException("runAppDomainPlugin, failed to retrieve childDomain for domainName: " + domainName);
                        }
                    }
                    else
                    {
                        this.Log.Info("runAppDomainPlugin, threshold reached unloading - instance: " + instance + ", domainName: " + domainName);

                        try
                        {
                            // If unloading fails the old entry stays registered and childDomain
                            // stays null, so the null check below aborts this run. The sampling
                            // lock keeps SampleData out of the domain while it unloads (Mono
                            // aborts the process when a call into an unloading domain is running).
                            lock (syncObjectSample)
                            {
                                System.AppDomain.Unload(plugin.Domain);
                                pluginDomains.TryRemove(domainName, out AppDomainUtilsPluginDomain tmpPlugin);
                            }
                            // The new domain is created outside the sampling lock; a creation
                            // failure leaves childDomain null and the name unregistered.
                            childDomain = System.AppDomain.CreateDomain(domainName, evidence, ads);

                            AppDomainUtilsPluginDomain pluginDomain = new AppDomainUtilsPluginDomain();
                            pluginDomain.Domain = childDomain;

                            if (pluginDomains == null)
                            {
                                pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
                            }

                            pluginDomains.TryAdd(domainName, pluginDomain);
                        }
                        catch (CannotUnloadAppDomainException cuade)
                        {
                            Log.Error("Failed to unload domain: " + domainName, cuade);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to add domainName: " + domainName + " to pluginDomains", ex);
                        }
                    }
                }
                else
                {
                    AppDomainUtilsPluginDomain plugin = new AppDomainUtilsPluginDomain();
                    try
                    {
                        childDomain = System.AppDomain.CreateDomain(domainName, evidence, ads);

                        plugin.Domain = childDomain;

                        if (pluginDomains == null)
                        {
                            pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
                        }

                        pluginDomains.TryAdd(domainName, plugin);
                    }
                    catch (Exception ex)
                    {
                        // Nothing is registered for a domain that was not created, so the next run
                        // creates it again.
                        Log.Error("Failed to create domainName: " + domainName, ex);
                    }
                }

                if (childDomain == null)
                {
                    throw new ArgumentNullException("runAppDomainPlugin, childDomain was not created for domainName: " + domainName);
                }

                // Copies the single row into a table with the same columns so it can be serialized
                // to JSON, since the DataRow itself cannot cross into the child domain.
                DataTable dt = row.Table.Clone();
                dt.Rows.Clear();
                dt.ImportRow(row);

                //Convert the DataTable to json
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(dt);

                // Keys read by code running inside the child domain; changing a key name here
                // breaks that code.
                childDomain.SetData("jsonRow", json);
                childDomain.SetData("configXml", configXml);
                childDomain.SetData("connectionString", connectionString);
                childDomain.SetData("instance", instance);
                childDomain.SetData("pluginId", pluginId);
                childDomain.SetData("domainName", domainName);
                childDomain.SetData("pluginPKID", pluginPKID);
                childDomain.SetData("syradexID", cxtID);
                childDomain.SetData("serviceDBs", serviceDBs);
                childDomain.SetData("isHosted", isHosted);

                if (instancePlugins.ContainsKey(instance))
                {
                    PluginsList plugins = instancePlugins[instance];

                    // A PKID that does not parse becomes 0, so the assembly name is set only if
                    // the cache has an entry under 0.
                    Int32.TryParse(pluginPKID, out int pkid);

                    if (plugins.Plugins.ContainsKey(pkid))
                    {
                        Plugin plugin = instancePlugins[instance].Plugins[pkid];

                        childDomain.SetData("instancePluginAssemblyName", plugin.AssemblyName);
                    }
                }

                // Creates the loader inside the child domain; Unwrap gives a proxy, so runPlugin
                // executes in the child and its resources stay there.
                ObjectHandle handle = Activator.CreateInstance(childDomain, typeof(ReferenceLoader).Assembly.FullName, typeof(ReferenceLoader).FullName, false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, CultureInfo.CurrentCulture, new object[] { });

                if (pluginDomains.ContainsKey(domainName))
                {
                    // While the flag is on, UnloadAppDomains with a non-zero tries leaves this
                    // domain alone.
                    pluginDomains[domainName].IsRunning = true;
                }

                using (ReferenceLoader refLoader = (ReferenceLoader)handle.Unwrap())
                {
                    refLoader.runPlugin(pluginType);
                }

                if (pluginDomains.ContainsKey(domainName))
                {
                    pluginDomains[domainName].IsRunning = false;

                    // Recycling runs only after a run that finished normally, and only when at
                    // least one of the two limits is set.
                    if ((MaxOccurrences > 0) || (MaxLifeTime_SEC > 0))
                    {
                        try
                        {
                            AppDomainUtilsPluginDomain plugin = pluginDomains[domainName];
                            // LastRun is updated after every run that does not recycle, so this
                            // measures the gap since the previous run; on the first run LastRun is
                            // MinValue and the gap is zero.
                            TimeSpan ts = DateTime.Now.Subtract(plugin.LastRun == DateTime.MinValue ? DateTime.Now : plugin.LastRun);

                            // For example with MaxLifeTime_SEC 3600, a plugin last run 4,000
                            // seconds ago has its domain unloaded now and created fresh on its
                            // next run; otherwise the run count goes up by one.
                            if (((MaxOccurrences > 0) && (plugin.Ocurrences >= MaxOccurrences))
                                ||
                                ((MaxLifeTime_SEC > 0) && (ts.TotalSeconds >= MaxLifeTime_SEC))
                            )
                            {
                                try
                                {
                                    System.AppDomain.Unload(plugin.Domain);

                                    // During Close the entry is left registered for the final
                                    // unload pass.
                                    if (!closing)
                                    {
                                        pluginDomains.TryRemove(domainName, out AppDomainUtilsPluginDomain tmpPlugin);
                                    }

                                    Log.Debug(string.Format("Unloaded AppDomain: {0}, MaxOcurrences: {1}, plugin.Occurrences: {2}, MaxLifeTime_SEC: {3}, ts.Seconds: {4}", domainName, MaxOccurrences, plugin.Ocurrences, MaxLifeTime_SEC, ts.Seconds));
                                }
                                catch (CannotUnloadAppDomainException cuade)
                                {
                                    Log.Warn("Failed to unload AppDomain: " + domainName, cuade);
                                }
                            }
                            else
                            {
                                pluginDomains[domainName].Ocurrences = ((pluginDomains[domainName].Ocurrences) + 1);
                                pluginDomains[domainName].LastRun = DateTime.Now;
                            }
                        }
                        catch (Exception ex) { Log.Warn("MaxOccurrence/MaxLifetime unload code failed.", ex); }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Returns whether the plugin loaded in childDomain should be reloaded. It stores the
        /// connection details in the domain, refreshes the instance's plugin cache under a lock,
        /// passes the cached assembly name and SHA-256 hash into the domain, and has a
        /// ReferenceLoader there compare them. The answer is read from the reloadplugin value the
        /// child leaves behind; if that value is missing, the cast throws and the exception reaches
        /// the caller.
        /// </summary>
        private bool CheckCurrentPluginVersion(AppDomain childDomain, string connectionString, string instance, string pluginPKID, string cxtID, string serviceDBs)
        {
            bool reloadPlugin = false;

            try
            {
                childDomain.SetData("connectionstring", connectionString);
                childDomain.SetData("instance", instance);
                childDomain.SetData("pluginPKID", pluginPKID);
                childDomain.SetData("syradexID", cxtID);
                childDomain.SetData("serviceDBs", serviceDBs);

                PluginUpdateProvider pluginUpdate = new PluginUpdateProvider();
                // One thread at a time takes the update entries and refreshes the list, so a check
                // made meanwhile waits for the refreshed list instead of comparing the old one.
                lock (instancePlugins)
                {
                    // The provider collects the PKIDs of plugins that changed for this instance;
                    // only those are fetched again.
                    pluginUpdate.Process(new object[] { instance });

                    if (pluginUpdate.pkids.Count != 0)
                    {
                        UpdateInstancePlugins(instance, pluginUpdate.pkids);
                    }
                }

                if (instancePlugins.ContainsKey(instance))
                {
                    PluginsList plugins = instancePlugins[instance];

                    Int32.TryParse(pluginPKID, out int pkid);

                    if (plugins.Plugins.ContainsKey(pkid))
                    {
                        Plugin plugin = instancePlugins[instance].Plugins[pkid];

                        childDomain.SetData("instancePluginAssemblyName", plugin.AssemblyName);
                        childDomain.SetData("instancePluginAssemblyBinaryHash", plugin.AssemblyBinaryHash);
                    }
                }

                ObjectHandle handle = Activator.CreateInstance(childDomain, typeof(ReferenceLoader).Assembly.FullName, typeof(ReferenceLoader).FullName, false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, CultureInfo.CurrentCulture, new object[] { });

                using (ReferenceLoader refLoader = (ReferenceLoader)handle.Unwrap())
                {
                    refLoader.checkPlugin();
                }

                reloadPlugin = (bool)childDomain.GetData("reloadplugin");
            }
            catch (Exception)
            {
                throw;
            }

            return reloadPlugin;
        }

        /// <summary>
        /// Runs an internal worker thread in a domain keyed by thread name, reusing it unless it is
        /// flagged, in which case it is unloaded and recreated. Unlike plugin runs there is no
        /// version check and no recycling by run count or time. Inputs, limits, push certificates
        /// and the instance profile are passed with SetData, and certificates the run leaves in the
        /// domain are read back afterwards.
        /// </summary>
        public void runAppDomainInternalThread(Object parameters)
        {
            if (closing)
            {
                return;
            }

            try
            {
                if (parameters == null)
                {
                    throw new ArgumentNullException("runAppDomainInternalThread - parameters is null");
                }

                string envInformation = Assembly.GetExecutingAssembly().CodeBase;

                AppDomainSetup ads = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    PrivateBinPath = envInformation,
                    LoaderOptimization = LoaderOptimization.MultiDomain,
                    ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
                };

                // Expected layout: 0 instance, 1 thread name, 2 internal provider, 3 connection
                // string, 4 CXTID, 5 service databases, 6 hosted flag. A null in any of the first
                // six slots throws on ToString and is caught below.
                object[] p = (object[])parameters;

                string instance = p[0].ToString();
                string threadName = p[1].ToString();
                string internalProvider = p[2].ToString();
                string connectionString = p[3].ToString();
                string cxtID = p[4].ToString();
                string serviceDBs = p[5].ToString();
                bool isHosted = (bool)p[6];

                Log.Debug($"runAppDomainInternalThread, threadName: {threadName}, internalProvider: {internalProvider}, instance: {instance}, cxtID: {cxtID}, serviceDBs: {serviceDBs}, isHosted: {isHosted}");

                AppDomain childDomain = null;
                Evidence evidence = new Evidence(AppDomain.CurrentDomain.Evidence);

                if (pluginDomains == null)
                {
                    pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
                }

                if (pluginDomains.ContainsKey(threadName))
                {
                    AppDomainUtilsPluginDomain plugin = pluginDomains[threadName];

                    if (!plugin.unloadDomain)
                    {
                        childDomain = plugin.Domain;

                        if (childDomain == null)
                        {
                            throw new ArgumentNullException("runAppDomainPlugin, failed to retrieve childDomain for threadName: " + threadName);
                        }
                    }
                    else
                    {
                        this.Log.Debug("runAppDomainInternalThread, threshold reached unloading - instance: " + instance + ", threadName: " + threadName);

                        try
                        {
                            // Unlike the plugin path, this unload is not done under the sampling
                            // lock.
                            System.AppDomain.Unload(plugin.Domain);
                            pluginDomains.TryRemove(threadName, out AppDomainUtilsPluginDomain tmpPlugin);

                            childDomain = System.AppDomain.CreateDomain(threadName, evidence, ads);
                            AppDomainUtilsPluginDomain pluginDomain = new AppDomainUtilsPluginDomain();
                            pluginDomain.Domain = childDomain;

                            if (pluginDomains == null)
                            {
                                pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
                            }

                            pluginDomains.TryAdd(threadName, pluginDomain);
                        }
                        catch (CannotUnloadAppDomainException cuade)
                        {
                            Log.Error("Failed to unload thread: " + threadName, cuade);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to set threadName: " + threadName + " to pluginDomains", ex);
                        }
                    }
                }
                else
                {
                    AppDomainUtilsPluginDomain plugin = new AppDomainUtilsPluginDomain();
                    try
                    {
                        childDomain = System.AppDomain.CreateDomain(threadName, evidence, ads);
                        plugin.Domain = childDomain;

                        if (pluginDomains == null)
                        {
                            pluginDomains = new ConcurrentDictionary<string, AppDomainUtilsPluginDomain>();
                        }

                        pluginDomains.TryAdd(threadName, plugin);
                    }
                    catch (Exception ex)
                    {
                        // Nothing is registered for a domain that was not created, so the next run
                        // creates it again.
                        Log.Error("Failed to create threadname: " + threadName, ex);
                    }
                }

                if (childDomain == null)
                {
                    throw new ArgumentNullException("runAppDomainInternalThread, failed to create childDomain for threadName: " + threadName);
                }

                // The whole parameter array is serialized and stored as jsonRow, so the child
                // receives every argument in one value.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(parameters);

                childDomain.SetData("jsonRow", json);
                childDomain.SetData("instance", instance);
                childDomain.SetData("threadName", threadName);
                childDomain.SetData("internalProvider", internalProvider);
                childDomain.SetData("connectionString", connectionString);
                childDomain.SetData("syradexID", cxtID);
                childDomain.SetData("serviceDBs", serviceDBs);
                childDomain.SetData("isHosted", isHosted);
                childDomain.SetData("MaxParallelism_PostProcess", MaxParallelism_PostProcess);
                childDomain.SetData("MaxParallelism_AuditTrail", MaxParallelism_AuditTrail);
                childDomain.SetData("MaxParallelism_ReOptimization", MaxParallelism_Reoptimization);
                childDomain.SetData("SMSnotificationsURL", SMSnotificationsURL);
                childDomain.SetData("SMSnotificationsURLtimeout", SMSnotificationsURLtimeout);

                // Each run gets the current certificate set as JSON; a later run sees the set the
                // previous run returned.
                string jsonCerts = Newtonsoft.Json.JsonConvert.SerializeObject(_pushNoficationsCerts);
                childDomain.SetData("PushNoficationsCerts", jsonCerts);

                // The profile is passed only after LoadProfiles has loaded this instance.
                if (ProfileSettings.ContainsKey(instance))
                {
                    childDomain.SetData("ProfileSettings", ProfileSettings[instance]);
                }

                ObjectHandle handle = Activator.CreateInstance(childDomain, typeof(ReferenceLoader).Assembly.FullName, typeof(ReferenceLoader).FullName, false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, CultureInfo.CurrentCulture, new object[] { });

                if (pluginDomains.ContainsKey(threadName))
                {
                    pluginDomains[threadName].IsRunning = true;
                }

                using (ReferenceLoader refLoader = (ReferenceLoader)handle.Unwrap())
                {
                    refLoader.runThread();
                }

                if (pluginDomains.ContainsKey(threadName))
                {
                    // The flag is cleared only when runThread returns normally.
                    pluginDomains[threadName].IsRunning = false;
                }

                //just in case the task env added anything
                if (childDomain.GetData("PushNoficationsCerts") != null)
                {
                    try
                    {
                        string json_pnc = childDomain.GetData("PushNoficationsCerts").ToString();
                        // A value that does not deserialize is ignored and the previous
                        // certificates are kept.
                        _pushNoficationsCerts = Newtonsoft.Json.JsonConvert.DeserializeObject<PushNoficationsCerts>(json_pnc);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Sends the alert only if more than FatalLoggingInterval seconds have passed since
        /// lastMessageSent, which is set when an alert is sent; the local builder cleared on
        /// success is discarded either way.
        /// </summary>
        public void queueThenSendExceptionEmail(StringBuilder sbMessage, AppDomainUtilsPluginDomain plugin, string domainName)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(sbMessage.ToString());

            TimeSpan ts = DateTime.Now.Subtract(lastMessageSent);

            // The gap must be strictly longer than the interval; with an interval of 600 seconds,
            // an alert 300 seconds after the previous one is not sent.
            if (ts.TotalSeconds > FatalLoggingInterval)
            {
                if (sendExceptionLog(plugin, sb.ToString(), "X Stream service message", domainName, null))
                {
                    lastMessageSent = DateTime.Now;
                    sb.Clear();
                }
            }
        }

        /// <summary>
        /// Zips the files of the two named rolling file appenders into a byte array held in memory.
        /// An appender that is not found is left out, so the archive may be empty; any failure is
        /// logged and null is returned.
        /// </summary>
        private byte[] getXStreamLogs()
        {
            byte[] result = null;

            try
            {
                string logFileXstream = GetLogFileName("XStreamAppender");
                string logFileAppDomain = GetLogFileName("AppDomainUtilsAppender");

                using (var outputMemStream = new MemoryStream())
                {
                    using (Ionic.Zip.ZipFile zipFile = new Ionic.Zip.ZipFile())
                    {
                        // Both files are placed at the root of the archive under their own file
                        // names.
                        if (!string.IsNullOrWhiteSpace(logFileXstream)) { zipFile.AddFile(logFileXstream, @"\"); }
                        if (!string.IsNullOrWhiteSpace(logFileAppDomain)) { zipFile.AddFile(logFileAppDomain, @"\"); }

                        zipFile.Save(outputMemStream);
                        result = outputMemStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("getXStreamLogs failed.", ex);
            }

            return result;
        }

        private string GetLogFileName(string name)
        {
            string result = string.Empty;

            try
            {
                // Takes the first rolling file appender with exactly this name and returns its
                // current file path, or an empty string when there is none.
                RollingFileAppender rollingFileAppender = log4net.LogManager.GetRepository().GetAppenders().OfType<RollingFileAppender>().FirstOrDefault(fa => fa.Name == name);
                result = rollingFileAppender != null ? rollingFileAppender.File : string.Empty;
            }
            catch (Exception ex)
            {
                Log.Error("GetLogFileName, name: " + name + " - failed.", ex);
            }

            return result;
        }

        /// <summary>
        /// Builds a structured error record and writes it as JSON at Fatal level, returning true
        /// once it is written and false if anything throws. Fields not supplied keep the value NONE
        /// so the record always has every field.
        /// </summary>
        public bool sendExceptionLog(AppDomainUtilsPluginDomain domain, string message, string subject, string threadName = "", Exception ex = null, string connectionString = "", string instance = "")
        {
            bool result = false;

            try
            {
                // A missing CXTID is looked up once, from the cached table when the instance is
                // known there, otherwise from the connection string, and stored on the domain
                // object so later calls reuse it.
                if (string.IsNullOrWhiteSpace(domain.CXTID))
                {
                    if (!string.IsNullOrWhiteSpace(instance) && (CxtbllAccess.cxtids != null) && (CxtbllAccess.cxtids.ContainsKey(instance)))
                    {
                        domain.CXTID = CxtbllAccess.cxtids[instance];
                    }
                    else
                    {
                        domain.CXTID = Tool.getCXTIDLoggly(connectionString, instance);
                    }
                }

                ExceptionMessage xsEx = new ExceptionMessage
                {
                    CXTID = domain.CXTID,
                    Subject = subject,
                    Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    ThreadName = threadName,
                    OSVersion = Environment.OSVersion.ToString(),
                    UserDomainName = Environment.UserDomainName,
                    Error = "NONE",
                    StackTrace = "NONE",
                    InnerException = "NONE"
                };

                try
                {
                    // Only the whole-hour part of the offset is kept, so an offset of +5:30 is
                    // recorded as 5.
                    TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                    xsEx.OffsetHours = offset.Hours;
                }
                catch (Exception) { }

                if (!string.IsNullOrWhiteSpace(message))
                {
                    xsEx.Message = message;
                }

                // Only the message of the first inner exception is kept, not deeper ones.
                if (ex != null)
                {
                    if (!string.IsNullOrWhiteSpace(ex.Message))
                    {
                        xsEx.Error = ex.Message;
                    }

                    if (ex.InnerException != null)
                    {
                        xsEx.InnerException = ex.InnerException.Message;
                    }

                    if (!string.IsNullOrWhiteSpace(ex.StackTrace))
                    {
                        xsEx.StackTrace = ex.StackTrace;
                    }
                }

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(xsEx);

                this.Log.Fatal(json);

                result = true;
            }
            catch (Exception exJS)
            {
                Log.Error(exJS);
            }

            return result;
        }
        /// <summary>
        /// Rebuilds the plugin cache of each listed instance from spXS_GetPlugins with assemblies
        /// included. Rows are keyed by PKID, with a null PKID read as 0; when two rows share a key
        /// the first one is kept. Only a SHA-256 hash of each assembly is stored, not the binary.
        /// On startup the update provider is also run once for each instance.
        /// </summary>
        public void LoadInstancePlugins(List<string> instances, bool fromStartup)
        {
            foreach (string instance in instances)
            {
                PluginsList plugins = new PluginsList();

                CxtbllAccess cxt = new CxtbllAccess(instance);

                string procName = "spXS_GetPlugins";
                List<Parameter> list = new List<Parameter>();
                list.Add(new Parameter("IncludeAssembly", SqlDbType.Bit, 1));

                using (DataSet ds = cxt.FetchSP(procName, list))
                {
                    foreach (DataTable t in ds.Tables)
                    {
                        foreach (DataRow row in t.Rows)
                        {
                            Plugin plugin = new Plugin();

                            int pkid = row["PKID"] is DBNull ? 0 : (int)row["PKID"];

                            plugin.PluginID = row["PluginID"] is DBNull ? "" : (string)row["PluginID"];
                            plugin.AssemblyName = row["AssemblyName"] is DBNull ? "" : (string)row["AssemblyName"];

                            byte[] bsAB = row["AssemblyBinary"] is DBNull ? null : (byte[])row["AssemblyBinary"];

                            if (bsAB != null)
                            {
                                plugin.AssemblyBinaryHash = getHash256(bsAB);
                            }

                            plugins.Plugins.TryAdd(pkid, plugin);
                        }
                    }
                }

                if (instancePlugins.ContainsKey(instance))
                {
                    PluginsList current = instancePlugins[instance];
                    // Replaces the whole list; if another thread swapped it since it was read,
                    // TryUpdate fails and the other thread's list is kept.
                    instancePlugins.TryUpdate(instance, plugins, current);
                }
                else
                {
                    instancePlugins.TryAdd(instance, plugins);
                }

                if (fromStartup)
                {
                    PluginUpdateProvider pluginUpdate = new PluginUpdateProvider();
                    pluginUpdate.Process(new object[] { instance });
                }
            }
        }

        /// <summary>
        /// Refreshes cached entries for the given PKIDs of one instance. An empty cache first loads
        /// every known instance, and a missing instance is loaded on its own; each PKID is then
        /// fetched again and its entry replaced or added. A PKID that returns no rows leaves its
        /// entry as it was.
        /// </summary>
        public void UpdateInstancePlugins(string instance, List<decimal> pkids)
        {
            if (instancePlugins.Count == 0)
            {
                LoadInstancePlugins(CxtbllAccess.SQLServerInstances, false);
            }
            else if (!instancePlugins.ContainsKey(instance))
            {
                List<string> instances = new List<string> { instance };
                LoadInstancePlugins(instances, false);
            }

            if (instancePlugins.ContainsKey(instance))
            {
                PluginsList curPlugins = instancePlugins[instance];

                CxtbllAccess cxt = new CxtbllAccess(instance);

                foreach (decimal pkid in pkids)
                {
                    // Truncates toward zero and throws OverflowException for values outside the
                    // int range, which ends the whole update.
                    int pkidInt = decimal.ToInt32(pkid);

                    string procName = "spXS_GetPlugin";
                    List<Parameter> list = new List<Parameter>();
                    list.Add(new Parameter("PKID", SqlDbType.Int, pkidInt));
                    list.Add(new Parameter("IncludeAssembly", SqlDbType.Bit, 1));

                    using (DataSet ds = cxt.FetchSP(procName, list))
                    {
                        foreach (DataTable t in ds.Tables)
                        {
                            foreach (DataRow row in t.Rows)
                            {
                                Plugin plugin = new Plugin();

                                plugin.PluginID = row["PluginID"] is DBNull ? "" : (string)row["PluginID"];
                                plugin.AssemblyName = row["AssemblyName"] is DBNull ? "" : (string)row["AssemblyName"];

                                byte[] bsAB = row["AssemblyBinary"] is DBNull ? null : (byte[])row["AssemblyBinary"];

                                if (bsAB != null)
                                {
                                    plugin.AssemblyBinaryHash = getHash256(bsAB);
                                }

                                if (curPlugins.Plugins.ContainsKey(pkidInt))
                                {
                                    Plugin curPlugin = curPlugins.Plugins[pkidInt];
                                    // The replacement happens only if no other thread changed the
                                    // entry since it was read.
                                    curPlugins.Plugins.TryUpdate(pkidInt, plugin, curPlugin);
                                }
                                else
                                {
                                    curPlugins.Plugins.TryAdd(pkidInt, plugin);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the bytes as 0x followed by 64 upper-case hex digits, or an empty
        /// string for null, so hashes can be compared as plain strings inside the child domain.
        /// </summary>
        private string getHash256(byte[] bs)
        {
            string result = string.Empty;

            if (bs != null)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    bs = sha.ComputeHash(bs);
                }
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                foreach (Byte b in bs)
                {
                    builder.Append(b.ToString("x2").ToUpper());
                }

                result = "0x" + builder.ToString();
            }

            return result;
        }
    }
}
