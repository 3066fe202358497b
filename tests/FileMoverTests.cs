/*
 * Runs the file mover and the other batch tools end to end. Each test builds an appSettings
 * fragment, schedules it with EngineTests.AddSchedule under a numeric export type, and runs that
 * one schedule through BatchExportTests.RunSingleBatch. It then checks files on disk, in the FTP
 * root and in the SFTP home folder, and rows in the database. The Entry, Ftp and Sftp helpers
 * write settings keyed filemover_<entry>_<setting>, and several named entries joined in one
 * fragment take part in the same run. A short random id goes into each file, folder and function
 * name, which keeps one run's names apart from leftovers of earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LordeVan.XStream.Library.Tools.FileMoverUtility;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// FileMoverTool and the other batch tools through HostBatchProvider.RunSingleBatch, against a
    /// local folder, the FTP server (127.0.0.1:2121) and the SFTP server (127.0.0.1:2222, files in
    /// /home/xstream).
    /// </summary>
    public class FileMoverTests
    {
        /// <summary>
        /// Local path of the SFTP user's home folder. The SFTP entries use an empty remote path, so
        /// uploads land here, and the tests read and write this folder directly as a local
        /// directory.
        /// </summary>
        private const string SftpHome = "/home/xstream";

        /// <summary>
        /// Turns alternating key/value arguments into setting elements through
        /// BatchExportTests.Setting, each keyed filemover_&lt;name&gt;_&lt;key&gt;. For example,
        /// Entry("src", "type", "ftp") gives one setting whose key is filemover_src_type and whose
        /// value is ftp.
        /// </summary>
        private static string Entry(string name, params string[] keyValues)
        {
            string xml = "";
            // The bound i + 1 < Length stops at the last complete pair, so an odd trailing key
            // with no value is dropped silently.
            for (int i = 0; i + 1 < keyValues.Length; i += 2) xml += BatchExportTests.Setting("filemover_" + name + "_" + keyValues[i], keyValues[i + 1]);
            return xml;
        }

        /// <summary>
        /// FTP entry for the local test server on port 2121. The dir argument is the remote folder,
        /// which shows up under BatchExportTests.FtpRoot on disk, and password can be replaced to
        /// provoke a refused login.
        /// </summary>
        private static string Ftp(string name, string dir, string password = "xstream")
        {
            return Entry(name, "type", "ftp", "address", "127.0.0.1", "port", "2121", "username", "xstream", "password", password, "remoteaddress", dir);
        }

        /// <summary>
        /// SFTP entry on port 2222. The type argument picks the mover implementation (sftp or
        /// sftpssh below), and the empty path makes files land in SftpHome.
        /// </summary>
        private static string Sftp(string name, string type, string password = "xstream")
        {
            return Entry(name, "type", type, "address", "127.0.0.1", "port", "2222", "username", "xstream", "password", password, "path", "");
        }

        /// <summary>
        /// Wraps the settings in an appSettings element, adds a schedule of the given export type
        /// and runs it once. The assertions that follow rely on the work being finished when this
        /// returns.
        /// </summary>
        private static void Run(int exportType, string settings)
        {
            BatchExportTests.RunSingleBatch(EngineTests.AddSchedule("", 0, "<appSettings>" + settings + "</appSettings>", exportType));
        }

        [Fact]
        public void FileMoverTool_moves_matching_files_between_folders_FTP_SFTP_SQL_and_email()
        {
            // Eight hex characters of a new GUID, shared by all names this test creates.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            string source = EngineTests.NewDirectory();
            // Two .txt files match the pattern below and the .log file does not, so the .log file
            // is the negative case.
            foreach (string name in new[] { "a_" + id + ".txt", "b_" + id + ".txt", "c_" + id + ".log" }) File.WriteAllText(Path.Combine(source, name), "content of " + name);
            // Local source entry that picks only files matching *_<id>.txt. Because deletefile is
            // false the files stay in place, which lets fromLocal be reused for the email run
            // further down.
            string fromLocal = Entry("src", "type", "filesystem", "direction", "import", "filepath", source, "deletefile", "false", "pattern", "*_" + id + ".txt");

            // One source and two destinations in a single run, so each matched file must reach
            // both the FTP folder and the SFTP home.
            Run(18, fromLocal + Ftp("ftp", "mover" + id) + Sftp("sftp", "sftpssh"));

            foreach (string name in new[] { "a_" + id + ".txt", "b_" + id + ".txt" })
            {
                Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(BatchExportTests.FtpRoot, "mover" + id, name)));
                Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(SftpHome, name)));
            }
            // The .log file did not match the pattern, so no copy of it may exist at the
            // destination.
            Assert.False(File.Exists(Path.Combine(SftpHome, "c_" + id + ".log")));

            string target = EngineTests.NewDirectory();
            // Written straight into the SFTP home so that the next run fetches it as a remote
            // file.
            File.WriteAllText(Path.Combine(SftpHome, "in_" + id + ".csv"), "remote file");
            // Reverse direction: an SFTP source with deletefile true and a prefix pattern,
            // delivering into a fresh local folder.
            Run(18, Entry("src", "type", "sftp", "direction", "import", "address", "127.0.0.1", "port", "2222", "username", "xstream", "password", "xstream", "path", "", "deletefile", "true", "pattern", "in_" + id + "*")
                + Entry("dst", "type", "filesystem", "filepath", target));
            Assert.Equal("remote file", File.ReadAllText(Path.Combine(target, "in_" + id + ".csv")));
            // With deletefile true, the remote copy is gone after the transfer.
            Assert.False(File.Exists(Path.Combine(SftpHome, "in_" + id + ".csv")));

            string procedure = "mover" + id;
            // PostgreSQL function that returns two named refcursors, one result table each, whose
            // TableName column names the table. The first echoes the Region argument, and the
            // second holds a non-ASCII value so that the CSV text encoding is checked.
            EngineTests.Db().FetchNonSP("CREATE FUNCTION " + procedure + "(Region text) RETURNS SETOF refcursor AS $$ DECLARE a refcursor := 'a'; b refcursor := 'b'; BEGIN "
                + "OPEN a FOR SELECT 'orders' AS \"TableName\", Region AS \"Region\", 3 AS \"Count\"; RETURN NEXT a; "
                + "OPEN b FOR SELECT 'stops' AS \"TableName\", 'Søndre' AS \"Region\", 5 AS \"Count\"; RETURN NEXT b; END $$ LANGUAGE plpgsql");
            string sqlTarget = EngineTests.NewDirectory();
            // SQL source that calls the function with Region set to north. Each output is named by
            // the literal 'sq_' followed by the TableName column value, written as CSV with a
            // header, with the TableName column left out of the data.
            Run(18, Entry("sql", "type", "sql", "direction", "import", "StoredProcedure", procedure, "Parameters", "[{\"parametername\":\"@Region\",\"value\":\"north\",\"type\":22,\"size\":10}]",
                    "FileNamePattern", "'sq_'TableName", "IncludeTableNameInOutput", "false", "CSVIncludeHeader", "true", "ExportType", "csv")
                + Entry("dst", "type", "filesystem", "filepath", sqlTarget));
            // The header holds only Region and Count because IncludeTableNameInOutput is false,
            // and north comes from the procedure parameter.
            Assert.Equal(new[] { "Region,Count", "north,3" }, File.ReadAllLines(Path.Combine(sqlTarget, "sq_orders.csv")));
            Assert.Equal(new[] { "Region,Count", "Søndre,5" }, File.ReadAllLines(Path.Combine(sqlTarget, "sq_stops.csv")));
            // Tables under one name: the second gets its index added.
            string sameTarget = EngineTests.NewDirectory();
            // With TableNameColumn set to none, the literal 'same' is the only name source for
            // both tables.
            Run(18, Entry("sql", "type", "sql", "direction", "import", "StoredProcedure", procedure, "Parameters", "[{\"parametername\":\"@Region\",\"value\":\"north\",\"type\":22,\"size\":10}]",
                    "FileNamePattern", "'same'", "TableNameColumn", "none", "ExportType", "csv")
                + Entry("dst", "type", "filesystem", "filepath", sameTarget));
            // These files carry an upper-case .CSV extension, unlike the lower-case .csv names
            // above. Sorting removes any dependence on directory listing order.
            Assert.Equal(new[] { "same.CSV", "same_1.CSV" }, Directory.GetFiles(sameTarget).Select(Path.GetFileName).OrderBy(n => n));

            string to = "mover" + id + "@example.test";
            // Email destination that reuses the local source, whose files were not deleted, and
            // addresses the message to a recipient unique to this run.
            Run(18, fromLocal + Entry("mail", "type", "email", "toemail", to, "subject", "Files", "body", "Attached", "fromemail", "xstream@example.test", "fromname", "XStream"));
            // Filtering by the unique recipient isolates this run's outbox rows, one per
            // attachment. Sorting by file name puts the a file first.
            DataTable mail = EngineTests.Sql("SELECT AttachmentFileName, Attachment FROM tblMailOutbox WHERE ToEmail = @p0 ORDER BY AttachmentFileName", to).Tables[0];
            Assert.Equal(new[] { "a_" + id + ".txt", "b_" + id + ".txt" }, mail.Rows.Cast<DataRow>().Select(r => (string)r["AttachmentFileName"]));
            // The Attachment column holds the raw file bytes, and ASCII decoding suffices because
            // the content is plain ASCII text.
            Assert.Equal("content of a_" + id + ".txt", System.Text.Encoding.ASCII.GetString((byte[])mail.Rows[0]["Attachment"]));
        }

        /// <summary>
        /// Loads one entry's XML into a ConfigurationSettings and returns that entry's settings
        /// dictionary from FileMover.GetEntries. Single throws when the XML yields zero or several
        /// entries, so callers must pass exactly one entry name.
        /// </summary>
        private static Dictionary<string, string> Settings(string entryXml)
        {
            var configuration = new LordeVan.XStream.Library.ConfigurationSettings();
            configuration.LoadSettings("<appSettings>" + entryXml + "</appSettings>");
            return FileMover.GetEntries(configuration).Values.Single();
        }

        /// <summary>A report of success: its first and last lines, and between them only steps that succeeded.</summary>
        private static void AssertSucceeded(string report)
        {
            // Splitting on both CR and LF and dropping empty pieces makes the check independent of
            // the report's line endings.
            string[] lines = report.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.EndsWith("self test started.", lines.First());
            Assert.EndsWith("self test completed.", lines.Last());
            // Each middle line must begin with one of the known step prefixes, or be a
            // directory-available line, or be the FTP or SFTP success line. Any other line, such
            // as an error message, fails the test.
            Assert.All(lines.Skip(1).Take(lines.Length - 2), l => Assert.Matches(@"^(Connected to |Uploaded |Listed |Downloaded |Deleted |Directory: .* available\.$|S?FTP self test succeeded\.$)", l));
        }

        [Fact]
        public void Every_mover_self_test_succeeds_and_a_wrong_password_reports_the_failure()
        {
            string folder = EngineTests.NewDirectory();
            // One entry per mover type, keyed by the name that CreateExporter and CreateImporter
            // accept. The ftpchilkat entry is the FTP entry with only the type value swapped.
            var good = new Dictionary<string, string>
            {
                { "filesystem", Entry("e", "type", "filesystem", "filepath", folder, "deletefile", "false") },
                { "ftp", Ftp("e", "selftest") },
                { "ftpchilkat", Ftp("e", "selftest").Replace("value=\"ftp\"", "value=\"ftpchilkat\"") },
                { "sftp", Sftp("e", "sftp") },
                { "sftpssh", Sftp("e", "sftpssh") }
            };
            foreach (KeyValuePair<string, string> mover in good)
            {
                // Each mover is checked in both directions: a new exporter and a new importer get
                // the same settings, and each runs its own self test.
                iFileMoverExporter exporter = FileMover.CreateExporter(mover.Key);
                exporter.UpdateSettings(Settings(mover.Value));
                iFileMoverImporter importer = FileMover.CreateImporter(mover.Key);
                importer.UpdateSettings(Settings(mover.Value));
                foreach (string report in new[] { exporter.SelfTest(), importer.SelfTest() })
                {
                    AssertSucceeded(report);
                    // Only the network movers must add the explicit success line. The filesystem
                    // report is checked by AssertSucceeded alone.
                    if (mover.Key != "filesystem") Assert.Contains("self test succeeded.", report);
                }
                // The filesystem mover takes no password, so the refused-login check below applies
                // only to the network movers.
                if (mover.Key == "filesystem") continue;
                iFileMoverImporter refused = FileMover.CreateImporter(mover.Key);
                // Replaces the password by matching the password element together with the key
                // that follows it (remoteaddress for FTP, path for SFTP). This leaves the
                // username, whose value is also xstream, unchanged.
                refused.UpdateSettings(Settings(mover.Value.Replace("value=\"xstream\"/><add key=\"filemover_e_remoteaddress\"", "value=\"wrong\"/><add key=\"filemover_e_remoteaddress\"").Replace("value=\"xstream\"/><add key=\"filemover_e_path\"", "value=\"wrong\"/><add key=\"filemover_e_path\"")));
                // A rejected login must show up as report text containing fail in any letter case,
                // rather than as an exception.
                Assert.Contains("fail", refused.SelfTest(), StringComparison.OrdinalIgnoreCase);
            }

            // For email, the test expects only the queued-message text, not the started/completed
            // step format.
            iFileMoverExporter mail = FileMover.CreateExporter("email");
            mail.UpdateSettings(Settings(Entry("e", "type", "email", "toemail", "selftest@example.test", "subject", "Test", "body", "Self test", "fromemail", "xstream@example.test", "fromname", "XStream")));
            Assert.Contains("Email has been queued to be sent.", mail.SelfTest());
            iFileMoverImporter sql = FileMover.CreateImporter("sql");
            // The SQL importer's self test runs spGetServerTime and must produce the same report
            // shape as the file movers.
            sql.UpdateSettings(Settings(Entry("e", "type", "sql", "StoredProcedure", "spGetServerTime", "TableNameColumn", "ServerTime")));
            AssertSucceeded(sql.SelfTest());
        }

        [Fact]
        public void The_procedure_command_posting_and_queue_post_processing_tools_do_their_work()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // SQL function that adds one outbox row for the address it receives, so the procedure
            // tool's effect can be counted.
            EngineTests.Db().FetchNonSP("CREATE FUNCTION tool" + id + "(ToEmail text) RETURNS void AS $$ INSERT INTO tblMailOutbox (ToEmail, Subject) VALUES ($1, 'tool') $$ LANGUAGE sql");
            // Parameters is a JSON array, and the value sp<id> given for @ToEmail is exactly what
            // the count below looks for.
            Run(16, BatchExportTests.Setting("StoredProcedure", "tool" + id) + BatchExportTests.Setting("Parameters", "[{\"parametername\":\"@ToEmail\",\"value\":\"sp" + id + "\",\"type\":22,\"size\":50}]"));
            Assert.Equal(1L, EngineTests.Scalar("SELECT count(*) FROM tblMailOutbox WHERE ToEmail = @p0", "sp" + id));

            string folder = EngineTests.NewDirectory();
            // Command tool that runs a shell script redirecting its output to out.txt by a
            // relative path. The file appears in folder only if WorkingDirectory is applied.
            Run(17, BatchExportTests.Setting("Command", "/bin/sh") + BatchExportTests.Setting("Arguments", "-c \"echo ran > out.txt\"") + BatchExportTests.Setting("WorkingDirectory", folder));
            Assert.Equal("ran", File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());
            // A failing command writes to standard error and exits with code 3. The schedule id is
            // kept so its stored result can be read afterwards.
            int failing = EngineTests.AddSchedule("", 0, "<appSettings>" + BatchExportTests.Setting("Command", "/bin/sh") + BatchExportTests.Setting("Arguments", "-c \"echo broken >&2; exit 3\"") + "</appSettings>", 17);
            BatchExportTests.RunSingleBatch(failing);
            // LastResult joins the exit code with the standard error text, without the trailing
            // newline that echo wrote.
            Assert.Equal("Exit code 3: broken", EngineTests.Scalar("SELECT LastResult FROM tblRecurringExports WHERE ScheduleID = @p0", failing));

            using (var listener = new HttpTestListener())
            {
                // Posting tool that sends Data to the listener URL. The listener must record
                // exactly one request, and its body must match the Data text exactly.
                Run(19, BatchExportTests.Setting("URL", listener.Url + "post") + BatchExportTests.Setting("Data", "{\"batch\":\"" + id + "\"}"));
                Assert.Equal("{\"batch\":\"" + id + "\"}", listener.Requests.Single().Body);
            }

            string configType = QueueExportTests.NewConfigType("PP");
            // Queue entry of a fresh config type. It is marked completed next, and the
            // post-processing run below then handles it.
            int entry = QueueExportTests.AddEntry(configType, 12);
            EngineTests.Sql("UPDATE tblQueue SET CompletedTime = localtimestamp WHERE QueueID = @p0", entry);
            // Function that stores the queue id it receives as an outbox row's subject, which
            // proves it was called for this entry.
            EngineTests.Db().FetchNonSP("CREATE FUNCTION post" + id + "(QueueID int) RETURNS void AS $$ INSERT INTO tblMailOutbox (ToEmail, Subject) VALUES ('post', $1::text) $$ LANGUAGE sql");
            // Post-processing tool limited to configType, with post<id> as the procedure to call
            // for each completed entry.
            Run(20, BatchExportTests.Setting("StoredProcedure", "post" + id) + BatchExportTests.Setting("ConfigType", configType));
            Assert.Equal(1L, EngineTests.Scalar("SELECT count(*) FROM tblMailOutbox WHERE ToEmail = 'post' AND Subject = @p0", entry.ToString()));
            // Besides calling the procedure, the tool stamps PostProcessed on the queue row.
            Assert.True((bool)EngineTests.Scalar("SELECT PostProcessed IS NOT NULL FROM tblQueue WHERE QueueID = @p0", entry));
        }
    }
}
