using System;
using System.Collections.Generic;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// SFTP transfers with the settings of the Chilkat component it was first written on.
    /// </summary>
    public class SftpUtility : IDisposable
    {
        private static Exception Later()
        {
            return new NotImplementedException("SftpUtility comes with issue #6.");
        }

        public SftpUtility(string host, string user, string password, int port, int connectTimeout, int idleTimeout, bool keepSessionLog, bool verboseLogging, bool forceV3, string sshKeyFile, string sshPassphrase)
            : this(host, user, password, port, connectTimeout, idleTimeout, keepSessionLog, verboseLogging, forceV3, sshKeyFile, sshPassphrase, false, null, null)
        {
        }

        public SftpUtility(string host, string user, string password, int port, int connectTimeout, int idleTimeout, bool keepSessionLog, bool verboseLogging, bool forceV3, string sshKeyFile, string sshPassphrase, bool useTemporaryFilename, string sessionLogFile, string verboseLogFile)
        {
            throw Later();
        }

        public byte[] DownloadFileToBytes(string remotePath) { throw Later(); }
        public void DeleteFile(string remotePath) { throw Later(); }
        public List<string> GetMatchingFilenames(string remoteDir, string pattern) { throw Later(); }
        public string SelfTest(string remoteDir, string localDir, bool testDownload, bool testUpload, bool useTemporaryFilename, bool testList, bool testDelete) { throw Later(); }
        public void UploadData(byte[] data, string remotePath, bool canOverwrite) { throw Later(); }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// SFTP transfers over SSH.NET.
    /// </summary>
    public class SftpSSHUtility
    {
        private static Exception Later()
        {
            return new NotImplementedException("SftpSSHUtility comes with issue #6.");
        }

        public SftpSSHUtility(string host, int port, string user, string password, string sshKeyFile, string sshPassphrase) : this(host, port, user, password, sshKeyFile, sshPassphrase, false)
        {
        }

        public SftpSSHUtility(string host, int port, string user, string password, string sshKeyFile, string sshPassphrase, bool useTemporaryFilename)
        {
        }

        public byte[] DownloadFileToBytes(string remotePath) { throw Later(); }
        public void DeleteFile(string remotePath) { throw Later(); }
        public List<string> GetMatchingFilenames(string remoteDir, string pattern) { throw Later(); }
        public string SelfTest(string remoteDir, string localDir, bool testDownload, bool testUpload, bool useTemporaryFilename, bool testList, bool testDelete) { throw Later(); }
        public void UploadData(byte[] data, string remotePath, bool canOverwrite) { throw Later(); }
    }
}
