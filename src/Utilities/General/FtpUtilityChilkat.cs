namespace LordeVan.Utilities.General
{
    /// <summary>
    /// The FTP helper with the settings of the Chilkat component it was first written on; the
    /// transfers are FtpUtility's. Logging settings are kept but write nothing.
    /// </summary>
    public class FtpUtilityChilkat : FtpUtility
    {
        public bool KeepLog { get; set; }
        public bool VerboseLogging { get; set; }
        public int IdleTimeout { get; set; }
        public string SessionLogFile { get; set; }
        public string VerboseLogFile { get; set; }
        public bool AuthenticateTls { get; set; }

        /// <summary>
        /// testConnect alone connects; the other checks are FtpUtility.SelfTest's.
        /// </summary>
        public string SelfTest(string remoteDir, string localDir, bool testConnect, bool testDownload, bool testUpload, bool useTemporaryFilename, bool testList, bool testDelete)
        {
            return SelfTest(remoteDir, localDir, testDownload, testUpload, useTemporaryFilename, testList, testDelete);
        }
    }
}
