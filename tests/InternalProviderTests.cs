/*
 * Calls each internal provider's Process directly and then checks the rows it left in the audit,
 * outbox, stored procedure, subscription and alert tables. Most providers get the same one-element
 * argument array holding the database instance. Calling a provider twice in a row checks that due
 * work runs once and is then rescheduled or marked. The alert test points the SMS provider at an
 * HttpTestListener so the outgoing messages and a failing service can be observed.
 */
using System;
using System.Data;
using System.Linq;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Internal;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// The internal providers' Process as ReferenceLoader.runThread calls them.
    /// </summary>
    public class InternalProviderTests
    {
        /// <summary>
        /// Shared argument array for Process, whose only element is DatabaseTests.Instance.
        /// </summary>
        private static readonly object[] Parameters = { DatabaseTests.Instance };

        private static string Unique(string prefix)
        {
            // Prefix plus eight hex characters from a new GUID, unique on each call.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static long Count(string sql, params object[] values)
        {
            // count(*) comes back as a 64-bit integer, hence the cast to long.
            return (long)EngineTests.Scalar(sql, values);
        }

        [Fact]
        public void An_order_update_reaches_the_audit_trail()
        {
            decimal order = PostProcessTests.NewId();
            // One insert and two updates in the same batch leave three pending audit changes for
            // the provider to move.
            EngineTests.Sql("INSERT INTO tblOrder (OrderID, Status) VALUES (@p0, 1); UPDATE tblOrder SET Status = 2 WHERE OrderID = @p0; UPDATE tblOrder SET Status = 3 WHERE OrderID = @p0", order);

            new AuditTrailProvider(2).Process(Parameters);

            DataTable trail = EngineTests.Sql("SELECT OldValue, NewValue FROM tblAuditTrail WHERE OrderID = @p0 AND TableName = 'tblOrder' AND FieldName = 'Status' ORDER BY PendingPKID", order).Tables[0];
            // Expected trail in PendingPKID order: the insert, whose missing old value
            // concatenates as empty and gives >1, then 1>2 and 2>3.
            Assert.Equal(new[] { ">1", "1>2", "2>3" }, trail.Rows.Cast<DataRow>().Select(r => r["OldValue"] + ">" + r["NewValue"]));
            // Changes that were processed are removed from the pending table.
            Assert.Equal(0L, Count("SELECT count(*) FROM tblAuditPending WHERE OrderID = @p0", order));
        }

        [Fact]
        public void ForEachAsync_goes_on_with_the_other_items_when_one_fails()
        {
            var done = new System.Collections.Concurrent.ConcurrentBag<int>();
            // With a degree of 1, items run one after another. Item 1 throws after yielding, yet
            // Wait returns without an exception, and items 2 and 3 still finish.
            new[] { 1, 2, 3 }.ForEachAsync(1, async i => { await System.Threading.Tasks.Task.Yield(); if (i == 1) throw new InvalidOperationException("item 1"); done.Add(i); }).Wait();
            Assert.Equal(new[] { 2, 3 }, done.OrderBy(i => i));
        }

        [Fact]
        public void A_due_stored_procedure_runs_once_per_its_schedule()
        {
            string name = Unique("sp");
            EngineTests.Db().FetchNonSP("CREATE FUNCTION " + name + "() RETURNS void AS $$ INSERT INTO tblMailOutbox (ToEmail) VALUES ('scheduled') $$ LANGUAGE sql");
            long before = Count("SELECT count(*) FROM tblMailOutbox WHERE ToEmail = 'scheduled'");
            // A NextRun one minute in the past makes the procedure due, with a 60-minute interval.
            EngineTests.Sql("INSERT INTO tblXSStoredProcedures (ProcedureName, IntervalMinutes, NextRun) VALUES (@p0, 60, localtimestamp - interval '1 minute')", name);

            // Two runs back to back: the first executes the procedure and moves NextRun into the
            // future, so the second finds nothing due.
            new StoredProcedureProvider().Process(Parameters);
            new StoredProcedureProvider().Process(Parameters);

            Assert.Equal(before + 1, Count("SELECT count(*) FROM tblMailOutbox WHERE ToEmail = 'scheduled'"));
            Assert.True((bool)EngineTests.Scalar("SELECT LastRun IS NOT NULL AND NextRun > localtimestamp AND LastResult IS NULL FROM tblXSStoredProcedures WHERE ProcedureName = @p0", name));
        }

        [Fact]
        public void Database_execution_runs_the_configured_SQL()
        {
            long before = Count("SELECT count(*) FROM tblMailOutbox WHERE ToEmail = 'dbexec'");
            // The SQL text in the eighth slot is what gets executed, as the count checks. The
            // other slots hold the instance, empty strings, false and null.
            new DatabaseExecutionProvider().Process(new object[] { DatabaseTests.Instance, "", "", "", "", "", false, "INSERT INTO tblMailOutbox (ToEmail) VALUES ('dbexec')", null });

            Assert.Equal(before + 1, Count("SELECT count(*) FROM tblMailOutbox WHERE ToEmail = 'dbexec'"));
        }

        [Fact]
        public void A_due_subscription_is_sent_once_and_marked()
        {
            string email = Unique("sub") + "@example.test";
            // A NextSend in the past makes the subscription due.
            EngineTests.Sql("INSERT INTO tblSubscriptions (Email, Subject, Body, NextSend) VALUES (@p0, 'Daily', 'Your summary', localtimestamp - interval '1 minute')", email);

            new SubscriptionsProvider().Process(Parameters);
            new SubscriptionsProvider().Process(Parameters);

            // Single requires exactly one outbox row for this address after two runs.
            Assert.Equal("Your summary", EngineTests.Sql("SELECT Body FROM tblMailOutbox WHERE ToEmail = @p0", email).Tables[0].Rows.Cast<DataRow>().Single()["Body"]);
            Assert.True((bool)EngineTests.Scalar("SELECT LastSent IS NOT NULL FROM tblSubscriptions WHERE Email = @p0", email));
        }

        [Fact]
        public void A_delivered_alert_is_texted_to_each_valid_phone_and_a_failing_service_is_not_retried()
        {
            using (var listener = new HttpTestListener())
            {
                // Leaves one license row, which supplies the tracking link base, and marks all
                // earlier unprocessed alerts as processed so that only this test's alerts are
                // sent.
                EngineTests.Db().FetchNonSP("DELETE FROM tblLicenseKey; INSERT INTO tblLicenseKey (WebSitesBaseUrl) VALUES ('https://sites.example/'); UPDATE tblStatusAlerts SET Processed = localtimestamp WHERE Processed IS NULL");
                // SmsTo holds three semicolon-separated entries. The assertion below expects 12ab
                // to be skipped and each of the other two entries to be texted.
                int alert = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblStatusAlerts (ActionType, SmsTo, OrderID, EventTime) VALUES (4, '5551234567; 12ab; +15557654321', 8812, '2026-05-04 13:05:00') RETURNING AlertID"));

                new StatusAlertProvider(null, listener.Url + "SMS", 5000).Process(Parameters);

                Assert.Equal(new[] { "5551234567", "+15557654321" }, listener.Requests.Select(r => (string)Newtonsoft.Json.Linq.JObject.Parse(r.Body)["phoneNumber"]));
                string body = (string)Newtonsoft.Json.Linq.JObject.Parse(listener.Requests[0].Body)["body"];
                // The body holds the order number, the event time as month/day/year with a 12-hour
                // clock and AM/PM, and a tracking link built from the license row's base URL.
                Assert.StartsWith("Order 8812 was delivered on 05/04/2026 01:05 PM. https://sites.example/rapidship/#/track-order;trackingId=8812.", body);
                // The query string carries the instance as cxtid, followed by a token.
                Assert.StartsWith("/SMS?cxtid=" + DatabaseTests.Instance + "&token=", listener.Requests[0].Path);
                // Processed set with no Result recorded marks a successful send.
                Assert.True((bool)EngineTests.Scalar("SELECT Processed IS NOT NULL AND Result IS NULL FROM tblStatusAlerts WHERE AlertID = @p0", alert));

                // From here on, every request is answered with status 500.
                listener.Respond = r => Tuple.Create(500, "down");
                int failing = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblStatusAlerts (ActionType, SmsTo, OrderID) VALUES (4, '5551234567', 8813) RETURNING AlertID"));
                // A second run after the failure: the total count of 3 means only one request was
                // made for the failing alert across both runs.
                new StatusAlertProvider(null, listener.Url + "SMS", 5000).Process(Parameters);
                new StatusAlertProvider(null, listener.Url + "SMS", 5000).Process(Parameters);

                Assert.Equal(3, listener.Requests.Count);
                // The failure is stored in Result and includes the status code.
                Assert.Contains("500", (string)EngineTests.Scalar("SELECT Result FROM tblStatusAlerts WHERE AlertID = @p0", failing));
            }
        }
    }
}
