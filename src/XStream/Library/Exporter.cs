/*
 * Processes pending export queue entries for one config type and sends each one to the handler for
 * its action type. The public ExportData takes a single object so that it fits
 * ParameterizedThreadStart. It unpacks a ten-element array, sets the static instance and hosting
 * flags on CxtbllAccess, and calls the private ExportData. The private ExportData reads the
 * pending rows and passes each row that is due to a helper. Each helper loads its settings, checks
 * the row's retry tiers with CheckHostAttemptTiers, marks the attempt, and records the result
 * through CompleteQueueEntryProcessing. Each helper catches its own errors, so one failing row
 * does not stop the rows after it.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using LordeVan.Utilities.General;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Handles all data transfer for Exports.
    /// Gets called by QueueWorker.
    /// </summary>
    public class Exporter : IQueueEntryProcessor
    {
        /// <summary>
        /// Static, so every Exporter instance writes through the same logger.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof(Exporter));
        /// <summary>
        /// Data access object created once per Exporter in the constructor and used for every
        /// stored procedure call in this class.
        /// </summary>
        private CxtbllAccess objSyradexBll;
        public notLog4Net Log { get { return _log; } }
        /// <summary>
        /// Explicit interface implementation, so code that holds this object as
        /// IQueueEntryProcessor reaches the same access object without a public property.
        /// </summary>
        CxtbllAccess IQueueEntryProcessor.objSyradexBll => objSyradexBll;

        /// <summary>
        /// Creates a new Exporter.
        /// </summary>
        public Exporter()
        {
            _log.Debug("Exporter constructor begin.");
            // Created here, so any failure in the access layer's constructor surfaces when the
            // Exporter is built, not on the first export.
            objSyradexBll = new CxtbllAccess();
            _log.Debug("Exporter constructor complete.");
        }

        /// <summary>
        /// Fetches Pending Queue Entries and invokes helper methods to ExportData data elsewhere based on Action Type.
        /// </summary>
        /// <param name="parameters">Array of the parameters listed in the remarks.</param>
        /// <remarks>Accepts an array of the following parameters:
        /// PLUGINTYPE pluginType
        /// DataRow spGetExportValues
        /// string instance
        /// string ConfigType
        /// PluginErrorEmailController em
        /// string domainName
        /// string connectionString
        /// string strSyradexID
        /// string strServiceDBs
        /// bool isHosted
        /// </remarks>
        public void ExportData(object parameters)
        {
            try
            {
                // Any non-array argument goes to the else branch and is logged; nothing is thrown
                // back to the caller.
                if (parameters != null && parameters.GetType().IsArray)
                {
                    // The positions are fixed, and each element is cast directly. A wrong type
                    // raises InvalidCastException, and an array with fewer than ten elements
                    // raises IndexOutOfRangeException. Both land in the catch at the end of the
                    // method.
                    object[] @params = (object[])parameters;
                    PLUGINTYPE pluginType = (PLUGINTYPE)@params[0];
                    DataRow spGetExportValues = (DataRow)@params[1];
                    string instance = (string)@params[2];
                    string ConfigType = (string)@params[3];
                    PluginErrorEmailController em = (PluginErrorEmailController)@params[4];
                    string domainName = (string)@params[5];
                    string connectionString = (string)@params[6];
                    string strSyradexID = (string)@params[7];
                    string strServiceDBs = (string)@params[8];
                    bool isHosted = (bool)@params[9];

                    _log.Debug($"ExportData instance={instance}, configTypeName: {ConfigType}, domainName={domainName}, serviceDBs: {strServiceDBs}, isHosted: {isHosted}");

                    // These are static properties, so they are set before the inner call so that
                    // the data layer works against this instance and hosting mode.
                    CxtbllAccess.Instance = instance;
                    CxtbllAccess.Hosted = isHosted;
                    try
                    {
                        // Every log line written on this thread during the export carries the
                        // instance name. The pop in finally keeps the context stack balanced even
                        // if the inner call throws.
                        log4net.NDC.Push(CxtbllAccess.Instance);
                        ExportData(ConfigType, connectionString, instance, strSyradexID, strServiceDBs, isHosted, em);
                    }
                    finally
                    {
                        log4net.NDC.Pop();
                    }
                }
                else
                {
                    // A non-array argument is logged as an error, and the method returns without
                    // processing anything.
                    var errorMessage = $"{parameters.GetType().ToString()} ExportData expected array of strings. Received {parameters.GetType().ToString()}.";
                    _log.Error(new Exception(errorMessage));
                }
            }
            catch (Exception ex)
            {
                // Last-resort catch, so a failure in unpacking or dispatch never escapes into the
                // calling thread.
                _log.Error("Unhandled exception in Exporter.ExportData().", ex);
            }
        }

        /// <summary>
        /// Fetches Pending Queue Entries and invokes helper methods to ExportData data elsewhere based on Action Type.
        /// </summary>
        /// <param name="ConfigType">Current Export Type</param>
        private void ExportData(string ConfigType, string connectionString, string instance, string syradexID, string serviceDBs, bool isHosted, PluginErrorEmailController em = null)
        {
            // The thread name is included so that log lines from parallel workers can be told
            // apart.
            _log.Debug($"{Thread.CurrentThread.Name} Exporter.ExportData({ConfigType}) start.");

            try
            {
                List<Parameter> spGetPendingQueueEntriesParams = new List<Parameter>();
                // The config type is sent as a VarChar of size 15. The same size is used for every
                // ConfigType lookup in this class.
                spGetPendingQueueEntriesParams.Add(new Parameter("ConfigType", SqlDbType.VarChar, ConfigType, 15));
                
                // Only the first result set of the procedure is used.
                DataTable objPendingQueueEntries = objSyradexBll.FetchSP("spGetPendingQueueEntries", spGetPendingQueueEntriesParams).Tables[0];
                
                if (objPendingQueueEntries != null && objPendingQueueEntries.Rows != null)
                {
                    foreach (DataRow row in objPendingQueueEntries.Rows)
                    {
                        // Each row's timestamps fall back in a chain. A null CurrentTime becomes
                        // the local time from SyradexNow. A null BeginProcessingTime becomes
                        // CurrentTime. A null AddedToQueueTime becomes the begin time. So when
                        // both CurrentTime and BeginProcessingTime are null, they are equal and
                        // the row passes the time check below.
                        DateTime row_CurrentTime;
                        // The value is parsed from its string form, so the result follows the
                        // current culture's date parsing.
                        if (!row.IsNull("CurrentTime")) row_CurrentTime = DateTime.Parse(row["CurrentTime"].ToString());
                        else row_CurrentTime = GeneralUtility.SyradexNow();
                        
                        DateTime row_BeginProcessingTime;
                        if (!row.IsNull("BeginProcessingTime")) row_BeginProcessingTime = DateTime.Parse(row["BeginProcessingTime"].ToString());
                        else row_BeginProcessingTime = row_CurrentTime;
                        
                        DateTime row_dtEventCompleted;
                        // Despite its name, row_dtEventCompleted holds the queue-added time. Every
                        // helper that takes an event time receives this value.
                        if (!row.IsNull("AddedToQueueTime")) row_dtEventCompleted = Convert.ToDateTime(row["AddedToQueueTime"]);
                        else row_dtEventCompleted = row_BeginProcessingTime;

                        // The stored integer is cast to the enum without checking it. A value with
                        // no matching member falls to the default case. A null or non-numeric
                        // value throws, which ends the loop in the outer catch, and the remaining
                        // rows are not handled in this pass.
                        GeneralUtility.ActionTypes row_ActionType = (GeneralUtility.ActionTypes)int.Parse(row["ActionType"].ToString());

                        // A row is handled only when its begin time has arrived and it has a
                        // ConfigType. HttpPost rows skip both checks. For example, CurrentTime
                        // 10:00 and BeginProcessingTime 10:05 skips the row unless it is HttpPost.
                        // Skipped rows are not touched here.
                        if ((row_CurrentTime >= row_BeginProcessingTime && !row.IsNull("ConfigType")) || row_ActionType == GeneralUtility.ActionTypes.HttpPost)
                        {
                            _log.Debug($"Exporter.ExportData ActionType={row["ActionType"].ToString()}");

                            switch (row_ActionType)
                            {
                                // The two activity cases share one helper and differ only in the
                                // activity word they pass.
                                case GeneralUtility.ActionTypes.CardinalASNUpdate:
                                    CardinalOrderItemActivityUpdate("Receive", row);
                                    break;

                                case GeneralUtility.ActionTypes.CardinalLoadedUpdate:
                                    CardinalOrderItemActivityUpdate("Load", row);
                                    break;

                                case GeneralUtility.ActionTypes.CardinalServiceOrdersUpdate:
                                    CardinalServiceOrdersUpdate(row);
                                    break;

                                case GeneralUtility.ActionTypes.RRDonnellyUpdate:
                                    _log.Debug("Exporter.ExportData Case=8.");

                                    // The three status cases call the same helper with a
                                    // one-letter scan type: R, P or D. The helper forwards that
                                    // letter both as the Event parameter of the data query and to
                                    // EventUpdate.
                                    string status = "R";
                                    _log.Debug($"Exporter.ExportData dtEventCompleted={row_dtEventCompleted.ToString()}.");

                                    RRDonnellyUpdate(status, row_dtEventCompleted, row);
                                    _log.Debug("Exporter.ExportData RRDonnellyUpdateCompleted.");

                                    break;

                                case GeneralUtility.ActionTypes.RRDonnelly_POA_Update:
                                    string poaStatus = "P";

                                    RRDonnellyUpdate(poaStatus, row_dtEventCompleted, row);
                                    break;

                                case GeneralUtility.ActionTypes.RRDonnelly_Delivery_POD_Update:
                                    string podStatus = "D";

                                    RRDonnellyUpdate(podStatus, row_dtEventCompleted, row);
                                    break;

                                case GeneralUtility.ActionTypes.EDIUpdate:
                                    EdiUpdate(row_dtEventCompleted, row);
                                    break;

                                // Only plugin exports receive the connection details and the email
                                // controller, because the plugin factory lookup needs them.
                                case GeneralUtility.ActionTypes.PluginExport:
                                    PluginExportQueue(row, connectionString, instance, syradexID, serviceDBs, isHosted, em);
                                    break;

                                case GeneralUtility.ActionTypes.HttpPost:
                                    HttpPost(row);
                                    break;

                                default:
                                    _log.Debug("Exporter.ExportData ActionType not recognized.");
                                    break;
                            }
                        }
                    }
                    // The table is disposed here after all rows have been handled.
                    objPendingQueueEntries.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a helper, or any failure in the pending-entry query,
                // is logged here. The method then returns and the caller continues.
                _log.Error("Error in Exporter.ExportData.", ex);
            }
        }
        
        /// <summary>
        /// Looks up the export type for the row's ConfigType to get the plugin id and config key.
        /// It loads the config XML and finds a matching factory. It then runs either the newer
        /// IXStreamQueuePlugin or the older IXExportQueuePlugin, gated by the retry tiers. Unlike
        /// the other helpers, this one marks the attempt before the tier check.
        /// </summary>
        private void PluginExportQueue(DataRow row, string connectionString, string instance, string syradexID, string serviceDBs, bool isHosted, PluginErrorEmailController em)
        {
            // These are declared before the try block so that the catch at the end can log the
            // plugin id when a failure happens after it was read.
            var targetPluginId = string.Empty;
            var targetConfigPKID = string.Empty;
            try
            {
                _log.Info($"{Thread.CurrentThread.Name} {nameof(PluginExportQueue)} - Enter");

                // When no factories are loaded, the entry is completed with an explanatory message
                // rather than left pending.
                if (PluginHostProvider.QueuePluginFactories == null)
                {
                    this.CompleteQueueEntryProcessing(row, "No Plugins Loaded to process plugin export type.", attemptsAtProcessingHadError:false);
                }
                else
                {

                    // If the export type query returns no rows, the method exits the block without
                    // calling CompleteQueueEntryProcessing for this entry.
                    using (DataTable objExportTypes = objSyradexBll.FetchSP("spGetExportType", new List<Parameter> { new Parameter("ConfigType", SqlDbType.VarChar, row["ConfigType"].ToString(), 15) }).Tables[0])
                    {
                        // checks size
                        if (objExportTypes.Rows.Count > 0)
                        {
                            // This stays null when there is no config row, and null is then passed
                            // to the factory as the plugin configuration.
                            string strXMLConfig = null;

                            // Get XML from database to use as settings/config for plugin
                            using (DataTable objExportsDataTable = objSyradexBll.FetchSP("spGetImportExportConfig", new List<Parameter> { new Parameter("ConfigType", SqlDbType.VarChar, row["ConfigType"].ToString(), 15) }).Tables[0])
                            {
                                if (objExportsDataTable.Rows.Count > 0)
                                {
                                    // Only the first config row is used.
                                    strXMLConfig = objExportsDataTable.Rows[0]["ConfigXML"].ToString();
                                }
                            }

                            // Plugin Info
                            targetPluginId = objExportTypes.Rows[0]["PluginExportType"].ToString();
                            // The plugin id and this key are passed together to
                            // FindQueuePluginFactory to select the factory.
                            targetConfigPKID = objExportTypes.Rows[0]["PluginExportPKID"].ToString();


                            // The factory is disposed when the block ends, after the plugin has
                            // run.
                            using (QueuePluginFactory factory = PluginHostProvider.FindQueuePluginFactory(targetPluginId, targetConfigPKID, connectionString, instance, syradexID, serviceDBs, isHosted))
                            {
                                // error out if plugin was not found
                                if (factory == null) throw new Exception("Plugin Type Not Found: " + targetPluginId);

                                // Track the Attempt sequence
                                this.MarkOriginalAttempt(row);

                                // Process row via appropriately typed plugin interface
                                if (factory != null)
                                {

                                    // The factory's Interface decides which plugin contract is
                                    // used. Any value other than IXStreamQueuePlugin takes the
                                    // older IXExportQueuePlugin path.
                                    if (factory.Interface == typeof(IXStreamQueuePlugin))
                                    {

                                        _log.Info($"{Thread.CurrentThread.Name} {nameof(PluginExportQueue)} - IXStreamQueuePlugin");
                                        // export new style.
                                        IXStreamQueuePlugin pluginInstance = factory.GetNewQueuePlugin(strXMLConfig);

                                        // Registration is keyed by thread name, so the email
                                        // controller keeps a separate plugin and configuration for
                                        // each worker thread.
                                        if ((pluginInstance is IManagedErrorEmailPlugin mailPlug) && em != null)
                                        {
                                            em.RegisterAPlugin(Thread.CurrentThread.Name, mailPlug);
                                            em.updateConfig(Thread.CurrentThread.Name, mailPlug.Configuration);
                                        }

                                        // setup standard host provider for new pipe using the row as argument.
                                        XStreamQueuePluginHost host = new XStreamQueuePluginHost(pluginInstance);

                                        // determine if its time to run based on the attempts on the calling row.
                                        if (CheckHostAttemptTiers(row, host))
                                        {
                                            // The nonFatalPluginException catch comes before the
                                            // general Exception catch so that it handles that
                                            // exception type first. The two catches differ only in
                                            // the value they pass for
                                            // attemptsAtProcessingHadError.
                                            try
                                            {
                                                // newer style. 
                                                pluginInstance.Process(row);
                                                // On success, an empty string is recorded as the
                                                // result.
                                                this.CompleteQueueEntryProcessing(row, "");
                                            }
                                            catch (nonFatalPluginException nfpe)
                                            {
                                                // probably not ready.  Plugin threw a not quite here error, do not increment the attempt count.
                                                this.CompleteQueueEntryProcessing(row, nfpe.ToString(), attemptsAtProcessingHadError: true);
                                            }
                                            catch (Exception e)
                                            {
                                                // ohh.  Something bad happened.  go ahead and increment the attempt counter.
                                                this.CompleteQueueEntryProcessing(row, e.ToString(), attemptsAtProcessingHadError: false);
                                            }
                                        }
                                    }
                                    else
                                    {

                                        // export old style.
                                        _log.Info($"{Thread.CurrentThread.Name} {nameof(PluginExportQueue)} - IXExportQueuePlugin");
                                        // Older plugins return a result string from Export, and
                                        // that string is recorded as the outcome.
                                        IXExportQueuePlugin pluginInstance = factory.GetNewPlugin(strXMLConfig);

                                        if ((pluginInstance is IManagedErrorEmailPlugin mplug) && (em != null))
                                        {
                                            em.RegisterAPlugin(Thread.CurrentThread.Name, mplug);
                                            em.updateConfig(Thread.CurrentThread.Name, mplug.Configuration);
                                        }

                                        // The host wrapper is used here only to supply the tier
                                        // settings for the attempt check.
                                        ExportQueuePluginHost host = new ExportQueuePluginHost(pluginInstance);

                                        if (CheckHostAttemptTiers(row, host))
                                        {
                                            // This path has no local catch, so an exception from
                                            // Export goes to the method's outer catch and is
                                            // recorded there.
                                            string sResult = pluginInstance.Export(row);
                                            this.CompleteQueueEntryProcessing( row, sResult );
                                        }
                                    }
                                }
                                else
                                {
                                    this.CompleteQueueEntryProcessing(row, "Plugin not found: " + targetPluginId);
                                }

                            } // using factory.
                        }
                    }
                }

                // This log line is reached only when no exception escaped the try block.
                _log.Info($"{Thread.CurrentThread.Name} {nameof(PluginExportQueue)} - Exit");

            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                this.Log.Error($"{Thread.CurrentThread.Name} {nameof(PluginExportQueue)} - pluginId: {targetPluginId}, configType: {row["ConfigType"].ToString()}, error: {ex.Message}");

                // The failure is recorded against the row, so the entry gets an outcome even when
                // the plugin path throws.
                this.CompleteQueueEntryProcessing(row, "Error processing plugin: " + ex.Message, attemptsAtProcessingHadError: false);
            }
        }

        /// <summary>
        /// Loads the settings, checks the tiers, then marks the attempt. If the tier check allows,
        /// it builds optional PDF report bytes, runs the configured procedure and calls EventUpdate
        /// with a generated file name.
        /// </summary>
        private void EdiUpdate(DateTime dtEventCompleted, DataRow row)
        {
            try
            {
                EDI edi = new EDI();
                // The boolean result is ignored. When there is no config row, the object keeps
                // whatever settings it had before UpdateSettings runs.
                UpdateBaseSettings(row["ConfigType"].ToString(), edi);
                edi.UpdateSettings();

                // The tier check reads NumAttempts and LastAttempted from the row before
                // MarkOriginalAttempt is called.
                var AttemptToProcess = CheckHostAttemptTiers(row, edi);
                this.MarkOriginalAttempt(row);

                if (AttemptToProcess)
                {

                    string strEdiResponse = "";
                    byte[] customReportPDF = null;

                    // When both a report id and a report procedure are configured, the PDF is
                    // built from the row's parameter value. When only an id is set, the PDF is
                    // built from the recordset after the query. When neither is set, no PDF is
                    // built.
                    if (!string.IsNullOrEmpty(edi.CustomReportID) && !string.IsNullOrEmpty(edi.CustomReportSP))
                    {
                        customReportPDF = edi.GeneratePDFReport(row[edi.ParameterField].ToString());
                    }

                    // The array carries the procedure name first and then its single argument,
                    // which is taken from the column named by ParameterField.
                    ADODB.Recordset rstResult = objSyradexBll.FetchGenericRecordsetSP(new string[] { edi.StoredProcedure, row[edi.ParameterField].ToString() });

                    if (!string.IsNullOrEmpty(edi.CustomReportID) && string.IsNullOrEmpty(edi.CustomReportSP))
                    {
                        customReportPDF = edi.GeneratePDFReport(rstResult);
                    }

                    DataTable objResult = CxtbllAccess.DataTableFromRecordSet(rstResult);
                    if (objResult != null)
                    {
                        string fileNameEDI = null;
                        if(!string.IsNullOrEmpty(edi.EdiFileNameFormat))
                        {
                            // The configured pattern is applied as a standard DateTime format
                            // string to the event time.
                            fileNameEDI = dtEventCompleted.ToString(edi.EdiFileNameFormat);
                        }
                        else
                        {
                            // The default name follows an export_yyyyMMdd_HHmmssfff.csv layout.
                            // For example, hour 9, minute 5, second 3 and millisecond 7 give the
                            // time part 090503007.
                            fileNameEDI = "export_" + dtEventCompleted.Year.ToString() + dtEventCompleted.Month.ToString().PadLeft(2, '0') + dtEventCompleted.Day.ToString().PadLeft(2, '0') + "_" + dtEventCompleted.Hour.ToString().PadLeft(2, '0') + dtEventCompleted.Minute.ToString().PadLeft(2, '0') + dtEventCompleted.Second.ToString().PadLeft(2, '0') + dtEventCompleted.Millisecond.ToString().PadLeft(3, '0') + ".csv";
                        }

                        if (string.IsNullOrEmpty(edi.CustomReportID))
                        {
                            strEdiResponse = edi.EventUpdate(objResult, dtEventCompleted, fileNameEDI);
                        }
                        else
                        {
                            // The report file name has no fallback, so it uses
                            // CustomReportFileNameFormat as given.
                            string customReportFileName = dtEventCompleted.ToString(edi.CustomReportFileNameFormat);
                            strEdiResponse = edi.EventUpdate(objResult, dtEventCompleted, fileNameEDI, null, customReportPDF, customReportFileName);
                        }
                        objResult.Dispose();
                    }
                    // This runs even when the conversion returned null, and in that case the empty
                    // response string is recorded.
                    this.CompleteQueueEntryProcessing(row, strEdiResponse);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing EDIUpdate.", ex);
                // Every helper ends with the same catch: it logs the error and completes the entry
                // with the message, passing attemptsAtProcessingHadError as false.
                this.CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message, attemptsAtProcessingHadError: false);
            }
        }

        /// <summary>
        /// Follows the same settings, tier and mark sequence as the other helpers. It then queries
        /// data by stop id and scan type, sends it through EventUpdate and records the response.
        /// </summary>
        private void RRDonnellyUpdate(string strScanType, DateTime dtEventCompleted, DataRow row)
        {
            try
            {
                RRDonnelly rrd = new RRDonnelly();
                UpdateBaseSettings(row["ConfigType"].ToString(), rrd);
                rrd.UpdateSettings();

                _log.Debug($"Exporter.RRDonnellyUpdate");

                var AttemptToProcess = CheckHostAttemptTiers(row, rrd);

                _log.Debug($"Exporter.RRDonnellyUpdate AttemptToProcess={AttemptToProcess}.");

                this.MarkOriginalAttempt(row);
                _log.Debug($"Exporter.RRDonnellyUpdate MarkOriginalAttempt completed.");

                if (AttemptToProcess)
                {
                    //Changed to fetch data using OrderRouteStopID
                    List<Parameter> parameterList = new List<Parameter>();
                    // OrderID is parsed as a double and then truncated, so a value stored as 123.0
                    // becomes 123. The value is sent as OrderRouteStopID.
                    parameterList.Add(new Parameter("OrderRouteStopID", SqlDbType.Int, (int)double.Parse(row["OrderID"].ToString())));
                    parameterList.Add(new Parameter("Event", SqlDbType.VarChar, strScanType, 10));
                    DataTable objData = objSyradexBll.FetchSP("spGetRRDonnellyData", parameterList).Tables[0];
                    _log.Debug($"Exporter.RRDonnellyUpdate spGetRRDonnellyData completed.");
                    // The scan type and event time passed here are the ones chosen by the dispatch
                    // switch.
                    string strResponse = rrd.EventUpdate(objData, strScanType, dtEventCompleted);
                    _log.Debug($"Exporter.RRDonnellyUpdate rrd.EventUpdate completed.");
                    objData.Dispose();
                    this.CompleteQueueEntryProcessing(row, strResponse);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing RRDonnellyUpdate.", ex);
                this.CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message, attemptsAtProcessingHadError: false);
            }
        }
        
        //Import and Export Type 7
        private void CardinalServiceOrdersUpdate(DataRow row)
        {
            try
            {
                // Follows the same settings, tier and mark sequence as the other helpers, then
                // sends the order data from the generic procedure call.
                CardinalWebServiceClient cwsc = new CardinalWebServiceClient();
                UpdateBaseSettings(row["ConfigType"].ToString(), cwsc);
                cwsc.UpdateSettings();

                var AttemptToProcess = CheckHostAttemptTiers(row, cwsc);

                this.MarkOriginalAttempt(row);
                if (AttemptToProcess)
                {
                    // The generic call takes the procedure name followed by its single argument,
                    // here the row's OrderID as text.
                    DataTable objData = objSyradexBll.FetchGenericDataTableSP(new string[] { "spGetCardinalServiceOrderData", row["OrderID"].ToString() });
                    string strResponse = cwsc.ServiceOrdersUpdate(objData);
                    objData.Dispose();
                    this.CompleteQueueEntryProcessing(row, strResponse);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing CardinalServiceOrdersUpdate.", ex);
                this.CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message, attemptsAtProcessingHadError: false);
            }
        }

        /// <summary>
        /// Checks the Tier structures defined in HostContact and then inspects the row to determine if the plugin host can make the
        /// rquested attempt or if it should wait a bit longer.
        /// </summary>
        /// <param name="row">Row from work/export_queue being processed</param>
        /// <param name="host">Running host to investigate the tiers of</param>
        /// <returns>true if the host can make an attempt, false if it should wait longer.</returns>
        private bool CheckHostAttemptTiers(DataRow row, HostContact host)
        {
            // The tiers are attempt-count ceilings, tested in order, and the first ceiling at or
            // above NumAttempts picks the delay in minutes. Example: tiers {3,6,10}, delays
            // {5,30,120}, 4 attempts and 20 minutes since the last one gives tier 2; 20 is less
            // than 30, so the result is false. A null LastAttempted always gives true.
            var NumAttempts = int.Parse(row["NumAttempts"].ToString());
            DateTime LastAttempt;
            // This assumes Tiers and TierDelays each hold at least three entries.
            int Tier1Attempts = host.Tiers[0];
            int Tier2Attempts = host.Tiers[1];
            int Tier3Attempts = host.Tiers[2];
            int Tier1Delay = host.TierDelays[0];
            int Tier2Delay = host.TierDelays[1];
            int Tier3Delay = host.TierDelays[2];
            int TierDefaultMin = host.TierDefaultDelay;
            bool AttemptToProcess = true;

            if (!row.IsNull("LastAttempted"))
            {
                LastAttempt = DateTime.Parse(row["LastAttempted"].ToString());
                // Elapsed time is measured against the row's own CurrentTime, not the local clock.
                var MinutesElapsed = DateTime.Parse(row["CurrentTime"].ToString()) - LastAttempt;

                if (NumAttempts <= Tier1Attempts)
                {
                    if (MinutesElapsed.TotalMinutes < Tier1Delay) AttemptToProcess = false;
                }
                else if (NumAttempts <= Tier2Attempts)
                {
                    if (MinutesElapsed.TotalMinutes < Tier2Delay) AttemptToProcess = false;
                }
                else if (NumAttempts <= Tier3Attempts)
                {
                    if (MinutesElapsed.TotalMinutes < Tier3Delay) AttemptToProcess = false;
                }
                else
                {
                    // Past the third ceiling, every further attempt waits at least
                    // TierDefaultDelay minutes.
                    if (MinutesElapsed.TotalMinutes < TierDefaultMin) AttemptToProcess = false;
                }
            }
            return AttemptToProcess;
        }

        /// <summary>
        /// Same sequence as the service orders helper, but it sends activity data and passes the
        /// activity word through to OrderItemActivityUpdate.
        /// </summary>
        private void CardinalOrderItemActivityUpdate(string strActivity, DataRow row)
        {
            try
            {
                CardinalWebServiceClient cwsc = new CardinalWebServiceClient();
                UpdateBaseSettings(row["ConfigType"].ToString(), cwsc);
                cwsc.UpdateSettings();

                var AttemptToProcess = CheckHostAttemptTiers(row, cwsc);

                this.MarkOriginalAttempt(row);
                if (AttemptToProcess)
                {
                    DataTable objData = objSyradexBll.FetchGenericDataTableSP(new string[] { "spGetCardinalOrderItemActivityData", row["OrderID"].ToString() });
                    string strResponse = cwsc.OrderItemActivityUpdate(strActivity, objData);
                    objData.Dispose();
                    this.CompleteQueueEntryProcessing(row, strResponse);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing CardinalOrderItemActivityUpdate.", ex);
                this.CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message, attemptsAtProcessingHadError: false);
            }
        }

        /// <summary>
        /// Loads the first ConfigXML row for the config type into the host and returns true. When
        /// there is no row, the host is left unchanged and the method returns false.
        /// </summary>
        private bool UpdateBaseSettings(string strExportType, HostContact host)
        {
            var strConfig = string.Empty;

            using (DataTable objExportsDataTable = objSyradexBll.FetchSP("spGetImportExportConfig", new List<Parameter> { new Parameter("ConfigType", SqlDbType.VarChar, strExportType, 15) }).Tables[0])
            {
                if (objExportsDataTable.Rows.Count > 0)
                {
                    strConfig = objExportsDataTable.Rows[0]["ConfigXML"].ToString();
                    host.LoadSettings(strConfig);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This helper loads no config XML. The processor handles the row itself, and only the tier
        /// check and the attempt mark are shared with the other helpers.
        /// </summary>
        private void HttpPost(DataRow row)
        {
            try
            {
                QueueEntryHttpProcessor hp = new QueueEntryHttpProcessor();
                var AttemptToProcess = CheckHostAttemptTiers(row, hp);

                this.MarkOriginalAttempt(row);
                if (AttemptToProcess)
                {
                    // The processor's returned string is recorded as the entry's result.
                    string response = hp.ProcessQueueEntry(row);
                    this.CompleteQueueEntryProcessing(row, response);
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing HTTPPost.", ex);
                this.CompleteQueueEntryProcessing(row, "Error processing : " + ex.Message, attemptsAtProcessingHadError: false);
            }
        }

    }

    class ExportExceptions
    {

    }
}
