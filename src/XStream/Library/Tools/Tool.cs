/*
 * Provides configuration helpers for tools and two static helpers that prepare log4net context for
 * Loggly. A Tool exposes its own settings collection for existence checks and lookups.
 * SetLogglyCustomVariables stores process, thread and database identifiers as log4net thread
 * context properties, and reconfigures log4net only when one of them changed. getCXTIDLoggly picks
 * the instance name to use as the current database identifier, falling back to
 * CxtbllAccess.Instance.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using System.IO.Compression;
using System.Threading;

namespace LordeVan.XStream.Library.Tools
{
    public class Tool
    {
        public ConfigurationSettings Configuration
        {
            get { return configuration; }
        }
        private readonly static notLog4Net _log = new notLog4Net(typeof(Tool));
        private static notLog4Net Log
        {
            get { return Tool._log; }
        }
        /// <summary>
        /// Each Tool owns its own ConfigurationSettings object. The Configuration property returns
        /// this same object, so SettingExists and GetSetting read whatever is stored through it.
        /// </summary>
        ConfigurationSettings configuration = new ConfigurationSettings();

        public static string GetMissingSettingMsg(string setting)
        {
            return "Required X Stream Definition setting not provided: " + setting;
        }

        public bool SettingExists(string settingKey)
        {
            return (Configuration.Settings.ContainsKey(settingKey));
        }

        /// <summary>
        /// Returns null for an absent key instead of throwing, so callers can test the result and
        /// report GetMissingSettingMsg.
        /// </summary>
        public string GetSetting(string key)
        {
            string value = null;
            if (SettingExists(key))
            {
                value = Configuration.Settings[key];
            }
            return value;
        }

        public static void SetLogglyCustomVariables(string serviceDBs, string threadCXTID)
        {

            // Any property write below sets this flag, and the flag decides whether log4net is
            // reconfigured at the end.
            bool reConfigureLoggly = false;

            try
            {
                // Apart from ThreadID, the checks below are case-insensitive substring matches,
                // not equality. A stored value that already contains the new one is kept: a stored
                // "A,B" with a new "A" changes nothing.
                string CurrentProcess = System.Environment.CommandLine;

                //Setup the LogName Property
                if (log4net.ThreadContext.Properties["LogName"] == null || log4net.ThreadContext.Properties["LogName"].ToString().IndexOf(CurrentProcess, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    log4net.ThreadContext.Properties["LogName"] = CurrentProcess;
                    reConfigureLoggly = true;
                }


                //Setup the ThreadID Property
                if (log4net.ThreadContext.Properties["ThreadID"] == null || (int)log4net.ThreadContext.Properties["ThreadID"] != System.Threading.Thread.CurrentThread.ManagedThreadId)
                {
                    // ThreadContext properties are per thread, so this records the current managed
                    // thread ID among that thread's values.
                    log4net.ThreadContext.Properties["ThreadID"] = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    reConfigureLoggly = true;
                }

                //Setup the ServicedDBs Property
                if (log4net.ThreadContext.Properties["ServicedDBs"] == null || log4net.ThreadContext.Properties["ServicedDBs"].ToString().IndexOf(serviceDBs, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    log4net.ThreadContext.Properties["ServicedDBs"] = serviceDBs;
                    reConfigureLoggly = true;
                }

                //Setup the FirstCXTID Property
                string[] Items = serviceDBs.Split(',');
                // FirstCXTID is the text before the first comma: serviceDBs "12,34" gives "12",
                // and a value with no comma is used whole.
                if (log4net.ThreadContext.Properties["FirstCXTID"] == null || log4net.ThreadContext.Properties["FirstCXTID"].ToString().IndexOf(Items[0], StringComparison.OrdinalIgnoreCase) == -1)
                {
                    log4net.ThreadContext.Properties["FirstCXTID"] = Items[0];
                    reConfigureLoggly = true;
                }

                //Setup the ThreadCXTID Property
                if (log4net.ThreadContext.Properties["ThreadCXTID"] == null || log4net.ThreadContext.Properties["ThreadCXTID"].ToString().IndexOf(threadCXTID, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    log4net.ThreadContext.Properties["ThreadCXTID"] = threadCXTID;
                    reConfigureLoggly = true;
                }

                if (reConfigureLoggly)
                {
                    // This runs only when at least one property changed, and reloads log4net from
                    // the application configuration file.
                    log4net.Config.XmlConfigurator.Configure();
                }


            }
            catch (Exception ex)
            {
                // Any exception is logged and not rethrown, for example one raised by a null
                // serviceDBs. Properties already written keep their new values, and the
                // reconfiguration is skipped.
                Tool.Log.Error("SetLogglyCustomVariables failed, serviceDBs: " + serviceDBs + ", threadCXTID: " + threadCXTID + ".", ex);
            }


        }

        public static string getCXTIDLoggly(string connectionString, string instance)
        {
            string CurrentDatabaseCXTID = string.Empty;


            // The two try blocks are independent, so a failure here still lets the instance name
            // be resolved below.
            try
            {
                if (String.IsNullOrEmpty(connectionString))
                {
                    CxtbllAccess.getConnectionString();
                }

                Tool.Log.Debug("getCXTIDLoggly, before spGetProfile <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
            }
            catch (Exception ex)
            {
                Tool.Log.Error("getCXTIDLoggly failed.", ex);
            }

            try
            {
                // A non-empty instance argument wins; otherwise CxtbllAccess.Instance is used.
                string strCXTID = (String.IsNullOrEmpty(instance) ? CxtbllAccess.Instance : instance);
                Tool.Log.Debug("getCXTIDLoggly, before spGetProfile, instanceName: " + strCXTID + " <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
                CurrentDatabaseCXTID = strCXTID;
            }
            catch (Exception ex)
            {
                Tool.Log.Error("getCXTIDLoggly failed.", ex);
            }


            // Stays empty if resolving the name threw.
            return CurrentDatabaseCXTID;

        }
    }
}
