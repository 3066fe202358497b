/*
 * Processes pending plugin-update queue entries for one instance. PluginUpdateProvider.Process
 * takes the instance name from parameters[0], scopes log context to it, runs a new
 * PluginUpdateProcessor and copies the order ids it collected. The processor fetches pending
 * entries for the PluginUpdate action type, marks each as attempted, records its numeric OrderID
 * and completes it, completing failed rows with a warning status instead. Errors are logged, not
 * thrown to the caller.
 */
using LordeVan.Utilities.General;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;

namespace LordeVan.XStream.Library.Internal
{
    public class PluginUpdateProvider : InternalProvider
    {
        static readonly notLog4Net _log = new notLog4Net(typeof(PluginUpdateProvider));
        /// <summary>
        /// Replaced with the processor's list on each successful run; left unchanged if processing
        /// throws before the assignment.
        /// </summary>
        public List<decimal> pkids = new List<decimal>();

        /// <summary>
        /// 
        /// </summary>
        /// <param name="parameters"></param>
        public void Process(object[] parameters)
        {
            try
            {
                // parameters[0] must be a string; runInternalThread puts the instance name in that
                // slot.
                CxtbllAccess.Instance = (string)parameters[0];

                try
                {
                    // Every log line in this block carries the instance name; the finally pops it
                    // even when processing throws.
                    log4net.NDC.Push(CxtbllAccess.Instance);
                    PluginUpdateProcessor processor = new PluginUpdateProcessor();
                    processor.Process();
                    pkids = processor.pkids;
                }
                catch
                {
                    // Rethrown so the outer catch logs it after the finally has popped the
                    // context.
                    throw;
                }
                finally
                {
                    log4net.NDC.Pop();
                }
            }
            catch (Exception ex)
            {
                _log.Error("There was a problem with the StatusAlertProvider class.", ex);
            }
        }
    }

    public class PluginUpdateProcessor : IQueueEntryProcessor
    {
        static readonly notLog4Net _log = new notLog4Net(typeof(PluginUpdateProcessor));
        private CxtbllAccess syradex;

        public List<decimal> pkids = new List<decimal>();

        static notLog4Net Log
        {
            get
            {
                return _log;
            }
        }

        notLog4Net IQueueEntryProcessor.Log
        {
            get
            {
                return _log;
            }
        }

        /// <summary>
        /// Creates the access object on demand, though the constructor already sets one.
        /// </summary>
        public CxtbllAccess objSyradexBll
        {
            get
            {
                if (syradex == null)
                {
                    syradex = new CxtbllAccess();
                }
                return syradex;
            }
        }

        /// <summary>
        /// Per-instance lock; since the provider makes a new processor per call, it only prevents
        /// overlapping runs on the same processor object.
        /// </summary>
        private object syncObjectSample = new object();

        public PluginUpdateProcessor()
        {
            syradex = new CxtbllAccess();
        }

        /// <summary>
        /// Checks to see if there are any pending plugin update queue entries and processes them
        /// </summary>
        public void Process()
        {
            // A zero timeout makes a concurrent call return at once and do nothing rather than
            // wait.
            if (Monitor.TryEnter(syncObjectSample, 0))
            {
                try
                {
                    string storedProcedure = "spGetPendingQueueEntries";
                    List<Parameter> parameters = new List<Parameter>
                    {
                        new Parameter("@ActionTypes", SqlDbType.Int, GeneralUtility.ActionTypes.PluginUpdate),
                        new Parameter("@LimitByBeginProcessingTime", SqlDbType.Bit, true)
                    };

                    // Only the first table of the stored procedure's result is read.
                    using (DataTable dt = objSyradexBll.FetchSP(storedProcedure, parameters).Tables[0])
                    {
                        foreach (DataRow tableRow in dt.Rows)
                        {
                            try
                            {
                                // The entry is marked as attempted before its data is read, so the
                                // attempt is recorded even if a later step fails.
                                this.MarkOriginalAttempt(tableRow);

                                // OrderID is read as text; non-numeric text such as "abc" is
                                // skipped, while "1234" adds 1234.
                                var orderId = (tableRow["OrderID"] != null) ? tableRow["OrderID"].ToString() : string.Empty;
                                if (!string.IsNullOrWhiteSpace(orderId))
                                {
                                    decimal pkid = decimal.MinusOne;
                                    if (decimal.TryParse(orderId, out pkid))
                                    {
                                        pkids.Add(pkid);
                                    }
                                }

                                // Completed with no message on success.
                                this.CompleteQueueEntryProcessing(tableRow, null, false, 0, 0, 0, true);
                            }
                            catch (Exception ex)
                            {
                                string message = "Error processing queue row: " + tableRow["QueueID"].ToString();
                                Log.Error(message, ex);
                                message += ", error: " + ex.Message;

                                // A failed row is still completed, with the QueueID and exception
                                // text in its message, so one bad row does not stop the others.
                                this.CompleteQueueEntryProcessing(tableRow, message, false, (int)GeneralUtility.Status.SettingTest, (int)GeneralUtility.Status.QueueWarning, 0, true);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("PluginUpdateProcessor, Process error", exception);
                }
                finally
                {
                    // Exit runs only when TryEnter took the lock, keeping enter and exit paired.
                    Monitor.Exit(syncObjectSample);
                }
            }
        }
    }
}
