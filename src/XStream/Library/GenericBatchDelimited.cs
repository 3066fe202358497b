/*
 * Exports a customer's daily batch. The configured data stored procedure runs with today's date,
 * the customer ID and the signature flag. Each non-empty result table is written as delimited text
 * in memory and handed to a FileMover, and signatures from a second stored procedure are converted
 * from SVG to BMP and zipped. UpdateSettings must run first: it reads the configuration, adds
 * filemover_ destination entries for FTP, the file system or both, and creates the FileMover that
 * ExportAll sends every file through. ExportAll and AppendSPParam log their errors instead of
 * throwing them, and ExportAll returns null.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvConfiguration = CsvHelper.Configuration.Configuration;
using LordeVan.Utilities.General;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library.Tools.FileMoverUtility;
using Ionic.Zip;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Keeps its settings in its own ConfigurationSettings instance, which both the public
    /// Configuration property and the explicit IBatchContact.Configuration return.
    /// </summary>
    public class GenericBatchDelimited : HostContact, IBatchContact
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(GenericBatchDelimited));
        /// <summary>
        /// Held as the string "1" or "0"; UpdateSettings normalises the RequireSignatures setting
        /// to one of the two, and ExportAll turns it into a bit parameter.
        /// </summary>
        private string RequireSigs;
        private string strCustID;
        private string strDelimiter;
        /// <summary>
        /// Held as "1" or "0" like RequireSigs, and ends up as CsvHelper's QuoteAllFields option.
        /// </summary>
        private string QuoteAllFields;
        private string strDataStoredProcedure;
        private string strSignatureStoredProcedure;
        /// <summary>
        /// Passed to DateTime.ToString as a custom format, so letters that are format specifiers
        /// are replaced by date parts unless quoted in the setting; the placeholder xxxx may also
        /// appear and is replaced per table.
        /// </summary>
        private string strDataFilenameFormat;
        /// <summary>
        /// Number of random capital letters added to the file name; zero or less adds none, and a
        /// setting that does not parse becomes 8.
        /// </summary>
        private int intRandomStringLength;
        /// <summary>
        /// Column whose value in the first row of each table replaces xxxx in the file name; an
        /// empty value turns this off.
        /// </summary>
        private string strOutputFileNameDataField;

        /// <summary>
        /// Created only in UpdateSettings, so it is null until that has run.
        /// </summary>
        private FileMover _fileMover;
        private ConfigurationSettings csConfiguration = new ConfigurationSettings();

        public ConfigurationSettings Configuration
        {
            get { return csConfiguration; }
        }

        public static notLog4Net Log 
        {
            get { return _log; }
        }

        #region Constructors
        /// <summary>
        /// Settings are applied later through UpdateSettings, which must run before ExportAll
        /// because it creates _fileMover.
        /// </summary>
        public GenericBatchDelimited()
        {
        }
        
        public GenericBatchDelimited(string strFtpServer, string strLogin, string strPassword)
        {
            Initialize();
        }

        private void Initialize()
        {
        }
        #endregion

        /// <summary>
        /// Returns the parameters to pass to sp_name, one per dictionary entry, each typed from
        /// what the database reports for that parameter name. A blank procedure name or a null
        /// dictionary is logged and yields an empty list; the method never throws, so callers get
        /// only the entries that succeeded.
        /// </summary>
        private List<Parameter> AppendSPParam(string sp_name, Dictionary<string, string> sp_params)
        {
            List<Parameter> list_sp_params = new List<Parameter>();
            try
            {
                if (string.IsNullOrEmpty(sp_name))
                {
                    throw new Exception("AppendSPParam:The Stored Procedure Name is blank." + sp_name);
                }
                else if (sp_params == null)
                {
                    throw new Exception("AppendSPParam:There are no Params specified.");
                }
                else
                {
                    var bllA = new CxtbllAccess();
                    foreach (var item in sp_params)
                    {
                        try
                        {
                            // A blank key or value aborts only this entry: the exception is caught
                            // below and logged, and the loop moves on to the next key.
                            if (string.IsNullOrEmpty(item.Key))
                            {
                                throw new Exception("AppendSPParam:The Stored Procedure Parameter Name is blank.");
                            }
                            else if (string.IsNullOrEmpty(item.Value))
                            {
                                throw new Exception("AppendSPParam:The Stored Procedure Parameter Value is blank.");
                            }

                            List<Parameter> parameters = new List<Parameter>()
                                {
                                    new Parameter("@SPName", SqlDbType.VarChar, sp_name, 50),
                                    new Parameter("@SPParam", SqlDbType.VarChar, item.Key, 50)
                                };

                            // spCheckSPParamExist returns metadata rows for the parameter; no row
                            // drops the key, and several rows add several parameters.
                            using (DataTable dt = bllA.FetchSP("spCheckSPParamExist", parameters).Tables[0])
                            {
                                foreach (DataRow row in dt.Rows)
                                {
                                    SqlDbType dataType;
                                    // Matched case-insensitively against SqlDbType names, so
                                    // varchar maps to VarChar; a name that does not parse leaves
                                    // dataType at the enum's zero value, BigInt.
                                    Enum.TryParse(row["DATA_TYPE"].ToString().Trim(), true, out dataType);

                                    if (dataType == SqlDbType.VarChar)
                                    {
                                        // Only VarChar gets an explicit size, taken from
                                        // CHARACTER_MAXIMUM_LENGTH; other types use the
                                        // constructor without a size.
                                        Parameter list_param = new Parameter(item.Key, dataType, item.Value, int.Parse(row["CHARACTER_MAXIMUM_LENGTH"].ToString()));
                                        list_sp_params.Add(list_param);
                                    }
                                    else
                                    {
                                        Parameter list_param = new Parameter(item.Key, dataType, item.Value);
                                        list_sp_params.Add(list_param);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("AppendSPParam:" + ex.Message, ex);
                        }
                    }

                    bllA = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("AppendSPParam:" + ex.Message, ex);
            }
            return list_sp_params;
        }

        /// <summary>
        /// NONE is 0, FTP is 1 and FILESYSTEM is 2, so each destination is its own bit and a value
        /// holding both bits enables both blocks below.
        /// </summary>
        [Flags]
        private enum DESTINATIONTYPE { NONE, FTP, FILESYSTEM };

        public override void UpdateSettings()
        {
            // A missing setting defaults to FTP, and the text is upper-cased before parsing.
            DESTINATIONTYPE destinationType = EnumUtility.Parse<DESTINATIONTYPE>(
                this.Configuration.GetSetting("DestinationType", DESTINATIONTYPE.FTP.ToString()).ToUpper());

            if ((destinationType & DESTINATIONTYPE.FTP) == DESTINATIONTYPE.FTP)
            {
                // These filemover_gbdftp_ entries describe one FTP destination in the same
                // settings object that FileMover receives at the end; missing values become empty
                // strings, and UsePassive defaults to true.
                this.Configuration.Settings.Add("filemover_gbdftp_type", "ftp");
                this.Configuration.Settings.Add("filemover_gbdftp_address", this.Configuration.GetSetting("FtpAddress") ?? "");
                this.Configuration.Settings.Add("filemover_gbdftp_username", this.Configuration.GetSetting("Login") ?? "");
                this.Configuration.Settings.Add("filemover_gbdftp_password", this.Configuration.GetSetting("Password") ?? "");
                this.Configuration.Settings.Add("filemover_gbdftp_remoteaddress", this.Configuration.GetSetting("RemotePath") ?? "");
                this.Configuration.Settings.Add("filemover_gbdftp_usepassive", this.Configuration.GetSetting("UsePassive", "true"));
            }

            if ((destinationType & DESTINATIONTYPE.FILESYSTEM) == DESTINATIONTYPE.FILESYSTEM)
            {
                // Describes the file system destination the same way, with the folder taken from
                // FileSystemPath or left empty.
                this.Configuration.Settings.Add("filemover_gbdfilesystem_type", "filesystem");
                this.Configuration.Settings.Add("filemover_gbdfilesystem_filepath", this.Configuration.GetSetting("FileSystemPath", ""));
            }

            strCustID = Configuration.GetSetting("CustID") ?? "";
            strDataStoredProcedure = Configuration.GetSetting("DataStoredProcedure");
            strSignatureStoredProcedure = Configuration.GetSetting("SignatureStoredProcedure");
            // A missing or empty Delimiter falls back to a comma.
            strDelimiter = Configuration.GetSetting("Delimiter") ?? "";
            if (string.IsNullOrEmpty(strDelimiter))
            {
                strDelimiter = ",";
            }
            // Whatever ParseStringToBool makes of the setting is stored as "1" or "0"; a missing
            // setting counts as "1".
            RequireSigs = GeneralUtility.ParseStringToBool(Configuration.GetSetting("RequireSignatures", "1")) ? "1" : "0";
            strDataFilenameFormat = Configuration.GetSetting("DataFilenameFormat");

            int intAdjust;
            // A missing setting also fails the parse and gets 8, while an explicit 0 parses and
            // turns the random part off.
            if (int.TryParse(Configuration.GetSetting("RandomStringLength"), out intAdjust))
            {
                intRandomStringLength = intAdjust;
            }
            else
            {
                Log.Warn("Length of random string could not be parsed as an integer, using default value of 8.");
                intRandomStringLength = 8;
            }
            strOutputFileNameDataField = Configuration.GetSetting("OutputFileNameDataField") ?? "";
            QuoteAllFields = GeneralUtility.ParseStringToBool(Configuration.GetSetting("QuoteAllFields", "1")) ? "1" : "0";
            // Built last, after the filemover_ entries have been added to the configuration it is
            // given.
            _fileMover = new FileMover(this.Configuration);
        }

        /// <summary>
        /// Returns null in every case. Failures while writing a table reach the outer catch, are
        /// logged, and stop the remaining tables.
        /// </summary>
        public string ExportAll()
        {
            try
            {
                CxtbllAccess bllA = new CxtbllAccess();

                string strRandom = null;

                //Check for Random String Length.
                if (intRandomStringLength > 0)
                {
                    Random objRandom = new Random();
                    char[] arrChars = new char[intRandomStringLength];

                    for (int x = 0; x < intRandomStringLength; x++)
                    {
                        // NextDouble lies in [0, 1), so the code is 65 to 90, a capital A to Z;
                        // for example 0.5 gives 13 + 65 = 78, which is N.
                        char cLetter = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * objRandom.NextDouble() + 65)));
                        arrChars[x] = cLetter;
                    }

                    strRandom = new string(arrChars);
                }

                string strFileName = DateTime.Now.ToString(strDataFilenameFormat);

                if (intRandomStringLength > 0)
                {
                    if (strFileName.Contains("."))
                    {
                        // The random letters go before the last dot, so a formatted name
                        // EXPORT.csv with ABCDEFGH becomes EXPORTABCDEFGH.csv; a name without a
                        // dot gets them at the end.
                        strFileName = strFileName.Insert(strFileName.LastIndexOf('.'), strRandom);
                    }
                    else
                    {
                        strFileName += strRandom;
                    }
                }
                // Fixed for the whole run, for example SIGSEXPORTABCDEFGH.csv.zip, and reused by
                // the signature pass of every table.
                string strSigsFileName = "SIGS" + strFileName + ".zip";

                bool bRequireSigs = false;   //Zero by default

                // RequireSigs is already "1" or "0" after UpdateSettings, so for "0" the TryParse
                // branch fails and leaves false.
                if (RequireSigs.Equals("1"))
                {
                    bRequireSigs = true;
                }
                else
                {
                    bool.TryParse(RequireSigs, out bRequireSigs);
                }

                bool bQuoteAll = false;   //Zero by default

                if (QuoteAllFields.Equals("1"))
                {
                    bQuoteAll = true;
                }
                else
                {
                    bool.TryParse(RequireSigs, out bQuoteAll);
                }

                // The procedure gets today's date at midnight as PostDate, the customer ID and the
                // signature requirement as a bit.
                List<Parameter> parameters = new List<Parameter>()
                {
                    new Parameter("PostDate", SqlDbType.DateTime, DateTime.Today),
                    new Parameter("CustID", SqlDbType.VarChar, strCustID),
                    new Parameter("RequireSigs", SqlDbType.Bit, bRequireSigs)
                };

                // Every non-empty result table is written as its own file, named from the template,
                // and triggers its own signature pass.
                using (DataSet ds = bllA.FetchSP(strDataStoredProcedure, parameters))
                {
                    // A table whose name another table already took gets its index added.
                    var usedFileNames = new HashSet<string>();
                    foreach (DataTable dt in ds.Tables)
                    {
                        // A table without rows produces no file and also skips the signature pass.
                        if (dt.Rows.Count > 0)
                        {
                            using (MemoryStream mem = new MemoryStream())
                            using (StreamWriter writer = new StreamWriter(mem))
                            {
                                var config = new CsvConfiguration
                                {
                                    Delimiter = strDelimiter,
                                    QuoteAllFields = bQuoteAll
                                };

                                bool bFileNameSet = false;
                                // Starts again from the shared name for each table, so one table's
                                // xxxx replacement does not carry over to the next.
                                string strTableFileName = strFileName;
                                using (var csvWriter = new CsvWriter(writer, config))
                                {
                                    foreach (DataRow dr in dt.Rows)
                                    {
                                        //Take the filename part from the configured data field of the first row
                                        if (!string.IsNullOrWhiteSpace(strOutputFileNameDataField) && !bFileNameSet)
                                        {
                                            // Reading the configured column throws if a table
                                            // lacks it; that exception reaches the outer catch and
                                            // ends the run.
                                            string strFileNamePart = dr[strOutputFileNameDataField].ToString();
                                            // With a name ORDERS_xxxx.csv and a first-row value
                                            // 42, the table is sent as ORDERS_42.csv; a name
                                            // without xxxx stays unchanged.
                                            strTableFileName = strFileName.Replace("xxxx", strFileNamePart);
                                            bFileNameSet = true;
                                        }

                                        // A one-column table is written with quoting switched off
                                        // and with blank values left out, while wider tables write
                                        // every column of every row.
                                        if (dt.Columns.Count == 1)
                                        {
                                            if (!string.IsNullOrWhiteSpace(dr[0].ToString()))
                                            {
                                                csvWriter.WriteField(dr[0].ToString(), false);
                                                csvWriter.NextRecord();
                                            }
                                        }
                                        else
                                        {
                                            foreach (DataColumn dc in dt.Columns)
                                            {
                                                csvWriter.WriteField(dr[dc]);
                                            }
                                            csvWriter.NextRecord();
                                        }
                                    }
                                    // Pushes the StreamWriter's buffer into mem before its length
                                    // is checked and it is exported; the CsvWriter is disposed
                                    // only after the export.
                                    writer.Flush();

                                    // A one-column table whose values are all blank leaves mem
                                    // empty, and then no file is sent.
                                    if (mem.Length > 0)
                                    {
                                        if (!usedFileNames.Add(strTableFileName))
                                        {
                                            // A repeated name gets an underscore and the table's
                                            // index before the last dot, so a second ORDERS.csv
                                            // from the table at index 1 is sent as ORDERS_1.csv.
                                            strTableFileName = strTableFileName.Insert(strTableFileName.Contains(".") ? strTableFileName.LastIndexOf('.') : strTableFileName.Length, "_" + ds.Tables.IndexOf(dt));
                                        }
                                        _fileMover.ExportFile(strTableFileName, mem);
                                    }
                                }
                            }

                            var memStreams = new List<IDisposable>();
                            ImageHandler i = new ImageHandler();
                            try
                            {
                                // With no signature procedure configured, nothing is zipped or
                                // sent for signatures.
                                if (!(string.IsNullOrWhiteSpace(strSignatureStoredProcedure)))
                                {
                                    //Export via SP
                                    List<Parameter> spParameters = AppendSPParam(strSignatureStoredProcedure, new Dictionary<string, string> { { "@CustID", strCustID } });

                                    using (var dsSigs = bllA.FetchSP(strSignatureStoredProcedure, spParameters))
                                    {
                                        using (ZipFile zip = new ZipFile())
                                        {
                                            foreach (DataTable dtSigs in dsSigs.Tables)
                                            {
                                                foreach (DataRow dr in dtSigs.Rows)
                                                {
                                                    // Declared outside the try so the log line below can
                                                    // name the row that failed.
                                                    string strPKID = string.Empty;
                                                    try
                                                    {
                                                        strPKID = dr["PKID"].ToString();
                                                        string strSVG = dr["Signature"].ToString();

                                                        if (!string.IsNullOrWhiteSpace(strSVG))
                                                        {
                                                            Log.Debug("Converting SVG to BMP.");
                                                            // A null result skips the signature without an
                                                            // error.
                                                            byte[] bytes = i.SVGtoBMP(strSVG);
                                                            if (bytes != null)
                                                            {
                                                                MemoryStream bitmap = new MemoryStream(bytes);
                                                                // A PKID of 123.00 gives the entry name 123.bmp.
                                                                string strFilename = strPKID.Replace(".00", "") + ".bmp";
                                                                Log.Info("Filename: " + strFilename);
                                                                zip.AddEntry(strFilename, bitmap);
                                                                // DotNetZip reads entry streams when the archive is
                                                                // saved, so the bitmaps stay open until after
                                                                // zip.Save and are disposed in the finally block.
                                                                memStreams.Add(bitmap);
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log.Error("Failed to add signature, PKID: " + strPKID, ex);
                                                    }
                                                }
                                            }

                                            using (var memDest = new MemoryStream())
                                            {
                                                // Saved before the entry count is checked, but an
                                                // archive with no entries is not exported.
                                                zip.Save(memDest);
                                                if (zip.Entries.Count > 0)
                                                {
                                                    _fileMover.ExportFile(strSigsFileName, memDest);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Signature failures are logged here and do not stop the remaining
                                // tables.
                                Log.Error("Error on zip and ftp of signatures.", ex);
                            }
                            finally
                            {
                                Log.Debug("memStreams, count: " + memStreams.Count);
                                foreach (IDisposable stream in memStreams)
                                {
                                    ((MemoryStream)stream).Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("XImportError - Error processing GenericBatchDelimited.ExportAll.", ex);
            }

            return null;
        }

        #region IBatch explicit implementation

        /// <summary>
        /// Returns the same settings object as the public Configuration property.
        /// </summary>
        ConfigurationSettings IBatchContact.Configuration { get { return this.csConfiguration; } }

        #endregion
    }
}
