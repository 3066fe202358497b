/*
 * Carries out one export run for a batch row. spXS_SynoLinExport returns the export lines and an
 * AuditID, and spXS_SynoLinExport_Signature returns the signatures for that audit, each written as
 * a BMP file in the temp directory. The lines are sent as a POD text file and the BMPs as a SIGS
 * zip archive through the FtpUtility, both PGP-encrypted when UsePGP is set, and the temporary
 * files are deleted afterwards. UpdateSettings must run before Process, because it loads the FTP
 * address, credentials, path, customer ID and flags and pushes them into the FtpUtility. A failed
 * single signature conversion is logged and skipped; other errors are logged and rethrown.
 */
using CsvHelper;
using CsvHelper.Configuration;
using LordeVan.Utilities.General;
using Ionic.Zip;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.Text;

namespace LordeVan.XStream.Library
{
    public class SynoLin : HostContact, IBatch
    {
        /// <summary>
        /// Created in both constructors, so the FtpAddress property can use it directly.
        /// </summary>
        private FtpUtility ftp;
        string strRemotePath = "";
        string RequireSigs;
        bool UsePGP;
        string strFtpAddress;
        string strCustID;
        string strEncryptKeyFileName;
        private static readonly notLog4Net _log = new notLog4Net(typeof(SynoLin));

        /// <summary>
        /// Returns the base class's settings, which UpdateSettings reads.
        /// </summary>
        public ConfigurationSettings Configuration
        {
            get { return base.Configuration; }
        }

        public string RemotePath
        {
            get { return strRemotePath; }
            set { strRemotePath = value; }
        }

        public string FtpAddress
        {
            get { return ftp.FTPServerAddress; }
            set { ftp.FTPServerAddress = value; }
        }

        private static notLog4Net Log
        {
            get
            {
                return _log;
            }
        }

        public SynoLin()
        {
            ftp = new FtpUtility();
        }

        /// <summary>
        /// These credentials are later replaced by UpdateFtpSettings, which copies Username and
        /// Password from the base class.
        /// </summary>
        public SynoLin(string strFtpServer, string strLogin, string strPassword)
        {
            ftp = new FtpUtility(strFtpServer, strLogin, strPassword);
        }

        public void UpdateFtpSettings(string strFtpAddress, string strRemotePath)
        {
            ftp.FTPServerAddress = strFtpAddress;
            RemotePath = strRemotePath;
            ftp.Username = Username;
            // Username and Password must already be set on the base class; UpdateSettings assigns
            // them just before calling this.
            ftp.Password = Password;
        }

        public void Process(DataRow rowBatch)
        {
            try
            {
                CxtbllAccess bllA = new CxtbllAccess();
                StringBuilder sbToWrite = new StringBuilder();
                DateTime workDate = DateTime.Now;
                List<string> list_Filenames = new List<string>();

                // A trailing separator is guaranteed so that file names can be appended to the
                // path directly.
                string strTempPath = Path.GetTempPath();
                if (!strTempPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    strTempPath += Path.DirectorySeparatorChar;
                }

                Random objRandom = new Random();
                char[] arrChars = new char[8];

                // Eight letters from A to Z; NextDouble in [0, 1) maps to codes 65 to 90.
                for (int x = 0; x < 8; x++)
                {
                    char cLetter = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * objRandom.NextDouble() + 65)));
                    arrChars[x] = cLetter;
                }

                string strRandomWord = new string(arrChars);

                // The data file and the signature archive share the date and the random word, so
                // the two files of one run pair up.
                string strFileName = "POD" + workDate.ToString("MM-dd-yy") + "-" + strRandomWord + ".txt";
                string strSigsFileName = "SIGS" + workDate.ToString("MM-dd-yy") + "-" + strRandomWord + ".zip";

                // PostDate is passed as yyyy-MM-dd text, single quotes are stripped from the
                // customer ID, RequireSigs is sent as "1" or "0", and ScheduleID is always 1.
                List<Parameter> parameters = new List<Parameter>()
                {
                    new Parameter("@PostDate", SqlDbType.DateTime, DateTime.Today.ToString("yyyy-MM-dd")),
                    new Parameter("@CustId", SqlDbType.VarChar, strCustID.Replace("'",""), -1),
                    new Parameter("@RequireSigs", SqlDbType.VarChar, RequireSigs),
                    new Parameter("@ScheduleID", SqlDbType.Int, 1)
                };

