/*
 * Drives PostProcessProvider and ReoptimizationProvider against the test database. Each test
 * writes rows with EngineTests.Sql, runs Process with the shared Parameters array, then reads
 * tblQueue, tblPostProcessQueue or tblReOptimizationRequests to see what the change produced.
 * Changes recorded before a Process run are worked off by that run, so tests run the provider once
 * to settle their setup inserts and again after the change under test. Ids come from NewId, and
 * lookups filter by those ids rather than counting whole tables. The provider's second argument is
 * a JSON array whose IsQboEnabled flag switches the Qbo-gated queuing on or off.
 */
using System;
using System.Data;
using System.Linq;
using LordeVan.XStream.Library.Internal;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// Table changes through PostProcessProvider and re-optimisation requests through
    /// ReoptimizationProvider, as ReferenceLoader.runThread calls them.
    /// </summary>
    public class PostProcessTests
    {
        /// <summary>
        /// Process receives the instance name boxed in an object array; this one array is reused by
        /// every call in the class.
        /// </summary>
        private static readonly object[] Parameters = { DatabaseTests.Instance };
        /// <summary>
        /// The two settings differ only in IsQboEnabled; QboOn lets the post-processor queue the
        /// Qbo-gated outbound rows, QboOff suppresses them.
        /// </summary>
        private const string QboOn = "[{\"CXTID\":\"XS0001\",\"IsQboEnabled\":true}]";
        private const string QboOff = "[{\"CXTID\":\"XS0001\",\"IsQboEnabled\":false}]";

        /// <summary>
        /// Returns the rows queued for one config type and one OrderID in QueueID order. OrderID
        /// holds whatever entity id the change was for, so customer and worker ids are looked up
        /// here too.
        /// </summary>
        private static DataTable Queued(string configType, decimal id)
        {
            return EngineTests.Sql("SELECT ActionType, Data, SoapAction, URL, ContentType FROM tblQueue WHERE ConfigType = @p0 AND OrderID = @p1 ORDER BY QueueID", configType, id).Tables[0];
        }

        internal static decimal NewId()
        {
            // Taking the remainder before Math.Abs keeps int.MinValue from overflowing, so the
            // result lies in 1 to 100000000; e.g. a hash of -123456789 gives -23456789, then
            // 23456789, then 23456790.
            return Math.Abs(Guid.NewGuid().GetHashCode() % 100000000) + 1;
        }

        [Fact]
        public void QuickBooks_changes_are_queued_only_when_enabled()
        {
            // off is kept for the final check, a worker added while the flag is off.
            decimal order = NewId(), customer = NewId(), worker = NewId(), off = NewId();
            // The customer name holds double quotes and the worker's first name ends in a
            // backslash, so the previousDisplayName asserts below only pass if both survive JSON
            // escaping.
            EngineTests.Sql("INSERT INTO tblCustomer (PKID, LocalName, UpdatedBy) VALUES (@p0, 'Old \"Co\"', 'clerk'); INSERT INTO tblOrder (OrderID, Status) VALUES (@p1, 6)", customer, order);
            EngineTests.Sql("INSERT INTO tblWorker (PKID, FirstName, LastName) VALUES (@p0, 'Sam\\', 'Lee')", worker);
            // Running with the flag off first works off the insert changes without queuing them,
            // so after the updates each entity has only its update's row and Single() holds.
            new PostProcessProvider(2, QboOff).Process(Parameters);
            // previousDisplayName must come from the name before this update, since the row now
            // holds New Co; the order's Status moves from 6 to 3.
            EngineTests.Sql("UPDATE tblCustomer SET LocalName = 'New Co' WHERE PKID = @p0; UPDATE tblOrder SET Status = 3 WHERE OrderID = @p1", customer, order);
            EngineTests.Sql("UPDATE tblWorker SET LastName = 'Li' WHERE PKID = @p0", worker);

            new PostProcessProvider(2, QboOn).Process(Parameters);

            // Single() fails on zero or several rows, so this also proves one queued row per
            // changed customer.
            JObject customerData = JObject.Parse((string)Queued("QuickBooksOut", customer).Rows.Cast<DataRow>().Single()["Data"]);
            Assert.Equal("Customer", (string)customerData["type"]);
            // The old LocalName, a space, then the customer id; e.g. id 123 gives Old "Co" 123.
            Assert.Equal("Old \"Co\" " + customer, (string)customerData["previousDisplayName"]);
            // The expected value is a boxed int, so the column must come back as an int for this
            // equality to hold.
            Assert.Equal(24, Queued("QuickBooksOut", customer).Rows[0]["ActionType"]);
            // The order's Status change queues an OrderPayment row; only its first row is read.
            JObject payment = JObject.Parse((string)Queued("QuickBooksOut", order).Rows[0]["Data"]);
            Assert.Equal("OrderPayment", (string)payment["type"]);
            JObject workerData = JObject.Parse((string)Queued("QuickBooksOut", worker).Rows.Cast<DataRow>().Single()["Data"]);
            Assert.Equal("HumanResource", (string)workerData["type"]);
            // Worker names join first and last with a space, then append " - HR" and the id with
            // no separator.
            Assert.Equal("Sam\\ Lee - HR" + worker, (string)workerData["previousDisplayName"]);
            // Every post-process row in the table, not only this test's, must carry a
            // ProcessedTime after the run.
            Assert.Equal(0L, EngineTests.Scalar("SELECT count(*) FROM tblPostProcessQueue WHERE ProcessedTime IS NULL"));

            EngineTests.Sql("INSERT INTO tblWorker (PKID, FirstName, LastName) VALUES (@p0, 'Al', 'Ng')", off);
            // A worker inserted and processed while the flag is off queues nothing at all.
            new PostProcessProvider(2, QboOff).Process(Parameters);
            Assert.Equal(0, Queued("QuickBooksOut", off).Rows.Count);
        }

        [Fact]
        public void Assisted_dispatch_queues_a_driver_assignment_and_a_pickup_for_the_active_provider()
        {
            // Leaves a single type-0 provider, so its ContentType is the one copied onto the
            // queued rows.
            EngineTests.Db().FetchNonSP("DELETE FROM tblAssistedDispatch; INSERT INTO tblAssistedDispatch (Type, ProviderName, ContentType) VALUES (0, 'Dispatcher', 'application/json')");
            decimal assigned = NewId(), picked = NewId();
            // The status row is inserted and processed first, so the later PickedUp update is seen
            // as a column change of an existing row.
            EngineTests.Sql("INSERT INTO tblOrderStatus (OrderID) VALUES (@p0)", picked);
            new PostProcessProvider(2, QboOn).Process(Parameters);
            // One batch adds a driver assignment for one order and sets PickedUp for the other;
            // each must yield exactly one AD row.
            EngineTests.Sql("INSERT INTO tblOrderDrivers (OrderID, DriverID) VALUES (@p0, 42); UPDATE tblOrderStatus SET PickedUp = '2026-05-01 10:00' WHERE OrderID = @p1", assigned, picked);

            new PostProcessProvider(2, QboOn).Process(Parameters);

            DataRow driver = Queued("AD", assigned).Rows.Cast<DataRow>().Single();
            Assert.Equal(12, driver["ActionType"]);
            // For these rows SoapAction carries the source table name, and for the pickup Data
            // carries the changed column name.
            Assert.Equal("tblOrderDrivers", driver["SoapAction"]);
            Assert.Equal("application/json", driver["ContentType"]);
            DataRow pickup = Queued("AD", picked).Rows.Cast<DataRow>().Single();
            Assert.Equal("tblOrderStatus", pickup["SoapAction"]);
            Assert.Equal("PickedUp", pickup["Data"]);
        }

        [Fact]
        public void A_recurring_rate_change_posts_the_order_and_its_flags_with_the_token()
        {
            using (var listener = new HttpTestListener())
            {
                // Emptying tblLicenseKey leaves the listener's URL as the only WebSitesBaseUrl,
                // which is where the rate request is sent.
                EngineTests.Db().FetchNonSP("DELETE FROM tblLicenseKey");
                EngineTests.Sql("INSERT INTO tblLicenseKey (WebSitesBaseUrl) VALUES (@p0)", listener.Url);
                // The literal OrderID is what the body's first orderIds entry is checked against.
                EngineTests.Db().FetchNonSP("INSERT INTO tblRecurringRerate (OrderID, OrderActive, OrderBaseRate, OrderSurcharges, DriverActive) VALUES (7701, true, true, true, true)");

                new PostProcessProvider(2, QboOn).Process(Parameters);

                // Single() fails unless the run made exactly one HTTP call.
                HttpTestListener.Request request = listener.Requests.Single();
                Assert.Equal("/CxtWebService/CXTWCF.svc/OrderRate", request.Path);
                Assert.StartsWith("Token ", request.Headers["Authorization"]);
                JObject body = JObject.Parse(request.Body);
                Assert.Equal(7701m, (decimal)body["orderIds"][0]);
                // OrderBaseRate, OrderSurcharges and DriverActive come out as recalculateBase,
                // recalculateSurcharges and rateDriverPay; recalculateItems stays false since no
                // column for it was set.
                Assert.True((bool)body["rateOrderFlags"]["recalculateBase"] && (bool)body["rateOrderFlags"]["recalculateSurcharges"] && (bool)body["rateOrderFlags"]["rateDriverPay"]);
                Assert.False((bool)body["rateOrderFlags"]["recalculateItems"]);
            }
        }

        [Fact]
        public void Moved_stops_and_time_window_changes_queue_re_optimisation_which_the_processor_works_off()
        {
            // Two fresh route ids: r1 gets the stop that will move plus the order's stops, r2 one
            // stop timed earlier than the moving one.
            string r1 = "R" + NewId(), r2 = "R" + NewId();
            decimal order = NewId();
            int moved = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblOrderRouteStops (RouteID, PostDate, StopTimeMin) VALUES (@p0, '2026-05-01', '2026-05-01 12:00') RETURNING PKID", r1));
            EngineTests.Sql("INSERT INTO tblOrderRouteStops (RouteID, PostDate, StopTimeMin) VALUES (@p0, '2026-05-01', '2026-05-01 09:00')", r2);
            // live is the order's stop without an ArrivalTime; the order's second stop on r1 has
            // one.
            int live = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblOrderRouteStops (OrderID, RouteID, PostDate, DriverID, StopType) VALUES (@p0, @p1, '2026-05-01', 5, 0) RETURNING PKID", order, r1));
            EngineTests.Sql("INSERT INTO tblOrderRouteStops (OrderID, RouteID, PostDate, DriverID, StopType, ArrivalTime) VALUES (@p0, @p1, '2026-05-01', 5, 0, localtimestamp)", order, r1);
            EngineTests.Sql("INSERT INTO tblOrderStatus (OrderID, AtOrigin) VALUES (@p0, localtimestamp); INSERT INTO tblOrder (OrderID, ReadyTimeTo) VALUES (@p0, '2026-05-01 10:00')", order);
            // Settling run: post-processing the setup and then re-optimising must leave no
            // post-process rows pending.
            new PostProcessProvider(2, QboOn).Process(Parameters);
            new ReoptimizationProvider(2, QboOn).Process(Parameters);
            // The re-optimiser's new sequences are not post-processed again.
            Assert.Equal(0L, EngineTests.Scalar("SELECT count(*) FROM tblPostProcessQueue WHERE ProcessedTime IS NULL"));

            // Moving a stop to another route and changing the order's ReadyTimeTo are the two
            // changes whose requests are checked next.
            EngineTests.Sql("UPDATE tblOrderRouteStops SET RouteID = @p0 WHERE PKID = @p1; UPDATE tblOrder SET ReadyTimeTo = '2026-05-01 11:00' WHERE OrderID = @p2", r2, moved, order);
            new PostProcessProvider(2, QboOn).Process(Parameters);

            // Reads only unprocessed requests keyed on the moved or the live stop's PKID.
            DataTable requests = EngineTests.Sql("SELECT RouteID, PKID FROM tblReOptimizationRequests WHERE PKID IN (@p0, @p1) AND ProcessedTime IS NULL", moved, live).Tables[0];
            // The move yields one request per route it touches; rows without a RouteID are
            // dropped, and OrderBy on r == r2 puts r1 (false) before r2 (true).
            Assert.Equal(new[] { r1, r2 }, requests.Rows.Cast<DataRow>().Where(r => !(r["RouteID"] is DBNull)).Select(r => (string)r["RouteID"]).OrderBy(r => r == r2));
            // The ReadyTimeTo change gives the live stop exactly one request.
            Assert.Equal(1, requests.Rows.Cast<DataRow>().Count(r => Convert.ToInt32(r["PKID"]) == live));

            new ReoptimizationProvider(2, QboOn).Process(Parameters);

            Assert.Equal(0L, EngineTests.Scalar("SELECT count(*) FROM tblReOptimizationRequests WHERE ProcessedTime IS NULL"));
            // r2 now holds its 09:00 stop and the moved 12:00 stop, and after re-optimising the
            // moved one is numbered 2.
            Assert.Equal(2, EngineTests.Scalar("SELECT Sequence FROM tblOrderRouteStops WHERE PKID = @p0", moved));
        }
    }
}
