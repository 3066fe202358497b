/*
 * Downloads files from an FTP server through FtpChilkatUtility and returns them as in-memory
 * streams. UpdateSettings must run first, because it fills the private connection fields that
 * InitializeFTP copies into a fresh utility on each call. ImportFiles lists the remote names that
 * match a search expression and downloads each one through ImportFile, so every file gets its own
 * utility. An exception on one file is logged and that file is left out, while a listing failure
 * reaches the caller. ImportFilesYield does the same lazily, and SelfTest returns a text report
 * instead of throwing connection errors.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    internal class FtpChilkatImporter : iFileMoverImporter
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(FtpChilkatImporter));

        #region - Local Variables ----

        private string remoteAddress { get; set; }
        private string remoteFilePath { get; set; }
        private string username { get; set; }
        private string password { get; set; }
        private int port { get; set; }

        private bool boolUsePassive { get; set; }
        private bool boolUseSSL { get; set; }
        private bool boolDeleteFile { get; set; }
        private bool KeepSessionLog { get; set; }
        private bool VerboseLogging { get; set; }
        private int connectTimeout { get; set; }
        private int idleTimeout { get; set; }

        public string sessionLogFile { get; set; }
        public string verboseLogFile { get; set; }
        public bool authenticateTls { get; set; }
        #endregion

        #region - Functions ----
        public void UpdateSettings(Dictionary<string, string> settings)
        {
            // The copy ignores key case, so "Address" and "ADDRESS" both match, and the caller's
            // dictionary is left unchanged. The "address" lookup below throws KeyNotFoundException
            // when that key is absent, which makes it the one required setting.
            var dic = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);

            // mandatory settings
            remoteAddress = dic["address"];
            username = dic.ContainsKey("username") ? dic["username"] : "anonymous";
            password = dic.ContainsKey("password") ? dic["password"] : "anonymous";
            // Convert.ToInt32 throws on a non-numeric value such as "abc". When the key is absent,
            // the port is 21.
            port = dic.ContainsKey("port") ? Convert.ToInt32(dic["port"]) : 21;

            // The "remoteaddress" key holds the remote path handed to every listing and download,
            // not the server address.
            remoteFilePath = dic.ContainsKey("remoteaddress") ? dic["remoteaddress"] : "";
            // Each flag is true only when its value reads "true" in any letter case, so "yes" or
            // "1" give false.
            boolUsePassive = dic.ContainsKey("usepassive") && dic["usepassive"].ToLower() == "true" ? true : false;
            boolUseSSL = dic.ContainsKey("usessl") && dic["usessl"].ToLower() == "true" ? true : false;
            boolDeleteFile = dic.ContainsKey("deletefile") && dic["deletefile"].ToLower() == "true" ? true : false;


            // These two compare case-sensitively: "True" gives false here, while the flags above
            // would accept it.
            KeepSessionLog = dic.ContainsKey("keeplog") ? (dic["keeplog"] == "true" ? true : false) : false;
            VerboseLogging =dic.ContainsKey("verboselogging") ? (dic["verboselogging"] == "true" ? true : false) : false;
            // When a timeout key is absent, the value -1 is passed on to the utility unchanged.
            connectTimeout = dic.ContainsKey("connecttimeout") ?  Convert.ToInt32(dic["connecttimeout"]) : -1;
            idleTimeout = dic.ContainsKey("idletimeout") ? Convert.ToInt32(dic["idletimeout"]) : -1;

            sessionLogFile =dic.ContainsKey("sessionlogfile") ? dic["sessionlogfile"] : string.Empty;
            verboseLogFile =dic.ContainsKey("verboselogfile") ? dic["verboselogfile"] : string.Empty;

            authenticateTls = dic.ContainsKey("authenticateTls") && dic["authenticateTls"].ToLower() == "true" ? true : false;
        }

        /// <summary>
        /// Builds a new utility from the current field values, so settings changed by a later
        /// UpdateSettings apply from the next call on. The port is handed over as a string.
        /// </summary>
        private FtpChilkatUtility InitializeFTP()
        {
            return new FtpChilkatUtility
            {
                FTPServerAddress = remoteAddress,
                Username = username,
                Password = password,
                FTPPort = port.ToString(),
                UseSSL = boolUseSSL,
                UsePassive = boolUsePassive,
                KeepLog = KeepSessionLog,
                VerboseLogging = VerboseLogging,
                ConnectTimeout = connectTimeout,
                IdleTimeout = idleTimeout,
                SessionLogFile = sessionLogFile,
                VerboseLogFile = verboseLogFile,
                AuthenticateTls = authenticateTls
                
            };
        } 
        
        /// <summary>
        /// Loads the whole remote file into memory. With deletefile set, the utility is asked to
        /// delete the remote copy after a successful download. Returns null when the utility
        /// returns no bytes.
        /// </summary>
        public Stream ImportFile(string filename)
        {
            MemoryStream memStream = null;
            try
            {
                var ftp = InitializeFTP();

                var bytes = ftp.DownloadFileToBytes(filename, this.remoteFilePath, deleteOnSuccess: boolDeleteFile);
                if (bytes != null)
                {
                    memStream = new MemoryStream(bytes);
                    // The position is set to 0 so that readers start at the first byte.
                    memStream.Seek(0, SeekOrigin.Begin);
                }
            }
            catch (Exception)
            { throw; }

            return memStream;
        }

        /// <summary>
        /// Every imported file is held in memory in the returned list until the caller releases it.
        /// </summary>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            var result = new List<FileMoverImporterStream>();
            try
            {
                var ftp = InitializeFTP();
                foreach (var file in ftp.GetFiles(searchExpression, remoteFilePath))
                {
                    try
                    {
                        // A null return from ImportFile still adds an entry, with null data. Only
                        // an exception leaves the file out.
                        result.Add(new FileMoverImporterStream() { fileName = file, data = ImportFile(file) });
                    }
                    catch (Exception ex)
                    { _log.Error("ImportFiles, failed to import file " + file, ex); }
                }
            }
            catch (Exception)
            { throw; }
            return result;
        }


        /// <summary>
        /// An empty or whitespace address is reported without connecting. Otherwise the utility's
        /// own test output is appended, and any exception becomes a line of the report.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder sb = new StringBuilder();


            sb.AppendLine("FTPchilkat import self test started.");

            if (string.IsNullOrWhiteSpace(this.remoteAddress))
            {
                sb.AppendLine("Address is invalid.");
            }
            else
            {
                try
                {
                    var ftp = InitializeFTP();
                    sb.Append(ftp.SelfTest(this.remoteFilePath, @"./", true, true, true, false, true, true));
                }
                catch (Exception ex)
                {
                    sb.AppendLine("FTP export failed, error: " + ex.Message);
                }

            }
            sb.AppendLine("FTPchilkat import self test completed.");

            // Removes lines that hold only whitespace, together with their line breaks. For
            // example, "started\r\n\r\nok" becomes "started\r\nok".
            return Regex.Replace(sb.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }

        /// <summary>
        /// Nothing runs until enumeration starts. The listing utility gets only the address, port,
        /// credentials, SSL and passive mode, while each download goes through ImportFile and so
        /// uses every setting.
        /// </summary>
        public IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression)
        {
            var ftp = new FtpChilkatUtility();
            ftp.FTPServerAddress = remoteAddress;
            ftp.FTPPort = port.ToString();
            ftp.Username = username;
            ftp.Password = password;
            ftp.UseSSL = boolUseSSL;
            ftp.UsePassive = boolUsePassive;

            foreach (var file in ftp.GetFiles(searchExpression, remoteFilePath))
            {
                FileMoverImporterStream outfile = new FileMoverImporterStream();
                try
                {
                    outfile.fileName = file;
                    outfile.data = ImportFile(file);
                }
                catch (Exception ex)
                { _log.Error("ImportFiles, failed to import file " + file, ex); outfile = null; }

                // An exception set outfile to null, so that file is skipped. An entry with null
                // data is still yielded.
                if (outfile != null)
                {
                    yield return outfile;
                }
            }
        }

  
        #endregion

    }


}
