/*
 * Wraps FluentFTP for uploads, downloads, listings and a self test. Every public operation opens
 * its own connection through Connect and closes it when done. Connect also derives a base path
 * from the address, and Combine joins that base path with the directory and file name to build
 * each remote path. The optional temporary name and the optional target directory turn an upload
 * into an upload followed by a move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FluentFTP;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// FTP and explicit FTPS transfers (FluentFTP). FTPServerAddress is a host name, host:port or an
    /// ftp:// URL; remote directories are relative to the login directory unless they start with /.
    /// </summary>
    public class FtpUtility
    {
        public string FTPServerAddress { get; set; }
        /// <summary>
        /// The port is kept as text. Connect falls back to 21 when the text is not a positive
        /// number.
        /// </summary>
        public string FTPPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UsePassive { get; set; }
        public bool UseSSL { get; set; }
        public bool UseTemporaryFilename { get; set; }
        /// <summary>
        /// A value of zero or less leaves FluentFTP's own connect timeout in place.
        /// </summary>
        public int ConnectTimeout { get; set; }

        /// <summary>
        /// The defaults are port "21", passive mode and no temporary name; UseSSL stays false.
        /// </summary>
        public FtpUtility() : this(null, null, null, "21", true, false)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword) : this(strAddress, strUsername, strPassword, "21", true, false)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword, bool blUsePassive) : this(strAddress, strUsername, strPassword, "21", blUsePassive, false)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword, string strFTPPort) : this(strAddress, strUsername, strPassword, strFTPPort, true, false)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword, string strFTPPort, bool blUsePassive) : this(strAddress, strUsername, strPassword, strFTPPort, blUsePassive, false)
        {
        }

        /// <summary>
        /// UseSSL and ConnectTimeout are not set by any constructor, so they must be set through
        /// their properties before a transfer.
        /// </summary>
        public FtpUtility(string strAddress, string strUsername, string strPassword, string strFTPPort, bool blUsePassive, bool UseTemporaryFilename)
        {
            FTPServerAddress = strAddress;
            Username = strUsername;
            Password = strPassword;
            FTPPort = strFTPPort;
            UsePassive = blUsePassive;
            this.UseTemporaryFilename = UseTemporaryFilename;
        }

        /// <summary>
        /// A connected client; the path of an ftp:// address is the base of relative directories.
        /// </summary>
        protected FtpClient Connect(out string basePath)
        {
            string address = (FTPServerAddress ?? "").Trim();
            // A port that is missing, not a number, or not positive becomes 21.
            int port = int.TryParse(FTPPort, out int p) && p > 0 ? p : 21;
            basePath = "";
            if (address.IndexOf("://", StringComparison.Ordinal) < 0) address = "ftp://" + address;
            var uri = new Uri(address);
            // A port written in the address overrides FTPPort. For "host:2121/out" the port is
            // 2121. For "host:21/out", 21 is the default, so FTPPort is used.
            if (!uri.IsDefaultPort) port = uri.Port;
            basePath = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/');
            // A blank user name logs in as "anonymous", with an empty password when none is set.
            var client = new FtpClient(uri.Host, string.IsNullOrEmpty(Username) ? "anonymous" : Username, Password ?? "", port);
            client.Config.DataConnectionType = UsePassive ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            client.Config.EncryptionMode = UseSSL ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            client.Config.ValidateAnyCertificate = true;
            // Zero keeps FluentFTP's default timeout.
            if (ConnectTimeout > 0) client.Config.ConnectTimeout = ConnectTimeout;
            client.Connect();
            return client;
        }

        /// <summary>
        /// Builds the remote path. For base "out", directory "in\sub\" and file "a.txt", the
        /// backslashes become slashes and the result is "out/in/sub/a.txt". A directory starting
        /// with "/" ignores the base, so "/x/" gives "/x/a.txt". A null file name returns only the
        /// directory, which is how listings get their path.
        /// </summary>
        protected static string Combine(string basePath, string directory, string fileName)
        {
            directory = (directory ?? "").Replace('\\', '/');
            string dir = directory.StartsWith("/") ? directory.TrimEnd('/') : string.Join("/", new[] { basePath, directory.Trim('/') }.Where(s => s.Length > 0));
            if (string.IsNullOrEmpty(fileName)) return dir;
            // When both the base and the directory are empty, the file name alone is used, which
            // is relative to the login directory.
            return dir.Length == 0 ? fileName : dir + "/" + fileName;
        }

        /// <summary>
        /// Uploads to remoteDir/fileName, through a temporary name when UseTemporaryFilename is set,
        /// then moves the file to renameToDir when that differs from remoteDir.
        /// </summary>
        public void Upload(Stream data, string fileName, string remoteDir, string renameToDir)
        {
            using (FtpClient client = Connect(out string basePath))
            {
                string target = Combine(basePath, remoteDir, fileName);
                string upload = UseTemporaryFilename ? target + ".tmp" : target;
                // Rewinding means the whole stream is uploaded from its start, so the stream must
                // support seeking.
                data.Position = 0;
                // The final true argument creates any missing remote directories, and an existing
                // file is overwritten.
                client.UploadStream(data, upload, FtpRemoteExists.Overwrite, true);
                // Example: with UseTemporaryFilename set and renameToDir equal to remoteDir, the
                // upload goes to "dir/f.tmp" name-wise as target + ".tmp", and final is "dir/f".
                // The paths differ, so the file is moved. Without a temporary name and with a
                // blank renameToDir, no move happens.
                string final = string.IsNullOrWhiteSpace(renameToDir) ? target : Combine(basePath, renameToDir, fileName);
                if (final != upload)
                {
                    client.MoveFile(upload, final, FtpRemoteExists.Overwrite);
                }
            }
        }

        /// <summary>
        /// Uploads to the base path itself, with no temporary name and no move.
        /// </summary>
        public void Upload(Stream data, string fileName)
        {
            Upload(data, fileName, "", "");
        }

        public void UploadFile(string localPath, string remoteDir)
        {
            using (FileStream stream = File.OpenRead(localPath))
            {
                // remoteDir is also passed as the rename directory, so the only move is the
                // temporary-name rename.
                Upload(stream, Path.GetFileName(localPath), remoteDir, remoteDir);
            }
        }

        public void UploadString(string content, string remoteName, string remoteDir)
        {
            // Null content uploads an empty file.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content ?? "")))
            {
                Upload(stream, remoteName, remoteDir, remoteDir);
            }
        }

        public byte[] DownloadFileToBytes(string fileName, string remoteDir, bool deleteOnSuccess)
        {
            using (FtpClient client = Connect(out string basePath))
            {
                string path = Combine(basePath, remoteDir, fileName);
                // A download that reports failure is raised as an IOException that names the
                // remote path.
                if (!client.DownloadBytes(out byte[] bytes, path))
                {
                    throw new IOException("FTP download failed: " + path);
                }
                if (deleteOnSuccess)
                {
                    // The file is deleted only after the bytes are in hand. If the delete throws,
                    // the exception reaches the caller and the bytes are not returned.
                    client.DeleteFile(path);
                }
                return bytes;
            }
        }

        /// <summary>
        /// The names of the files in remoteDir that match the pattern (* and ? wildcards, any case).
        /// </summary>
        public IEnumerable<string> GetFiles(string pattern, string remoteDir)
        {
            Regex regex = Wildcard(pattern);
            using (FtpClient client = Connect(out string basePath))
            {
                // Only plain files are kept; directories and links are filtered out. The result
                // holds bare names, not paths.
                return client.GetListing(Combine(basePath, remoteDir, null))
                    .Where(i => i.Type == FtpObjectType.File && regex.IsMatch(i.Name))
                    .Select(i => i.Name)
                    .ToList();
            }
        }

        /// <summary>A file name pattern with * and ? wildcards, matched in any case.</summary>
        internal static Regex Wildcard(string pattern)
        {
            // Example: "*.x?l" is escaped to "\*\.x\?l" and then becomes "^.*\.x.l$". A blank
            // pattern becomes "*" and matches every name.
            return new Regex("^" + Regex.Escape(string.IsNullOrEmpty(pattern) ? "*" : pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Connects and runs the checks asked for on a test file in remoteDir: upload (through a
        /// temporary name when asked), list, download and delete. Each check adds a line; a failure
        /// adds "FTP self test failed: ..." and ends the test.
        /// </summary>
        public string SelfTest(string remoteDir, string localDir, bool testDownload, bool testUpload, bool useTemporaryFilename, bool testList, bool testDelete)
        {
            var sb = new StringBuilder();
            // A new GUID in the name keeps concurrent self tests from touching each other's file.
            string testFile = "selftest_" + Guid.NewGuid().ToString("N") + ".txt";
            // This fixed content is what the download check compares against.
            byte[] content = Encoding.UTF8.GetBytes("XStream FTP self test");
            try
            {
                using (FtpClient client = Connect(out string basePath))
                {
                    sb.AppendLine("Connected to " + FTPServerAddress + ".");
                    string path = Combine(basePath, remoteDir, testFile);
                    // The test file is uploaded whenever download is tested, because the download
                    // check needs a file to read back.
                    if (testUpload || testDownload)
                    {
                        string upload = useTemporaryFilename ? path + ".tmp" : path;
                        client.UploadBytes(content, upload, FtpRemoteExists.Overwrite, true);
                        if (upload != path) client.MoveFile(upload, path, FtpRemoteExists.Overwrite);
                        sb.AppendLine("Uploaded " + path + ".");
                    }
                    if (testList)
                    {
                        // The count covers every entry, directories included.
                        sb.AppendLine("Listed " + client.GetListing(Combine(basePath, remoteDir, null)).Length + " entries in '" + remoteDir + "'.");
                    }
                    if (testDownload)
                    {
                        // A failed read and a read whose bytes differ both end the test through
                        // the catch below.
                        if (!client.DownloadBytes(out byte[] read, path) || !read.SequenceEqual(content))
                        {
                            throw new IOException("the test file read back differs");
                        }
                        sb.AppendLine("Downloaded " + path + ".");
                    }
                    if (testUpload || testDownload)
                    {
                        // The test file is always removed once it was uploaded; testDelete only
                        // decides whether the removal is reported.
                        client.DeleteFile(path);
                        if (testDelete) sb.AppendLine("Deleted " + path + ".");
                    }
                }
                sb.AppendLine("FTP self test succeeded.");
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connect, is reported as text and not thrown. If
                // the failure comes after the upload, the test file stays on the server.
                sb.AppendLine("FTP self test failed: " + ex.Message);
            }
            return sb.ToString();
        }
    }
}
