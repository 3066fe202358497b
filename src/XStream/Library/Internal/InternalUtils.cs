/*
 * Starts named background threads on a per-name schedule. runInternalThread builds a nine-slot
 * argument array for the instance, then uses lastThreadRuns to decide whether the interval for
 * that thread name has passed. When it has, it reuses the thread stored under that name in
 * instanceThreads, or replaces a missing or stopped one with a new thread running
 * au.runAppDomainInternalThread, and starts it if unstarted. instanceThreads must be set before
 * the first call.
 */
using LordeVan.XStream.Library.Tools;
using System;
using System.Collections;
using System.Threading;

namespace LordeVan.XStream.Library.Internal
{
    public class InternalUtils
    {
        public Tools.AppDomainUtils au { get; set; }

        static readonly notLog4Net _log = new notLog4Net(typeof(InternalUtils));
        notLog4Net Log
        {
            get
            {
                return _log;
            }
        }

        /// <summary>
        /// Registry of threads keyed by thread name; runInternalThread reads, removes and adds
        /// entries here, so a name maps to at most the one thread it last stored.
        /// </summary>
        public ThreadSafeManager<Thread> instanceThreads { get; set; }

        public void runInternalThread(AppDomainUtils au, string threadName, string strInstance, int totalMillisDelay, int totalMillisStartDelay, string serviceDBs, bool isHosted, string providerName = "InternalProvider", string SQL = "")
        {
            try
            {
                string connectionString = CxtbllAccess.getConnectionString(strInstance);
                string syradexID = (CxtbllAccess.cxtids != null && CxtbllAccess.cxtids.ContainsKey(strInstance))? CxtbllAccess.cxtids[strInstance]: string.Empty;
                // Slot 0 is the instance name, which the started method receives as the single
                // Start argument; the last slot is left null.
                var pars = new object[9] { strInstance, threadName, providerName, connectionString, syradexID, serviceDBs, isHosted, SQL, null };
                Log.Info(string.Format("runInternalThread - threadName: {0}, instance: {1}, providerName: {2}, syradexID: {3}, serviceDBs: {4}, isHosted: {5}", threadName, strInstance, providerName, syradexID, serviceDBs, isHosted));
                // A first call with a start delay only seeds the timestamp and starts nothing: it
                // stores now + startDelay - delay, so the elapsed check passes startDelay ms
                // later; e.g. startDelay 5000, delay 60000 stores now - 55000, which exceeds 60000
                // ms elapsed after 5 s.
                if (!lastThreadRuns.ContainsKey(threadName) && totalMillisStartDelay > 0)
                {
                    lastThreadRuns[threadName] = DateTime.UtcNow.AddMilliseconds(totalMillisStartDelay).AddMilliseconds(totalMillisDelay * -1);
                }
                else
                {
                    Thread internalThread = null;
                    // A missing timestamp runs immediately; otherwise the elapsed time must
                    // strictly exceed totalMillisDelay.
                    if (!lastThreadRuns.ContainsKey(threadName) || (DateTime.UtcNow - (DateTime)lastThreadRuns[threadName]).TotalMilliseconds > totalMillisDelay)
                    {
                        // The timestamp is set before the thread is checked or started, so a
                        // failed start still waits a full interval before retrying.
                        lastThreadRuns[threadName] = DateTime.UtcNow;

                        internalThread = instanceThreads.GetItemFromInstanceList(threadName);

                        // A stopped Thread cannot be started again, so it is dropped from the
                        // registry and replaced with a new one.
                        if (internalThread == null || internalThread.ThreadState == ThreadState.Stopped)
                        {
                            if (internalThread != null)
                            {
                                instanceThreads.SafelyRemoveItemFromInstanceList(threadName);
                                internalThread = null;
                            }
                            Log.Info("runInternalThread - threadName: " + threadName + ", Using AppDomains");

                            internalThread = new Thread(au.runAppDomainInternalThread);
                            internalThread.Name = threadName;

                            // If the add fails, nothing is started and the call ends.
                            if (!instanceThreads.SafelyAddItemToInstanceList(threadName, internalThread))
                            {
                                Log.Error(string.Format("runInternalThread - Unable to add thread {0} to the Instances list, it must already be in there but wasn't found", threadName));
                                return;
                            }

                            Log.Info(string.Format("runInternalThread - Thread {0} created.", internalThread.Name));
                        }
                        else
                        {
                            Log.Info(string.Format("runInternalThread - Thread {0} found.", internalThread.Name));
                        }

                        // A thread found running or in any state other than Unstarted is left
                        // alone.
                        if (internalThread.ThreadState == ThreadState.Unstarted)
                        {
                            Log.Info(string.Format("runInternalThread - Starting Thread {0}.", internalThread.Name));

                            // The exception filter tests then increments the counter: old values
                            // 1, 2 and 3 pass, so three OutOfMemoryExceptions unload app domains
                            // (with counts 2, 3, 4) and retry, and the fourth is logged as fatal.
                            int numOutOfMemoryExceptions = 1;
                            bool threadStartedOK = false;
                            do
                            {
                                try
                                {
                                    internalThread.Start(pars);
                                    Log.Info(string.Format("runInternalThread - Thread {0} started.", internalThread.Name));
                                    threadStartedOK = true;
                                }
                                catch (OutOfMemoryException) when (numOutOfMemoryExceptions++ <= 3)
                                {
                                    au.UnloadAppDomains("runInternalThread", numOutOfMemoryExceptions);
                                }
                                catch (OutOfMemoryException ex)
                                {
                                    Log.Fatal("runInternalThread - Out of memory trying to start thread: " + internalThread.Name + ", instance: " + strInstance, ex);
                                    // Ends the retry loop even though the thread did not start.
                                    threadStartedOK = true;
                                }
                            } while (!threadStartedOK);
                        }
                        else
                        {
                            Log.Info(string.Format("runInternalThread - Thread {0} is already started.", internalThread.Name));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error("runInternalThread - failed, Thread: " + threadName, ex);
            }
        }

        /// <summary>
        /// Maps thread name to the UTC DateTime of its last run (or seeded start time); values are
        /// unboxed with a cast when compared.
        /// </summary>
        public Hashtable lastThreadRuns = new Hashtable();
    }
}
