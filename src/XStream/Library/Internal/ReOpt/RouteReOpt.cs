using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using LordeVan.Utilities.Database;
using System.Data;

namespace LordeVan.XStream.Library.Internal.ReOpt
{
    public static class RouteReOpt
    {
        private const string SP_INSERT_RE_OPT_QUEUE = "spInsertRouteReOptimizationRequest";
        private const string SP_GET_STOPS_FOR_ORDER = "spRO_GetRouteStopsForOnDemandOrder";

        private static readonly notLog4Net _log = new notLog4Net(typeof(RouteReOpt));

        /// <summary>
        /// Generate request to re-optimize routes when an on-demand order time window changes.
        /// This works by finding impacted routes which do not have an actual arrival yet and
        /// generating a request to re-optimize those routes.  An impacted route is one that
        /// effects the pickup or destination of an order that has a live status.
        /// </summary>
        /// <param name="orderId">The PKID of the affected on-demand order</param>
        /// <param name="pickupChange">True if the pickup time windows changed</param>
        /// <param name="destChange">True if the destination time windows changed</param>
        public static void HandleOnDemandSortedTimeWindowChange(string orderId, bool pickupChange, bool destChange)
        {
            var dba = new CxtbllAccess();

            // fetch the route stops of orderId
            var sql = SP_GET_STOPS_FOR_ORDER;
            var parameters = new List<SqlParameter>();
            parameters.Add(SqlParameterHelper.createSqlParameter("orderid", SqlDbType.Decimal, orderId));
            using (var dsd = dba.FetchSP(sql, parameters))
            {
                if (dsd.Tables.Count > 0 && dsd.Tables[0].Rows.Count > 0)
                {
                    // no driver, has actual arrival or not active
                    Func<DataRow, bool> haveResult = r => 
                        r["DriverID"] is DBNull 
                        || !(r["ArrivalTime"] is DBNull)
                        || r["IsActive"].ToString() != "1";

                    foreach (DataRow row in dsd.Tables[0].Rows)
                    {
                        var stopType = row.GetFromDB<byte>("stopType");
                        // Rows with no driver, an actual arrival, or IsActive other than "1" are
                        // skipped, so those stops are never queued.
                        if (stopType != null && !haveResult(row))
                        {
                            // Stop type 1 is paired with destination changes and 0 with pickup
                            // changes; any other type queues nothing.
                            if (destChange && stopType == 1)
                            {
                                GenerateRouteReoptimizationRequest(row["PKID"].ToString());
                            }
                            else if (pickupChange && stopType == 0)
                            {
                                GenerateRouteReoptimizationRequest(row["PKID"].ToString());
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Insert and delete triggers always queue the stop; an update queues it only on a
        /// significant change. A RouteID or PostDate change also queues the old and new route, so
        /// one update can queue three requests.
        /// </summary>
        public static void HandleRouteStop(PostProcess.TriggerType triggerType, string tablePKID, Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            if (triggerType != PostProcess.TriggerType.TableUpdate || CheckForSignificantChange(deletedItems, insertedItems))
            {
                // request to re-optimize the route that was updated
                RouteReOpt.GenerateRouteReoptimizationRequest(tablePKID);
            }

            // if the route id or post date has changed, then we need to request a re-optimize for the old and the new route
            if (triggerType == PostProcess.TriggerType.TableUpdate && ReOptUtilities.CheckIfChanges(deletedItems, insertedItems, "RouteID", "PostDate").Count() > 0)
            {
                // Only an update has an old and a new row: old values come from deletedItems and
                // new ones from insertedItems; both must hold RouteID and PostDate or the indexer
                // throws.
                RouteReOpt.GenerateRouteReoptimizationRequest(deletedItems["RouteID"], deletedItems["PostDate"], tablePKID);
                RouteReOpt.GenerateRouteReoptimizationRequest(insertedItems["RouteID"], insertedItems["PostDate"], tablePKID);
            }

        }

        /// <summary>
        /// Only these columns count as significant for a stop that stays live.
        /// </summary>
        private static List<string> significantRouteStopFields = new List<string>()
        {
            "Lat", "Lon", "StopTimeMin", "StopTimeMax", "POD", "CompletedTime"
        };

        /// <summary>
        /// Both dictionaries must contain IsActive or the indexer throws. A stop is live when
        /// active with no ArrivalTime key; any ArrivalTime key counts as arrived.
        /// </summary>
        public static bool CheckForSignificantChange(Dictionary<string, string> deletedItems, Dictionary<string, string> insertedItems)
        {
            Func<Dictionary<string, string>, bool> isActiveNoResult = i => !i.ContainsKey("ArrivalTime") && i["IsActive"] == "1";
            var iResult = isActiveNoResult(insertedItems);
            var dResult = isActiveNoResult(deletedItems);
            // Entering or leaving the live state is significant even when no listed field changed.
            if (iResult ^ dResult) // toggle
            {
                return true;
            }

            // Here iResult true means live before and after; e.g. a Lat change on an arrived stop
            // returns false.
            if (iResult && ReOptUtilities.CheckIfChanges(deletedItems, insertedItems, significantRouteStopFields).Count() > 0)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Inserts a record into the "Route Re-Optimization Requests" queue table.
        /// </summary>
        private static void GenerateRouteReoptimizationRequest(string routeId, string postdate, string pkid)
        {
            // Failures are logged and swallowed, so a lost queue insert never aborts the caller.
            try
            {
                _log.Debug($"GenerateRouteReoptimizationRequest(routeId: '{routeId}', postdate: '{postdate}', pkid: '{pkid}')");
                CxtbllAccess cxba = new CxtbllAccess();
                cxba.FetchSP(SP_INSERT_RE_OPT_QUEUE, new List<Parameter>() {
                    new Parameter("PostDate", SqlDbType.DateTime, postdate),
                    new Parameter("RouteID", SqlDbType.VarChar, routeId, -1),
                    new Parameter("PKID", SqlDbType.Decimal, pkid)
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Inserts a record into the "Route Re-Optimization Requests" queue table.
        /// </summary>
        private static void GenerateRouteReoptimizationRequest(string pkid)
        {
            try
            {
                _log.Debug($"GenerateRouteReoptimizationRequest(pkid: '{pkid}')");
                CxtbllAccess cxba = new CxtbllAccess();
                cxba.FetchSP(SP_INSERT_RE_OPT_QUEUE, new List<Parameter>() {
                    new Parameter("PKID", SqlDbType.Decimal, pkid)
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
    }
}
