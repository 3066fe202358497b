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
        private static readonly object[] Parameters = { DatabaseTests.Instance };
        private const string QboOn = "[{\"CXTID\":\"XS0001\",\"IsQboEnabled\":true}]";

        private static void Change(string table, string trigger, string key, string inserted, string deleted)
        {
            Func<string, string> json = v => v == null ? "NULL" : "'" + v.Replace("'", "''") + "'";
            EngineTests.Db().FetchNonSP(string.Format("INSERT INTO tblPostProcessQueue (TableName, TriggerType, TablePKID, Inserted, Deleted) VALUES ('{0}', '{1}', '{2}', {3}, {4})", table, trigger, key, json(inserted), json(deleted)));
        }

        private static DataTable Queued(string configType, decimal id)
        {
            return EngineTests.Db().FetchNonSP("SELECT ActionType, Data, SoapAction, URL, ContentType FROM tblQueue WHERE ConfigType = '" + configType + "' AND OrderID = " + id + " ORDER BY QueueID").Tables[0];
        }

        private static decimal NewId()
        {
            return Math.Abs(Guid.NewGuid().GetHashCode() % 100000000) + 1;
        }

        [Fact]
        public void QuickBooks_changes_are_queued_only_when_enabled()
        {
            decimal customer = NewId(), order = NewId(), worker = NewId();
            Change("tblCustomer", "UPDATE", customer.ToString(), "{\"LocalName\":\"New Co\",\"UpdatedBy\":\"clerk\"}", "{\"LocalName\":\"Old Co\",\"UpdatedBy\":\"clerk\"}");
            Change("tblOrder", "UPDATE", order.ToString(), "{\"OrderID\":\"" + order + "\",\"Status\":\"3\"}", "{\"OrderID\":\"" + order + "\",\"Status\":\"6\"}");
            Change("tblWorker", "INSERT", worker.ToString(), "{\"FirstName\":\"Sam\",\"LastName\":\"Lee\"}", null);

            new PostProcessProvider(2, QboOn).Process(Parameters);

            Assert.Equal("Customer", (string)JObject.Parse((string)Queued("QuickBooksOut", customer).Rows[0]["Data"])["type"]);
            Assert.Equal(24, Queued("QuickBooksOut", customer).Rows[0]["ActionType"]);
            JObject payment = JObject.Parse((string)Queued("QuickBooksOut", order).Rows[0]["Data"]);
            Assert.Equal("OrderPayment", (string)payment["type"]);
            Assert.Equal("HumanResource", (string)JObject.Parse((string)Queued("QuickBooksOut", worker).Rows[0]["Data"])["type"]);
            Assert.Equal(0L, EngineTests.Scalar("SELECT count(*) FROM tblPostProcessQueue WHERE ProcessedTime IS NULL"));

            decimal off = NewId();
            Change("tblWorker", "INSERT", off.ToString(), "{\"FirstName\":\"Al\",\"LastName\":\"Ng\"}", null);
            new PostProcessProvider(2, "[{\"CXTID\":\"XS0001\",\"IsQboEnabled\":false}]").Process(Parameters);
            Assert.Equal(0, Queued("QuickBooksOut", off).Rows.Count);
        }

        [Fact]
        public void Assisted_dispatch_queues_a_driver_assignment_and_a_pickup_for_the_active_provider()
        {
            EngineTests.Db().FetchNonSP("DELETE FROM tblAssistedDispatch; INSERT INTO tblAssistedDispatch (Type, ProviderName, ContentType) VALUES (0, 'Dispatcher', 'application/json')");
            decimal assigned = NewId(), picked = NewId();
            Change("tblOrderDrivers", "INSERT", "1", "{\"OrderID\":\"" + assigned + "\",\"DriverID\":\"42\"}", null);
            Change("tblOrderStatus", "UPDATE", picked.ToString(), "{\"OrderID\":\"" + picked + "\",\"PickedUp\":\"2026-05-01 10:00\"}", "{\"OrderID\":\"" + picked + "\"}");

            new PostProcessProvider(2, QboOn).Process(Parameters);

            DataRow driver = Queued("AD", assigned).Rows.Cast<DataRow>().Single();
            Assert.Equal(12, driver["ActionType"]);
            Assert.Equal("tblOrderDrivers", driver["SoapAction"]);
            Assert.Equal("application/json", driver["ContentType"]);
            Assert.Equal("tblOrderStatus", Queued("AD", picked).Rows.Cast<DataRow>().Single()["SoapAction"]);
        }

        [Fact]
        public void A_recurring_rate_change_posts_the_order_and_its_flags_with_the_token()
        {
            using (var listener = new HttpTestListener())
            {
                EngineTests.Db().FetchNonSP("DELETE FROM tblLicenseKey; INSERT INTO tblLicenseKey (WebSitesBaseUrl) VALUES ('" + listener.Url + "')");
                Change("tblRecurringRerate", "INSERT", "9", "{\"OrderID\":\"7701\",\"OrderActive\":\"1\",\"OrderBaseRate\":\"1\",\"OrderItems\":\"0\",\"OrderSurcharges\":\"1\",\"OrderAllowCharge\":\"0\",\"DriverActive\":\"1\",\"DriverAllow2\":\"0\"}", null);

                new PostProcessProvider(2, QboOn).Process(Parameters);

                HttpTestListener.Request request = listener.Requests.Single();
                Assert.Equal("/CxtWebService/CXTWCF.svc/OrderRate", request.Path);
                Assert.StartsWith("Token ", request.Headers["Authorization"]);
                JObject body = JObject.Parse(request.Body);
                Assert.Equal(7701m, (decimal)body["orderIds"][0]);
                Assert.True((bool)body["rateOrderFlags"]["recalculateBase"] && (bool)body["rateOrderFlags"]["recalculateSurcharges"] && (bool)body["rateOrderFlags"]["rateDriverPay"]);
                Assert.False((bool)body["rateOrderFlags"]["recalculateItems"]);
            }
        }

        [Fact]
        public void Moved_stops_and_time_window_changes_queue_re_optimisation_which_the_processor_works_off()
        {
            string r1 = "R" + NewId(), r2 = "R" + NewId();
            int moved = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblOrderRouteStops (RouteID, PostDate, StopTimeMin) VALUES ('" + r2 + "', '2026-05-01', '2026-05-01 12:00') RETURNING PKID"));
            EngineTests.Db().FetchNonSP("INSERT INTO tblOrderRouteStops (RouteID, PostDate, StopTimeMin) VALUES ('" + r2 + "', '2026-05-01', '2026-05-01 09:00')");
            Change("tblOrderRouteStops", "UPDATE", moved.ToString(), "{\"RouteID\":\"" + r2 + "\",\"PostDate\":\"2026-05-01\",\"IsActive\":\"1\"}", "{\"RouteID\":\"" + r1 + "\",\"PostDate\":\"2026-05-01\",\"IsActive\":\"1\"}");
            decimal order = NewId();
            int live = Convert.ToInt32(EngineTests.Scalar("INSERT INTO tblOrderRouteStops (OrderID, RouteID, PostDate, DriverID, StopType) VALUES (" + order + ", '" + r1 + "', '2026-05-01', 5, 0) RETURNING PKID"));
            EngineTests.Db().FetchNonSP("INSERT INTO tblOrderRouteStops (OrderID, RouteID, PostDate, DriverID, StopType, ArrivalTime) VALUES (" + order + ", '" + r1 + "', '2026-05-01', 5, 0, localtimestamp)");
            EngineTests.Db().FetchNonSP("INSERT INTO tblOrderStatus (OrderID, AtOrigin) VALUES (" + order + ", localtimestamp)");
            Change("tblOrder", "UPDATE", order.ToString(), "{\"OrderID\":\"" + order + "\",\"ReadyTimeTo\":\"2026-05-01 11:00\"}", "{\"OrderID\":\"" + order + "\",\"ReadyTimeTo\":\"2026-05-01 10:00\"}");

            new PostProcessProvider(2, QboOn).Process(Parameters);

            DataTable requests = EngineTests.Db().FetchNonSP("SELECT RouteID, PKID FROM tblReOptimizationRequests WHERE PKID IN (" + moved + "," + live + ") AND ProcessedTime IS NULL").Tables[0];
            Assert.Equal(new[] { r1, r2 }, requests.Rows.Cast<DataRow>().Where(r => !(r["RouteID"] is DBNull)).Select(r => (string)r["RouteID"]).OrderBy(r => r == r2));
            Assert.Equal(1, requests.Rows.Cast<DataRow>().Count(r => Convert.ToInt32(r["PKID"]) == live));

            new ReoptimizationProvider(2, QboOn).Process(Parameters);

            Assert.Equal(0L, EngineTests.Scalar("SELECT count(*) FROM tblReOptimizationRequests WHERE ProcessedTime IS NULL"));
            Assert.Equal(2, EngineTests.Scalar("SELECT Sequence FROM tblOrderRouteStops WHERE PKID = " + moved));
        }
    }
}
