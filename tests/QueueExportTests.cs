/*
 * Runs tblQueue entries through Exporter.ExportData one config type at a time and checks what each
 * export sent or wrote. NewConfigType makes a unique config type with an optional ConfigXML row
 * holding its appSettings; AddEntry queues rows under it; Export runs the queue plugin for that
 * type; Entry reads back whether a row completed, its attempt count and its LastResult. Other test
 * classes reuse these helpers. The last test checks error mail raised through
 * PluginErrorEmailController rather than the exporter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// Queue entries run through Exporter.ExportData as ReferenceLoader calls it.
    /// </summary>
    public class QueueExportTests
    {
        private const string Instance = DatabaseTests.Instance;

        internal static string NewConfigType(string prefix, string configXml = null)
        {
            // The prefix plus the first 8 hex digits of a new Guid; without configXml no config
            // row is written.
            string configType = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            if (configXml != null)
            {
                EngineTests.Sql("INSERT INTO tblImportExportConfig (ConfigType, ConfigXML) VALUES (@p0, @p1)", configType, configXml);
            }
            return configType;
        }

        internal static int AddEntry(string configType, int actionType, string orderId = "1", string url = null, string data = null, string contentType = null, string soapAction = null, string user = null, string password = null)
        {
            // Inserts one queue row and returns its QueueID; user and password go into
            // RemoteUsername and RemotePassword, and orderId is stored as given.
            return Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblQueue (ActionType, ConfigType, OrderID, URL, Data, ContentType, SoapAction, RemoteUsername, RemotePassword) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8) RETURNING QueueID",
                actionType, configType, orderId, url, data, contentType, soapAction, user, password));
        }

        internal static void Export(string configType)
        {
            // ExportData takes a positional object array: the QUEUE plugin type, the instance, the
            // config type, a name made by prefixing Q, and the connection string, with the nulls
            // and final false passed as they stand.
            new Exporter().ExportData(new object[] { PLUGINTYPE.QUEUE, null, Instance, configType, null, "Q" + configType, CxtbllAccess.getConnectionString(Instance), Instance, Instance, false });
        }

        internal static DataRow Entry(int queueId)
        {
            // done is computed in SQL from CompletedTime, so callers get a bool rather than a
            // nullable time.
            return EngineTests.Sql("SELECT CompletedTime IS NOT NULL AS done, NumAttempts, LastResult FROM tblQueue WHERE QueueID = @p0", queueId).Tables[0].Rows[0];
        }

        [Fact]
        public void HttpPost_posts_each_entry_and_a_failed_post_waits_for_its_tier_delay()
        {
            using (var listener = new HttpTestListener())
            {
                // /fail answers 500 with a body, /empty answers 500 with no body, any other path
                // 200.
                listener.Respond = r => r.Path == "/fail" ? Tuple.Create(500, "server broke") : r.Path == "/empty" ? Tuple.Create(500, "") : Tuple.Create(200, "thanks");
                string configType = NewConfigType("HP");
                // This entry's password ends in a space, and only the first request's headers are
                // checked below.
                int first = AddEntry(configType, 21, url: listener.Url + "ok", data: "<a>1</a>", contentType: "text/xml", soapAction: "urn:act", user: "user", password: "pass ");
                int second = AddEntry(configType, 21, url: listener.Url + "ok", data: "<a>2</a>", contentType: "text/xml", soapAction: "urn:act", user: "user", password: "pass");
                int failing = AddEntry(configType, 21, url: listener.Url + "fail", data: "<a>3</a>", contentType: "text/xml");
                int empty = AddEntry(configType, 21, url: listener.Url + "empty", data: "<a>4</a>", contentType: "text/xml");

                Export(configType);

                // Bodies arrive in QueueID order, the failing entries included.
                Assert.Equal(new[] { "<a>1</a>", "<a>2</a>", "<a>3</a>", "<a>4</a>" }, listener.Requests.Select(r => r.Body));
                HttpTestListener.Request request = listener.Requests[0];
                Assert.StartsWith("text/xml", request.Headers["Content-Type"]);
                Assert.Equal("urn:act", request.Headers["SOAPAction"]);
                Assert.Equal("Basic dXNlcjpwYXNz", request.Headers["Authorization"]);
                Assert.True((bool)Entry(first)["done"] && (bool)Entry(second)["done"]);
                Assert.False((bool)Entry(failing)["done"]);
                // A failed post counts one attempt and stores the response body as LastResult.
                Assert.Equal(1, Entry(failing)["NumAttempts"]);
                Assert.Equal("server broke", Entry(failing)["LastResult"]);
                Assert.False((bool)Entry(empty)["done"]);
                // With an empty body, LastResult still contains the 500 status.
                Assert.Contains("500", (string)Entry(empty)["LastResult"]);

                // An immediate second export sends nothing, so the two failed entries are not
                // retried before their delay has passed.
                Export(configType);
                Assert.Equal(4, listener.Requests.Count);
            }
        }

        [Fact]
        public void EDI_sends_the_procedure_rows_and_the_report_to_its_destination()
        {
            string name = "edi" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A SQL function returning two rows for the given OrderID, one with a comma in Item,
            // serves as the configured procedure.
            EngineTests.Db().FetchNonSP("CREATE FUNCTION " + name + "(OrderID numeric) RETURNS TABLE (\"OrderID\" numeric, \"Item\" text, \"Qty\" int) AS $$ SELECT $1, 'box', 2 UNION ALL SELECT $1, 'crate, large', 1 $$ LANGUAGE sql");
            string folder = EngineTests.NewDirectory();
            // The quoted parts of EdiFileNameFormat stay literal, so only yyyyMMdd is replaced;
            // the report name format has no date part.
            string configType = NewConfigType("EDI", "<appSettings>" + BatchExportTests.Setting("StoredProcedure", name) + BatchExportTests.Setting("ParameterField", "OrderID")
                + BatchExportTests.Setting("EdiFileNameFormat", "'edi_'yyyyMMdd'.csv'") + BatchExportTests.Setting("CustomReportID", "Delivery report")
                + BatchExportTests.Setting("CustomReportFileNameFormat", "'report.pdf'") + BatchExportTests.Setting("filemover_edi_type", "filesystem")
                + BatchExportTests.Setting("filemover_edi_filepath", folder) + "</appSettings>");
            int entry = AddEntry(configType, 15, orderId: "42");

            Export(configType);

            string csv = Path.Combine(folder, "edi_" + DateTime.Now.ToString("yyyyMMdd") + ".csv");
            // The header comes from the column names, and the value holding a comma is wrapped in
            // quotes.
            Assert.Equal(new[] { "OrderID,Item,Qty", "42,box,2", "42,\"crate, large\",1" }, File.ReadAllLines(csv));
            string pdf = File.ReadAllText(Path.Combine(folder, "report.pdf"));
            Assert.StartsWith("%PDF-1.4", pdf);
            // The report's text includes the CustomReportID as a PDF string literal.
            Assert.Contains("(Delivery report)", pdf);
            Assert.True((bool)Entry(entry)["done"]);

            // No name formats this time, so the default export_ name is used.
            configType = NewConfigType("EDI", "<appSettings>" + BatchExportTests.Setting("StoredProcedure", name) + BatchExportTests.Setting("ParameterField", "OrderID")
                + BatchExportTests.Setting("filemover_edi_type", "filesystem") + BatchExportTests.Setting("filemover_edi_filepath", folder) + "</appSettings>");
            int[] sameSecond = { AddEntry(configType, 15, orderId: "43"), AddEntry(configType, 15, orderId: "44") };
            // Both entries fall in the same second, 7 ms and 500 ms past it; the default name
            // writes milliseconds as three digits, giving names ending 140509007 and 140509500, so
            // the two files stay apart.
            EngineTests.Sql("UPDATE tblQueue SET AddedToQueueTime = '2021-01-03 14:05:09.007' WHERE QueueID = @p0; UPDATE tblQueue SET AddedToQueueTime = '2021-01-03 14:05:09.5' WHERE QueueID = @p1", sameSecond[0], sameSecond[1]);

            Export(configType);

            // Index 1 is the first data row after the header.
            Assert.Equal("43,box,2", File.ReadAllLines(Path.Combine(folder, "export_20210103_140509007.csv"))[1]);
            Assert.Equal("44,box,2", File.ReadAllLines(Path.Combine(folder, "export_20210103_140509500.csv"))[1]);
        }

        [Fact]
        public void RRDonnelly_posts_the_receive_arrival_and_delivery_events_with_the_stop()
        {
            using (var listener = new HttpTestListener())
            {
                // The queue rows' OrderID carries this stop's PKID.
                int stop = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblOrderRouteStops (OrderID, Name, City) VALUES (9, 'Dock 4', 'Springfield') RETURNING PKID"));
                string configType = NewConfigType("RRD", "<appSettings>" + BatchExportTests.Setting("URL", listener.Url + "events") + "</appSettings>");
                // Action types 8, 9 and 10 are posted as ScanType R, P and D, in that order.
                int[] entries = { AddEntry(configType, 8, stop.ToString()), AddEntry(configType, 9, stop.ToString()), AddEntry(configType, 10, stop.ToString()) };

                Export(configType);

                Assert.Equal(new[] { "R", "P", "D" }, listener.Requests.Select(r => (string)JObject.Parse(r.Body)["ScanType"]));
                // Each body carries the stop row under Rows.
                Assert.All(listener.Requests, r => Assert.Equal("Dock 4", (string)JObject.Parse(r.Body)["Rows"][0]["Name"]));
                Assert.All(entries, e => Assert.True((bool)Entry(e)["done"]));
            }
        }

        private class ErrorPlugin : IManagedErrorEmailPlugin
        {
            public IXStreamPluginConfiguration Configuration { get; set; }
            public event EventHandler<string> ErrorEmail;
            /// <summary>
            /// Raises ErrorEmail with the message; with no handler attached, nothing happens.
            /// </summary>
            public void Fail(string message) { ErrorEmail?.Invoke(this, message); }
        }

        [Fact]
        public void A_registered_plugin_error_is_queued_as_mail_to_the_configured_address()
        {
            // Sets the static instance name before the controller writes any mail.
            CxtbllAccess.Instance = Instance;
            // A unique address so the mail query sees only this test's rows.
            string to = "ops-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.test";
            var configuration = new ConfigurationSettings();
            configuration.LoadSettings("<appSettings>" + BatchExportTests.Setting("ErrorEmailTo", to) + BatchExportTests.Setting("ErrorEmailFrom", "xstream@example.test") + "</appSettings>");
            var plugin = new ErrorPlugin { Configuration = configuration };
            var controller = new PluginErrorEmailController();

            // Registering and then passing the configuration gives the controller the ErrorEmailTo
            // and ErrorEmailFrom settings before any error is raised.
            controller.RegisterAPlugin("P1", plugin);
            controller.updateConfig("P1", plugin.Configuration);
            plugin.Fail("the export broke");
            // After unregistering, Fail queues nothing, which the Single() below confirms.
            controller.UnRegisterAPlugin("P1", plugin);
            plugin.Fail("not sent");

            DataTable mail = EngineTests.Sql("SELECT Body, Subject, ReturnEmailAddress FROM tblMailOutbox WHERE ToEmail = @p0", to).Tables[0];
            // The message becomes the body and ErrorEmailFrom the ReturnEmailAddress.
            Assert.Equal("the export broke", mail.Rows.Cast<DataRow>().Single()["Body"]);
            Assert.Equal("xstream@example.test", mail.Rows[0]["ReturnEmailAddress"]);
        }
    }
}
