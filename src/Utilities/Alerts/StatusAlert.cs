/*
 * Defines the order and stop events that status alerts can be raised for, as an enum nested in the
 * StatusAlert class.
 */
namespace LordeVan.Utilities.Alerts
{
    public class StatusAlert
    {
        /// <summary>The order and stop events that status alerts are sent for.</summary>
        public enum ActionTypes
        {
            /// <summary>
            /// Numbering starts at 1, so no named member has the value 0. Every later member is one
            /// more than the one before it, which means inserting or reordering a member renumbers
            /// all the members after it.
            /// </summary>
            Added = 1,
            Confirmed,
            PickedUp,
            Delivered,
            SignedFor,
            StopArriveTime,
            StopCompleted,
            StopSignedFor,
            AddressChanged,
            AtDestination,
            AtOrigin,
            Canceled,
            Dispatched,
            DriverUnAssigned,
            InvoiceAdded,
            IsNext,
            IsNextPickup,
            ParcelDriverComment,
            RateChanged,
            ReceivedAtDock,
            StatusCodeAdded,
            StatusCodeUpdated,
            Updated,
            Verified,
            POD,
            DeliveryETAUpdated,
            StopActivated,
            StopAssignedToDriver,
            StopCreated,
            StopDeactivated,
            StopPod,
            StopParcelDriverComment,
            StopStatusCodeAdded,
            StopStatusCodeUpdated,
            StopUnassigned,
            StopETAUpdated
        }
    }
}
