/*
 * Turns row changes reported by database triggers into QuickBooks Online export queue entries.
 * QuickBooksOnlineProcess first reads the profile settings JSON to see whether export is on. It
 * then switches on the table name and compares the old (deleted) and new (inserted) column
 * dictionaries against fixed column lists. When a change matters, it builds a small JSON payload
 * and hands it to InsertQboQueueEntry, InsertQboQueueEntryIfNotExists or
 * DoQbExportBasedUponInvoicePresence, each of which calls a stored procedure with parameters built
 * by GetParameters. Errors are logged rather than thrown back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LordeVan.XStream.Library.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordeVan.Utilities.General;
using static LordeVan.XStream.Library.GeneralUtility;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// This class contains only static methods that queue QuickBooks Online exports
    /// for changes made to customers, orders, route stops, profiles and workers
    /// </summary>
    public class QuickBooksOnline
    {   
        private static readonly notLog4Net _log = new notLog4Net(typeof(QuickBooksOnline));

        // These columns denote specific columns from various mobileapp models
        // not all of the columns in a model matter but some do
        private static List<string> CUSTOMER_AGING_COLS_TO_CHECK = new List<string> {
            "StartPastDueEnforcementDay",
            "StartCreditHoldEnforcementDay"
        };
            
        /// <summary>
        /// Columns of tblCustomer compared by hasDataChanged on an UPDATE; a difference in any one
        /// of them queues a Customer export just as an INSERT does.
        /// </summary>
        private static List<string> CUSTOMER_MODEL_COLS_TO_CHECK = new List<string> {
            "LocalName",
            "LocalAddress",
            "LocalState",
            "LocalZip",
            "LocalPlus4",
            "LocalPhone1",
            "LocalPhone2",
            "LocalFax",
            "LocalEmail",
            "LocalLat",
            "LocalLon",
            "BillingAddress",
            "BillingAddress2",
            "BillingState",
            "BillingZip",
            "BillingPlus4",
            "BillingPhone",
            "BillingFax",
            "BillingEmail",
            "BillingLat",
            "BillingLon",
            "BillingStatus",
            "Notes",
            "BillingTerms",
            "UseLocalAsBilling"
        };

        /// <summary>
        /// Charge and quantity columns of a route stop; a change in any of them, on a stop whose
        /// old and new invoice numbers are both present, queues an Invoice update.
        /// </summary>
        private static List<string> ROUTE_STOP_MODEL_COLS_TO_CHECK = new List<string> {
            "BookedAmount",
            "PiecesCharge",
            "WeightCharge",
            "Rate",
            "MiscCharge1",
            "MiscCharge2",
            "RouteSurchargePrice",
            "Pieces",
            "Weight",
            "MiscQty1",
            "MiscQty2",
            "MiscItem1",
            "MiscItem2"
        };

        private static List<string> ROUTE_STOP_INVOICE_NUM_COLS_TO_CHECK = new List<string> {
            "InvoiceNumber"
        };

        /// <summary>
        /// Profile columns that feed the aging calculation; a change to any of them queues one
        /// aging entry covering all customers instead of one entry per customer.
        /// </summary>
        private static List<string> PROFILE_COLS_TO_CHECK = new List<string> {
            "AgingPeriod",
            "StartPastDueEnforcementDay",
            "StartCreditHoldEnforcementDay"
        };

        /// <summary>
        /// Worker columns compared on an UPDATE; a difference in any of them queues a HumanResource
        /// export.
        /// </summary>
        private static List<string> WORKER_COLS_TO_CHECK = new List<string> {
            "LastName",
            "FirstName",
            "Address",
            "Address2",
            "City",
            "Zip",
            "State",
            "Notes",
            "Email1",
            "Phone",
            "MobilePhone",
            "FaxPhone",
        };

        private const string TBL_CUSTOMER_COL_LOCAL_NAME                = "LocalName";
        private const string TBL_CUSTOMER_COL_LOCAL_ADDRESS             = "LocalAddress";
        private const string TBL_CUSTOMER_COL_LOCAL_STATE               = "LocalState";
        private const string TBL_CUSTOMER_COL_LOCAL_ZIP                 = "LocalZip";
        private const string TBL_CUSTOMER_COL_LOCAL_PLUS_4              = "LocalPlus4";
        private const string TBL_CUSTOMER_COL_LOCAL_PHONE_1             = "LocalPhone1";
        private const string TBL_CUSTOMER_COL_LOCAL_PHONE_2             = "LocalPhone2";
        private const string TBL_CUSTOMER_COL_LOCAL_FAX                 = "LocalFax";
        private const string TBL_CUSTOMER_COL_LOCAL_EMAIL               = "LocalEmail";
        private const string TBL_CUSTOMER_COL_LOCAL_LAT                 = "LocalLat";
        private const string TBL_CUSTOMER_COL_LOCAL_LON                 = "LocalLon";
        private const string TBL_CUSTOMER_COL_BILLING_ADDRESS           = "BillingAddress";
        private const string TBL_CUSTOMER_COL_BILLING_ADDRESS_2         = "BillingAddress2";
        private const string TBL_CUSTOMER_COL_BILLING_STATE             = "BillingState";
        private const string TBL_CUSTOMER_COL_BILLING_ZIP               = "BillingZip";
        private const string TBL_CUSTOMER_COL_BILLING_PLUS_4            = "BillingPlus4";
        private const string TBL_CUSTOMER_COL_BILLING_PHONE             = "BillingPhone";
        private const string TBL_CUSTOMER_COL_BILLING_FAX               = "BillingFax";
        private const string TBL_CUSTOMER_COL_BILLING_EMAIL             = "BillingEmail";
        private const string TBL_CUSTOMER_COL_BILLING_LAT               = "BillingLat";
        private const string TBL_CUSTOMER_COL_BILLING_LON               = "BillingLon";
        private const string TBL_CUSTOMER_COL_BILLING_STATUS            = "BillingStatus";
        private const string TBL_CUSTOMER_COL_NOTES                     = "Notes";
        private const string TBL_CUSTOMER_COL_BILLING_TERMS             = "BillingTerms";
        private const string TBL_CUSTOMER_COL_USE_LOCAL_AS_BILLING      = "UseLocalAsBilling";

        private const string TBL_ORDER_COL_STATUS                       = "Status";

        private const string TBL_ORDER_ITEMS_ORDER_ID                   = "OrderID";

        private const string TBL_ORDER_ROUTE_STOP_COL_INVOICE_NUM       = "InvoiceNumber";
        private const string TBL_ORDER_ROUTE_STOP_COL_BOOKED_AMOUNT     = "BookedAmount";
        private const string TBL_ORDER_ROUTE_STOP_COL_PIECES_CHARGE     = "PiecesCharge";
        private const string TBL_ORDER_ROUTE_STOP_COL_WEIGHT_CHARGE     = "WeightCharge";
        private const string TBL_ORDER_ROUTE_STOP_COL_RATE              = "Rate";
        private const string TBL_ORDER_ROUTE_STOP_COL_MISC_CHARGE_1     = "MiscCharge1";
        private const string TBL_ORDER_ROUTE_STOP_COL_MISC_CHARGE_2     = "MiscCharge2";
        private const string TBL_ORDER_ROUTE_STOP_COL_ROUTE_SURCHARGE_PRICE = "RouteSurchargePrice";
        private const string TBL_ORDER_ROUTE_STOP_COL_PIECES            = "Pieces";
        private const string TBL_ORDER_ROUTE_STOP_COL_WEIGHT            = "Weight";
        private const string TBL_ORDER_ROUTE_STOP_COL_MISC_QTY_1        = "MiscQty1";
        private const string TBL_ORDER_ROUTE_STOP_COL_MISC_QTY_2        = "MiscQty2";
        private const string TBL_ORDER_ROUTE_STOP_COL_MISC_ITEM_1       = "MiscItem1";
        private const string TBL_ORDER_ROUTE_STOP_COL_MISC_ITEM_2       = "MiscItem2";
     

        private const string TBL_PROFILE_COL_AGING_PERIOD                       = "AgingPeriod";

        private const string TBL_WORKER_COL_LAST_NAME                   = "LastName";
        private const string TBL_WORKER_COL_FIRST_NAME                   = "FirstName";
        private const string TBL_WORKER_COL_ADDRESS                     = "Address";
        private const string TBL_WORKER_COL_ADDRESS_2                   = "Address2";
        private const string TBL_WORKER_COL_CITY                        = "City";
        private const string TBL_WORKER_COL_ZIP                         = "Zip";
        private const string TBL_WORKER_COL_STATE                       = "State";
        private const string TBL_WORKER_COL_NOTES                       = "Notes";
        private const string TBL_WORKER_COL_EMAIL_1                     = "Email1";
        private const string TBL_WORKER_COL_PHONE                       = "Phone";
        private const string TBL_WORKER_COL_MOBILE_PHONE                = "MobilePhone";
        private const string TBL_WORKER_COL_FAX_PHONE                   = "FaxPhone";

        private const string TBL_GENERAL_COL_UPDATED_BY                 = "UpdatedBy";

        private const string TBL_MULTIPLE_COL_START_PAST_DUE_ENFORCEMENT_DAY = "StartPastDueEnforcementDay";
        private const string TBL_MULTIPLE_COL_START_CREDIT_HOLD_ENFORCEMENT_DAY = "StartCreditHoldEnforcementDay";

        private const string SP_INSERT_QUEUE = "spInsertQueue";
        // stored procedure to handle the order processing
        private const string SP_EXPORT_ORDER_UPDATE = "spXS_ExportToQbBasedUponOrderInvoiceStatus";
        // general stored procedure to insert a new Queue item, overloaded
        private const string SP_INSERT_QUEUE_IF_NOT_EXISTS = "spXS_QueueDataIfNotAlreadyQueued";

        // Parameters
        private const string PARAM_ACTION_TYPE          = "@ActionType";
        /// <summary>
        /// Every parameter name must match the stored procedure signatures exactly, because
        /// GetParameters passes them by name.
        /// </summary>
        private const string PARAM_BEGIN_PROCESSING_TIME = "@BeginProcessingTime";
        private const string PARAM_CONFIG_TYPE          = "@ConfigType";
        private const string PARAM_CONTENT_TYPE         = "@ContentType";
        private const string PARAM_DATA                 = "@Data";
        private const string PARAM_ORDER_ROUTE_STOP_ID  = "@OrderRouteStopsPKID";
        private const string PARAM_ORDER_ID             = "@OrderId";
        private const string PARAM_PKID                 = "@Pkid";

        // Misc stored procedure params
        private const string PARAM_QUEUE_IF_INVOICED    = "@QueueIfInvoiced";

        // JSON
        // raw
        private const string JSON_FOR_QB_CUSTOMER_MODEL_QUEUE_FMT = @"{{ ""type"": ""Customer"", ""id"": ""{0}"", ""previousDisplayName"": ""{1}"" }}";
        /// <summary>
        /// The doubled braces are string.Format escapes for literal JSON braces. {1} is left
        /// unquoted so it must receive a JSON literal: true or false in lowercase.
        /// </summary>
        private const string JSON_FOR_QB_SPECIFIC_CUSTOMER_AGING_QUEUE_FMT = @"{{ ""type"": ""Aging"", ""id"": ""{0}"", ""initializeAgingData"": {1} }}";
        /// <summary>
        /// The id is unquoted here, so the order id must be numeric for the payload to stay valid
        /// JSON.
        /// </summary>
        private const string JSON_FOR_QBO_ORDER_PAID_QUEUE_FMT = @"{{ ""type"": ""OrderPayment"", ""id"": {0}, ""action"": ""Create"" }}";
        /// <summary>
        /// Not a format string, so it uses single braces and is passed on as it stands.
        /// </summary>
        private const string JSON_FOR_QB_ALL_CUSTOMER_AGING_QUEUE = "{ \"type\": \"Aging\", \"initializeAgingData\": false }";
        private const string JSON_FOR_QB_INVOICE_UPDATE_QUEUE_FMT = @"{{ ""type"": ""Invoice"", ""id"": {0}, ""action"": ""Update"" }}";
        private const string JSON_FOR_QB_WORKER_QUEUE_FMT = @"{{ ""type"": ""HumanResource"", ""id"": ""{0}"", ""previousDisplayName"": ""{1}"" }}";

        private const string SQL_QBO_CONFIG_TYPE = "QuickBooksOut";
        /// <summary>
        /// UpdatedBy value for rows written by the inbound QuickBooks sync. Customer and worker
        /// UPDATEs that carry it are not exported again, so changes pulled in from QuickBooks are
        /// not pushed straight back.
        /// </summary>
        private const string UPDATED_BY_QUICKBOOKS = "XS-QB-Inbound";
        /// <summary>
        /// Id given for the all-customer aging entry, which has no single row of its own;
        /// GetParameters parses it to the decimal 0.
        /// </summary>
        private const string PSUEDO_PROFILE_ID = "0";
        /// <summary>
        /// Both indicators are compared with the order Status column as strings, so a Status value
        /// of 3 must arrive as exactly "3".
        /// </summary>
        private const string PAID_INDICATOR = "3";
        private const string CREDIT_CARD_INDICATOR = "6";

        // curly braces
        private const string DOUBLE_OPEN_CURLY_BRACE = "{{";
        /// <summary>
        /// Used only by the tblOrderItems case to turn the doubled braces of a format constant into
        /// real JSON braces without calling string.Format.
        /// </summary>
        private const string SINGLE_OPEN_CURLY_BRACE = "{";
        private const string DOUBLE_CLOSING_CURLY_BRACE = "}}";
        private const string SINGLE_CLOSING_CURLY_BRACE = "}";
        
        // tables
        private const string TABLE_CUSTOMER = "tblCustomer";
        /// <summary>
        /// Table names are matched case-sensitively by the switch in QuickBooksOnlineProcess; any
        /// other name is logged as unsupported.
        /// </summary>
        private const string TABLE_ORDER = "tblOrder";
        private const string TABLE_ORDER_ITEMS = "tblOrderItems";
        private const string TABLE_ORDER_ROUTE_STOPS = "tblOrderRouteStops";
        private const string TABLE_PROFILE = "tblProfile";
        private const string TABLE_WORKER = "tblWorker";

        // misc
        private const string ERROR_PROCESSING_TABLE_FMT = "Error processing QBO export for id '{0}' in table '{1}' trigger type '{2}': '{3}'";
        /// <summary>
        /// {2} receives the name of the method whose stored procedure call failed.
        /// </summary>
        private const string ERROR_QUEUE_PUSH_FMT = "Error while sending data '{0}' for if '{1}' to the queue in method '{2}': '{3}'";
        private const string ERROR_UNSUPPORTED_TABLE_FMT = "Unsupported table sent to QBO Processing: '{0}'";

        #region Main Method
        /// <summary>
        /// Entry point, called once per changed row. insertedTable holds the new column values and
        /// deletedTable the old ones. id is the row key and must parse as a decimal once a queue
        /// call is reached. profileSettings is a JSON array of ProfileSettings.
        /// </summary>
        public static void QuickBooksOnlineProcess (string tableName, PostProcess.TriggerType triggerType, Dictionary<string, string> insertedTable, Dictionary<string, string> deletedTable, string id, string profileSettings)
        {
            // The catch below covers every branch, including a failed settings parse and
            // DoQbExportBasedUponInvoicePresence, which has no catch of its own.
            try
            {
                // determine whether to do QB things or not
                if (!IsQuickbooksEnabled(profileSettings))
                {
                    // Nothing is queued or logged when QuickBooks Online is off for this profile.
                    return;
                }

                // Each case decides for itself which trigger types it acts on; for example,
                // TABLE_ORDER and TABLE_PROFILE ignore INSERTs.
                switch (tableName)
                {
                    case TABLE_CUSTOMER:
                        // An INSERT always exports the customer; on an UPDATE this flag may be set
                        // to true below once the compared columns are checked.
                        var isInsertTriggerType = triggerType == PostProcess.TriggerType.INSERT;
                        // UPDATEs written by the inbound QuickBooks user skip both the model
                        // export and the aging export. GetSpecificColVal's result is compared as a
                        // string, so any other UpdatedBy value, a null included, goes through.
                        if (triggerType == PostProcess.TriggerType.UPDATE && DataComparisonUtility.GetSpecificColVal(insertedTable, TBL_GENERAL_COL_UPDATED_BY) != UPDATED_BY_QUICKBOOKS)
                        {
                            isInsertTriggerType = isInsertTriggerType || DataComparisonUtility.hasDataChanged(
                                CUSTOMER_MODEL_COLS_TO_CHECK, deletedTable, insertedTable);
                            // for updates handle the aging related columns which will cause a recalc of the aging for this user
                            // note, this logic will NOT trigger an export for an INSERT - that only happens when the USE_AGING EntColSetting is set on QBO
                            //         in this case we do this all over via the profile only which we handle in a separate case for profile which
                            //         in turn calls the `JSON_FOR_QB_ALL_CUSTOMER_AGING_QUEUE` json method
                            if (DataComparisonUtility.hasDataChanged(CUSTOMER_AGING_COLS_TO_CHECK, deletedTable, insertedTable))
                            {
                                // bool.ToString() yields "True" or "False", so ToLower is needed
                                // to produce a JSON literal. For id "42" this gives { "type":
                                // "Aging", "id": "42", "initializeAgingData": false }.
                                var queueJson = string.Format(
                                        JSON_FOR_QB_SPECIFIC_CUSTOMER_AGING_QUEUE_FMT,
                                        id, 
                                        (triggerType == PostProcess.TriggerType.INSERT) ? true.ToString().ToLower() : false.ToString().ToLower());
                                InsertQboQueueEntry(id, queueJson);
                            }
                        }

                        // then handle all the other standard bits and possibly update the invoice while we are at it
                        if (isInsertTriggerType)
                        {
                            // On an INSERT, deletedTable has no LocalName key, so the previous
                            // display name stays empty.
                            var displayName = string.Empty;
                            if (deletedTable.ContainsKey(TBL_CUSTOMER_COL_LOCAL_NAME))
                            {
                                // The previous name plus the id, for example "Acme" and "42" give
                                // "Acme 42"; it is taken from the old row so the existing
                                // QuickBooks record can be found under the name it had.
                                displayName = deletedTable[TBL_CUSTOMER_COL_LOCAL_NAME] + " " + id;
                            }
                            // JavaScriptStringEncode escapes quotes and backslashes so the name
                            // cannot break the JSON string it is placed in; the id is inserted
                            // unescaped.
                            var queueJson = string.Format(JSON_FOR_QB_CUSTOMER_MODEL_QUEUE_FMT, id, System.Web.HttpUtility.JavaScriptStringEncode(displayName));                        
                            InsertQboQueueEntry(id, queueJson);                             
                        }                        
                        break;
                    case TABLE_ORDER:
                        if (triggerType == PostProcess.TriggerType.UPDATE)
                        {
                            // Both statuses are read as strings; a missing column gives a value
                            // that matches neither indicator, so nothing is queued.
                            var newStatus = DataComparisonUtility.GetSpecificColVal(insertedTable, TBL_ORDER_COL_STATUS);
                            var oldStatus = DataComparisonUtility.GetSpecificColVal(deletedTable, TBL_ORDER_COL_STATUS);
                            // we are updating based on a paid customer who is paying by credit card
                            if (newStatus == PAID_INDICATOR && oldStatus == CREDIT_CARD_INDICATOR)
                            {
                                // For id "15" the payload is { "type": "OrderPayment", "id": 15,
                                // "action": "Create" }.
                                var queueJson = string.Format(JSON_FOR_QBO_ORDER_PAID_QUEUE_FMT, id);
                                // queueIfInvoiced is false and processing may begin at once; the
                                // stored procedure receives both values and decides whether to
                                // queue.
                                DoQbExportBasedUponInvoicePresence(id, queueJson, false, SyradexNow());
                            }
                        }
                        break;
                    case TABLE_ORDER_ITEMS:
                        // these are the new order items table entries which only exist for invoices
                        // as of 27 Feb 2019 there is no scenario that we update order items but NOT an invoice
                        // however, we also note that we do NOT actually send billing and date data
                        // that is handled via the tblOrder when it updates the lastUpdated timestamp
                        // nor do we update for goods/stops changes because it would cause an infinite loop

                        // handle the ORDER ITEMS table data
                        var orderItemsOrderId = DataComparisonUtility.GetSpecificColVal(insertedTable, TBL_ORDER_ITEMS_ORDER_ID);
                        // On a DELETE, inserted holds no OrderID, so the id is taken from the old
                        // row. If neither row has it, decimal.Parse in GetParameters throws and
                        // the outer catch logs it.
                        if (orderItemsOrderId == null)
                        {
                            orderItemsOrderId = DataComparisonUtility.GetSpecificColVal(deletedTable, TBL_ORDER_ITEMS_ORDER_ID);
                        }
                        // Only the braces are unescaped here and no id is inserted into the text;
                        // the order id travels separately as @OrderId.
                        var queueOrderJson = JSON_FOR_QB_INVOICE_UPDATE_QUEUE_FMT
                            .Replace(DOUBLE_OPEN_CURLY_BRACE, SINGLE_OPEN_CURLY_BRACE)
                            .Replace(DOUBLE_CLOSING_CURLY_BRACE, SINGLE_CLOSING_CURLY_BRACE);
                        // queueIfInvoiced is true and processing is set to begin one hour from
                        // now, as the later begin time passed to the stored procedure.
                        DoQbExportBasedUponInvoicePresence(orderItemsOrderId, queueOrderJson, true, SyradexNow().AddHours(1));
                        break;
                    case TABLE_ORDER_ROUTE_STOPS:
                        if (triggerType == PostProcess.TriggerType.UPDATE)
                        { 
                            // handle the invoice up TABLE_ORDER_ROUTE_STOP data, each stop in the invoice has an orderId - business rule
                            var invoiceNum = DataComparisonUtility.GetSpecificColVal(insertedTable, TBL_ORDER_ROUTE_STOP_COL_INVOICE_NUM);
                            // Both invoice numbers must be present; a stop that is gaining or
                            // losing an invoice number queues nothing here.
                            var oldInvoiceNum = DataComparisonUtility.GetSpecificColVal(deletedTable, TBL_ORDER_ROUTE_STOP_COL_INVOICE_NUM);
                            // The change check runs only after both invoice numbers are known to
                            // be present, and it compares only the charge and quantity columns.
                            if (((invoiceNum != null) && (oldInvoiceNum != null)) && DataComparisonUtility.hasDataChanged(
                                ROUTE_STOP_MODEL_COLS_TO_CHECK, deletedTable, insertedTable))
                            {
                                // we don't need to register the queue for anything else for this import                                
                                var queueJson = string.Format(JSON_FOR_QB_INVOICE_UPDATE_QUEUE_FMT, invoiceNum);
                                // The JSON carries the new invoice number but the row key passed
                                // is the old one. The if-not-exists procedure is used so repeated
                                // stop edits within the hour do not pile up entries for one
                                // invoice.
                                InsertQboQueueEntryIfNotExists(oldInvoiceNum, queueJson, SyradexNow().AddHours(1));
                            }
                        }
                        break;
                    case TABLE_PROFILE:
                        // everytime the profile update trigger changes something that effects the aging data which will in turn effect the invoice and expected income for the customer
                        // we should just set the flag for ALL customers which will then get flagged via a separate process which does the real aging process and flags all customers
                        // after HUNDREDS of infinite loops and thousands of customer exports with no change, it looks like we actually need a similar process to the worker because we don't have any direct connection
                        // between the profile and a customer in the tblOrder until beforeSave in the Harness
                        if (triggerType == PostProcess.TriggerType.UPDATE)
                        {
                            // Only UPDATEs are considered, and only the aging-related profile
                            // columns count.
                            var didChange = DataComparisonUtility.hasDataChanged(
                                PROFILE_COLS_TO_CHECK, deletedTable, insertedTable);
                            if (didChange)
                            {                                
                                var queueJson = JSON_FOR_QB_ALL_CUSTOMER_AGING_QUEUE;
                                // A single entry with id "0" asks for aging to be refreshed for
                                // every customer, since a profile row is not tied to one customer
                                // here.
                                InsertQboQueueEntry(PSUEDO_PROFILE_ID, queueJson);                            
                            }
                        }
                        break;
                    case TABLE_WORKER:                        
                        // Same rule as the customer case: an INSERT always exports, and an UPDATE
                        // exports only when not written by the inbound user and a compared column
                        // differs.
                        var isInsert = triggerType == PostProcess.TriggerType.INSERT;
                        
                        // UPDATEs stamped with the inbound QuickBooks user are skipped so synced
                        // changes are not sent back.
                        if (triggerType == PostProcess.TriggerType.UPDATE && DataComparisonUtility.GetSpecificColVal(insertedTable, TBL_GENERAL_COL_UPDATED_BY) != UPDATED_BY_QUICKBOOKS) {
                            isInsert = isInsert || DataComparisonUtility.hasDataChanged(
                                WORKER_COLS_TO_CHECK, deletedTable, insertedTable);
                        }                        
                        if (isInsert) {
                            var displayName = string.Empty;
                            // If either name key exists, both are read; a missing one throws
                            // KeyNotFoundException, which the outer catch logs. For "Jane", "Doe"
                            // and id "7" the name becomes "Jane Doe - HR7".
                            if (deletedTable.ContainsKey(TBL_WORKER_COL_FIRST_NAME) || deletedTable.ContainsKey(TBL_WORKER_COL_LAST_NAME)) {
                                displayName = deletedTable[TBL_WORKER_COL_FIRST_NAME] + " " + deletedTable[TBL_WORKER_COL_LAST_NAME] + " - HR" + id;
                            }

                            // Trim removes the leading space left by an empty first name, so " Doe
                            // - HR7" becomes "Doe - HR7".
                            displayName = displayName.Trim();
                            // Payload of type HumanResource with the worker id quoted and the
                            // encoded previous name.
                            var queueJson = string.Format(JSON_FOR_QB_WORKER_QUEUE_FMT, id, System.Web.HttpUtility.JavaScriptStringEncode(displayName));
                            InsertQboQueueEntry(id, queueJson);
                        }
                        break;
                    default:
                        // The exception argument is null because an unknown table is not an error
                        // thrown by the code.
                        _log.Error(string.Format(ERROR_UNSUPPORTED_TABLE_FMT, tableName), null);
                        break;
                }

                
            } catch (Exception exc)
            {
                // Exceptions are logged with id, table and trigger type and then dropped, so the
                // trigger caller never sees them.
                _log.Error(string.Format(ERROR_PROCESSING_TABLE_FMT, id, tableName, triggerType, exc.Message), exc);
            }
        }
        #endregion
        #region Meat
        /// <summary>
        /// Returns true only when the settings array holds exactly one entry and that entry has
        /// IsQboEnabled set; an empty array or more than one entry means disabled.
        /// </summary>
        private static bool IsQuickbooksEnabled (string profileSettings)
        {
            var isEnabled = false;
            // Malformed JSON throws here, and the outer catch in QuickBooksOnlineProcess logs it.
            var profileSettingsList = JsonConvert.DeserializeObject<List<ProfileSettings>>(profileSettings);
            // A JSON value of null deserializes to a null list, so Count throws; that exception is
            // also logged by the outer catch.
            if (profileSettingsList.Count == 1)
            {
                isEnabled = profileSettingsList[0].IsQboEnabled;
            }
            return isEnabled;
        }

        private static void DoQbExportBasedUponInvoicePresence(string id, string qboJson, bool queueIfInvoiced, DateTime beginProcessingTime)
        {
            var parameters = GetParameters(id, PARAM_ORDER_ID, qboJson, beginProcessingTime);

            // Added after GetParameters because only the export procedure takes this flag.
            parameters.Add(new Parameter(PARAM_QUEUE_IF_INVOICED, SqlDbType.Bit, queueIfInvoiced));
            var _bll = new CxtbllAccess();
            // FetchSP is called for its effect; any data it returns is discarded.
            _bll.FetchSP(SP_EXPORT_ORDER_UPDATE, parameters);
        }

        private static void InsertQboQueueEntryIfNotExists(string id, string qboJson, DateTime beginProcessingTime)
        {
            try
            {
                var parameters = GetParameters(id, PARAM_PKID, qboJson, beginProcessingTime);
                var _bll = new CxtbllAccess();
                // The procedure itself decides whether an entry already exists; this method only
                // passes the data.
                _bll.FetchSP(SP_INSERT_QUEUE_IF_NOT_EXISTS, parameters);
            }
            catch (Exception exc)
            {
                _log.Error(string.Format(ERROR_QUEUE_PUSH_FMT, qboJson, id, "InsertQboQueueEntryIfNotExists", exc.Message), exc);
            }
        }

        private static void InsertQboQueueEntry(string id, string qboJson) {
            try {
                // No begin time is given, so GetParameters uses SyradexNow().
                var parameters = GetParameters(id, PARAM_ORDER_ROUTE_STOP_ID, qboJson);
                var _bll = new CxtbllAccess();
                _bll.FetchSP(SP_INSERT_QUEUE, parameters);
            } catch (Exception exc) {
                _log.Error(string.Format(ERROR_QUEUE_PUSH_FMT, qboJson, id, "InsertQboQueueEntry", exc.Message), exc);
            }
        }
        /// <summary>
        /// Builds the six parameters shared by all three stored procedures. idName sets the name
        /// under which the id is sent, and a null beginProcessingTime falls back to SyradexNow().
        /// </summary>
        private static List<Parameter> GetParameters (string id, string idName, string qboJson, DateTime? beginProcessingTime = null) { 
            // id must be numeric: "42" becomes 42m, while a null throws ArgumentNullException and
            // text such as "abc" throws FormatException, both before any database call.
            var primaryKeyId = decimal.Parse(id);
            var parameters = new List<Parameter>
            {
                new Parameter(idName, SqlDbType.Decimal, primaryKeyId),
                new Parameter(PARAM_ACTION_TYPE, SqlDbType.Int, ActionTypes.ExportToQuickBooks),
                new Parameter(PARAM_CONTENT_TYPE, SqlDbType.VarChar, string.Empty, 100),
                new Parameter(PARAM_DATA, SqlDbType.Text, qboJson),
                new Parameter(PARAM_BEGIN_PROCESSING_TIME, SqlDbType.DateTime, beginProcessingTime ?? SyradexNow()),
                new Parameter(PARAM_CONFIG_TYPE, SqlDbType.VarChar, SQL_QBO_CONFIG_TYPE, 15)                
            };
            // Callers may add further parameters to the returned list, as
            // DoQbExportBasedUponInvoicePresence does.
            return parameters;
        }
        #endregion
    }
}
