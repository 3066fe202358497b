/*
 * Downloads files from an FTP server through FtpUtility and returns them as in-memory streams.
 * UpdateSettings must run before the other methods, because it fills the private fields that each
 * method reads to build its own FtpUtility. Passive mode goes to that utility's constructor and
 * SSL is set on it afterwards. ImportFiles and ImportFilesYield list the names that match a search
 * expression and download each one through ImportFile. An exception on one file is logged and that
 * file is left out. SelfTest returns a text report.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    internal class FtpImporter : iFileMoverImporter
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(FtpImporter));

        #region - Local Variables ----

        private string remoteAddress { get; set; }
        private string remoteFilePath { get; set; }
        private string username { get; set; }
        private string password { get; set; }
        private int port { get; set; }

        private bool boolUsePassive { get; set; }
        private bool boolUseSSL { get; set; }
        private bool boolDeleteFile { get; set; }

        #endregion

        #region - Functions ----
        public void UpdateSettings(Dictionary<string, string> settings)
        {
            // The copy makes key lookups ignore case. The "address" lookup throws
            // KeyNotFoundException when that key is absent, so it is the one required setting.
            var dic = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);

            // mandatory settings
            remoteAddress = dic["address"];
            username = dic.ContainsKey("username") ? dic["username"] : "anonymous";
            password = dic.ContainsKey("password") ? dic["password"] : "anonymous";
            // A non-numeric port throws FormatException here. When the key is absent, the port is
            // 21.
            port = dic.ContainsKey("port") ? Convert.ToInt32(dic["port"]) : 21;

            // The "remoteaddress" key holds the remote path used for listing and downloading.
            remoteFilePath = dic.ContainsKey("remoteaddress") ? dic["remoteaddress"] : "";
            // A flag is true only when its value reads "true" in any letter case.
            boolUsePassive = dic.ContainsKey("usepassive") && dic["usepassive"].ToLower() == "true" ? true : false;
            boolUseSSL = dic.ContainsKey("usessl") && dic["usessl"].ToLower() == "true" ? true : false;
            boolDeleteFile = dic.ContainsKey("deletefile") && dic["deletefile"].ToLower() == "true" ? true : false;

        }

        /// <summary>
        /// Each call opens a new utility and loads the whole file into memory. The remote file goes
        /// to the utility for deletion after success when deletefile is set. Returns null when no
        /// bytes come back.
        /// </summary>
        public Stream ImportFile(string filename)
        {
            MemoryStream memStream = null;
            try
            {
                var ftp = new FtpUtility(this.remoteAddress, username, password, port.ToString(), boolUsePassive);
                ftp.UseSSL = boolUseSSL;

                var bytes = ftp.DownloadFileToBytes(filename, this.remoteFilePath, deleteOnSuccess: boolDeleteFile);
                if (bytes != null)
                {
                    memStream = new MemoryStream(bytes);
                    memStream.Seek(0, SeekOrigin.Begin);
                }
            }
            catch (Exception)
            { throw; }

            return memStream;
        }

        /// <summary>
        /// An exception from the listing reaches the caller, while one from a single download is
        /// only logged.
        /// </summary>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            var result = new List<FileMoverImporterStream>();
            try
            {
                var ftp = new FtpUtility(remoteAddress, username, password, port.ToString(), boolUsePassive);
                ftp.UseSSL = boolUseSSL;

                foreach (var file in ftp.GetFiles(searchExpression, this.remoteFilePath))
                {
                    try
                    {
                        // A null stream from ImportFile is still added as an entry, with null
                        // data.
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
        /// An empty or whitespace address is reported without connecting. Connection errors are
        /// caught and written into the report.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder sb = new StringBuilder();


            sb.AppendLine("FTP import self test started.");

            if (string.IsNullOrWhiteSpace(this.remoteAddress))
            {
                sb.AppendLine("Address is invalid.");
            }
            else
            {
                try
                {
                    var ftp = new FtpUtility(remoteAddress, username, password, port.ToString(), boolUsePassive);
                    ftp.UseSSL = boolUseSSL;
                    sb.Append(ftp.SelfTest(this.remoteFilePath, @"./", true, true, false, true, true));
                }
                catch (Exception ex)
                {
                    sb.AppendLine("FTP import failed, error: " + ex.Message);
                }

            }
            sb.AppendLine("FTP import self test completed.");

            // Removes whitespace-only lines and their line breaks. For example,
            // "started\r\n\r\nok" becomes "started\r\nok".
            return Regex.Replace(sb.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }

        /// <summary>
        /// The listing happens on the first MoveNext, so its exceptions reach whoever enumerates
        /// the result.
        /// </summary>
        public IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression)
        {
            var ftp = new FtpUtility(remoteAddress, username, password, port.ToString(), boolUsePassive);
            ftp.UseSSL = boolUseSSL;

            foreach (var file in ftp.GetFiles(searchExpression, this.remoteFilePath))
            {
                FileMoverImporterStream outfile = new FileMoverImporterStream();
                try
                {
                    outfile.fileName = file;
                    outfile.data = ImportFile(file);
                }
                catch (Exception ex)
                { _log.Error("ImportFiles, failed to import file " + file, ex); outfile = null; }

                if (outfile!=null)
                {
                    yield return outfile;
                }
            }


        }

        #endregion

    }


}
