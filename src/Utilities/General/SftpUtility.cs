/*
 * Moves files over SFTP with SSH.NET, one fresh connection per public call. Connect builds each
 * connection from the values stored at construction and is the one place where authentication and
 * the timeout are set up. The client is disposed when its call ends, so no session state outlives
 * a call. Uploads can go to a temporary name first and then be renamed into place. SftpSSHUtility
 * is the same class with a shorter constructor that fixes the settings that have no effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renci.SshNet;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// SFTP transfers (SSH.NET) with the settings of the Chilkat component it was first written on:
    /// password and, when a key file is given, key authentication; a connect timeout in
    /// milliseconds (-1: the default). Each call opens its own connection. Session logs, the idle
    /// timeout and ForceV3 are kept but change nothing.
    /// </summary>
    public class SftpUtility : IDisposable
    {
        /// <summary>
        /// Set once by the constructor and never changed; the class keeps no client, so Dispose has
        /// nothing to release.
        /// </summary>
        private readonly string host, user, password, sshKeyFile, sshPassphrase;
        private readonly int port, connectTimeout;
        private readonly bool useTemporaryFilename;

        public SftpUtility(string host, string user, string password, int port, int connectTimeout, int idleTimeout, bool keepSessionLog, bool verboseLogging, bool forceV3, string sshKeyFile, string sshPassphrase)
            : this(host, user, password, port, connectTimeout, idleTimeout, keepSessionLog, verboseLogging, forceV3, sshKeyFile, sshPassphrase, false, null, null)
        {
        }

        /// <summary>
        /// Only the host, credentials, port, connect timeout, key file, passphrase and
        /// temporary-name flag are stored, and nothing is checked here; a wrong value shows only
        /// when Connect runs.
        /// </summary>
        public SftpUtility(string host, string user, string password, int port, int connectTimeout, int idleTimeout, bool keepSessionLog, bool verboseLogging, bool forceV3, string sshKeyFile, string sshPassphrase, bool useTemporaryFilename, string sessionLogFile, string verboseLogFile)
        {
            this.host = host;
            this.user = user;
            this.password = password;
            this.port = port;
            this.connectTimeout = connectTimeout;
            this.sshKeyFile = sshKeyFile;
            this.sshPassphrase = sshPassphrase;
            this.useTemporaryFilename = useTemporaryFilename;
        }

        private SftpClient Connect()
        {
            // The password method is always offered, with null taken as an empty password; a key
            // file adds a second method rather than replacing it.
            var methods = new List<AuthenticationMethod> { new PasswordAuthenticationMethod(user, password ?? "") };
            if (!string.IsNullOrEmpty(sshKeyFile))
            {
                // A blank passphrase opens the key file as unencrypted; the file is read here, on
                // every connect.
                methods.Add(new PrivateKeyAuthenticationMethod(user, string.IsNullOrEmpty(sshPassphrase) ? new PrivateKeyFile(sshKeyFile) : new PrivateKeyFile(sshKeyFile, sshPassphrase)));
            }
            var info = new ConnectionInfo(host, port, user, methods.ToArray());
            // Only a positive value is applied: -1 (as SftpSSHUtility passes) or 0 keeps SSH.NET's
            // default, and 15000 gives a 15 second timeout.
            if (connectTimeout > 0) info.Timeout = TimeSpan.FromMilliseconds(connectTimeout);
            var client = new SftpClient(info);
            client.Connect();
            return client;
        }

        public byte[] DownloadFileToBytes(string remotePath)
        {
            using (SftpClient client = Connect()) return client.ReadAllBytes(remotePath);
        }

        public void DeleteFile(string remotePath)
        {
            using (SftpClient client = Connect()) client.DeleteFile(remotePath);
        }

        /// <summary>The names of the files in remoteDir that match the pattern (* and ?, any case).</summary>
        public List<string> GetMatchingFilenames(string remoteDir, string pattern)
        {
            var regex = FtpUtility.Wildcard(pattern);
            using (SftpClient client = Connect())
            {
                // A blank directory lists the session's current directory; only regular files
                // count, so directories and links are skipped, and bare names are returned, not
                // paths.
                return client.ListDirectory(string.IsNullOrEmpty(remoteDir) ? "." : remoteDir).Where(f => f.IsRegularFile && regex.IsMatch(f.Name)).Select(f => f.Name).ToList();
            }
        }

        /// <summary>
        /// Writes the file, through a temporary name when asked; an existing file is left as it is
        /// unless canOverwrite.
        /// </summary>
        public void UploadData(byte[] data, string remotePath, bool canOverwrite)
        {
            using (SftpClient client = Connect())
            {
                if (client.Exists(remotePath))
                {
                    // An existing file with canOverwrite false ends the call silently, with no
                    // error and nothing written.
                    if (!canOverwrite) return;
                    // The old file is removed first so the later rename has no existing file at
                    // the final name.
                    client.DeleteFile(remotePath);
                }
                // With the temporary name, 'out/a.csv' is written as 'out/a.csv.tmp' and renamed
                // once complete, so the final name appears only with its full contents.
                string upload = useTemporaryFilename ? remotePath + ".tmp" : remotePath;
                using (var stream = new MemoryStream(data)) client.UploadFile(stream, upload, true);
                if (upload != remotePath) client.RenameFile(upload, remotePath);
            }
        }

        /// <summary>
        /// Connects and runs the checks asked for on a test file in remoteDir, as FtpUtility.SelfTest
        /// does: a failure adds "SFTP self test failed: ..." and ends the test.
        /// </summary>
        public string SelfTest(string remoteDir, string localDir, bool testDownload, bool testUpload, bool useTemporaryFilename, bool testList, bool testDelete)
        {
            var sb = new StringBuilder();
            // A trailing slash is trimmed before joining: '/in/' gives '/in/selftest_<32 hex
            // digits>.txt', a new name on each run.
            string dir = string.IsNullOrEmpty(remoteDir) ? "." : remoteDir.TrimEnd('/');
            string path = dir + "/selftest_" + Guid.NewGuid().ToString("N") + ".txt";
            byte[] content = Encoding.UTF8.GetBytes("XStream SFTP self test");
            try
            {
                using (SftpClient client = Connect())
                {
                    sb.AppendLine("Connected to " + host + ".");
                    // Download needs the file on the server, so either check uploads it; here the
                    // method's own useTemporaryFilename parameter picks the name, not the
                    // constructor's setting.
                    if (testUpload || testDownload)
                    {
                        string upload = useTemporaryFilename ? path + ".tmp" : path;
                        using (var stream = new MemoryStream(content)) client.UploadFile(stream, upload, true);
                        if (upload != path) client.RenameFile(upload, path);
                        sb.AppendLine("Uploaded " + path + ".");
                    }
                    if (testList)
                    {
                        sb.AppendLine("Listed " + client.ListDirectory(dir).Count() + " entries in '" + dir + "'.");
                    }
                    if (testDownload)
                    {
                        // The bytes read back must equal those written; a difference is thrown so
                        // it reaches the failure line like any other error.
                        if (!client.ReadAllBytes(path).SequenceEqual(content)) throw new IOException("the test file read back differs");
                        sb.AppendLine("Downloaded " + path + ".");
                    }
                    // The test file is removed whenever it was uploaded; testDelete only decides
                    // whether that is reported.
                    if (testUpload || testDownload)
                    {
                        client.DeleteFile(path);
                        if (testDelete) sb.AppendLine("Deleted " + path + ".");
                    }
                }
                sb.AppendLine("SFTP self test succeeded.");
            }
            catch (Exception ex)
            {
                // The report keeps the lines of the steps that passed and ends with the failure;
                // the error is returned as text, not thrown.
                sb.AppendLine("SFTP self test failed: " + ex.Message);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// SFTP transfers over SSH.NET, with password and optional key authentication.
    /// </summary>
    public class SftpSSHUtility : SftpUtility
    {
        public SftpSSHUtility(string host, int port, string user, string password, string sshKeyFile, string sshPassphrase) : this(host, port, user, password, sshKeyFile, sshPassphrase, false)
        {
        }

        public SftpSSHUtility(string host, int port, string user, string password, string sshKeyFile, string sshPassphrase, bool useTemporaryFilename)
            : base(host, user, password, port, -1, -1, false, false, true, sshKeyFile, sshPassphrase, useTemporaryFilename, null, null)
        {
        }
    }
}
