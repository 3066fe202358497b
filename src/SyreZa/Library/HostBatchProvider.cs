/*
 * Reads pending recurring exports through a stored procedure and runs one schedule row at a time.
 * RunSingleBatch(object) takes a ten-slot argument array, which suits a parameterized thread
 * start, sets the instance and hosting values on CxtbllAccess, then passes the row to the private
 * RunSingleBatch. That method picks a batch implementation from the row's ExportType, with plugins
 * looked up or loaded on demand through PluginHostProvider. It wraps the batch in BatchHost or
 * BatchContactHost, runs it, and records the next run and/or a failed attempt against the row's
 * ScheduleID. The public overload logs exceptions instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LordeVan.Utilities.General;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    public class HostBatchProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof (HostBatchProvider));
        private notLog4Net Log
        {
            get
            {
                return _log; 
            }
        }

        #region Check for recurring exports
        /// <summary>
        /// The instance is set on CxtbllAccess before the fetch, so it remains in effect for later
        /// CxtbllAccess use that reads it.
        /// </summary>
        public DataTable GetPendingBatches(string instance)
        {
            CxtbllAccess.Instance = instance;
            return GetPendingBatches();
        }

        public DataTable GetPendingBatches()
        {
            CxtbllAccess cData = new CxtbllAccess();
            // Only the first result table of the stored procedure is returned.
            return cData.FetchSP("spGetPendingRecurringExports").Tables[0];
        }
        #endregion


        // Overload method for Thread
        /// <summary>
        /// Overload method for Threads with parameters passed as an array.
        /// </summary>
        /// <param name="parameters">Parameters passed into the thread.</param>
        public void RunSingleBatch(object parameters)
        {
            
            try
            {
                string errorMessage;
                // Expected slots: 0 PLUGINTYPE, 1 DataRow, 2 instance, 3 config type name, 4
                // PluginErrorEmailController, 5 domain name, 6 connection string, 7 ID, 8 service
                // DBs, 9 hosted flag; a slot holding the wrong type makes its cast throw, and the
                // outer catch logs that exception.
                if (parameters != null && parameters.GetType().IsArray)
                {
                    Array array = (Array)parameters;

                    PLUGINTYPE pluginType = (PLUGINTYPE)array.GetValue(0);
                    string strInstance = (string)array.GetValue(2);
                    string strConfigTypeName = (String)array.GetValue(3);
                    PluginErrorEmailController emailController = (PluginErrorEmailController)array.GetValue(4);
                    string strDomainName = (string)array.GetValue(5);
                    string strConnectionString = (string)array.GetValue(6);
                    string strCXTID = (string)array.GetValue(7);
                    string strServiceDBs = (string)array.GetValue(8);
                    bool isHosted = (bool)array.GetValue(9);

                    DataRow row = (DataRow)array.GetValue(1);

                    Log.Debug(string.Format("RunSingleBatch instance={0}, configTypeName: {1}, domainName={2}, syradexID: {3}, serviceDBs: {4}, isHosted: {5}", strInstance, strConfigTypeName, strDomainName, strCXTID, strServiceDBs, isHosted));

                    // These are stored on CxtbllAccess itself rather than on an instance, so data
                    // access made while this batch runs picks them up.
                    CxtbllAccess.Instance = strInstance;
                    CxtbllAccess.Hosted = isHosted;

                    try
                    {
                        // Optional for domains
                        log4net.NDC.Push(strInstance);

                        // Pushing before the call and popping in finally keeps the log4net
                        // per-thread context stack balanced even when the batch throws, so later
                        // messages on this thread are not tagged with this instance.
                        RunSingleBatch(row, strInstance, strConnectionString, strCXTID, strServiceDBs, isHosted, emailController);
                    }
                    finally
                    {
                        // Optional for domains
                        log4net.NDC.Pop();
                    }
                }
                else
                {
                    // A non-array argument is logged as an error and nothing is run.
                    errorMessage = string.Format("RunSingleBatch expected array of strings. Received {0}.", parameters.GetType().ToString());
                    Log.Error(new Exception(errorMessage));
                }
            }
            catch (Exception e)
            {
                Log.Error("Unhandled exception in RunSingleBatch.RunSingleBatch()", e); 

            }   
        }


        /// <summary>
        /// Handles one schedule row from start to finish: it builds the batch, runs it, then
        /// updates the schedule. A null row does nothing beyond the enter and exit log lines.
        /// </summary>
        private void RunSingleBatch(DataRow row, string instance, string connectionString, string syradexID, string serviceDBs, bool isHosted, PluginErrorEmailController em = null)
        {
            _log.Info(string.Format("{0} {1} - Enter", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch"));
            if (row != null)
            {
                // The current-type and schedule trackers are locals reset on every call, so the
                // change check below passes for any row unless ExportType is -1 and both
                // PluginExportType and ConfigType are empty.
                int iCurrentExportType = -1;
                int iCurrentScheduleID = -1;
                string strCurrentPluginExportType = "";
                BatchContactHost bch = null;
                BatchHost bh = null;
                string strCurrentConfigType = "";
                bool bHaveFailures = false;
                string strPluginExportType = string.Empty;
                string strPluginExportPkid = string.Empty;
                int iExportType = 0;
                // A non-numeric or empty ExportType leaves iExportType at 0, because TryParse sets
                // its out value to 0 on failure.
                Int32.TryParse(row["ExportType"].ToString(), out iExportType);
                string strConfigurationError = string.Empty;
                int iScheduleID = 0;

                if (iCurrentExportType != iExportType ||
                    strCurrentPluginExportType != row["PluginExportType"].ToString() ||
                    strCurrentConfigType != row["ConfigType"].ToString())
                {

                    // Reset all saved host processors
                    bch = null;

                    iCurrentExportType = iExportType;
                    strCurrentPluginExportType = row["PluginExportType"].ToString();
                    strCurrentConfigType = row["ConfigType"].ToString();

                    // Need to create the proper Export class
                    GeneralUtility.ActionTypes action;
                    // A numeric string parses to that ActionTypes value even when no member is
                    // named for it; for example 99 gives (ActionTypes)99, which matches no case,
                    // so no host is built and no schedule update is written.
                    Enum.TryParse(iCurrentExportType.ToString(), out action);
                    try
                    {
                        IBatchContact objBatch = null;
                        IBatch newBatch = null;
                        switch (action)
                        {
                            // 12 = Plugin
                            case GeneralUtility.ActionTypes.Plugin:
                                // With no factory list the Plugin case creates nothing, so the row
                                // runs nothing and records nothing.
                                if (PluginHostProvider.BatchPluginFactories != null)
                                {
                                    strPluginExportType = row["PluginExportType"].ToString();
                                    strPluginExportPkid = row["PluginExportPKID"].ToString();

                                    // The factory is disposed when this block ends, after it has
                                    // produced the plugin instance.
                                    using (BatchPluginFactory factory = PluginHostProvider.FindBatchPluginFactory(strPluginExportType))
                                    {
                                        if (factory == null)
                                        {
                                            // See if the plugin exists as a queued plugin.
                                            using (QueuePluginFactory queueFactory = PluginHostProvider.FindQueuePluginFactory(strPluginExportType))
                                            {
                                                if (queueFactory != null)
                                                {
                                                    // A name registered only as a queue plugin is
                                                    // treated as a configuration error: the schedule is
                                                    // advanced and marked failed here, then the throw
                                                    // reaches the general catch below, and the failure
                                                    // branch at the end records it again with a
                                                    // "Settings error: " prefix.
                                                    var errorMessage = "Plugin Type Mismatch: " + strPluginExportType + " not found as a batch plugin, but found as a queue plugin.";
                                                    try
                                                    {
                                                        // ScheduleID is parsed here because the general
                                                        // parse of it happens only after this whole block.
                                                        Int32.TryParse(row["ScheduleID"].ToString(), out iScheduleID);
                                                        Recurrence temp = new Recurrence();
                                                        temp.UpdateNextRun(iScheduleID, "");
                                                        temp.UpdateAttemptFailed(iScheduleID, errorMessage);
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                    // The throw happens even if recording the failure
                                                    // failed, since the catch above swallows those
                                                    // errors.
                                                    throw new Exception(errorMessage);
                                                }
                                            }

                                            // Manually load the plugin, and try again.
                                            PluginHostProvider.LoadPlugin(strPluginExportType, strPluginExportPkid, connectionString, instance, syradexID, serviceDBs, isHosted); // Yes, manually reload the plugin
                                            // The factory is looked up again after LoadPlugin; if
                                            // it is still missing the name is unknown, and the
                                            // throw becomes a configuration failure for this
                                            // schedule.
                                            using (BatchPluginFactory manuallyLoadedFactory = PluginHostProvider.FindBatchPluginFactory(strPluginExportType))
                                            {
                                                if (manuallyLoadedFactory == null)
                                                {
                                                    throw new Exception("Plugin Type Not Found: " + strPluginExportType);
                                                }
                                                else
                                                {
                                                    // The factory's declared interface chooses the host:
                                                    // IXStreamBatchPlugin runs per row through
                                                    // BatchHost, others run as a whole export through
                                                    // BatchContactHost.
                                                    if (manuallyLoadedFactory.Interface == typeof(IXStreamBatchPlugin))
                                                    {
                                                        // XStreamBatchPluginHost adapts the plugin to IBatch
                                                        // and ExportAllPluginHost adapts it to
                                                        // IBatchContact, which selects which host type wraps
                                                        // it below.
                                                        newBatch = new XStreamBatchPluginHost(manuallyLoadedFactory.GetNewBatchPlugin());
                                                    }
                                                    else
                                                    {
                                                        objBatch = new ExportAllPluginHost(manuallyLoadedFactory.GetNewPlugin());
                                                    }
                                                }
                                            }    
                                        }
                                        else
                                        {
                                            if (factory.Interface == typeof(IXStreamBatchPlugin))
                                            {
                                                newBatch = new XStreamBatchPluginHost(factory.GetNewBatchPlugin());
                                            }
                                            else
                                            {
                                                objBatch = new ExportAllPluginHost(factory.GetNewPlugin());
                                            }
                                        }
                                    }
                                }
                                break;

                            // 13 - Synolin
                            case GeneralUtility.ActionTypes.SynoLin:
                                newBatch = new SynoLin();
                                break;

                            // 14 = Generic Batch Excel
                            case GeneralUtility.ActionTypes.GenericBatchDelimited:
                                objBatch = new GenericBatchDelimited();
                                break;

                            // 16 - Stored Procedure
                            case GeneralUtility.ActionTypes.StoredProcedureXSBT:
                                objBatch = new Tools.StoredProcedureTool();
                                break;

                            // 17 - Run Command
                            case GeneralUtility.ActionTypes.RunCommand:
                                objBatch = new Tools.ShellCommandTool();
                                break;

                            case GeneralUtility.ActionTypes.FileMover:
                                objBatch = new Tools.FileMoverTool();
                                break;

                            case GeneralUtility.ActionTypes.PostingTool:
                                objBatch = new Tools.PostingTool();
                                break;

                            case GeneralUtility.ActionTypes.QueuePostProcesor:
                                objBatch = new Tools.QueuePostProcessorTool();
                                break;

                            // 11 Check Code Version - Obsolete feature.
                            case GeneralUtility.ActionTypes.CheckCodeVersion:
                                // No batch is created for this type, so such rows run nothing and
                                // write no schedule update.
                                break;
                        }

                        // For non-plugin types the enum name becomes the label used in log lines;
                        // an undefined value such as 99 has no name, and GetName returns null,
                        // which logs as empty text.
                        if (string.IsNullOrEmpty(strPluginExportType))
                        {
                            strPluginExportType = Enum.GetName(typeof(GeneralUtility.ActionTypes), action);
                        }
                        // Each switch case sets at most one of objBatch and newBatch, so at most
                        // one host is built and run per call.
                        if (objBatch != null)
                        {
                            // Registration runs after the BatchContactHost constructor has loaded
                            // ConfigXML; the key joins the instance name with ConfigType, so
                            // instance "A" and ConfigType "7" give "A7".
                            IManagedErrorEmailPlugin managedPlugin = objBatch as IManagedErrorEmailPlugin;
                            bch = new BatchContactHost(objBatch, iCurrentExportType, row["ConfigXML"].ToString());
                            if (managedPlugin != null && em != null)
                            {
                                var pluginKey = CxtbllAccess.Instance + row["ConfigType"];
                                em.RegisterAPlugin(pluginKey, managedPlugin);
                                em.updateConfig(pluginKey, managedPlugin.Configuration);
                            }
                        }


                        if (newBatch != null)
                        {
                            bh = new BatchHost(newBatch, iCurrentExportType, row["ConfigXML"].ToString());
                        }
                    }
                    catch (System.Xml.XmlException xmlex)
                    {
                        // Failures while creating the batch or loading its settings are not
                        // rethrown: each catch sets bHaveFailures and a message that the failure
                        // branch at the end records against the schedule.
                        bHaveFailures = true;
                        Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, "There is a problem with the plugin configuration: " + xmlex.Message));
                        strConfigurationError = "Settings error: " + xmlex.Message;
                    }
                    catch (System.Collections.Generic.KeyNotFoundException kex)
                    {
                        bHaveFailures = true;
                        Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, "An expected configuration value is missing: " + kex.Message));
                        strConfigurationError = "Settings error: " + kex.Message;
                    }
                    catch (Exception err)
                    {
                        bHaveFailures = true;
                        Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, err.Message));
                        strConfigurationError = "Settings error: " + err.Message;
                    }
                }


                // Set up schedule settings for execution always executes run nextrun update
                Int32.TryParse(row["ScheduleID"].ToString(), out iScheduleID);

                // If both hosts are null here, nothing runs and no schedule update is written.
                if (!bHaveFailures)
                {
                    int iPkid = 0;
                    Int32.TryParse(row["PKID"].ToString(), out iPkid);
                        
                    // The tracker starts at -1 in this call, so this passes unless PKID is -1; it
                    // is set to the PKID before running so that the batch-host block below does
                    // not run the same row again.
                    if (bch != null && iCurrentScheduleID != iPkid)
                    {
                        // Prevent multiple executions.
                        iCurrentScheduleID = iPkid;
                            
                        // Execute contact export
                        try
                        {
                            // A null or empty message counts as success and advances the schedule;
                            // any other text marks the attempt failed without advancing it.
                            string message = bch.ExportAll(row);
                            if (string.IsNullOrEmpty(message))
                            {
                                bch.UpdateNextRun(iScheduleID, "");
                            }
                            else
                            {
                                bch.UpdateAttemptFailed(iScheduleID, message);
                            }
                        }
                        catch(nonFatalPluginException nfe)
                        {
                            // A non-fatal plugin error both advances the schedule and records the
                            // failure; each update has its own try, so one failing does not stop
                            // the other.
                            Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error(nonfatal): {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, nfe.Message));
                            // Execute update anyway.
                            try
                            {
                                bch.UpdateNextRun(iScheduleID, "");
                            }
                            catch
                            {
                            }

                            try
                            {
                                bch.UpdateAttemptFailed(iScheduleID, nfe.Message);
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception err)
                        {
                            // Unlike the non-fatal case, only the failed attempt is recorded here
                            // and the next run is not updated.
                            iCurrentScheduleID = -1;  // If there was an error then exectue again 
                            Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, err.Message));
                            try
                            {
                                bch.UpdateAttemptFailed(iScheduleID, err.Message);
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (bh != null && iCurrentScheduleID != iPkid)
                    {
                        // Prevent multiple executions.
                        iCurrentScheduleID = iPkid;

                        // Execute X-stream batch export
                        try
                        {
                            // UpdateNextRun follows only when Process returns without throwing.
                            bh.Process(row);
                            bh.UpdateNextRun(iScheduleID, "");
                        }
                        catch (nonFatalPluginException nfe)
                        {
                            Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, nfe.Message));
                            // Execute update anyway.
                            try
                            {
                                bh.UpdateNextRun(iScheduleID, "");
                            }
                            catch
                            {
                            }

                            try
                            {
                                bh.UpdateAttemptFailed(iScheduleID, nfe.Message);
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception err)
                        {
                            iCurrentScheduleID = -1;  // If there was an error then exectue again 

                            Log.Error(string.Format("{0} {1} - pluginId: {2}, configType: {3}, error: {4}", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch", strPluginExportType, strCurrentConfigType, err.Message));
                            try
                            {
                                // The text recorded here is err.ToString(), which includes the
                                // stack trace, whereas the contact path records only err.Message.
                                bh.UpdateAttemptFailed(iScheduleID, err.ToString());
                            }
                            catch
                            {
                            }
                        }
                    }

                }
                else
                {
                    // A fresh Recurrence is used because no host exists when creation failed; the
                    // schedule is advanced and the configuration error stored, each in its own try
                    // so that a failure in one neither skips the other nor escapes.
                    Recurrence temp = new Recurrence();
                    try
                    {
                        temp.UpdateNextRun(iScheduleID, "");
                    }
                    catch
                    {
                    }

                    try
                    {
                        temp.UpdateAttemptFailed(iScheduleID, strConfigurationError);
                    }
                    catch
                    {
                    }
                }

            }
            _log.Info(string.Format("{0} {1} - Exit", System.Threading.Thread.CurrentThread.Name, "RunSingleBatch"));
        }
    }
}
