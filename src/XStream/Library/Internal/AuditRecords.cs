/*
 * Holds one audit row: the table and field that changed for an order, the old and new values, and
 * who made the change and when. Values are stored exactly as given, with no checks.
 */
namespace LordeVan.XStream.Library.Internal
{
    public class AuditRecords
    {
        /// <summary>
        /// Leaves every string null and OrderID at 0.
        /// </summary>
        public AuditRecords()
        { 
        }
        /// <summary>
        /// Short form for rows that carry only key, order and time; the five descriptive fields
        /// become string.Empty, not null.
        /// </summary>
        public AuditRecords(string PKID, decimal OrderID, string UpdatedTime)
            : this(PKID, OrderID, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, UpdatedTime)
        { 
        }

        public AuditRecords(string PKID, decimal OrderID, string TableName, string FieldName, string OldValue, string NewValue, string UpdatedBy, string UpdatedTime)
        {
            this.PKID = PKID;
            this.OrderID = OrderID;
            this.TableName = TableName;
            this.FieldName = FieldName;
            this.OldValue = OldValue;
            this.NewValue = NewValue;
            this.UpdatedBy = UpdatedBy;
            this.UpdatedTime = UpdatedTime;
        }

        public string PKID { get; set; }
        public decimal OrderID { get; set; }
        public string TableName { get; set; }
        public string FieldName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedTime { get; set; }
    }
}
