/*
 * Exercises library helpers that plugins call. It covers PGP round trips over files, strings and
 * streams; image conversion through an external convert command; one-bit bitmaps; postal-code time
 * zone lookup against the database; signed HTTP deletes with retries; activity and trace logging;
 * assembly resolution by name; plugin factory configuration; row comparison; a short-timeout web
 * client; and DataTable to ADODB recordset conversion and back. Some tests change static state:
 * the trace test removes its listener in a finally block, and the factory test resets
 * OverrideQueryTimeout at its end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Logging;
using LordeVan.XStream.Library.Tools;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// The library's public calls that plugins use, through their own public members.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void EncryptDecryptUtiity_decrypts_what_it_encrypted_as_files_strings_and_streams()
        {
            // GenerateKeys writes public.asc and secret.asc into a new folder, and the decrypt
            // calls below use secret as the passphrase.
            string dir = BatchExportTests.GenerateKeys();
            string publicKey = Path.Combine(dir, "public.asc"), secretKey = Path.Combine(dir, "secret.asc");
            File.WriteAllText(Path.Combine(dir, "plain.txt"), "delivery file");
            var pgp = new EncryptDecryptUtiity { EncryptKeyFileName = publicKey };

            pgp.Encrypt(Path.Combine(dir, "plain.txt"), publicKey, Path.Combine(dir, "plain.txt.asc"));
            pgp.Decrypt(Path.Combine(dir, "plain.txt.asc"), secretKey, "secret", Path.Combine(dir, "back.txt"));
            Assert.Equal("delivery file", File.ReadAllText(Path.Combine(dir, "back.txt")));
            // Armored output starts with the standard PGP message header line.
            Assert.StartsWith("-----BEGIN PGP MESSAGE-----", File.ReadAllText(Path.Combine(dir, "plain.txt.asc")));
            // Removes the armor and checks that the first encrypted data packet carries integrity
            // protection.
            using (Stream armored = PgpUtilities.GetDecoderStream(File.OpenRead(Path.Combine(dir, "plain.txt.asc"))))
            {
                Assert.True(((PgpEncryptedDataList)new PgpObjectFactory(armored).NextPgpObject())[0].IsIntegrityProtected());
            }

            Assert.Equal("some text", pgp.DecryptString(pgp.EncryptString("some text", publicKey), secretKey, "secret"));
            // The stream variant takes the key itself as a stream instead of a file path.
            MemoryStream encrypted = pgp.EncryptStream(new MemoryStream(Encoding.UTF8.GetBytes("stream data")), new MemoryStream(File.ReadAllBytes(publicKey)));
            Assert.Equal("stream data", Encoding.UTF8.GetString(pgp.DecryptStream(encrypted, new MemoryStream(File.ReadAllBytes(secretKey)), "secret").ToArray()));
            // Decrypting with the wrong passphrase must throw.
            Assert.ThrowsAny<Exception>(() => pgp.DecryptString(pgp.EncryptString("x", publicKey), secretKey, "wrong"));
        }

        [Fact]
        public void ImageHandler_converts_with_ImageMagick_and_makes_one_bit_images()
        {
            // ImageConvertPath (the test runner's config) is /tmp/xstream-imagemagick.
            Directory.CreateDirectory("/tmp/xstream-imagemagick");
            // The converter is looked up in that folder under both names, and each name that is
            // missing gets a symbolic link to the system convert binary.
            foreach (string name in new[] { "convert", "convert.exe" })
            {
                if (!File.Exists("/tmp/xstream-imagemagick/" + name)) Process.Start("ln", "-sf /usr/bin/convert /tmp/xstream-imagemagick/" + name).WaitForExit();
            }
            string dir = EngineTests.NewDirectory();
            var images = new ImageHandler();
            // Renders the signature SVG as a BMP file, which is the input for the conversions
            // below.
            File.WriteAllBytes(Path.Combine(dir, "sig.bmp"), images.SVGtoBMP(BatchExportTests.Signature));

            // ConvertImage takes the source and target extensions, a folder and a base name. It
            // reports its outcome as a string, including the missing-file case, rather than
            // throwing.
            Assert.Equal("Success", images.ConvertImage("bmp", "png", dir, "sig"));
            Assert.Equal("Error in the Conversion Process", images.ConvertImage("bmp", "png", dir, "missing"));
            // The first four bytes of the PNG signature show that a real PNG was written.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, "sig.png")).Take(4));

            byte[] mono = images.SVGtoBMP1bpp(BatchExportTests.Signature);
            Assert.Equal("BM", Encoding.ASCII.GetString(mono, 0, 2));
            // In the BMP header, the 16-bit value at byte offset 28 is bits per pixel, which must
            // be 1 here.
            Assert.Equal(1, BitConverter.ToInt16(mono, 28));
        }

        [Fact]
        public void A_postal_code_gives_its_time_zone_offset_and_an_unknown_one_none()
        {
            // The lookup reads through the static instance setting, so that setting is assigned
            // first.
            CxtbllAccess.Instance = DatabaseTests.Instance;
            // ON CONFLICT DO NOTHING lets the insert run again on a database that already holds
            // the row.
            EngineTests.Db().FetchNonSP("INSERT INTO tblPostalCodeTimeZones (PostalCode, TimeZone) VALUES ('10001', 'America/New_York') ON CONFLICT DO NOTHING");
            string serverZone = (string)EngineTests.Scalar("SELECT current_setting('TimeZone')");
            // Expected offset in whole hours: the zone's UTC offset minus the database server
            // zone's offset on the given day, computed per date so daylight saving is taken into
            // account.
            int Offset(DateTime day) => (int)(System.TimeZoneInfo.FindSystemTimeZoneById("America/New_York").GetUtcOffset(day) - System.TimeZoneInfo.FindSystemTimeZoneById(serverZone).GetUtcOffset(day)).TotalHours;

            var winter = GeneralUtility.GetTimeZoneOffsetByPostalCode("10001", new DateTime(2026, 1, 15));
            var summer = GeneralUtility.GetTimeZoneOffsetByPostalCode("10001", new DateTime(2026, 7, 15));
            Assert.Equal("America/New_York", winter.timezoneName);
            Assert.Equal(Offset(new DateTime(2026, 1, 15)), winter.timezoneoffset);
            Assert.Equal(Offset(new DateTime(2026, 7, 15)), summer.timezoneoffset);
            // An unknown postal code yields an offset of 0.
            Assert.Equal(0, GeneralUtility.GetTimeZoneOffsetByPostalCode("00000", DateTime.Today).timezoneoffset);
        }

        [Fact]
        public void HttpService_Delete_signs_the_request_and_retries_only_server_errors()
        {
            using (var listener = new HttpTestListener())
            {
                string host = listener.Url.Substring(7).TrimEnd('/');
                LordeVan.XStream.Library.Services.HttpService.Delete("http", host + "/items/7");
                HttpTestListener.Request request = listener.Requests.Single();
                Assert.Equal("DELETE", request.Method);
                Assert.Equal("/items/7", request.Path);
                // The Authorization header is Token followed by an HMAC over the method, host and
                // path joined together.
                Assert.Equal("Token " + LordeVan.Utilities.Security.Crypto.GetHMAC("DELETE" + host + "/items/7", "HMAC_SECRET_PLACEHOLDER"), request.Headers["Authorization"]);

                // A 404 and then a 500: the counts below show that the client error is sent once
                // and the server error five times in all.
                listener.Respond = r => Tuple.Create(404, "");
                LordeVan.XStream.Library.Services.HttpService.Delete("http", host + "/items/8");
                listener.Respond = r => Tuple.Create(500, "");
                LordeVan.XStream.Library.Services.HttpService.Delete("http", host + "/items/9");
                Assert.Equal(1, listener.Requests.Count(r => r.Path == "/items/8"));
                Assert.Equal(5, listener.Requests.Count(r => r.Path == "/items/9"));
            }
        }

        [Fact]
        public void ActivityLogger_counts_started_and_completed_activities()
        {
            var activities = new ActivityLogger("test", null, 0, 0);
            activities.RecordActivityStart("export");
            System.Threading.Thread.Sleep(300);
            activities.RecordActivityEnd("export");
            // A second start with no matching end gives one completion out of two starts.
            activities.RecordActivityStart("export");
            System.Threading.Thread.Sleep(300);

            Assert.Contains("export completed 1/2 times.", activities.OutputActivities());
        }

        [Fact]
        public void Logger_writes_its_lines_with_the_module_to_the_trace()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // Trace listeners are process-wide, so this one is removed in finally even if logging
            // throws.
            Trace.Listeners.Add(listener);
            try
            {
                Logger.WriteLine("started", "Export");
                Logger.WriteLine("no module");
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // With a module, the module name comes before the message and is separated by a space;
            // without one, the message is written alone.
            Assert.Equal(new[] { "Export started", "no module" }, writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void AssemblyResolveUtils_resolves_a_loaded_assembly_by_its_name()
        {
            // Builds the test plugin and loads it from bytes. Such an assembly has no load path,
            // so resolving its name relies on the handler that Initialize installs.
            Assembly plugin = Assembly.Load(File.ReadAllBytes(TestPlugins.Build(EngineTests.NewDirectory(), out string version)));
            AssemblyResolveUtils.Initialize();

            Assert.Same(plugin, Assembly.Load("TestPlugin.plugin, Version=" + version));
            // A different version number still resolves to the loaded assembly, so matching goes
            // by simple name.
            Assert.Same(plugin, Assembly.Load("TestPlugin.plugin, Version=0.0.0.1"));
            // The satellite of a loaded assembly with no resources type is left to the runtime.
            Assert.Null(AssemblyResolveUtils.currentDomain_AssemblyResolve(null, new ResolveEventArgs("Tests.resources")));
        }

        /// <summary>
        /// Minimal plugin that only keeps the configuration it is given, for inspection. The
        /// attribute supplies the export type that the factory reports.
        /// </summary>
        [PluginExportType("TESTWS")]
        public class WebServicePlugin : IXStreamWebServicePlugin
        {
            public IXStreamPluginConfiguration Configuration;
            public void UpdateSettings(IXStreamPluginConfiguration configuration) { Configuration = configuration; }
        }

        [Fact]
        public void WebServicePluginFactory_configures_its_plugin_and_the_query_timeout()
        {
            var factory = new WebServicePluginFactory(typeof(WebServicePlugin), DatabaseTests.Instance);
            // The factory parses the XML into the plugin's configuration, and SqlQueryTimeout also
            // sets the static CxtbllAccess.OverrideQueryTimeout.
            var plugin = (WebServicePlugin)factory.GetNewPlugin("<appSettings><add key=\"Endpoint\" value=\"orders\"/><add key=\"SqlQueryTimeout\" value=\"45\"/></appSettings>");

            Assert.Equal("TESTWS", factory.PluginExportType);
            // Setting lookup ignores case, so Endpoint is found as endpoint.
            Assert.Equal("orders", plugin.Configuration.GetSetting("endpoint"));
            Assert.Equal(45, CxtbllAccess.OverrideQueryTimeout);
            // A value that is not a number falls back to 600.
            factory.GetNewPlugin("<appSettings><add key=\"SqlQueryTimeout\" value=\"soon\"/></appSettings>");
            Assert.Equal(600, CxtbllAccess.OverrideQueryTimeout);
            // Resets the static override so that tests running later see 0 again.
            CxtbllAccess.OverrideQueryTimeout = 0;
        }

        [Fact]
        public void DataComparisonUtility_compares_the_named_columns_of_two_rows()
        {
            var before = new Dictionary<string, string> { { "Name", "A" }, { "City", "X" } };
            var after = new Dictionary<string, string> { { "Name", "A" }, { "City", "Y" }, { "Zip", "1" } };

            // Only the listed columns are compared. A column that only one row has counts as a
            // change, and reading a missing column gives null.
            Assert.True(DataComparisonUtility.hasDataChanged(new List<string> { "City" }, before, after));
            Assert.False(DataComparisonUtility.hasDataChanged(new List<string> { "Name" }, before, after));
            Assert.True(DataComparisonUtility.hasDataChanged(new List<string> { "Zip" }, before, after));
            Assert.Equal("Y", DataComparisonUtility.GetSpecificColVal(after, "City"));
            Assert.Null(DataComparisonUtility.GetSpecificColVal(before, "Zip"));
        }

        [Fact]
        public void MyWebClient_gives_up_after_two_seconds()
        {
            using (var listener = new HttpTestListener())
            {
                listener.Respond = r => { System.Threading.Thread.Sleep(4000); return Tuple.Create(200, "late"); };
                var watch = Stopwatch.StartNew();
                // The server waits four seconds before answering, and the client times out first
                // with status Timeout.
                var ex = Assert.Throws<WebException>(() => new MyWebClient().DownloadString(listener.Url));
                Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
                // Elapsed time between 1.5 and 3.9 seconds shows that the timeout is about two
                // seconds and shorter than the server's delay.
                Assert.InRange(watch.ElapsedMilliseconds, 1500, 3900);
            }
        }

        [Fact]
        public void A_recordset_round_trip_keeps_the_rows_and_column_types()
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Amount", typeof(decimal));
            table.Columns.Add("When", typeof(DateTime));
            table.Columns.Add("Done", typeof(bool));
            table.Columns.Add("Data", typeof(byte[]));
            table.Rows.Add(1, "first", 2.5m, new DateTime(2026, 1, 2, 3, 4, 5), true, new byte[] { 1, 2 });
            // The second row covers DBNull, zero, DateTime.MinValue and false.
            table.Rows.Add(2, DBNull.Value, 0m, DateTime.MinValue, false, DBNull.Value);

            ADODB.Recordset recordset = CxtbllAccess.RecordsetFromDataTable(table);
            Assert.Equal(2, recordset.RecordCount);
            // Field lookup by name ignores case.
            Assert.Equal("first", recordset.Fields["name"].Value);
            DataTable back = CxtbllAccess.DataTableFromRecordSet(recordset);

            // Column names and CLR types must survive the round trip in order, and each row's
            // values must match exactly, DBNull included.
            Assert.Equal(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType), back.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType));
            Assert.Equal(table.Rows[0].ItemArray, back.Rows[0].ItemArray);
            Assert.Equal(table.Rows[1].ItemArray, back.Rows[1].ItemArray);
        }
    }
}
