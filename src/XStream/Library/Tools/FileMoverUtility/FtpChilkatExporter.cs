/*
 * Uploads an in-memory file to an FTP server through an FtpChilkatUtility client, and runs a trial
 * connection that reports its result as text. UpdateSettings must run first: it copies a settings
 * map into the properties and fills defaults for absent keys. ExportFile and SelfTest each build a
 * fresh client from those properties via InitializeFTP, so no client is kept between calls.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    class FtpChilkatExporter : iFileMoverExporter
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FtpChilkatExporter));
        public string remoteAddress { get; set; }
        public string remoteFilePath { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public int port { get; set; }
        public bool boolUsePassive { get; set; }
        public bool boolUseSSL { get; set; }
        public string renameToPath { get; set; }
        public bool useTemporaryFilename { get; set; }
        private bool KeepSessionLog { get; set; }
        private bool VerboseLogging { get; set; }
        private int connectTimeout { get; set; }
        private int idleTimeout { get; set; }
        public string sessionLogFile { get; set; }
        public string verboseLogFile { get; set; }
        public bool authenticateTls { get; set; }


        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // The invariant case-insensitive comparer lets keys such as "Address" or "USESSL"
            // match the lowercase names below. If two keys differ only by case, the copy throws
            // ArgumentException.
            Dictionary<string, string> dctSettings = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);

            // The address key is required, and the indexer throws KeyNotFoundException if it is
            // absent. It may still be present but blank, and ExportFile handles that case.
            remoteAddress = dctSettings["address"];
            username = dctSettings.ContainsKey("username") ? dctSettings["username"] : "anonymous";
            password = dctSettings.ContainsKey("password") ? dctSettings["password"] : "anonymous";
            // Non-numeric text such as "21a" makes Convert.ToInt32 throw FormatException, which
            // also applies to both timeouts.
            port = dctSettings.ContainsKey("port") ? Convert.ToInt32(dctSettings["port"]) : 21;
            remoteFilePath = dctSettings.ContainsKey("remoteaddress") ? dctSettings["remoteaddress"] : "";
            boolUsePassive = dctSettings.ContainsKey("usepassive") && dctSettings["usepassive"].ToLower() == "true";
            boolUseSSL = dctSettings.ContainsKey("usessl") && dctSettings["usessl"].ToLower() == "true";
            // With no renameaddress, the rename target equals the upload path, so remoteaddress
            // "/in" gives renameToPath "/in".
            renameToPath = dctSettings.ContainsKey("renameaddress") ? dctSettings["renameaddress"] : remoteFilePath;
            useTemporaryFilename = dctSettings.ContainsKey("usetemporaryfilename") ? dctSettings["usetemporaryfilename"].ToLower() == "true" : false;
            // These two flags are compared without lowercasing, so "True" leaves them off and only
            // the exact text "true" turns them on.
            KeepSessionLog = dctSettings.ContainsKey("keeplog") ? (dctSettings["keeplog"] == "true") : false;
            VerboseLogging = dctSettings.ContainsKey("verboselogging") ? (dctSettings["verboselogging"] == "true") : false;
            // Absent timeouts become -1 and are passed to the client unchanged.
            connectTimeout = dctSettings.ContainsKey("connecttimeout") ? Convert.ToInt32(dctSettings["connecttimeout"]) : -1;
            idleTimeout = dctSettings.ContainsKey("idletimeout") ? Convert.ToInt32(dctSettings["idletimeout"]) : -1;
            sessionLogFile = dctSettings.ContainsKey("sessionlogfile") ? dctSettings["sessionlogfile"] : String.Empty;
            verboseLogFile = dctSettings.ContainsKey("verboselogfile") ? dctSettings["verboselogfile"] : String.Empty;
            authenticateTls = dctSettings.ContainsKey("authenticateTls") && dctSettings["authenticateTls"].ToLower() == "true";
        }

        /// <summary>
        /// The port is passed as text, so 21 becomes "21".
        /// </summary>
        private FtpChilkatUtility InitializeFTP()
        {
            return new FtpChilkatUtility()
            {
                FTPServerAddress    = remoteAddress,
                FTPPort             = port.ToString(),
                Username            = username,
                Password            = password,
                UseSSL              = boolUseSSL,
                UsePassive          = boolUsePassive,
                KeepLog             = KeepSessionLog,
                VerboseLogging      = VerboseLogging,
                ConnectTimeout      = connectTimeout,
                IdleTimeout         = idleTimeout,
                SessionLogFile      = sessionLogFile,
                VerboseLogFile      = verboseLogFile,
                AuthenticateTls     = authenticateTls,
                UseTemporaryFilename = useTemporaryFilename
            };
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            FtpChilkatUtility remote = InitializeFTP();
            // A blank or whitespace address picks the two-argument upload, which gets no remote
            // path or rename target. Exceptions from building the client or uploading reach the
            // caller.
            if (String.IsNullOrWhiteSpace(remoteAddress))
            {
                // Embedded Library mode
                remote.Upload(data, filename);
            }
            else
            {
                // XStream.exe or normal Engine export
                remote.Upload(data, filename, remoteFilePath, renameToPath);
            }
        }

        public override string SelfTest()
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("FTPchilkat export self test started.");

            // Address not specified
            if (String.IsNullOrWhiteSpace(remoteAddress))
            {
                message.AppendLine("Address is invalid.");
            }
            else
            {
                //  Test FTP connection, timestamp is turned off because we use a data stream

                try
                {
                    FtpChilkatUtility remote = InitializeFTP();
                    // Every argument after the remote path is a fixed literal except
                    // useTemporaryFilename.
                    message.Append(remote.SelfTest(remoteFilePath, "./", true, false, true, useTemporaryFilename, true, false));
                }
                catch (Exception ex)
                {
                    // Any failure, including one while building the client, becomes a report line
                    // instead of propagating.
                    message.AppendLine("FTP export failed, error: " + ex.Message);
                }
            }

            message.AppendLine("FTPchilkat export self test completed.");

            // In multiline mode this deletes each whitespace-only line together with its line
            // break, so "A\r\n  \r\nB" becomes "A\r\nB".
            return Regex.Replace(message.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }
    }
}
