/*
 * Queues a file as an email attachment by inserting a row through the spInsertMailOutbox stored
 * procedure. UpdateSettings must run first: it copies recipient, sender, subject and body values
 * from a settings map into private properties. ExportFile then passes those values as procedure
 * parameters. SelfTest calls ExportFile with a small ASCII attachment and a timestamped subject,
 * and returns the outcome as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    class EmailExporter : iFileMoverExporter
    {

        /// <summary>
        /// These properties are set only by UpdateSettings. Before it runs, emailAddress is null,
        /// so ExportFile does nothing.
        /// </summary>
        private string emailAddress { get; set; }
        private string subject { get; set; }
        private string body { get; set; }
        private string ccEmailAddress { get; set; }
        private string returnEmail { get; set; }
        private string returnName { get; set; }

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // Copying into a case-insensitive dictionary lets keys such as ToEmail or TOEMAIL
            // match. A missing required key throws KeyNotFoundException, so ccemail is the only
            // key that may be absent.
            var keyVals = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);
            emailAddress = keyVals["toemail"];
            subject = keyVals["subject"];
            body = keyVals["body"];
            // An absent ccemail becomes an empty string rather than null.
            ccEmailAddress = (keyVals.ContainsKey("ccemail") ? keyVals["ccemail"] : "");

            returnEmail = keyVals["fromemail"];
            returnName = keyVals["fromname"];
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            // With no recipient, nothing is queued and no error is raised.
            if (!string.IsNullOrEmpty(emailAddress))
            {
                CxtbllAccess c = new CxtbllAccess();
                string cmdText = "";
                cmdText = "spInsertMailOutbox";
                List<Parameter> ps = new List<Parameter>();
                ps.Add(new Parameter("@ReturnEmailAddress", SqlDbType.VarChar, returnEmail, 250));
                ps.Add(new Parameter("@ReturnName", SqlDbType.VarChar, returnName, 250));
                ps.Add(new Parameter("@ToEmail", SqlDbType.VarChar, emailAddress, -1));
                ps.Add(new Parameter("@Subject", SqlDbType.VarChar, subject, 250));
                ps.Add(new Parameter("@Body", SqlDbType.VarChar, body, -1));
                ps.Add(new Parameter("@CCEmailAddress", SqlDbType.VarChar, ccEmailAddress, 100));
                // ToArray copies the whole stream regardless of its Position, so callers do not
                // need to rewind it first.
                ps.Add(new Parameter("@Attachment", SqlDbType.VarBinary, data.ToArray(), -1));
                ps.Add(new Parameter("@AttachmentFileName", SqlDbType.VarChar, filename, 100));
                c.FetchSP(cmdText, ps);
            }
        }

        /// <summary>
        /// Email exporter self test used to email SelfTest.txt containing the self test message along with test date and time.
        /// </summary>
        /// <returns>Self test results.</returns>
        public override string SelfTest()
        {
            var results = new StringBuilder();

            results.AppendLine("Email export self test started.");

            // This check is stricter than the one in ExportFile: a whitespace-only address is
            // reported here instead of being passed on.
            if (String.IsNullOrWhiteSpace(this.emailAddress))
            {
                results.AppendLine("Email address is invalid.");
            }
            else
            {
                try
                {
                    var selfTestMessage = "THIS IS A SELFTEST MESSAGE FROM THE EMAIL EXPORTER.";
                    var subjectL = this.subject;
                    // The timestamp is appended so each test message has a distinct subject. The
                    // original subject is restored also when ExportFile throws.
                    this.subject = this.subject + " - sent at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    try
                    {
                        ExportFile("SelftTest.txt", new MemoryStream(Encoding.ASCII.GetBytes(selfTestMessage)));
                    }
                    finally
                    {
                        this.subject = subjectL;
                    }
                    // This line runs only when ExportFile returned without throwing, which means
                    // the procedure call completed; it does not mean the mail was delivered.
                    results.AppendLine("Email has been queued to be sent.");
                }
                catch (Exception ex)
                {
                    results.AppendLine(string.Format("Email export failed, error: {0}", ex.Message));
                }
            }

            results.AppendLine("Email export self test completed.");

            // Multiline mode strips lines that hold only whitespace, such as blank lines inside an
            // exception message, from the report.
            return Regex.Replace(results.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);

        }

    }

}
