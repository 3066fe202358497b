/*
 * Turns row changes reported for order, driver, vehicle and dispatch-setting tables into entries
 * on an assisted-dispatch queue. AssistedDispatchProcess first loads the active provider settings
 * through GetAssistedDispatchSetting. It then switches on the table name and compares before and
 * after column values, passed as string dictionaries. When a change matters, it calls PushToQueue,
 * which inserts one queue row through a stored procedure, passing an id, a content type, a data
 * tag and an action name. Each method catches exceptions and logs them instead of rethrowing, so a
 * failed lookup or insert leaves nothing queued for that event.
 */
using LordeVan.XStream.Library.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace LordeVan.XStream.Library.Internal {
    public class AssistedDispatch {
        /// <summary>
        /// Shared static logger used by all three methods to record caught exceptions.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof(PostProcess));



        /// <summary>
        /// insertedTable holds after-values and deletedTable holds before-values, keyed by column
        /// name and compared as strings; an absent key usually counts as an empty string. OrderPkid
        /// is the starting id, and the per-table cases mostly replace it with an id read from the
        /// dictionaries.
        /// </summary>
        public static void AssistedDispatchProcess(string tableName, PostProcess.TriggerType triggerType, Dictionary<string, string> insertedTable, Dictionary<string, string> deletedTable, string OrderPkid)
        {
            try
            {
                // Settings are read from the database on every call, so each reported change costs
                // one settings query before any queue insert.
                AssistedDispatchSetting assistedDispatchSetting = GetAssistedDispatchSetting();
                 
                var contentTypeOD = assistedDispatchSetting.contentTypeOD;
                var contentTypeRouted = assistedDispatchSetting.contentTypeRouted;
                var orderid = OrderPkid;

                var Data = string.Empty;

                // Queueing needs an on-demand content type. If the settings lookup failed or found
                // no Type "0" row, contentTypeOD is null or empty and only tblAssistedDispatch
                // changes are still handled, since that case takes its content type from the row
                // itself.
                if (!string.IsNullOrEmpty(contentTypeOD) || tableName == "tblAssistedDispatch")
                {
                        
                    switch (tableName)
                    {
                        case "tblOrderDrivers":
                            {
                                // A missing DriverID column is treated like an empty one, so the
                                // three-way test below only needs to check for emptiness.
                                var DeletedDriverPKID = deletedTable.ContainsKey("DriverID") ? deletedTable["DriverID"].ToString() : string.Empty;
                                var InsertedDriverPKID = insertedTable.ContainsKey("DriverID") ? insertedTable["DriverID"].ToString() : string.Empty;

                                
                                // Prefers the before-image OrderID and falls back to the
                                // after-image. If neither dictionary has the key, the indexer
                                // throws, and the catch at the bottom logs the error.
                                orderid = deletedTable.ContainsKey("OrderID") && !string.IsNullOrEmpty(deletedTable["OrderID"].ToString()) ? deletedTable["OrderID"].ToString() : insertedTable["OrderID"].ToString();
                                // The three branches cover assign (after only), unassign (before
                                // only) and reassign (both); all three push the same arguments,
                                // and nothing is pushed when both are empty. The old driver goes
                                // into @Data and the new one into @URL, so replacing driver 5 with
                                // 7 queues data "5" and URL "7".
                                if ((!string.IsNullOrEmpty(InsertedDriverPKID) && string.IsNullOrEmpty(DeletedDriverPKID)))
                                {
                                    PushToQueue(orderid, contentTypeOD, DeletedDriverPKID, InsertedDriverPKID, tableName);
                                }
                                else if ((string.IsNullOrEmpty(InsertedDriverPKID) && !string.IsNullOrEmpty(DeletedDriverPKID)))
                                {
                                    PushToQueue(orderid, contentTypeOD, DeletedDriverPKID, InsertedDriverPKID, tableName);
                                }
                                else if ((!string.IsNullOrEmpty(InsertedDriverPKID) && !string.IsNullOrEmpty(DeletedDriverPKID)))
                                {
                                    PushToQueue(orderid, contentTypeOD, DeletedDriverPKID, InsertedDriverPKID, tableName);
                                }


                                break;
                            }
                        case "tblOrder":
                            {
                                Data = "";
                                // The trigger type is matched by its enum name as a string, so
                                // these comparisons depend on the member names DELETE, INSERT and
                                // UPDATE.
                                if (triggerType.ToString() == "DELETE")
                                {
                                    // A deleted order can only be identified from the
                                    // before-image, so the id is read from deletedTable here.
                                    PushToQueue(deletedTable["OrderID"].ToString(), contentTypeOD, "", "CancelTask", tableName);
                                }

                                else if (triggerType.ToString() == "INSERT")
                                {
                                    PushToQueue(insertedTable["OrderID"].ToString(), contentTypeOD, "", "task", tableName);
                                }
                                else
                                {
                                    // Reached for any trigger type other than DELETE and INSERT,
                                    // normally an update.
                                    var deletedOrderStatus = deletedTable.ContainsKey("Status") ? deletedTable["Status"].ToString() : string.Empty;
                                    var insertedOrderStatus = insertedTable.ContainsKey("Status") ? insertedTable["Status"].ToString() : string.Empty;

                                    // Status 0 or 1 that is new or different queues a "task"; for
                                    // example 4 to 1 pushes "task", while 1 to 1 falls through to
                                    // the field comparison.
                                    if ((insertedOrderStatus == "0" || insertedOrderStatus == "1") && (string.IsNullOrEmpty(deletedOrderStatus) || deletedOrderStatus != insertedOrderStatus))
                                    {
                                        PushToQueue(insertedTable["OrderID"].ToString(), contentTypeOD, "", "task", tableName);
                                    }
                                    else if ((insertedOrderStatus == "4" && (string.IsNullOrEmpty(deletedOrderStatus) || deletedOrderStatus != insertedOrderStatus)) || string.IsNullOrEmpty(insertedOrderStatus))
                                    {
                                        PushToQueue(insertedTable["OrderID"].ToString(), contentTypeOD, "", "CancelTask", tableName);
                                    }
                                    else
                                    {
                                        // With the status unchanged, the remaining checks look for
                                        // edits to location and parcel data, defaulting absent
                                        // columns to empty strings.
                                        var insertedLatitude = insertedTable.ContainsKey("OriginLat") ? insertedTable["OriginLat"].ToString() : string.Empty;
                                        var insertedLongitude = insertedTable.ContainsKey("OriginLon") ? insertedTable["OriginLon"].ToString() : string.Empty;

                                        var insertedDesLatitude = insertedTable.ContainsKey("DestLat") ? insertedTable["DestLat"].ToString() : string.Empty;
                                        var insertedDesLongitude = insertedTable.ContainsKey("DestLon") ? insertedTable["DestLon"].ToString() : string.Empty;

                                        var insertedParcelWeight = insertedTable.ContainsKey("Weight") ? insertedTable["Weight"].ToString() : string.Empty;
                                        var insertedParcelLength = insertedTable.ContainsKey("ParcelLength") ? insertedTable["ParcelLength"].ToString() : string.Empty;
                                        var insertedParcelHeight = insertedTable.ContainsKey("ParcelHeight") ? insertedTable["ParcelHeight"].ToString() : string.Empty;
                                        var insertedParcelWidth = insertedTable.ContainsKey("ParcelWidth") ? insertedTable["ParcelWidth"].ToString() : string.Empty;

                                        var deletedLatitude = deletedTable.ContainsKey("OriginLat") ? deletedTable["OriginLat"].ToString() : string.Empty;
                                        var deletedLongitude = deletedTable.ContainsKey("OriginLon") ? deletedTable["OriginLon"].ToString() : string.Empty;

                                        var deletedDesLatitude = deletedTable.ContainsKey("DestLat") ? deletedTable["DestLat"].ToString() : string.Empty;
                                        var deletedDesLongitude = deletedTable.ContainsKey("DestLon") ? deletedTable["DestLon"].ToString() : string.Empty;

                                        var deletedParcelWeight = deletedTable.ContainsKey("Weight") ? deletedTable["Weight"].ToString() : string.Empty;
                                        var deletedParcelLength = deletedTable.ContainsKey("ParcelLength") ? deletedTable["ParcelLength"].ToString() : string.Empty;
                                        var deletedParcelHeight = deletedTable.ContainsKey("ParcelHeight") ? deletedTable["ParcelHeight"].ToString() : string.Empty;
                                        var deletedParcelWidth = deletedTable.ContainsKey("ParcelWidth") ? deletedTable["ParcelWidth"].ToString() : string.Empty;

                                        // The time-window columns are read without ContainsKey, so
                                        // both dictionaries must carry them or the lookup throws
                                        // and is logged. "updateTask" is pushed only when at least
                                        // one compared value differs; otherwise the update queues
                                        // nothing.
                                        if (insertedTable["ReadyTimeFrom"].ToString() != deletedTable["ReadyTimeFrom"].ToString() ||
                                            insertedTable["ReadyTimeTo"].ToString() != deletedTable["ReadyTimeTo"].ToString() ||
                                            insertedTable["DueTimeFrom"].ToString() != deletedTable["DueTimeFrom"].ToString() ||
                                            insertedTable["DueTimeTo"].ToString() != deletedTable["DueTimeTo"].ToString() ||
                                            insertedTable["ReadyTimeTo"].ToString() != deletedTable["ReadyTimeTo"].ToString() ||
                                            insertedLatitude != deletedLatitude ||
                                            insertedLongitude != deletedLongitude ||
                                             insertedDesLatitude != deletedDesLatitude ||
                                            insertedDesLongitude != deletedDesLongitude ||
                                            insertedParcelWeight != deletedParcelWeight ||
                                            insertedParcelLength != deletedParcelLength ||
                                            insertedParcelHeight != deletedParcelHeight ||
                                            insertedParcelWidth != deletedParcelWidth)
                                            
                                        {
                                            PushToQueue(insertedTable["OrderID"].ToString(), contentTypeOD, "", "updateTask", tableName);

                                        }
                                        
                                    }
                                }
                                break;
                            }
                        case "tblOrderStatus":
                            {
                                
                                // Only updates are considered here; inserts and deletes of status
                                // rows queue nothing.
                                if (triggerType.ToString() == "UPDATE")
                                {
                                    Data = "";
                                    orderid = deletedTable.ContainsKey("OrderID") && !string.IsNullOrEmpty(deletedTable["OrderID"].ToString()) ? deletedTable["OrderID"].ToString() : insertedTable["OrderID"].ToString();


                                    var deletedActualPickup = deletedTable.ContainsKey("PickedUp") ? deletedTable["PickedUp"].ToString() : string.Empty;
                                    var deletedActualDelivery = deletedTable.ContainsKey("Delivered") ? deletedTable["Delivered"].ToString() : string.Empty;
                                    var insertedActualPickup = insertedTable.ContainsKey("PickedUp") ? insertedTable["PickedUp"].ToString() : string.Empty;
                                    var insertedActualDelivery = insertedTable.ContainsKey("Delivered") ? insertedTable["Delivered"].ToString() : string.Empty;

                                    // Pickup is checked first, so if pickup and delivery both
                                    // become set in the same update, only "PickedUp" is sent. A
                                    // value that changes from one non-empty value to another is
                                    // not reported.
                                    if (string.IsNullOrEmpty(deletedActualPickup) && !string.IsNullOrEmpty(insertedActualPickup))
                                    {
                                        Data = "PickedUp";
                                    }
                                    else if (string.IsNullOrEmpty(deletedActualDelivery) && !string.IsNullOrEmpty(insertedActualDelivery))
                                    {
                                        Data = "Delivered";
                                    }
                                    else
                                    {
                                        Data = "";
                                    }


                                    if (Data!="")
                                    {

                                    // The milestone name travels in @Data and the action name is
                                    // left empty.
                                    PushToQueue(orderid, contentTypeOD,Data, "", tableName);

                                    }
                                }
                                break;
                            }
                        // Events here are queued under the table name "tblDrivers", so consumers
                        // see the same SoapAction value as for driver-table changes. Updates to
                        // this table are ignored.
                        case "tblActiveDrivers":
                            {
                                if (triggerType.ToString() == "DELETE")
                                {
                                    PushToQueue(deletedTable["DriverID"].ToString(), contentTypeOD, "DelDriver", "", "tblDrivers");
                                }
                                else if (triggerType.ToString() == "INSERT")
                                {
                                    PushToQueue(insertedTable["DriverID"].ToString(), contentTypeOD, "NewDriver", "", "tblDrivers");
                                }
                                break;
                            }
                        case "tblDrivers":
                            {
                                // The AssistedDispatch column value "1" marks a driver as
                                // enrolled; every comparison below is against that exact string.
                                var deletedActive = deletedTable.ContainsKey("AssistedDispatch") ? deletedTable["AssistedDispatch"].ToString() : string.Empty;
                                var insertedActive = insertedTable.ContainsKey("AssistedDispatch") ? insertedTable["AssistedDispatch"].ToString() : string.Empty;
                                var deletedVehicleID = deletedTable.ContainsKey("VehicleID") ? deletedTable["VehicleID"].ToString() : string.Empty;
                                var insertedVehicleID = insertedTable.ContainsKey("VehicleID") ? insertedTable["VehicleID"].ToString() : string.Empty;

                                // Unlike the order cases, this prefers the after-image DriverID
                                // and falls back to the before-image.
                                orderid = insertedTable.ContainsKey("DriverID") && !string.IsNullOrEmpty(insertedTable["DriverID"].ToString()) ? insertedTable["DriverID"].ToString() : deletedTable["DriverID"].ToString();

                                // Inserts and deletes are only queued for drivers flagged "1";
                                // unflagged drivers produce no event.
                                if ((triggerType.ToString() == "DELETE") && deletedActive == "1")
                                {
                                    PushToQueue(deletedTable["DriverID"].ToString(), contentTypeOD, "DelDriver", "", tableName);
                                }
                                else if ((triggerType.ToString() == "INSERT") && insertedActive == "1")
                                {
                                    PushToQueue(insertedTable["DriverID"].ToString(), contentTypeOD, "NewDriver", "", tableName);
                                }
                                else if (triggerType.ToString() == "UPDATE")
                                {
                                    // A flag change decides the event: a new value of "1" queues
                                    // NewDriver, and any other new value, including empty, queues
                                    // DelDriver. For example "1" to "0" gives DelDriver, and "" to
                                    // "1" gives NewDriver.
                                    if (deletedActive != insertedActive)
                                    {
                                        if (insertedActive == "1")
                                        {
                                            PushToQueue(orderid, contentTypeOD, "NewDriver", "", tableName);
                                        }
                                        else
                                        {
                                            PushToQueue(orderid, contentTypeOD, "DelDriver", "", tableName);
                                        }

                                    }
                                    else if ((deletedVehicleID != insertedVehicleID || (string.IsNullOrEmpty(deletedVehicleID) && !string.IsNullOrEmpty(insertedVehicleID))) && deletedActive == "1")
                                    {
                                        PushToQueue(orderid, contentTypeOD, "DriverVehicleChange", "", tableName);
                                    }


                                }

                                break;
                            }
                        case "tblVehicles":
                            {
                                // Vehicle inserts and deletes are always queued, with no
                                // enrollment flag to check.
                                if (triggerType.ToString() == "DELETE")
                                {
                                    PushToQueue(deletedTable["VehicleID"].ToString(), contentTypeOD, "DelVehicle", "", tableName);
                                }
                                else if (triggerType.ToString() == "INSERT")
                                {
                                    PushToQueue(insertedTable["VehicleID"].ToString(), contentTypeOD, "NewVehicle", "", tableName);
                                }
                                else
                                {
                                    // Reached for trigger types other than DELETE and INSERT. It
                                    // compares MaxWeight, Capacity, VehicleClass and Description,
                                    // and all four keys must exist in both dictionaries or the
                                    // lookup throws and is logged.
                                    if ((triggerType.ToString() == "UPDATE" && insertedTable["MaxWeight"].ToString() != deletedTable["MaxWeight"].ToString())
                                      || insertedTable["Capacity"].ToString() != deletedTable["Capacity"].ToString()
                                      || insertedTable["VehicleClass"].ToString() != deletedTable["VehicleClass"].ToString()
                                      || insertedTable["Description"].ToString() != deletedTable["Description"].ToString())

                                    {
                                        // Prefers the before-image VehicleID and falls back to the
                                        // after-image.
                                        orderid = deletedTable.ContainsKey("VehicleID") && !string.IsNullOrEmpty(deletedTable["VehicleID"].ToString()) ? deletedTable["VehicleID"].ToString() : insertedTable["VehicleID"].ToString();
                                        PushToQueue(orderid, contentTypeOD, "VehicleChange", "", tableName);
                                    }
                                }
                                break;
                            }
                        case "tblAssistedDispatch":
                            {


                                // Only rows of Type "0" are acted on. Switching IsActive to "0"
                                // queues ClearUpData, switching it to "1" queues SyncUpData, and
                                // any other update queues nothing.
                                if (triggerType.ToString() == "UPDATE" && insertedTable["IsActive"].ToString() != deletedTable["IsActive"].ToString() && insertedTable["Type"].ToString() == "0"  && insertedTable["IsActive"].ToString() == "0")
                                {
                                   
                                        // The id is the constant "1", and the content type comes
                                        // from the changed row's before-image, not from the loaded
                                        // settings. That is why this case passes the gate even
                                        // when no on-demand setting is active.
                                        PushToQueue("1", deletedTable["ContentType"].ToString(), "ClearUpData", "", tableName);
                                    
                                }
                                else if (triggerType.ToString() == "UPDATE" && insertedTable["IsActive"].ToString() != deletedTable["IsActive"].ToString() && insertedTable["Type"].ToString() == "0" && insertedTable["IsActive"].ToString() == "1")
                                {
                                    PushToQueue("1", deletedTable["ContentType"].ToString(), "SyncUpData", "", tableName);
                                    
                                }
                                break;
                            }
                    }

                }
            }
            catch (Exception ex)
            {
                // The log uses the incoming OrderPkid, not the id chosen inside the case, so the
                // logged id can differ from the one that was being queued.
                _log.Error("Error with orderId/PKID " + OrderPkid + " for table " + tableName + " trigger type in the method AssistedDispatch.AssistedDispatchProcess, " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Holds the two provider configurations: the "OD" pair is filled from Type "0" rows and
        /// the "Routed" pair from rows of any other type. Properties stay null when no matching row
        /// is found.
        /// </summary>
        public class AssistedDispatchSetting
        {
            public string providerNameOD { get; set; }

            public string contentTypeOD { get; set; }

            public string providerNameRouted { get; set; }

            public string contentTypeRouted { get; set; }
        }

        public static AssistedDispatchSetting GetAssistedDispatchSetting()
        {
            var assistedDispatchSetting = new AssistedDispatchSetting();
            try
            {

                string spProc = "spGetAssistedDispatch";
                var paraList = new List<Parameter>();
                paraList.Add(new Parameter("@IsActive", System.Data.SqlDbType.VarChar, "1"));

                var dbAccess = new LordeVan.XStream.Library.CxtbllAccess();
                // Only the first result table is read, and the using block disposes it after the
                // rows are copied out.
                using (var rd = dbAccess.FetchSP(spProc, paraList).Tables[0])
                {
                    if (rd.Rows.Count > 0)
                    {
                        foreach (DataRow dr in rd.Rows)
                        {
                            // If several rows share a type, later rows overwrite earlier ones, so
                            // the last row of each kind wins. For example, rows of Type 0, 2 and 3
                            // yield the Type 0 row as OD and the Type 3 row as Routed.
                            if (dr["Type"].ToString() == "0")
                            {
                                assistedDispatchSetting.providerNameOD = dr["ProviderName"].ToString();
                                assistedDispatchSetting.contentTypeOD = dr["ContentType"].ToString();

                            }
                            else
                            {
                                assistedDispatchSetting.providerNameRouted = dr["ProviderName"].ToString();
                                assistedDispatchSetting.contentTypeRouted = dr["ContentType"].ToString();

                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error with in the method AssistedDispatch.GetAssistedDispatchSetting, " + ex.Message, ex);
            }

            return assistedDispatchSetting;
        }

        /// <summary>
        /// Inserts one queue row through spInsertQueueAssistedDispatch. The id string, whether an
        /// order, driver or vehicle id or the literal "1", is sent as the value of a Decimal
        /// parameter. Failures are logged with the id and not rethrown.
        /// </summary>
        public static void PushToQueue(string id, string ContentType, string data, string URL, string tableName)
        {
            try
            {

                string spProc = "spInsertQueueAssistedDispatch";

                List<Parameter> paraList = new List<Parameter>();
                paraList.Add(new Parameter("@OrderRouteStopsPKID", System.Data.SqlDbType.Decimal, id));
                // The action type is fixed at PluginExport (12) and the config type at "AD" for
                // every entry this class queues. The table name goes into the SoapAction column
                // (50 characters) and the action name into URL.
                paraList.Add(new Parameter("@ActionType", System.Data.SqlDbType.Int, (int)GeneralUtility.ActionTypes.PluginExport));
                // The content type, SoapAction and URL parameters are sized at 100, 50 and 1000
                // characters.
                paraList.Add(new Parameter("@ContentType", System.Data.SqlDbType.VarChar, ContentType, 100));
                paraList.Add(new Parameter("@Data", System.Data.SqlDbType.Text, data));
                paraList.Add(new Parameter("@BeginProcessingTime", System.Data.SqlDbType.DateTime, GeneralUtility.SyradexNow()));
                paraList.Add(new Parameter("@SoapAction", System.Data.SqlDbType.VarChar, tableName, 50));
                // For driver assignments, this slot carries the new driver id rather than an
                // action name.
                paraList.Add(new Parameter("@URL", System.Data.SqlDbType.VarChar, URL, 1000));
                paraList.Add(new Parameter("@ConfigType", System.Data.SqlDbType.VarChar, "AD", 15));
                var dbAccess = new LordeVan.XStream.Library.CxtbllAccess();
                // FetchSP is used only to run the insert; its result is discarded.
                dbAccess.FetchSP(spProc, paraList);
            }
            catch (Exception ex)
            {
                _log.Error("Error with orderId/PKID " + id + " in the method AssistedDispatch.PushToQueue, " + ex.Message, ex);
            }
        }


    }
}
