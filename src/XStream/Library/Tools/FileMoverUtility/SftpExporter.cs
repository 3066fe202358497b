/*
 * Uploads exported streams to an SFTP server through SftpUtility. UpdateSettings must run first,
 * because it fills the public connection fields. ExportFile then opens a new SftpUtility for each
 * file inside a using block, and the block disposes it after the upload. The remote name is the
 * configured folder joined with the file name, with backslashes turned into forward slashes.
 * SelfTest builds its utility without the temporary-name and log-file settings, and it returns a
 * text report instead of throwing.
 */
using LordeVan.Utilities.General;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    internal class SftpExporter : iFileMoverExporter
    {
        #region - Local Variables ----

        public string host { get; set; }
        public string user { get; set; }
        public string password { get; set; }
        public string path { get; set; }
        public int port { get; set; }

        public int connectTimeout { get; set; }
        public int idleTimeout { get; set; }
        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool ForceV3 { get; set; }
        public bool canOverwrite { get; set; }

        public string sshKeyFile { get; set; }
        public string sshPassphrase { get; set; }
        public bool useTemporaryFilename { get; set; }

        public string sessionLogFile { get; set; }
        public string verboseLogFile { get; set; }

        #endregion

        #region - Functions ----
        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // Key lookups ignore case. The "address" lookup throws KeyNotFoundException when that
            // key is absent.
            var dic = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);

            // mandatory settings
            host = dic["address"];
            user = dic.ContainsKey("username") ? dic["username"] : "anonymous";
            password = dic.ContainsKey("password") ? dic["password"] : "anonymous";
            // The default is 22, the SSH port of SFTP servers.
            port = dic.ContainsKey("port") ? Convert.ToInt32(dic["port"]) : 22;

            // The nested conditionals give true only for "true" in any letter case, and false when
            // the key is absent.
            KeepSessionLog = dic.ContainsKey("keeplog") ? dic["keeplog"].ToLower() == "true" ? true : false : false;
            VerboseLogging = dic.ContainsKey("verboselogging") ? dic["verboselogging"].ToLower() == "true" ? true : false : false;
            // Unlike the other flags, ForceV3 is true when its key is absent.
            ForceV3 = dic.ContainsKey("ForceV3") ? dic["ForceV3"].ToLower() == "true" ? true : false : true;
            
            canOverwrite = dic.ContainsKey("canoverwrite") ? dic["canoverwrite"].ToLower() == "true" ? true : false : false;

            // optional settings
            path = dic.ContainsKey("path") ? dic["path"] : "";
            // When these key settings are absent, they stay empty strings rather than null.
            sshKeyFile = dic.ContainsKey("sshkeyfile") ? dic["sshkeyfile"] : string.Empty;
            sshPassphrase = dic.ContainsKey("sshpassphrase") ? dic["sshpassphrase"] : string.Empty;
            useTemporaryFilename = dic.ContainsKey("usetemporaryfilename") ? dic["usetemporaryfilename"].ToLower() == "true" ? true : false : false;
            // "connecttimeout" wins over "timeout".
            connectTimeout = dic.ContainsKey("timeout") ? Convert.ToInt32(dic["timeout"]) : -1;

            connectTimeout = dic.ContainsKey("connecttimeout") ? Convert.ToInt32(dic["connecttimeout"]) : connectTimeout;
            // When the key is absent, the idle timeout is -1, passed on to the utility as given.
            idleTimeout = dic.ContainsKey("idletimeout") ? Convert.ToInt32(dic["idletimeout"]) : -1;

            sessionLogFile =dic.ContainsKey("sessionlogfile") ? dic["sessionlogfile"] : string.Empty;
            verboseLogFile = dic.ContainsKey("verboselogfile") ? dic["verboselogfile"] : string.Empty;
        }

        /// <summary>
        /// data.ToArray copies the whole buffer whatever the stream's position.
        /// </summary>
        public override void ExportFile(string filename, MemoryStream data)
        {
            using (SftpUtility sftp = new SftpUtility(host, user, password, port, connectTimeout, idleTimeout, KeepSessionLog, VerboseLogging, ForceV3,  sshKeyFile, sshPassphrase, 
                useTemporaryFilename, sessionLogFile, verboseLogFile))
            {
                // For example, on Windows the path "out" and the name "a.csv" combine to
                // "out\a.csv" and are sent as "out/a.csv". An empty path sends the bare file name.
                sftp.UploadData(data.ToArray(), Path.Combine(path, filename).Replace("\\", "/"), canOverwrite);
            }
        }

        /// <summary>
        /// An empty or whitespace host is reported without connecting. Any exception from the
        /// connection or the test becomes one line of the report.
        /// </summary>
        public override  string SelfTest()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("SFTP export self test started.");

            if (string.IsNullOrWhiteSpace(this.host))
            {
                sb.AppendLine("Address is invalid.");
            }
            else
            {
                try
                {
                    using (var sftp = new SftpUtility(host, user, password, port, connectTimeout, idleTimeout, KeepSessionLog, VerboseLogging, ForceV3, sshKeyFile, sshPassphrase))
                    {
                        sb.AppendLine(sftp.SelfTest(this.path, $@"./", false, true, false, true, false));
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("SFTP export failed, error: " + ex.Message);
                }
            }
            sb.AppendLine("SFTP export self test completed.");

            // Removes whitespace-only lines, including any blank line left by AppendLine after the
            // utility's output.
            return Regex.Replace(sb.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }


        #endregion
    }
}