                //Generate the tab-delim text file & get the AuditID
                using (DataSet ds = bllA.FetchSP("spXS_SynoLinExport", parameters))
                {
                    int auditID = -1;
                    using (DataTable dtAud = ds.Tables[1])
                    {
                        // The second result table must hold at least one row with an integer
                        // AuditID; otherwise the cast or the row lookup throws and the run fails
                        // through the outer catch.
                        auditID = (int)dtAud.Rows[0]["AuditID"];
                    }

                    //Create the virtual file from the returned data
                    using (DataTable dt = ds.Tables[0])
                    {
                        if (dt != null)
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                // Each row's Export column becomes one line of the data file.
                                sbToWrite.AppendLine(dr["Export"].ToString());
                            }
                        }
                    }

                    //Get the signatures by AuditID, convert to BMP & add to collection list for zipping
                    List<Parameter> parametersSigs = new List<Parameter>()
                    {
                        new Parameter("@AuditID", SqlDbType.Int, auditID)
                    };
                    using (DataTable dt = bllA.FetchSP("spXS_SynoLinExport_Signature", parametersSigs).Tables[0])
                    {
                        _log.Info(string.Format("Getting {0} signatures.", dt.Rows.Count));
                        var svg = new ImageHandler(); 
                        foreach (DataRow dr in dt.Rows)
                        {
                            try
                            {
                                string strSVG = dr["Signature"].ToString();
                                if (!string.IsNullOrEmpty(strSVG))
                                {
                                    _log.Info("Converting SVG to BMP.");

                                    // The BMP bytes are loaded into a Bitmap and saved as a temp
                                    // file named after the PKID, with .00 removed, so 123.00
                                    // becomes 123.bmp.
                                    using (Stream stream = new MemoryStream(svg.SVGtoBMP(strSVG)))
                                    using (Bitmap bitmap = new Bitmap(stream))
                                    {
                                        string filename = strTempPath + dr["PKID"].ToString().Replace(".00", "") + ".bmp";
                                        _log.Info(string.Format("Filename: {0}", filename));
                                        list_Filenames.Add(filename);
                                        bitmap.Save(filename);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error converting signature to bitmap, signature pkid = "
                                    + dr["PKID"].ToString() + ".", ex);
                            }
                        }
                    }
                    // Trimmed only to test whether there is data; the untrimmed text is what gets
                    // sent.
                    string strData = sbToWrite.ToString().Trim();
                    // A failure to send the signatures fails the run once the data file is sent.
                    Exception sigsError = null;

                    //PGP encryption
                    if (UsePGP)
                    {
                        // With PGP on, a missing key file name fails the run before anything is
                        // uploaded.
                        if (string.IsNullOrEmpty(strEncryptKeyFileName))
                        {
                            throw new Exception("KeyFileName setting not set");
                        }

                        EncryptDecryptUtiity xEncryptor = new EncryptDecryptUtiity();
                        xEncryptor.EncryptKeyFileName = strEncryptKeyFileName;
                        string _strSigsFileName = strSigsFileName + ".pgp";
                        //Zip the signature files
                        try
                        {
                            if (list_Filenames.Count > 0)
                            {
                                // add this map to the zip
                                using (ZipFile zip = new ZipFile())
                                {
                                    zip.ZipError += Zip_ZipError;

                                    zip.AddFiles(list_Filenames, "");
                                    zip.Save(strTempPath + strSigsFileName);
                                }
                                // The plain zip is encrypted into a second temp file with .pgp
                                // added, and only the encrypted file is uploaded.
                                xEncryptor.EncryptFile(strTempPath + strSigsFileName, strTempPath + _strSigsFileName);
                                ftp.UploadFile(strTempPath + _strSigsFileName, RemotePath);
                            }
                        }
                        catch (Exception llex)
                        {
                            //First chance theory here..  Just log and move along.
                            _log.Error("Error in ExportAll method.", llex);
                            sigsError = llex;
                        }


                        //PGP everything
                        if (!string.IsNullOrEmpty(strData))
                        {
                            // Sent under the data file name with .pgp added.
                            string strEncrypted = xEncryptor.EncryptString(sbToWrite.ToString(), strEncryptKeyFileName);
                            ftp.UploadString(strEncrypted, strFileName + ".pgp", RemotePath);
                        }
                        // Removes the encrypted archive; File.Delete does nothing when the file
                        // was never created because there were no signatures.
                        File.Delete(strTempPath + _strSigsFileName);

                    }
                    else
                    {
                        //Zip the signature files
                        try
                        {
                            if (list_Filenames.Count > 0)
                            {
                                _log.Info(string.Format("Zipping signatures to {0}.", strTempPath + strSigsFileName));
                                using (ZipFile zip = new ZipFile())
                                {
                                    zip.ZipError += Zip_ZipError;

                                    zip.AddFiles(list_Filenames, "");
                                    zip.Save(strTempPath + strSigsFileName);
                                }
                                _log.Info("Transferring zip file to FTP site.");
                                ftp.UploadFile(strTempPath + strSigsFileName, RemotePath);
                            }
                        }
                        catch (Exception llex)
                        {
                            //First chance theory here..  Just log and move along.
                            _log.Error("Error in ExportAll method.", llex);
                            sigsError = llex;
                        }

                        //Send the data file
                        if (!string.IsNullOrEmpty(strData))
                        {
                            _log.Info("Transferring data file to FTP site.");
                            ftp.UploadString(sbToWrite.ToString(), strFileName, RemotePath);
                        }
                    }

                    //delete files
                    File.Delete(strTempPath + strSigsFileName);

                    foreach (string file in list_Filenames)
                    {
                        File.Delete(file);
                    }

                    // Raised only after the data file has been sent and the temp files removed, so
                    // the data still goes out when the archive fails.
                    if (sigsError != null)
                    {
                        throw new Exception("The signature archive was not sent.", sigsError);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with the batch row's ConfigType and rethrows, so the caller sees every
                // failure that reaches here.
                Log.Error("Error processing SynoLin export, ConfigType= " + rowBatch["ConfigType"].ToString(), ex);
                throw;
            }
        }

        /// <summary>
        /// Logs the file that could not be added and sets the entry to Skip, so saving continues
        /// with the remaining files.
        /// </summary>
        private void Zip_ZipError(object sender, ZipErrorEventArgs e)
        {
            Log.Error(string.Format("Failed to add {0} to zip archive {1}.", e.FileName, e.ArchiveName), e.Exception);
            e.CurrentEntry.ZipErrorAction = ZipErrorAction.Skip;
        }

        public override void UpdateSettings()
        {
            strFtpAddress = Configuration.GetSetting("FtpAddress") ?? "";
            strRemotePath = Configuration.GetSetting("RemotePath") ?? "";
            strCustID = Configuration.GetSetting("CustID") ?? "";
            Password = Configuration.GetSetting("Password") ?? "";
            Username = Configuration.GetSetting("Login") ?? "";
            strEncryptKeyFileName = Configuration.GetSetting("KeyFileName");
            if (!string.IsNullOrEmpty(strEncryptKeyFileName))
            {
                // The key file name is prefixed with a directory separator when set.
                strEncryptKeyFileName = Path.DirectorySeparatorChar + strEncryptKeyFileName;
            }
            // Normalised to "1" or "0"; a missing RequireSigs setting counts as "1".
            RequireSigs = GeneralUtility.ParseStringToBool(Configuration.GetSetting("RequireSigs", "1")) ? "1" : "0";
            // PGP is off unless UsePGP parses as true.
            UsePGP = GeneralUtility.ParseStringToBool(Configuration.GetSetting("UsePGP") ?? "no");
            // Called last, once Username and Password have been assigned above.
            UpdateFtpSettings(strFtpAddress, strRemotePath);
        }
    }
}
