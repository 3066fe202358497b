/*
 * Moves files into and out of memory for a file-moving tool, through importers for a local
 * directory and two SFTP client wrappers and one SFTP exporter. Each class is first configured by
 * UpdateSettings from a settings dictionary whose keys are matched case-insensitively. Missing
 * optional keys fall back to defaults. The importers then list matching files, read each one fully
 * into a MemoryStream paired with its file name, and may delete the source after reading. SelfTest
 * on every class builds a readable report of configuration and connectivity checks and strips
 * blank lines before returning it.
 */
using LordeVan.Utilities.General;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// Imports files from a local or network directory, filtering by last write time and size. Call
    /// UpdateSettings before any import, because every method reads the directory and filter fields
    /// it sets.
    /// </summary>
    internal class LocalImporter : iFileMoverImporter
    {
        private string directory { get; set; }
        private bool canOverwrite { get; set; }
        private bool boolDeleteFile { get; set; }
        /// <summary>
        /// Upper bound on a file's LastWriteTimeUtc for it to be imported. It is computed once in
        /// UpdateSettings, so the cutoff stays fixed until settings are updated again.
        /// </summary>
        private DateTime modificationDateTime { get; set; }
        /// <summary>
        /// Inclusive size bounds in bytes. When unset they are Int64.MinValue and Int64.MaxValue,
        /// so no file is excluded by size.
        /// </summary>
        private long fileSizeBytesMin { get; set; }
        private long fileSizeBytesMax { get; set; }
        private bool createDirectory { get; set; }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0 and returns the total bytes copied. A
        /// 10000-byte file takes three writes of 4096, 4096 and 1808 bytes. Callers here ignore the
        /// count.
        /// </summary>
        private static long CopyStream(Stream source, Stream target)
        {
            byte[] buf = new byte[4096];
            long ret = 0;
            int size = 0;
            while ((size = source.Read(buf, 0, 4096)) > 0)
            {
                target.Write(buf, 0, size);
                ret += size;
            }
            return ret;
        }

        /// <summary>
        /// Reads settings into fields. "filepath" and "deletefile" are required: the dictionary
        /// indexer throws KeyNotFoundException if either is missing.
        /// </summary>
        public void UpdateSettings(Dictionary<string, string> settings)
        {
            // Copying into an InvariantCultureIgnoreCase dictionary lets "FilePath", "filepath"
            // and "FILEPATH" all match the same key.
            Dictionary<string, string> ci = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);
            directory = ci["filepath"];
            boolDeleteFile = GeneralUtility.ParseStringToBool(ci["deletefile"], false, true);

            string value = null;

            long longvalue = 0;
            value = ci.ContainsKey("modificationDaysBack") ? ci["modificationDaysBack"] : null;
            // A nonzero day count sets the cutoff that many days before now, and the sign is
            // ignored: "3" and "-3" both give UtcNow minus 3 days, so only files at least 3 days
            // old qualify.
            if (!String.IsNullOrWhiteSpace(value) && Int64.TryParse(value, out longvalue) && longvalue != 0)
            {
                modificationDateTime = DateTime.UtcNow.AddDays(Math.Abs(longvalue) * -1);
            }
            else
            {
                // A missing, blank, unparsable or zero day count sets the cutoff one day in the
                // future, which in practice admits every file regardless of age.
                modificationDateTime = DateTime.UtcNow.AddDays(1);
            }

            //Set minimum file size bytes for a file to be recognized as a valid file
            value = ci.ContainsKey("filesizebytesmin") ? ci["filesizebytesmin"] : Int64.MinValue.ToString();
            // An unparsable value falls back to Int64.MinValue, the same as a missing key.
            if (Int64.TryParse(value, out longvalue))
            {
                fileSizeBytesMin = longvalue;
            }
            else
            {
                fileSizeBytesMin = Int64.MinValue;
            }

            //Set maximum file size bytes for a file to be recognized as a valid file
            value = ci.ContainsKey("filesizebytesmax") ? ci["filesizebytesmax"] : Int64.MaxValue.ToString();
            if (Int64.TryParse(value, out longvalue))
            {
                fileSizeBytesMax = longvalue;
            }
            else
            {
                fileSizeBytesMax = Int64.MaxValue;
            }

            // Unlike "deletefile", this flag is compared to the exact lowercase string "true", so
            // "True" leaves it false.
            createDirectory = ci.ContainsKey("createfilepath") ? (ci["createfilepath"] == "true") : false;
            // A failure to create the directory is swallowed here. SelfTest tries again and
            // reports the error.
            try
            {
                if (createDirectory)
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the whole file into memory and returns the stream positioned at 0. If the file
        /// does not exist, it returns an empty stream rather than null.
        /// </summary>
        public Stream ImportFile(string filename)
        {
            MemoryStream ms = new MemoryStream();
            // Path.Combine returns the second argument unchanged when it is rooted, so the full
            // paths passed in by ImportFiles are used as-is, while bare names are resolved under
            // the configured directory.
            string fullpath = Path.Combine(directory, filename);
            if (File.Exists(fullpath))
            {
                // The using block releases the file handle before the optional delete below, which
                // the delete needs on systems that lock open files.
                using (FileStream fs = new FileStream(fullpath, FileMode.Open, FileAccess.Read))
                {
                    CopyStream(fs, ms);
                    fs.Close();
                }

                // The delete happens only after the content is safely in memory. If it throws, the
                // exception propagates even though the data was read.
                if (boolDeleteFile)
                {
                    File.Delete(fullpath);
                }
            }

            // Rewinds the stream after the copy left the position at the end, so consumers read
            // from the start.
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Returns every qualifying file, oldest first by LastWriteTimeUtc. The search expression
        /// is a file-system wildcard pattern such as "*.csv". An exception from any one file aborts
        /// the whole call, and no list is returned.
        /// </summary>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            List<FileMoverImporterStream> files = new List<FileMoverImporterStream>();

            DirectoryInfo d = new DirectoryInfo(directory);
            // Ordering by last write time hands files to the caller in the order they were
            // written.
            var orderedFiles = d.GetFiles(searchExpression).OrderBy(f => f.LastWriteTimeUtc);
            var filteredFiles = orderedFiles.Where(f => f.LastWriteTimeUtc <= modificationDateTime 
                                                        && f.Length >= fileSizeBytesMin
                                                        && f.Length <= fileSizeBytesMax);
            // Materializing the filtered list before the loop means deletions made by ImportFile
            // do not disturb the enumeration.
            var filteredAndOrderedFiles = filteredFiles.ToList();
            foreach (FileInfo curfile in filteredAndOrderedFiles)
            {
                FileMoverImporterStream filedata = new FileMoverImporterStream();
                filedata.data = ImportFile(curfile.FullName);
                filedata.fileName = Path.GetFileName(curfile.FullName);
                files.Add(filedata);
            }

            return files;
        }

        /// <summary>
        /// Checks, in order, that a directory is configured, that it exists or can be created, and
        /// that it can be listed, and appends one line per finding.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder rtn = new StringBuilder();
            rtn.AppendLine("FileSystem import self test started.");
            if (String.IsNullOrWhiteSpace(directory))
            {
                rtn.AppendLine("Directory not specified.");
            }
            else
            {
                // When the directory is missing and creation is off, this message is followed by
                // the "cannot be created" line from the else branch below.
                if (!createDirectory && !Directory.Exists(directory))
                {
                    rtn.AppendLine("Directorty does not exist and create directory set to false.");
                }

                // A creation failure is recorded here, and the existence check that follows then
                // adds the "cannot be created" line.
                if (createDirectory && !Directory.Exists(directory))
                {
                    try
                    {
                        Directory.CreateDirectory(directory);
                    }
                    catch (Exception directoryException)
                    {
                        rtn.AppendLine("Failed to create directory: " + directory + ", error: " + directoryException.Message);
                    }
                }

                // Existence is checked again, so a directory created just above is listed and
                // counted.
                if (Directory.Exists(directory))
                {
                    try
                    {
                        string[] fileList = Directory.GetFiles(directory);
                        if (fileList != null && fileList.Length > -1)
                        {
                            string plural = (fileList.Length == 1 ? "" : "s");
                            rtn.AppendLine($"Directory: {directory}, has {fileList.Length} file{plural} available.");
                        }
                    }
                    catch (Exception getFilesException)
                    {
                        rtn.AppendLine("Failed to get listing for directory: " + directory + ", error: " + getFilesException.Message);
                    }
                }
                else
                {
                    rtn.AppendLine("Directory does not exist and cannot be created, directory: " + directory);
                }
            }
            rtn.AppendLine("FileSystem import self test completed.");

            // In Multiline mode this removes lines that contain only whitespace, so the report has
            // no blank lines.
            return Regex.Replace(rtn.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }
        /// <summary>
        /// Lazy variant of ImportFiles. Nothing is listed until the caller starts enumerating, and
        /// each file is read only when reached.
        /// </summary>
        public IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression)
        {
            DirectoryInfo d = new DirectoryInfo(directory);
            var orderedFiles = d.GetFiles(searchExpression).OrderBy(f => f.LastWriteTimeUtc);
            var filteredFiles = orderedFiles.Where(f => f.LastWriteTimeUtc <= modificationDateTime && f.Length >= fileSizeBytesMin && f.Length <= fileSizeBytesMax);
            // The file list is a snapshot taken at the first MoveNext. Files added afterwards are
            // not picked up by this enumeration.
            var filteredAndOrderedFiles = filteredFiles.ToList();
            foreach (FileInfo curfile in filteredAndOrderedFiles)
            {
                FileMoverImporterStream filedata = new FileMoverImporterStream();
                // A file that fails to read, for example one removed after listing, is silently
                // skipped and enumeration continues with the next file. Nothing is logged in this
                // class.
                try
                {

                    filedata = new FileMoverImporterStream();
                    filedata.data = ImportFile(curfile.FullName);
                    filedata.fileName = Path.GetFileName(curfile.FullName);
                }
                catch (Exception)
                {
                    filedata = null;
                }
                if (filedata != null)
                {
                    yield return filedata;
                }
            }
        }
    }

    /// <summary>
    /// Imports files over SFTP through SftpUtility, opening a new session for each call instead of
    /// keeping a connection between calls.
    /// </summary>
    internal class SftpImporter : iFileMoverImporter
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(SftpImporter));

        private string host { get; set; }
        private string user { get; set; }
        private string password { get; set; }
        private string path { get; set; }
        private int port { get; set; }
        private int connectTimeout { get; set; }
        private int idleTimeout { get; set; }
        private bool KeepSessionLog { get; set; }
        private bool VerboseLogging { get; set; }
        private bool ForceV3 { get; set; }
        private bool canOverwrite { get; set; }
        private bool boolDeleteFile { get; set; }
        private string sshKeyFile { get; set; }
        private string sshPassphrase { get; set; }
        /// <summary>
        /// Log file paths, passed only to the session that ImportFile creates.
        /// </summary>
        public string sessionLogFile { get; set; }
        public string verboseLogFile { get; set; }

        //implementation
        public void UpdateSettings(Dictionary<string, string> settings)
        {
            // Only "address" is required, and it throws KeyNotFoundException if absent.
            Dictionary<string, string> ci = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);
            host = ci["address"];
            // Missing credentials default to "anonymous", and a missing port defaults to 22, the
            // SSH port; a non-numeric port, connecttimeout or idletimeout throws FormatException here.
            user = ci.ContainsKey("username") ? ci["username"] : "anonymous";
            password = ci.ContainsKey("password") ? ci["password"] : "anonymous";
            port = ci.ContainsKey("port") ? Convert.ToInt32(ci["port"]) : 22;
            KeepSessionLog = ci.ContainsKey("keeplog") ? ci["keeplog"] == "true" : false;
            VerboseLogging = ci.ContainsKey("verboselogging") ? ci["verboselogging"] == "true" : false;
            // ForceV3 defaults to true when the key is absent, unlike the other flags here. Only
            // the exact string "true" turns the other flags on.
            ForceV3 = ci.ContainsKey("ForceV3") ? ci["ForceV3"] == "true" : true;
            canOverwrite = ci.ContainsKey("canoverwrite") ? ci["canoverwrite"] == "true" : false;
            path = ci.ContainsKey("path") ? ci["path"] : "";
            // "deletefile" is lowercased before comparison, so "TRUE" and "True" also enable
            // deletion.
            boolDeleteFile = (ci.ContainsKey("deletefile") && ci["deletefile"].ToLower() == "true");
            sshKeyFile = ci.ContainsKey("sshkeyfile") ? ci["sshkeyfile"] : String.Empty;
            sshPassphrase = ci.ContainsKey("sshpassphrase") ? ci["sshpassphrase"] : String.Empty;
            // A value of -1 is stored when the timeout keys are absent, and it is passed on as-is
            // to SftpUtility.
            connectTimeout = ci.ContainsKey("connecttimeout") ? Convert.ToInt32(ci["connecttimeout"]) : -1;
            idleTimeout = ci.ContainsKey("idletimeout") ? Convert.ToInt32(ci["idletimeout"]) : -1;
            sessionLogFile = ci.ContainsKey("sessionlogfile") ? ci["sessionlogfile"] : String.Empty;
            verboseLogFile = ci.ContainsKey("verboselogfile") ? ci["verboselogfile"] : String.Empty;
        }

        /// <summary>
        /// Downloads one file from the configured remote path into memory. It returns null if the
        /// download yields no bytes, and download errors propagate to the caller.
        /// </summary>
        public Stream ImportFile(string filename)
        {
            Stream r = null;
            // This constructor call also passes false and the two log file paths, which the
            // sessions in ImportFiles, SelfTest and ImportFilesYield do not pass.
            using (SftpUtility sftp = new SftpUtility(host, user, password, port, connectTimeout, idleTimeout, KeepSessionLog, VerboseLogging, ForceV3, sshKeyFile, sshPassphrase, false, sessionLogFile, verboseLogFile))
            {
                try
                {
                    // Path.Combine uses backslashes on Windows, so they are turned into forward
                    // slashes for the remote server: path "in" and file "a.csv" give "in\a.csv"
                    // and then "in/a.csv".
                    byte[] bytes = sftp.DownloadFileToBytes(Path.Combine(path, filename).Replace("\\", "/"));
                    // A failed delete is only logged, so the downloaded data is still returned and
                    // the file may be imported again on the next run.
                    try
                    {
                        if (boolDeleteFile)
                        {
                            sftp.DeleteFile(Path.Combine(path, filename).Replace("\\", "/"));
                        }
                    }
                    catch (Exception e )
                    {
                        _log.Error("Import File sftp deletefile failed " + Path.Combine(path, filename).Replace("\\", "/"), e);
                    }

                    if (bytes != null)
                    {
                        r = new MemoryStream(bytes);
                        r.Seek(0, SeekOrigin.Begin);
                    }
                }
                catch
                {
                    throw;
                }
            }
            return r;
        }

        /// <summary>
        /// Lists matching remote files with one session, and then each download opens its own
        /// session through ImportFile while the listing session stays open. A file that fails is
        /// logged and left out.
        /// </summary>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            List<FileMoverImporterStream> files = new List<FileMoverImporterStream>();
            try
            {
                using (SftpUtility sftp = new SftpUtility(host, user, password, port, connectTimeout, idleTimeout, KeepSessionLog, VerboseLogging, ForceV3, sshKeyFile, sshPassphrase))
                {
                    List<string> filelist = sftp.GetMatchingFilenames(path, searchExpression);
                    foreach (string curfilename in filelist)
                    {
                        try
                        {
                            FileMoverImporterStream filedata = new FileMoverImporterStream();
                            filedata.fileName = curfilename;
                            filedata.data = ImportFile(curfilename);
                            files.Add(filedata);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("ImportFiles failed to add file " + curfilename, ex);
                        }
                    }
                }
            }
            catch (Exception e )
            {
                // Connection failures are recognised only by this text in the exception message.
                // They are logged as a warning and the list gathered so far, usually empty, is
                // returned. Every other error is rethrown.
                if ( e.Message.Contains("Connect, failed"))
                { _log.Warn(e); }
                else
                { throw; }
            }

            return files;

        }

        /// <summary>
        /// Delegates the connectivity checks to SftpUtility.SelfTest with the configured path and
        /// "./". Any exception, including a connection failure, becomes a report line instead of
        /// being thrown.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder rtn = new StringBuilder();
            rtn.AppendLine("SFTP import self test started.");
            if (String.IsNullOrWhiteSpace(host))
            {
                rtn.AppendLine("Address is invalid.");
            }
            else
            {
                try
                {
                    using (SftpUtility sftp = new SftpUtility(host, user, password, port, connectTimeout, idleTimeout, KeepSessionLog, VerboseLogging, ForceV3, sshKeyFile, sshPassphrase))
                    {
                        rtn.AppendLine(sftp.SelfTest(path, "./", true, true, false, true, true));
                    }
                }
                catch (Exception sftpError)
                {
                    rtn.AppendLine("SFTP import failed, error: " + sftpError.Message);
                }
            }
            rtn.AppendLine("SFTP import self test completed.");

            return Regex.Replace(rtn.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }

        /// <summary>
        /// Lazy variant of ImportFiles. The listing session stays open until enumeration ends or
        /// the enumerator is disposed.
        /// </summary>
        public IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression)
        {
            // Nothing here catches connection or listing errors, so they reach the caller at its
            // first MoveNext.
            using (SftpUtility sftp = new SftpUtility(host, user, password, port, connectTimeout, idleTimeout, KeepSessionLog, VerboseLogging, ForceV3, sshKeyFile, sshPassphrase))
            {
                List<string> filelist = sftp.GetMatchingFilenames(path, searchExpression);
                foreach (string curfilename in filelist)
                {
                    FileMoverImporterStream filedata = new FileMoverImporterStream();
                    try
                    {
                        filedata.fileName = curfilename;
                        // A failed download is logged and the file is skipped, unlike ImportFiles
                        // on LocalImporter, where one failure ends the whole call.
                        filedata.data = ImportFile(curfilename);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("ImportFiles failed to add file " + curfilename, ex);
                        filedata = null;
                    }
                    if (filedata != null)
                    {
                        yield return filedata;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uploads in-memory data to an SFTP server through SftpSSHUtility. One utility instance is
    /// created when settings are applied and reused for every upload.
    /// </summary>
    internal class SftpSSHExporter : iFileMoverExporter
    {
        public string host { get; set; }
        public string user { get; set; }
        public string password { get; set; }
        public string path { get; set; }
        public int port { get; set; }
        public string sshKeyFile { get; set; }
        public string sshPassphrase { get; set; }
        /// <summary>
        /// Set only by Initialize. Initialized marks that it has been created.
        /// </summary>
        private SftpSSHUtility sftp;
        private bool Initialized;
        private bool canOverwrite { get; set; }
        private bool useTemporaryFilename { get; set; }

        // Implementation
        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // Only "address" is required. Both flags are lowercased before comparison, so any
            // casing of "true" enables them.
            Dictionary<string, string> ci = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);
            host = ci["address"];
            user = ci.ContainsKey("username") ? ci["username"] : "anonymous";
            password = ci.ContainsKey("password") ? ci["password"] : "anonymous";
            port = ci.ContainsKey("port") ? Convert.ToInt32(ci["port"]) : 22;
            path = ci.ContainsKey("path") ? ci["path"] : "";
            sshKeyFile = ci.ContainsKey("sshkeyfile") ? ci["sshkeyfile"] : string.Empty;
            sshPassphrase = ci.ContainsKey("sshpassphrase") ? ci["sshpassphrase"] : string.Empty;
            canOverwrite = ci.ContainsKey("canoverwrite") ? ci["canoverwrite"].ToLower() == "true" : false;
            useTemporaryFilename = ci.ContainsKey("usetemporaryfilename") ? ci["usetemporaryfilename"].ToLower() == "true" : false;
            // Creating the utility here means later settings changes take effect only through
            // another UpdateSettings call, which replaces the instance.
            Initialize();
        }

        // Override
        public override void ExportFile(string filename, MemoryStream data)
        {
            // Creates the utility on first use if it does not exist yet.
            if (!Initialized)
            {
                Initialize();
            }

            // ToArray copies the whole content of the stream regardless of its current Position.
            // The remote path uses forward slashes as in the importers, and canOverwrite is handed
            // to UploadData.
            sftp.UploadData(data.ToArray(), Path.Combine(path, filename).Replace("\\", "/"), canOverwrite);
        }

        //implementation
        private void Initialize()
        {
            // useTemporaryFilename is passed through to SftpSSHUtility, which uses it during
            // uploads.
            sftp = new SftpSSHUtility(host, port, user, password, sshKeyFile, sshPassphrase, useTemporaryFilename);
            Initialized = true;
        }

        /// <summary>
        /// Runs the utility's own self test against the configured path, creating the utility first
        /// if needed. Any exception becomes a report line.
        /// </summary>
        public override string SelfTest()
        {
            StringBuilder rtn = new StringBuilder();
            rtn.AppendLine("SFTPssh export self test started.");
            if (String.IsNullOrWhiteSpace(host))
            {
                rtn.AppendLine("Address is invalid.");
            }
            else
            {
                try
                {
                    if (!Initialized)
                    {
                        Initialize();
                    }
                    rtn.AppendLine(sftp.SelfTest(path, "./", false, true, false, true, false));
                }
                catch (Exception sftpError)
                {
                    rtn.AppendLine("SFTP export failed, error: " + sftpError.Message);
                }
            }
            rtn.AppendLine("SFTPssh export self test completed.");

            return Regex.Replace(rtn.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }
    }

    /// <summary>
    /// Imports files over SFTP through a single long-lived SftpSSHUtility that is shared by every
    /// call, unlike SftpImporter, which opens a session for each call.
    /// </summary>
    internal class SftpSSHImporter : iFileMoverImporter
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(SftpSSHImporter));

        private string host { get; set; }
        private string user { get; set; }
        private string password { get; set; }
        private string path { get; set; }
        private int port { get; set; }
        private bool boolDeleteFile { get; set; }
        private string sshKeyFile { get; set; }
        private string sshPassphrase { get; set; }
        /// <summary>
        /// Created by Initialize from the settings, and replaced whenever UpdateSettings runs.
        /// </summary>
        private SftpSSHUtility sftp;
        private bool Initialized;

        //implementation
        public void UpdateSettings(Dictionary<string, string> settings)
        {
            // Same keys and defaults as SftpSSHExporter, except that "deletefile" replaces the
            // overwrite and temporary-name flags.
            Dictionary<string, string> ci = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);
            host = ci["address"];
            user = ci.ContainsKey("username") ? ci["username"] : "anonymous";
            password = ci.ContainsKey("password") ? ci["password"] : "anonymous";
            port = ci.ContainsKey("port") ? Convert.ToInt32(ci["port"]) : 22;
            path = ci.ContainsKey("path") ? ci["path"] : "";
            boolDeleteFile = (ci.ContainsKey("deletefile") && ci["deletefile"].ToLower() == "true");
            sshKeyFile = ci.ContainsKey("sshkeyfile") ? ci["sshkeyfile"] : string.Empty;
            sshPassphrase = ci.ContainsKey("sshpassphrase") ? ci["sshpassphrase"] : string.Empty;
            // Connecting settings are bound now, so every later call uses these values until
            // settings are updated again.
            Initialize();
        }

        /// <summary>
        /// Downloads one file and optionally deletes it. It returns null when no bytes come back,
        /// and download errors propagate.
        /// </summary>
        public Stream ImportFile(string filename)
        {
            Stream r = null;
            if (!Initialized)
            {
                Initialize();
            }
            try
            {
                // Backslashes from Path.Combine become forward slashes, so "in" and "a.csv" give
                // "in/a.csv".
                byte[] bytes = sftp.DownloadFileToBytes(Path.Combine(path, filename).Replace("\\", "/"));
                try
                {
                    if (boolDeleteFile)
                    {
                        sftp.DeleteFile(Path.Combine(path, filename).Replace("\\", "/"));
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Import File sftp deletefile failed " + Path.Combine(path, filename).Replace("\\", "/"), e);
                }
                // The delete attempt above happens before this null check, so deletion is tried
                // even when the download returned null.
                if (bytes != null)
                {
                    r = new MemoryStream(bytes);
                    r.Seek(0, SeekOrigin.Begin);
                }
            }
            catch
            {
                throw;
            }

            return r;
        }

        /// <summary>
        /// Every download reuses the shared utility. Per-file failures are logged and skipped.
        /// </summary>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            List<FileMoverImporterStream> files = new List<FileMoverImporterStream>();
            if (!Initialized)
            {
                Initialize();
            }
            try
            {
                List<string> filelist = sftp.GetMatchingFilenames(path, searchExpression);
                foreach (string curfilename in filelist)
                {
                    try
                    {
                        FileMoverImporterStream filedata = new FileMoverImporterStream();
                        filedata.fileName = curfilename;
                        filedata.data = ImportFile(curfilename);
                        files.Add(filedata);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("ImportFiles failed to add file " + curfilename, ex);
                    }
                }
            }
            catch (Exception e)
            {
                // Connection failures are detected by message text, logged as a warning, and the
                // list gathered so far is returned. Other errors are rethrown.
                if (e.Message.Contains("Connect, failed"))
                { _log.Warn(e); }
                else
                { throw; }
            }

            return files;
        }
        /// <summary>
        /// Builds the shared utility from the current fields and marks it ready for the lazy checks
        /// in the other methods.
        /// </summary>
        private void Initialize()
        {
            sftp = new SftpSSHUtility(host, port, user, password, sshKeyFile, sshPassphrase);
            Initialized = true;
        }
        /// <summary>
        /// Reports an empty address without connecting. Otherwise it runs the utility's self test
        /// and records any exception as a line.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder rtn = new StringBuilder();
            rtn.AppendLine("SFTPssh import self test started.");
            if (String.IsNullOrWhiteSpace(host))
            {
                rtn.AppendLine("Address is invalid.");
            }
            else
            {
                try
                {
                    if (!Initialized)
                    {
                        Initialize();
                    }
                    rtn.AppendLine(sftp.SelfTest(path, "./", true, true, false, true, true));
                }
                catch (Exception sftpError)
                {
                    rtn.AppendLine("SFTP export failed, error: " + sftpError.Message);
                }
            }
            rtn.AppendLine("SFTPssh import self test completed.");

            return Regex.Replace(rtn.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }

        /// <summary>
        /// Lazy variant of ImportFiles. Listing errors are not caught and reach the caller at its
        /// first MoveNext.
        /// </summary>
        public IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression)
        {
            if (!Initialized)
            {
                Initialize();
            }
            // The file list is a snapshot taken once. Failed downloads are logged and skipped, so
            // enumeration continues with the next name.
            List<string> filelist = sftp.GetMatchingFilenames(path, searchExpression);
            foreach (string curfilename in filelist)
            {
                FileMoverImporterStream filedata = new FileMoverImporterStream();
                try
                {
                    filedata.fileName = curfilename;
                    filedata.data = ImportFile(curfilename);

                }
                catch (Exception ex)
                {
                    _log.Error("ImportFiles failed to add file " + curfilename, ex);
                    filedata = null;
                }
                if (filedata != null)
                {
                    yield return filedata;
                }
            }
        }
    }
}
