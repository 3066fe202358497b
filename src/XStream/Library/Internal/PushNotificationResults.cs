namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Used to transport the result of a mobile app push notification
    /// </summary>
    public class PushNotificationResults
    {
        public string status { get; set; }
        /// <summary>
        /// The DataRow this push result relates to, carried so the caller can match the result back
        /// to its source record.
        /// </summary>
        public System.Data.DataRow row { get; set; }
        public string msg { get; set; }
        public string AuthenticatedUser { get; set; }
        public string pushToken { get; set; }

    }
}
