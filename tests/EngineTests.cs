/*
 * Runs plugins the way the engine does. TestPlugins.Build compiles a plugin file, ImportPlugin
 * stores it in tblXSPlugins, and schedule or config rows point at the stored PKID. An
 * AppDomainUtils loaded for the instance then runs them in named AppDomains through
 * runAppDomainPlugin. Plugins append lines to the OutFile named in their appSettings. Tests check
 * those lines, comparing their last word to tell domains apart, and check the schedule and queue
 * rows each run updates. Test parallelization is off for the whole assembly, so these tests, which
 * share database rows and set the static CxtbllAccess.Instance, run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// Plugins stored in the database and run in their own AppDomains, as the engine runs them.
    /// </summary>
    public class EngineTests
    {
        private const string Instance = DatabaseTests.Instance;

        /// <summary>
        /// Returns a new directory under the system temp path with a GUID in its name, so runs
        /// never share files.
        /// </summary>
        internal static string NewDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "xstream-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static CxtbllAccess Db()
        {
            return new CxtbllAccess(Instance);
        }

        /// <summary>Runs the SQL with the values as its parameters @p0, @p1, ...</summary>
        internal static DataSet Sql(string sql, params object[] values)
        {
            // The values bind in order as @p0, @p1, and so on. A null becomes DBNull.Value because
            // ADO.NET does not send a parameter whose Value is null as SQL NULL. For example,
            // Sql("... @p0, @p1", 5, null) binds @p0 = 5 and @p1 = NULL.
            return Db().FetchNonSP(sql, values.Select((v, i) => new SqlParameter("@p" + i, v ?? DBNull.Value)).ToList());
        }

        internal static object Scalar(string sql, params object[] values)
        {
            // Returns the first column of the first row of the first table, and throws if the
            // query returns no row.
            return Sql(sql, values).Tables[0].Rows[0][0];
        }

        /// <summary>Imports the plugin file as the engine start does and returns its PKID.</summary>
        internal static int ImportPlugin(string file, string pluginId)
        {
            // The static instance must be set before the import runs.
            CxtbllAccess.Instance = Instance;
            PluginHostProvider.ImportPluginsFromFileToDB(new[] { file }, Instance, CxtbllAccess.getConnectionString(Instance), Instance, Instance);
            // max(PKID) picks the newest row for this plugin id, because one built file registers
            // several plugin ids.
            return Convert.ToInt32(Scalar("SELECT max(PKID) FROM tblXSPlugins WHERE PluginID = @p0", pluginId));
        }

        internal static AppDomainUtils NewAppDomainUtils(string dir, int maxOccurrences = 0, int maxLifetime = 0)
        {
            // The thresholds file lives in the test directory. The two limits are 0 unless the
            // recycle test passes its own.
            var settings = new XStreamAppConfigSettings { thresholdConfig = Path.Combine(dir, "XStream.thresholds.config"), AppDomainMaxOccurrences = maxOccurrences, AppDomainMaxLifetime_SEC = maxLifetime };
            var au = new AppDomainUtils(settings);
            au.LoadInstancePlugins(new List<string> { Instance }, false);
            return au;
        }

        internal static int AddSchedule(string pluginId, int pkid, string configXml, int exportType = 12)
        {
            // The schedule id is below 1000000, its ConfigType is "CT" plus that id, and NextRun
            // starts one minute in the past so the schedule is due at once.
            int scheduleId = Math.Abs(Guid.NewGuid().GetHashCode() % 1000000);
            Sql("INSERT INTO tblRecurringExports (ScheduleID, ExportType, ConfigType, ConfigXML, PluginExportType, PluginExportPKID, NextRun) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, localtimestamp - interval '1 minute')",
                scheduleId, exportType, "CT" + scheduleId, configXml, pluginId, pkid);
            return scheduleId;
        }

        internal static void RunBatch(AppDomainUtils au, int scheduleId, string domainName)
        {
            // Moves NextRun back into the past, so the schedule is pending again even after an
            // earlier run advanced it.
            Sql("UPDATE tblRecurringExports SET NextRun = localtimestamp - interval '1 minute' WHERE ScheduleID = @p0", scheduleId);
            // Single requires exactly one pending row with this ScheduleID.
            DataRow row = new HostBatchProvider().GetPendingBatches(Instance).Rows.Cast<DataRow>().Single(r => (int)r["ScheduleID"] == scheduleId);
            // The reload and recycle tests pass the same domain name on every run and expect the
            // same domain back until a limit is reached or a newer version is imported.
            au.runAppDomainPlugin(new object[] { PLUGINTYPE.BATCH, row, Instance, row["ConfigType"].ToString(), null, domainName, CxtbllAccess.getConnectionString(Instance), Instance, Instance, false });
        }

        internal static string Settings(string outFile, string extra = "")
        {
            // Puts OutFile first, then any extra add elements such as Throw or NonFatal.
            return "<appSettings><add key=\"OutFile\" value=\"" + outFile + "\"/>" + extra + "</appSettings>";
        }

        [Fact]
        public void A_batch_plugin_runs_in_its_domain_and_the_schedule_advances()
        {
            string dir = NewDirectory();
            // The batch plugin writes "batch <scheduleId> <version>" and more.
            int pkid = ImportPlugin(TestPlugins.Build(dir, out string version), "TESTBATCH");
            string outFile = Path.Combine(dir, "out.txt");
            int scheduleId = AddSchedule("TESTBATCH", pkid, Settings(outFile));
            var au = NewAppDomainUtils(dir);

            RunBatch(au, scheduleId, "BATCH_" + scheduleId);

            Assert.StartsWith("batch " + scheduleId + " " + version, File.ReadAllLines(outFile).Single());
            // A successful run moves NextRun into the future.
            Assert.True((bool)Scalar("SELECT NextRun > localtimestamp FROM tblRecurringExports WHERE ScheduleID = @p0", scheduleId));
            au.Close();
        }
        [Fact]
        public void Plugin_import_stores_each_id_and_updates_a_newer_version()
        {
            string dir = NewDirectory();
            // v1 and v2 are built into separate folders so both files can exist side by side.
            int pkid = ImportPlugin(TestPlugins.Build(Path.Combine(dir, "v1"), out string v1), "TESTQUEUE");
            Assert.Equal(v1, Scalar("SELECT AssemblyVersion FROM tblXSPlugins WHERE PKID = @p0", pkid));
            // One built file registers four plugin ids. count returns a 64-bit value, so the
            // expected value is 4L.
            Assert.Equal(4L, Scalar("SELECT count(DISTINCT PluginID) FROM tblXSPlugins WHERE AssemblyVersion = @p0 AND PluginID IN ('TESTBATCH', 'TESTALL', 'TESTQUEUE', 'TESTOLDQ')", v1));

            // Importing a newer build of the same id returns the same PKID and replaces its
            // AssemblyVersion.
            Assert.Equal(pkid, ImportPlugin(TestPlugins.Build(Path.Combine(dir, "v2"), out string v2), "TESTQUEUE"));
            Assert.Equal(v2, Scalar("SELECT AssemblyVersion FROM tblXSPlugins WHERE PKID = @p0", pkid));
        }

        [Fact]
        public void An_export_all_plugin_runs_and_a_throwing_plugin_marks_the_attempt_failed()
        {
            string dir = NewDirectory();
            string file = TestPlugins.Build(dir, out string version);
            int allPkid = ImportPlugin(file, "TESTALL");
            int batchPkid = ImportPlugin(file, "TESTBATCH");
            string outFile = Path.Combine(dir, "out.txt");
            int ok = AddSchedule("TESTALL", allPkid, Settings(outFile));
            // The Throw setting makes this plugin throw with the given text.
            int failing = AddSchedule("TESTBATCH", batchPkid, Settings(outFile, "<add key=\"Throw\" value=\"plugin broke\"/>"));
            var au = NewAppDomainUtils(dir);

            RunBatch(au, ok, "ALL_" + ok);
            RunBatch(au, failing, "FAIL_" + failing);

            // Single proves the failing schedule added no line to the shared file.
            Assert.StartsWith("all " + version, File.ReadAllLines(outFile).Single());
            DataRow row = Sql("SELECT NextRun > localtimestamp AS advanced, FailedAttempts, LastResult FROM tblRecurringExports WHERE ScheduleID = @p0", failing).Tables[0].Rows[0];
            // After a failure NextRun stays in the past, FailedAttempts is 1, and LastResult holds
            // the thrown message.
            Assert.False((bool)row["advanced"]);
            Assert.Equal(1, row["FailedAttempts"]);
            Assert.Contains("plugin broke", (string)row["LastResult"]);
            au.Close();
        }

        internal static int AddQueueEntry(string configType, int actionType = 12)
        {
            // OrderID is fixed at 1. RETURNING yields the new QueueID.
            return Convert.ToInt32(Scalar("INSERT INTO tblQueue (OrderID, ActionType, ConfigType) VALUES (1, @p0, @p1) RETURNING QueueID", actionType, configType));
        }

        /// <summary>Runs the queue export on a thread named as the engine names it.</summary>
        internal static void RunQueue(AppDomainUtils au, string configType)
        {
            // The parameterless CxtbllAccess constructor relies on the static Instance set here.
            CxtbllAccess.Instance = Instance;
            DataRow row = new CxtbllAccess().FetchSP("spGetExportValues").Tables[0].Rows.Cast<DataRow>().Single(r => (string)r["ConfigType"] == configType);
            // runAppDomainPlugin takes a single object, so it is started as a parameterized
            // thread. Join waits for it to finish.
            var thread = new System.Threading.Thread(au.runAppDomainPlugin) { Name = "QUEUE_" + configType };
            thread.Start(new object[] { PLUGINTYPE.QUEUE, row, Instance, configType, null, "QUEUE_" + configType, CxtbllAccess.getConnectionString(Instance), Instance, Instance, false });
            thread.Join();
        }

        [Fact]
        public void Queue_plugins_complete_their_entries_and_a_failure_counts_unless_nonfatal()
        {
            string dir = NewDirectory();
            string file = TestPlugins.Build(dir, out string version);
            string outFile = Path.Combine(dir, "out.txt");
            // The suffix keeps config types unique across runs. Each key (Q, O, T, N) maps to the
            // queue entry for its config type.
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            var entries = new Dictionary<string, int>();
            // The four configs are a plain queue plugin, an old-style queue plugin, one set to
            // throw, and one set to report a non-fatal failure.
            foreach (var config in new[] { new[] { "TESTQUEUE", "Q", "" }, new[] { "TESTOLDQ", "O", "" }, new[] { "TESTQUEUE", "T", "<add key=\"Throw\" value=\"bad entry\"/>" }, new[] { "TESTQUEUE", "N", "<add key=\"NonFatal\" value=\"not yet\"/>" } })
            {
                string configType = config[1] + suffix;
                Sql("INSERT INTO tblImportExportConfig (ConfigType, ConfigXML, PluginExportType, PluginExportPKID) VALUES (@p0, @p1, @p2, @p3)", configType, Settings(outFile, config[2]), config[0], ImportPlugin(file, config[0]));
                entries[config[1]] = AddQueueEntry(configType);
            }
            var au = NewAppDomainUtils(dir);

            foreach (string key in entries.Keys) RunQueue(au, key + suffix);

            string[] lines = File.ReadAllLines(outFile);
            Assert.Contains(lines, l => l.StartsWith("queue " + entries["Q"] + " " + version));
            Assert.Contains(lines, l => l.StartsWith("oldqueue " + entries["O"] + " " + version));
            // The four QueueIDs bind as @p0 to @p3.
            DataTable queue = Sql("SELECT QueueID, CompletedTime IS NOT NULL AS done, NumAttempts, LastResult, FirstAttempted IS NOT NULL AS marked FROM tblQueue WHERE QueueID IN (@p0, @p1, @p2, @p3)", entries.Values.Cast<object>().ToArray()).Tables[0];
            Func<string, DataRow> entry = key => queue.Rows.Cast<DataRow>().Single(r => (int)r["QueueID"] == entries[key]);
            // Both successful entries are completed, and Q also has FirstAttempted set.
            Assert.True((bool)entry("Q")["done"] && (bool)entry("O")["done"] && (bool)entry("Q")["marked"]);
            Assert.False((bool)entry("T")["done"]);
            Assert.Equal(1, entry("T")["NumAttempts"]);
            Assert.Contains("bad entry", (string)entry("T")["LastResult"]);
            Assert.False((bool)entry("N")["done"]);
            // A non-fatal failure leaves the entry open with no attempt counted, but still records
            // its text.
            Assert.Equal(0, entry("N")["NumAttempts"]);
            Assert.Contains("not yet", (string)entry("N")["LastResult"]);
            au.Close();
        }

        [Fact]
        public void An_updated_plugin_is_reloaded_in_a_new_domain()
        {
            string dir = NewDirectory();
            int pkid = ImportPlugin(TestPlugins.Build(Path.Combine(dir, "v1"), out string v1), "TESTBATCH");
            string outFile = Path.Combine(dir, "out.txt");
            int scheduleId = AddSchedule("TESTBATCH", pkid, Settings(outFile));
            var au = NewAppDomainUtils(dir);
            RunBatch(au, scheduleId, "RELOAD_" + scheduleId);

            // The re-import reuses the PKID and replaces the version, so the same schedule now
            // points at v2.
            ImportPlugin(TestPlugins.Build(Path.Combine(dir, "v2"), out string v2), "TESTBATCH");
            RunBatch(au, scheduleId, "RELOAD_" + scheduleId);

            string[] lines = File.ReadAllLines(outFile);
            Assert.Contains(" " + v1 + " ", lines[0]);
            Assert.Contains(" " + v2 + " ", lines[1]);
            // A different last word shows v2 ran in a new domain.
            Assert.NotEqual(lines[0].Split(' ').Last(), lines[1].Split(' ').Last());
            // Import adds ActionType 22 queue rows keyed by the plugin PKID, and all of them must
            // be completed by the time the reload has run.
            Assert.True((bool)Scalar("SELECT bool_and(CompletedTime IS NOT NULL) FROM tblQueue WHERE ActionType = 22 AND OrderID = @p0", pkid));
            au.Close();
        }

        [Fact]
        public void A_domain_is_recycled_after_its_occurrences_and_its_lifetime()
        {
            string dir = NewDirectory();
            int pkid = ImportPlugin(TestPlugins.Build(dir, out string version), "TESTBATCH");
            string outFile = Path.Combine(dir, "out.txt");
            int scheduleId = AddSchedule("TESTBATCH", pkid, Settings(outFile));

            var byCount = NewAppDomainUtils(dir, maxOccurrences: 2);
            for (int i = 0; i < 4; i++) RunBatch(byCount, scheduleId, "COUNT_" + scheduleId);
            string[] domains = File.ReadAllLines(outFile).Select(l => l.Split(' ').Last()).ToArray();
            Assert.Equal(new[] { domains[0], domains[0], domains[0] }, domains.Take(3));
            Assert.NotEqual(domains[0], domains[3]);
            byCount.Close();

            File.Delete(outFile);
            // With a 1 s lifetime and a 1.2 s sleep, the first run after the sleep still uses the
            // old domain, and the run after it gets a new one.
            var byAge = NewAppDomainUtils(dir, maxLifetime: 1);
            RunBatch(byAge, scheduleId, "AGE_" + scheduleId);
            System.Threading.Thread.Sleep(1200);
            RunBatch(byAge, scheduleId, "AGE_" + scheduleId);
            RunBatch(byAge, scheduleId, "AGE_" + scheduleId);
            domains = File.ReadAllLines(outFile).Select(l => l.Split(' ').Last()).ToArray();
            Assert.Equal(domains[0], domains[1]);
            Assert.NotEqual(domains[1], domains[2]);
            byAge.Close();
        }

        [Fact]
        public void An_internal_provider_starts_at_most_once_per_delay_and_an_unknown_one_does_nothing()
        {
            string dir = NewDirectory();
            var au = NewAppDomainUtils(dir);
            // Starts with an empty thread manager, so the only threads present are those
            // runInternalThread registers.
            var iu = new LordeVan.XStream.Library.Internal.InternalUtils { au = au, instanceThreads = new ThreadSafeManager<System.Threading.Thread>(null) };
            string name = "PU_" + Guid.NewGuid().ToString("N");
            Action<string, string> run = (thread, provider) =>
            {
                // 60000 is passed as the delay. A second start under the same thread name within
                // that span must not process anything.
                iu.runInternalThread(au, thread, Instance, 60000, 0, Instance, false, provider);
                // An unknown provider registers no thread, so ?. skips the Join.
                iu.instanceThreads.GetItemFromInstanceList(thread)?.Join();
            };
            Func<int, bool> done = id => (bool)Scalar("SELECT CompletedTime IS NOT NULL FROM tblQueue WHERE QueueID = @p0", id);
            int first = AddQueueEntry("PU", 22);

            // A different thread name with an unknown provider leaves the ActionType 22 entry
            // open.
            run("X" + name, "NoSuchProvider");
            Assert.False(done(first));
            run(name, "PluginUpdateProvider");
            Assert.True(done(first));
            int second = AddQueueEntry("PU", 22);
            // This is the same thread name within the delay, so the second entry stays open.
            run(name, "PluginUpdateProvider");
            Assert.False(done(second));
            au.Close();
        }
        /// <summary>Waits up to 30 s for the condition.</summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            // Polls every 200 ms and returns true as soon as the condition holds. It returns false
            // once 30 s have passed.
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                System.Threading.Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>A copy of XStream.exe's folder with the given appSettings values.</summary>
        internal static string EngineCopy(string dir, params string[] settings)
        {
            // Resolves the engine's build output from the test's base directory, four levels up.
            string source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/XStream/Engine/bin/Debug/net48"));
            string engine = Path.Combine(dir, "engine");
            Directory.CreateDirectory(engine);
            // Copies only top-level files, not subfolders.
            foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(engine, Path.GetFileName(file)));
            var config = new System.Xml.XmlDocument();
            config.Load(Path.Combine(engine, "XStream.exe.config"));
            // Settings come as key and value pairs, and an odd trailing key is ignored. Each key
            // must already exist in the config, or the cast yields null and SetAttribute throws.
            for (int i = 0; i + 1 < settings.Length; i += 2)
            {
                ((System.Xml.XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + settings[i] + "']")).SetAttribute("value", settings[i + 1]);
            }
            config.Save(Path.Combine(engine, "XStream.exe.config"));
            return engine;
        }

        internal static System.Diagnostics.Process StartEngine(string engine, System.Text.StringBuilder output)
        {
            var info = new System.Diagnostics.ProcessStartInfo("mono", "XStream.exe") { WorkingDirectory = engine, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // MONO_IOMAP=all makes Mono resolve file paths regardless of case and separator.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = System.Diagnostics.Process.Start(info);
            // Output lines arrive on other threads, so they append under the builder's lock, which
            // Output also takes.
            process.OutputDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        internal static void StopEngine(System.Diagnostics.Process process)
        {
            // Sends SIGTERM and then requires exit within 30 s with code 0.
            System.Diagnostics.Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void XStream_exe_imports_plugins_runs_queue_exports_and_providers_reports_usage_and_stops_cleanly()
        {
            string dir = NewDirectory();
            var licensing = new HttpTestListener();
            var receiver = new HttpTestListener();
            // Every licensing request gets a 200 response with a body of 2000 'K' characters.
            licensing.Respond = r => Tuple.Create(200, new string('K', 2000));
            string certs = Directory.CreateDirectory(Path.Combine(dir, "certs")).FullName;
            string engine = EngineCopy(dir, "DoWorkInterval_MS", "300", "AppDomainsSamplingInterval_SEC", "1", "AppDomainsLoggingInterval_SEC", "2",
                "InternalProviders", "AuditTrailProvider=500;PostProcessProvider=500;ApplePushNotificationCertificationProvider=60000", "nextstopLicensingDomain", licensing.Url.Substring(7).TrimEnd('/'),
                "PushNotificationsAppleCertPath", certs);
            // The build goes into the engine's Plugins folder. The engine imports it and removes
            // the file, which the first WaitFor checks.
            string plugin = TestPlugins.Build(Path.Combine(engine, "Plugins"), out string version);
            string outFile = Path.Combine(dir, "out.txt");
            var output = new System.Text.StringBuilder();
            // The engine's output is still being appended while the test reads it.
            string Output() { lock (output) return output.ToString(); }
            var process = StartEngine(engine, output);

            Assert.True(WaitFor(() => !File.Exists(plugin)), Output());
            int pkid = Convert.ToInt32(Scalar("SELECT PKID FROM tblXSPlugins WHERE PluginID = 'TESTQUEUE' AND AssemblyVersion = @p0", version));
            string configType = "E" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string ops = configType + "@example.test";
            // ErrorEmailTo sends this config's mail to ops, which the mail outbox assertion below
            // reads.
            Sql("INSERT INTO tblImportExportConfig (ConfigType, ConfigXML, PluginExportType, PluginExportPKID) VALUES (@p0, @p1, 'TESTQUEUE', @p2)", configType, Settings(outFile, BatchExportTests.Setting("ErrorEmailTo", ops)), pkid);
            int entry = AddQueueEntry(configType);
            // An action 21 entry that should post the XML to the receiver listener.
            int post = QueueExportTests.AddEntry("H" + configType, 21, url: receiver.Url + "in", data: "<a>posted</a>", contentType: "text/xml");
            decimal order = PostProcessTests.NewId();
            // Status goes from 1 to 2, which the audit trail provider should record as exactly one
            // row.
            Sql("INSERT INTO tblOrder (OrderID, Status) VALUES (@p0, 1); UPDATE tblOrder SET Status = 2 WHERE OrderID = @p0", order);
            // The new worker row should get post-process queue rows that the post-process provider
            // marks as processed.
            string worker = Scalar("INSERT INTO tblWorker (FirstName) VALUES ('Sam') RETURNING PKID").ToString();

            Assert.True(WaitFor(() => (bool)Scalar("SELECT CompletedTime IS NOT NULL FROM tblQueue WHERE QueueID = @p0", entry)), Output());
            Assert.StartsWith("queue " + entry + " " + version, File.ReadAllLines(outFile).Single());
            Assert.Equal("queue " + entry + " failed", Scalar("SELECT Body FROM tblMailOutbox WHERE ToEmail = @p0", ops));
            // Moving a v2 build onto the old file name makes the engine import it and remove it
            // again.
            File.Move(TestPlugins.Build(Path.Combine(dir, "v2"), out string v2), plugin);
            Assert.True(WaitFor(() => !File.Exists(plugin)), Output());
            int next = AddQueueEntry(configType);
            Assert.True(WaitFor(() => (bool)Scalar("SELECT CompletedTime IS NOT NULL FROM tblQueue WHERE QueueID = @p0", next)), Output());
            string[] lines = File.ReadAllLines(outFile);
            Assert.StartsWith("queue " + next + " " + v2, lines[1]);
            // The v2 entry ran in a different domain from the v1 entry.
            Assert.NotEqual(lines[0].Split(' ').Last(), lines[1].Split(' ').Last());
            Assert.True(WaitFor(() => (bool)Scalar("SELECT CompletedTime IS NOT NULL FROM tblQueue WHERE QueueID = @p0", post)), Output());
            Assert.Equal("<a>posted</a>", receiver.Requests.Single().Body);
            Assert.True(WaitFor(() => (long)Scalar("SELECT count(*) FROM tblAuditTrail WHERE OrderID = @p0 AND FieldName = 'Status' AND OldValue = '1' AND NewValue = '2'", order) == 1), Output());
            // The certificate provider should write its .p12 file into the certs directory from
            // the licensing response.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(certs, "ApplePushNSM3.p12"))), Output());
            Assert.True(WaitFor(() => (bool)Scalar("SELECT bool_and(ProcessedTime IS NOT NULL) FROM tblPostProcessQueue WHERE TableName = 'tblWorker' AND TablePKID = @p0", worker)), Output());
            // The listeners are disposed before the engine is stopped.
            licensing.Dispose();
            receiver.Dispose();
            string usageLog = Path.Combine(engine, "logs", "AppDomainUtils.log");
            // The usage log appears once the sampling and logging intervals have run.
            Assert.True(WaitFor(() => File.Exists(usageLog) && File.ReadAllText(usageLog).Contains("LogData - start")), Output());
            StopEngine(process);

            // The engine's output must show both the startup line with the instance and the
            // shutdown line.
            Assert.Contains("XStream starting, instances: " + Instance, Output());
            Assert.Contains("XStream stopping.", Output());
        }
    }
}
