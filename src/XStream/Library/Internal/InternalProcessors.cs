/*
 * Runs the engine's internal jobs against the current instance's database through CxtbllAccess:
 * each job reads its pending or due rows from a stored procedure, acts on each row, and usually
 * records the outcome with another stored procedure. AuditTrail copies audit changes in parallel
 * workers, so it captures CxtbllAccess.Instance on the calling thread and sets it again in each
 * worker. StoredProcedure and StatusAlertProcessor catch per-row failures, log them and store the
 * exception message as that row's result, and store null after success. DatabaseExecution and
 * SubscriptionsProcessor catch nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LordeVan.Utilities.Alerts;
using LordeVan.XStream.Library.Internal.SMSNotifications;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Writes the instance's pending changes (spXS_GetPendingAuditChanges) to the audit trail, up to
    /// maxParallelism at once.
    /// </summary>
    public class AuditTrail
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(AuditTrail));

        public void Process(int maxParallelism)
        {
            string instance = CxtbllAccess.Instance;
            // Each pending row becomes an AuditRecords; a NULL OrderID becomes 0, and UpdatedTime
            // is rendered as text down to milliseconds, which is why it later goes into a
            // 30-character VarChar parameter.
            List<AuditRecords> records = new CxtbllAccess().FetchSP("spXS_GetPendingAuditChanges").Tables[0].Rows.Cast<DataRow>()
                .Select(r => new AuditRecords(r["PKID"].ToString(), Convert.ToDecimal(r["OrderID"] is DBNull ? 0 : r["OrderID"]), r["TableName"].ToString(), r["FieldName"].ToString(),
                    r["OldValue"].ToString(), r["NewValue"].ToString(), r["UpdatedBy"].ToString(), ((DateTime)r["UpdatedTime"]).ToString("yyyy-MM-dd HH:mm:ss.fff")))
                .ToList();

            // Math.Max keeps at least one worker when maxParallelism is 0 or negative; Wait blocks
            // the caller until every record's task has finished.
            records.ForEachAsync(Math.Max(1, maxParallelism), record => Task.Run(() =>
            {
                // The instance is per thread, so each worker sets it.
                CxtbllAccess.Instance = instance;
                // A failed insert is logged and swallowed so the other records still run; nothing
                // here retries it.
                try
                {
                    // PKID must parse as an int; a non-numeric value throws inside the try and is
                    // logged like any other failure.
                    new CxtbllAccess().FetchSP("spXS_InsertAuditTrail", new List<Parameter>
                    {
                        new Parameter("@PKID", SqlDbType.Int, int.Parse(record.PKID)),
                        new Parameter("@OrderID", SqlDbType.Decimal, record.OrderID),
                        new Parameter("@TableName", SqlDbType.VarChar, record.TableName, -1),
                        new Parameter("@FieldName", SqlDbType.VarChar, record.FieldName, -1),
                        new Parameter("@OldValue", SqlDbType.VarChar, record.OldValue, -1),
                        new Parameter("@NewValue", SqlDbType.VarChar, record.NewValue, -1),
                        new Parameter("@UpdatedBy", SqlDbType.VarChar, record.UpdatedBy, -1),
                        new Parameter("@UpdatedTime", SqlDbType.VarChar, record.UpdatedTime, 30)
                    });
                }
                catch (Exception ex)
                {
                    _log.Error("Audit change " + record.PKID + " was not recorded.", ex);
                }
            })).Wait();
        }
    }

    /// <summary>
    /// Runs the instance's scheduled stored procedures that are due and records each run.
    /// </summary>
    public class StoredProcedure
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(StoredProcedure));

        public void Process()
        {
            var db = new CxtbllAccess();
            foreach (DataRow row in db.FetchSP("spXS_GetDueStoredProcedures").Tables[0].Rows)
            {
                string result = null;
                try
                {
                    // The procedure named by the row is called with an empty parameter list, so it
                    // must take no required arguments.
                    db.FetchSP(row["ProcedureName"].ToString(), new List<Parameter>());
                }
                catch (Exception ex)
                {
                    _log.Error("Scheduled procedure " + row["ProcedureName"] + " failed.", ex);
                    result = ex.Message;
                }
                // The run is recorded whether or not the call threw: result stays null after
                // success and holds the exception message after a failure.
                db.FetchSP("spXS_UpdateStoredProcedureRun", new List<Parameter>
                {
                    new Parameter("@PKID", SqlDbType.Int, (int)row["PKID"]),
                    new Parameter("@Result", SqlDbType.VarChar, result, -1)
                });
            }
        }
    }

    /// <summary>
    /// Runs the SQL text the engine's DatabaseExecutionSQL setting gives.
    /// </summary>
    public class DatabaseExecution
    {
        public void Process(string sql)
        {
            // Null, empty or whitespace-only SQL is skipped without touching the database.
            if (!string.IsNullOrWhiteSpace(sql))
            {
                new CxtbllAccess().FetchNonSP(sql);
            }
        }
    }

    /// <summary>
    /// Queues the due mail subscriptions in the mail outbox and records them as sent.
    /// </summary>
    public class SubscriptionsProcessor
    {
        public void Process()
        {
            var db = new CxtbllAccess();
            foreach (DataRow row in db.FetchSP("spXS_GetDueSubscriptions").Tables[0].Rows)
            {
                // Nothing is caught here: if queuing the mail throws, this row is not marked sent
                // and the remaining subscriptions are not reached in this run.
                GeneralUtility.QueueOutboundEmail(0, row["Email"].ToString(), row["Subject"].ToString(), row["Body"].ToString(), null, null, null, null, null);
                db.FetchSP("spXS_UpdateSubscriptionSent", new List<Parameter> { new Parameter("@PKID", SqlDbType.Int, (int)row["PKID"]) });
            }
        }
    }

    /// <summary>
    /// Sends the pending status alerts as SMS: the template of the alert's action type, its
    /// [placeholders] filled from the alert's values and the web site address, to each valid phone
    /// number. Each alert is marked processed, with the error when sending failed.
    /// </summary>
    public class StatusAlertProcessor
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(StatusAlertProcessor));
        private readonly string smsNotificationsUrl;
        private readonly int smsNotificationsUrlTimeout;

        public StatusAlertProcessor(string profileSettings, string smsNotificationsUrl, int smsNotificationsUrlTimeout)
        {
            this.smsNotificationsUrl = smsNotificationsUrl;
            this.smsNotificationsUrlTimeout = smsNotificationsUrlTimeout;
        }

        public void Process()
        {
            var db = new CxtbllAccess();
            var sms = new SMSUtilities();
            // The last WebSitesBaseUrl returned by spGetLicenseKey is used; with no rows the base
            // address is empty.
            string websitesBaseUrl = db.FetchSP("spGetLicenseKey").Tables[0].Rows.Cast<DataRow>().Select(r => r["WebSitesBaseUrl"].ToString()).LastOrDefault() ?? "";
            // The instance name is mapped through cxtids when it has an entry there, otherwise it
            // is sent as is.
            string syradexID = CxtbllAccess.cxtids.ContainsKey(CxtbllAccess.Instance) ? CxtbllAccess.cxtids[CxtbllAccess.Instance] : CxtbllAccess.Instance;

            foreach (DataRow row in db.FetchSP("spXS_GetPendingStatusAlerts").Tables[0].Rows)
            {
                string result = null;
                // The stored int is cast straight to the enum; a value with no matching member
                // still casts and then finds no template.
                var actionType = (StatusAlert.ActionTypes)(int)row["ActionType"];
                SMSMessage template = sms.SMSMessages.FirstOrDefault(m => m.ActionType == actionType);
                // Without a template nothing is sent, but the alert is still marked processed with
                // this text as its error.
                if (template == null)
                {
                    result = "No SMS text for " + actionType;
                }
                else
                {
                    // Each [Name] placeholder is replaced: WebsitesBaseUrl, in any case, by the
                    // base address without trailing slashes; a column of the alert row by its
                    // value, with a DateTime shown as month/day/year on a 12-hour clock with
                    // AM/PM; and any other name is left as the literal [Name]. For example, a base
                    // ending in '/' followed by '/track' in the template yields a single slash.
                    string text = Regex.Replace(template.Message, @"\[(\w+)\]", m =>
                        m.Groups[1].Value.Equals("WebsitesBaseUrl", StringComparison.OrdinalIgnoreCase) ? websitesBaseUrl.TrimEnd('/')
                        : !row.Table.Columns.Contains(m.Groups[1].Value) ? m.Value
                        : row[m.Groups[1].Value] is DateTime time ? time.ToString("MM/dd/yyyy hh:mm tt")
                        : row[m.Groups[1].Value].ToString());
                    try
                    {
                        sms.SendSMSMessage(smsNotificationsUrl, smsNotificationsUrlTimeout, syradexID, row["SmsTo"].ToString(), text);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Status alert " + row["AlertID"] + " was not sent.", ex);
                        result = ex.Message;
                    }
                }
                // Reached for every alert: result is null when the SMS was sent, and otherwise
                // holds the missing-template text or the send exception's message.
                db.FetchSP("spXS_UpdateStatusAlert", new List<Parameter>
                {
                    new Parameter("@AlertID", SqlDbType.Int, (int)row["AlertID"]),
                    new Parameter("@Result", SqlDbType.VarChar, result, -1)
                });
            }
        }
    }
}
