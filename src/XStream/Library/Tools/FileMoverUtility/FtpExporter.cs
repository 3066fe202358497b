/*
 * Uploads an in-memory file to an FTP server through FtpUtility, and runs a trial connection whose
 * outcome comes back as text. UpdateSettings must be called first to fill the properties.
 * ExportFile and SelfTest then pass those properties to a newly constructed client on each call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;



namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    class FtpExporter : iFileMoverExporter 
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(FtpExporter));
        public string remoteAddress { get; set; }
        public string remoteFilePath { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public int port { get; set; }
        public bool boolUsePassive { get; set; }
        public bool boolUseSSL { get; set; }
        public string renameToPath { get; set; }
        public bool useTemporaryFilename { get; set; }

        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // Keys match regardless of case, so "UseSSL" and "usessl" are the same key. Two keys
            // differing only by case make this copy throw ArgumentException.
            Dictionary<string, string> dctSettings = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);

            // The indexer throws KeyNotFoundException if address is missing, but a blank value is
            // accepted.
            remoteAddress = dctSettings["address"];
            username = dctSettings.ContainsKey("username") ? dctSettings["username"] : "anonymous";
            password = dctSettings.ContainsKey("password") ? dctSettings["password"] : "anonymous";
            // Text that is not a whole number, such as "ftp", makes Convert.ToInt32 throw
            // FormatException.
            port = dctSettings.ContainsKey("port") ? Convert.ToInt32(dctSettings["port"]) : 21;
            remoteFilePath = dctSettings.ContainsKey("remoteaddress") ? dctSettings["remoteaddress"] : "";
            boolUsePassive = dctSettings.ContainsKey("usepassive") && dctSettings["usepassive"].ToLower() == "true";
            boolUseSSL = dctSettings.ContainsKey("usessl") && dctSettings["usessl"].ToLower() == "true";
            // Without renameaddress, the file is renamed to the same path it was uploaded to.
            renameToPath = dctSettings.ContainsKey("renameaddress") ? dctSettings["renameaddress"] : remoteFilePath;
            useTemporaryFilename =    dctSettings.ContainsKey("usetemporaryfilename") 
                                    ? dctSettings["usetemporaryfilename"].ToLower() == "true" 
                                    : false;
        }

        public override void ExportFile(string filename, MemoryStream data)
        {
            FtpUtility  remote = new FtpUtility(remoteAddress, username, password, port.ToString(), boolUsePassive, useTemporaryFilename);
                        remote.UseSSL = boolUseSSL;
            // A blank or whitespace address selects the upload overload without remote or rename
            // paths. Exceptions are not caught here and reach the caller.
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
            message.AppendLine("FTP export self test started.");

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
                    FtpUtility  remote = new FtpUtility(remoteAddress, username, password, port.ToString(), boolUsePassive, useTemporaryFilename);
                                // Only useTemporaryFilename varies among the literal arguments,
                                // and any exception from construction or the test is turned into a
                                // report line below.
                                message.Append(remote.SelfTest(remoteFilePath, "./", false, true, useTemporaryFilename, true, false));
                }
                catch (Exception ex)
                {
                    message.AppendLine("FTP export failed, error: " + ex.Message);
                }
            }

            message.AppendLine("FTP export self test completed.");

            // This strips whitespace-only lines and their line breaks, so "A\r\n\r\nB" becomes
            // "A\r\nB".
            return Regex.Replace(message.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }
    }
}
