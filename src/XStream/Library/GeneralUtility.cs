/*
 * Gathers static helpers: replacing the custom appSettings file, parsing booleans, computing a
 * server-aligned current time, looking up a postal code's time zone, and queueing outbound email.
 * Database work goes through CxtbllAccess.FetchSP calls to stored procedures. SyradexNow and
 * GetTimeZoneOffsetByPostalCode catch every exception, log it through the private notLog4Net
 * logger and return a fallback value, while LoadCustomAppSettings and QueueOutboundEmail let
 * failures reach the caller. SyradexNow keeps its clock offsets in CxtbllAccess's static
 * TimeOffSets and TimeOffsetsLastRun dictionaries, keyed by CxtbllAccess.Instance. After a
 * successful query, the server is not asked again for that key until the local date changes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Xml;
using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library
{
    public class GeneralUtility
    {
        /// <summary>
        /// Little log helper.
        /// </summary>
        private static notLog4Net Log
        {
            get { return _log; }
        }

        /// <summary>
        /// This is the single logger shared by the static methods, and each error it logs includes
        /// the message followed by the stack trace.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof (GeneralUtility));

        /// <summary>
        /// The ActionType of queue entries and the ExportType of recurring exports. The values
        /// the code names are 7, 8, 11-14, 16 and 17; the others are numbered after them.
        /// </summary>
        public enum ActionTypes
        {
            /// <summary>
            /// Numbering starts at 5, so the default value 0 of an unset ActionTypes field matches
            /// no member.
            /// </summary>
            CardinalASNUpdate = 5,
            CardinalLoadedUpdate = 6,
            CardinalServiceOrdersUpdate = 7,
            RRDonnellyUpdate = 8,
            RRDonnelly_POA_Update = 9,
            RRDonnelly_Delivery_POD_Update = 10,
            CheckCodeVersion = 11,
            /// <summary>
            /// Plugin and PluginExport both have the value 12, so they compare equal, and
            /// converting 12 back to a name cannot tell which one was meant.
            /// </summary>
            Plugin = 12,
            PluginExport = 12,
            SynoLin = 13,
            GenericBatchDelimited = 14,
            EDIUpdate = 15,
            StoredProcedureXSBT = 16,
            RunCommand = 17,
            FileMover = 18,
            PostingTool = 19,
            QueuePostProcesor = 20,
            HttpPost = 21,
            PluginUpdate = 22,
            WebPushNotification = 23,
            ExportToQuickBooks = 24,
            PushNotification = 25
        }

        /// <summary>
        /// Status values stored with a queue entry's result.
        /// </summary>
        public enum Status
        {
            SettingTest = 1,
            QueueWarning = 2
        }

        /// <summary>
        /// Takes a config element, saves it as CustomSettings.config and reloads custom appsettings
        /// into the application.
        /// </summary>
        /// <param name="strConfigXml"></param>
        public static void LoadCustomAppSettings(string strConfigXml)
        {
            //save new xml
            var configXml = new XmlDocument();
            // The XML is parsed before anything else, so malformed input throws before the old
            // CustomSettings.config is deleted. The later steps change the process-wide current
            // directory to the application base folder, write the file there, and refresh the
            // appSettings section so the next ConfigurationManager read goes back to the
            // configuration files.
            configXml.LoadXml(strConfigXml);

            //set new base folder
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            //delete any past one
            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "CustomSettings.config")))
                File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "CustomSettings.config"));

            //save custom config
            configXml.Save(Path.Combine(Directory.GetCurrentDirectory() ,"CustomSettings.config"));

            //reload config
            ConfigurationManager.RefreshSection("appSettings");
        }

        [Obsolete("Use LordeVan.Utilities.General.GeneralUtility")]
        public static bool ParseStringToBool(String value)
        {
            // The second argument is always false, so parse failures are handled by the library
            // without the error flag set.
            return LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value, false);
        }

        public static bool ParseStringToBool(String value, bool blnThrowErrors)
        {
            return LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value, blnThrowErrors);
        }

        /// <summary>
        /// A blank value gives defaultValue.
        /// </summary>
        public static bool ParseStringToBool(String value, bool defaultValue, bool blnThrowErrors)
        {
            // Null and whitespace-only strings never reach the library. For example, " " with
            // defaultValue true returns true even when blnThrowErrors is true.
            return String.IsNullOrWhiteSpace(value) ? defaultValue : LordeVan.Utilities.General.GeneralUtility.ParseStringToBool(value, blnThrowErrors);
        }

        public static DateTime SyradexNow()
        {
            // The value starts as plain local time, so any failure below returns the unadjusted
            // clock.
            DateTime dtVal = DateTime.Now;
            try
            {
                // Seeding the last-run date ten days back gives a first-time key a date older than
                // today.
                if (!CxtbllAccess.TimeOffsetsLastRun.ContainsKey(CxtbllAccess.Instance))
                    CxtbllAccess.TimeOffsetsLastRun[CxtbllAccess.Instance] = DateTime.Now.Date.AddDays(-10);

                bool blnCheckServer = true;

                if (CxtbllAccess.TimeOffSets.ContainsKey(CxtbllAccess.Instance))
                {
                    DateTime lastChecked = CxtbllAccess.TimeOffsetsLastRun[CxtbllAccess.Instance];

                    // A stored date on or after today skips the query. For example, a check made
                    // earlier today stores today's date, and no new query happens until the local
                    // date moves past it.
                    if (DateTime.Now.Date.CompareTo(lastChecked) <= 0)
                        blnCheckServer = false;
                }

                if (blnCheckServer)
                {
                    DataTable dtServerTime = GetServerTime();
                    // This needs at least one row with a DateTime in ServerTime; an empty table or
                    // another type throws and falls to the catch.
                    var dtServer = (DateTime)dtServerTime.Rows[0]["ServerTime"];
                    DateTime dtApp = DateTime.Now;

                    // The offset is server time minus local time. For example, server 10:05 and
                    // app 10:00 give +5 minutes, which the final line adds back to local time.
                    TimeSpan tsOffset = dtServer.Subtract(dtApp);

                    CxtbllAccess.TimeOffSets[CxtbllAccess.Instance] = tsOffset;

                    CxtbllAccess.TimeOffsetsLastRun[CxtbllAccess.Instance] = DateTime.Now.Date;

                    long lngOffset = Int64.Parse(dtServerTime.Rows[0]["Offset"].ToString());
                    bool blnDaylightTimeObserved = Boolean.Parse(dtServerTime.Rows[0]["DaylightTimeObserved"].ToString());
                }

                // Both paths reach this line only with a stored offset for the key: the skip path
                // requires it, and the query path has just written it.
                dtVal = DateTime.Now.Add(CxtbllAccess.TimeOffSets[CxtbllAccess.Instance]);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, and the caller receives the unadjusted
                // DateTime.Now.
                _log.Error(ex.Message + ex.StackTrace, ex);
            }

            return dtVal;
        }

        public static TimeZoneInfo GetTimeZoneOffsetByPostalCode(string postalCode, DateTime date)
        {
            try
            {
                // A blank code returns an empty name and zero offset without touching the
                // database.
                if (String.IsNullOrWhiteSpace(postalCode))
                    return new TimeZoneInfo() { timezoneName = "", timezoneoffset = 0 };

                var cxtbllAccess = new CxtbllAccess();
                var lstParams =
                    new List<Parameter>
                            {
                                new Parameter("@PostalCode", SqlDbType.VarChar, postalCode, 10),
                                new Parameter("@PostDate", SqlDbType.DateTime , date)
                            };


                // Only the first row of the first table is read; with no rows the indexer throws
                // and the catch returns the same empty result as a blank code.
                using (DataTable dt = cxtbllAccess.FetchSP("spGetTimeZoneOffsetByPostalCode", lstParams).Tables[0])
                {
                    // DBNull columns become "" and 0, and ServerOffset must hold a 32-bit integer
                    // or the cast throws.
                    return new TimeZoneInfo()
                    {
                        timezoneName = dt.Rows[0]["TimeZone"] is DBNull ? "" : (string)dt.Rows[0]["TimeZone"],
                        timezoneoffset = dt.Rows[0]["ServerOffset"] is DBNull ? 0 : (Int32)dt.Rows[0]["ServerOffset"]
                    };
                }

            }
            catch (Exception ex)
            {
                _log.Error(ex.Message + ex.StackTrace, ex);
                return new TimeZoneInfo() { timezoneName = "", timezoneoffset = 0 };
            }
        }

        private static DataTable GetServerTime()
        {
            //need to get offset from server
            var cxtbllAccess = new CxtbllAccess();
            DataTable dt;
            // Returns the first table of spGetServerTime's result; SyradexNow reads ServerTime,
            // Offset and DaylightTimeObserved from its first row.
            using (dt = cxtbllAccess.FetchSP("spGetServerTime").Tables[0])
            {

            }

            return dt;
        }

        public static void QueueOutboundEmail(double orderID, string emailAddress, string subject, string body, string ccEmailAddress, string returnEmail, string returnName, byte[] attachment, string attachmentName)
        {
            // A null or empty recipient returns without queueing anything, but other empty fields
            // are passed through unchanged.
            if (String.IsNullOrEmpty(emailAddress))
                return;

            var cxtbllAccess = new CxtbllAccess();
            var lstParams = new List<Parameter>();

            // Each text parameter carries a size limit; ToEmail and Body pass -1 instead of a
            // fixed length.
            lstParams.Add(new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, returnEmail, 250));
            lstParams.Add(new Parameter("@ReturnName", SqlDbType.VarChar, returnName, 250));
            lstParams.Add(new Parameter("@ToEmail", SqlDbType.VarChar, emailAddress, -1));
            lstParams.Add(new Parameter("@Subject", SqlDbType.VarChar, subject, 200));
            lstParams.Add(new Parameter("@Body", SqlDbType.VarChar, body, -1));
            lstParams.Add(new Parameter("@CCEmailAddress", SqlDbType.VarChar, ccEmailAddress, 100));

            // The attachment parameters are added only when bytes are supplied, so attachmentName
            // is dropped whenever attachment is null.
            if (attachment != null)
            {
                lstParams.Add(new Parameter("@Attachment", SqlDbType.VarBinary, attachment , -1));
                lstParams.Add(new Parameter("@AttachmentFileName", SqlDbType.VarChar, attachmentName, 100));
            }

            // FetchSP performs the insert, and its returned result is discarded.
            cxtbllAccess.FetchSP("spInsertMailOutbox", lstParams);
        }
    }


}
