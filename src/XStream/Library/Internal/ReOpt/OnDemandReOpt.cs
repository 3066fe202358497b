using LordeVan.Utilities.Database;
using LordeVan.XStream.Library.Internal.SMSNotifications;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace LordeVan.XStream.Library.Internal.ReOpt
{
    /**
        OnDemand OrderId notes:
        ----------------------_
        OrderId doesn't change for the life of the order, so it just need to be written into the changelog on OrderInsert,
        so we can discover it on an update event.
        The only time the OrderId will change is if the user intervenes and changes the OrderId, in that case we ignore it and leave as is,
        along with any other update events for this order until the scan after the order has been sealed for re-opt. This just updates the
        order record adding in the new OrderId. That's just the existing behaviour.
        On distinction from the Order update trigger, the OrderId is available as the PKID of the record (the new orderId in special cases above),
        we need that to be able to trigger the reopt proc, after we have calculated the other required data.

        OnDemand Re-Opt Algo
        --------------------
        case:
        -----
            Adding an order
            ---------------
                on initial order creation
                ~~~~~~~~~~~~~~~~~~~~~~~~~
                    1) Careful Unsealed Insert (from website)
                        Scan at 1 minute respond and confirm required current location and cluster pos
                        Update submitted on demand request
                    2) Trigger Unsealed Insert
                        Leave as is

                    3) Careful Sealed Insert (from Order Form)
                        Scan on cycle time
            Changing timewindow
            -------------------
                on On-Demand-Site-Time-Window change
                ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~
                    Careful Unsealed update
                        Leave as is
                    Careful Sealed update
                        Request reopt
                    Careful Insert
                        Leave as is
                    Careful Delete
                        ???
                    ---------------
                    Trigger Unsealed update
                        Leave as is
                    Trigger Sealed update
                        Leave as is??
                    Trigger Insert
                        Leave as is
                    Trigger Delete
                        Leave as is

//////////////////////choose One Time window per order/////////////////////////////////////
            Changing address/pickup/delivery
            ---------------------------------
                on change of Del adress (Lat/Lon) set loc state at unknown
                • ODStatus:AtOrigin_null .. AtDestination  -> UnKnown (run scan in 1 min)
                on change of Pick address (Lat/Lon) set loc state at unknown
                • ODStatus:AtOrigin null  AND AtDestination  -> UnKnown (run scan in 1 min)
//////////////////////////////////////////////////////////////////////////////////////////
                on change of Del and/or Pick timewindow
                    Reject until Sealed
                        unless timewindow become empty or impossible,
                        Reject and notify user changes rejected
                    Insert and Reschedule

            changing status
            ---------------

                New / Unconfirmed
                                    -> Start
                    Locations       -> AtOrigin everything else running *
                    Cluster Pos     -> changes, *
                    if Ready then needed, reroute *important to stop the squaed off route or 1st delivery

                • AtOrigin_not null to AtOrigin_null            much like above
                • AtDestination_not null to AtDestination_null

            check other updates

            removing an order
            -----------------
            Find route / remove from route
    */
    public static class OnDemandReOpt
    {
        /// <summary>
        /// Decides whether a change to an on-demand order needs a re-optimization request.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof(OnDemandReOpt));

        /// <summary>
        /// These column names must match the keys in the deleted and inserted row dictionaries. A
        /// column that is renamed in the data and not here will no longer be detected.
        /// </summary>
        private static List<string> PickupTimeWindowFields =   new List<string> { "ReadyTimeFrom" , "ReadyTimeTo"  };
        private static List<string> DeliveryTimeWindowFields = new List<string> { "DueTimeFrom"   , "DueTimeTo"    };
        private static List<string> PickupLocationFields =     new List<string> { "OriginLat"     , "OriginLon"   };
        private static List<string> DeliveryLocationFields =   new List<string> { "DestLat"       , "DestLon"     };
        private static List<string> ODStatusEventFields =      new List<string> { "AtOrigin"      , "AtDestination" };

        /// <summary>
        /// originChanged and destChanged are also set by a time-window change on the same side, not
        /// only by a location change.
        /// </summary>
        public class OnDemandChange
        {
            public bool timeWindowsChanged { get; set; }
            public bool originChanged { get; set; }
            public bool destChanged { get; set; }
            public bool originTimeWindowChanged { get; set; }
            public bool destTimeWindowChanged { get; set; }
        }

        private const string SP_REOPT_ON_DEMAND_ORDER = "spInsertOnDemandReOptimizationRequest";
        private const string SP_ON_DEMAND_INFO = "spRO_GetOnDemandOrderInfo";

        /// <summary>
        /// tablePKID is sent as the order id, so it must parse as a decimal.
        /// </summary>
        public static void HandleOrderStatusUpdate(string tablePKID, Dictionary<string, string> deleted, Dictionary<string, string> inserted)
        {
            if (CheckOrderStatusStateChange(deleted, inserted))
            {
                OnDemandReOpt.GenerateOnDemandReoptimizationRequestByOrderId(tablePKID, "orderid");
            }
        }

        /// <summary>
        /// True only when a field is in one snapshot and absent from the other. A value changing
        /// while the key stays present in both does not count.
        /// </summary>
        public static bool CheckOrderStatusStateChange(Dictionary<string, string> deleted, Dictionary<string, string> inserted) => 
            ODStatusEventFields.Any(key => deleted.ContainsKey(key) ^ inserted.ContainsKey(key));

        /// <summary>
        /// A location or window change asks for a re-opt only while the driver has not yet arrived
        /// at that side. Time-window changes go to the route handler regardless of arrival.
        /// </summary>
        public static void HandleOnDemandUpdate(string tablePKID, Dictionary<string, string> deleted, Dictionary<string, string> inserted)
        {
            var changes = GetOnDemandChanges(deleted, inserted);
            if (changes.originChanged || changes.destChanged)
            {
                var arrivalTimes = GetArrivalTimes(tablePKID);
                // When no info row is found, arrivalTimes is null, both checks see null, and a
                // request is generated.
                if ((changes.originChanged && arrivalTimes?.origin == null) || (changes.destChanged && arrivalTimes?.dest == null))
                {
                    GenerateOnDemandReoptimizationRequestByOrderId(tablePKID, "orderid");
                }
            }

            if (changes.timeWindowsChanged)
            {
                RouteReOpt.HandleOnDemandSortedTimeWindowChange(tablePKID, changes.originTimeWindowChanged, changes.destTimeWindowChanged);
            }
        }

        /// <summary>
        /// Example: only DueTimeTo differs, so destChanged, destTimeWindowChanged and
        /// timeWindowsChanged are true and the origin flags are false.
        /// </summary>
        public static OnDemandChange GetOnDemandChanges(Dictionary<string, string> deleted, Dictionary<string, string> inserted)
        {
            var changes = ReOptUtilities.GetChanges(deleted, inserted);
            var pickupChanged = changes.Any(PickupLocationFields.Contains);
            var deliveryChanged = changes.Any(DeliveryLocationFields.Contains);
            var pickupTimeWindowChanged = changes.Any(PickupTimeWindowFields.Contains);
            var deliveryTimeWindowChanged = changes.Any(DeliveryTimeWindowFields.Contains);

            return new OnDemandChange
            {
                timeWindowsChanged = deliveryTimeWindowChanged || pickupTimeWindowChanged,
                originChanged = pickupChanged || pickupTimeWindowChanged,
                destChanged = deliveryChanged || deliveryTimeWindowChanged,
                originTimeWindowChanged = pickupTimeWindowChanged,
                destTimeWindowChanged = deliveryTimeWindowChanged
            };
        }

        private class ArrivalTimes
        {
            public DateTime? origin { get; set; }
            public DateTime? dest { get; set; }
        }

        //Fetch the order's arrival times at origin and destination
        private static ArrivalTimes GetArrivalTimes(string orderid)
        {
            // GetFromDB is assumed to return null for a DB null. Otherwise an order with no
            // arrival would look as if it had arrived.
            var syradexDB = new CxtbllAccess();
            var parameters = new List<Parameter>
            {
                new Parameter("orderId", SqlDbType.Decimal, orderid)
            };
            using (DataSet dsArrivalTimes = syradexDB.FetchSP(SP_ON_DEMAND_INFO, parameters))
            {
                if (dsArrivalTimes.Tables.Count > 0 && dsArrivalTimes.Tables[0].Rows.Count > 0)
                {
                    DataRow r = dsArrivalTimes.Tables[0].Rows[0];
                    return new ArrivalTimes
                    {
                        origin = r.GetFromDB<DateTime>("AtOrigin"),
                        dest = r.GetFromDB<DateTime>("AtDestination")
                    };
                }

                // No row for the order returns null, not an empty ArrivalTimes.
                return null;
            }
        }


        //Insert Reopt Request
        public static void GenerateOnDemandReoptimizationRequestByOrderId(string pkid, string parameter)
        {
            // Errors are logged and swallowed, so callers never learn that a request failed.
            try
            {
                _log.Debug($"GenerateOnDemandReoptimizationRequestByOrderId(pkid: '{pkid}', parameter: '{parameter}')");

                CxtbllAccess syradexDB = new CxtbllAccess();
                // The type of the single stored-procedure parameter follows its name: "orderid"
                // binds as Decimal, any other name as Int. pkid must parse as that type.
                bool isOrderId = parameter == "orderid";

                syradexDB.FetchSP(SP_REOPT_ON_DEMAND_ORDER, new List<Parameter>
                {
                    new Parameter(parameter, isOrderId ? SqlDbType.Decimal : SqlDbType.Int, pkid)
                });
            }
            catch (Exception exc)
            {
                _log.Error(exc);
            }
        }
    }
}
