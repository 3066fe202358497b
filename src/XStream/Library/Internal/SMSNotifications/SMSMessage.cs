/*
 * Pairs a status alert action type with the SMS text template used for that action.
 */
using LordeVan.Utilities.Alerts;

namespace LordeVan.XStream.Library.Internal.SMSNotifications
{
    public class SMSMessage
    {
        public StatusAlert.ActionTypes ActionType { get; set; }
        public string Message { get; set; }

        public SMSMessage(StatusAlert.ActionTypes actionType, string message)
        {
            ActionType = actionType;
            Message = message;
        }
    }
}
