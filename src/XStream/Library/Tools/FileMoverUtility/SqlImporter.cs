/*
 * Runs a configured stored procedure and turns each returned table that has both rows and columns
 * into one in-memory file. Each file is serialized as CSV, XML or JSON and named from a DateTime
 * format pattern. UpdateSettings must run before ImportFiles or SelfTest, because it fills every
 * private field they read; until then _parameters is null and its Length check throws. Procedure
 * parameters come from a JSON array that ParameterConverter turns into Parameter objects. SelfTest
 * repeats the query and reports problems as text instead of producing files, while the single-file
 * and yielding import methods throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using CsvHelper;
using CsvHelper.Configuration;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    class SqlImporter : iFileMoverImporter
    {
        /// <summary>
        /// Setting names looked up in UpdateSettings; the lookup ignores case, so "storedprocedure"
        /// also matches.
        /// </summary>
        private const string KEY_STOREDPROCEDURE = "StoredProcedure";
        private const string KEY_PARAMETERS = "Parameters";
        private const string KEY_TABLENAMECOLUMN = "TableNameColumn";
        private const string KEY_INCLUDETABLENAMEINOUTPUT = "IncludeTableNameInOutput";
        private const string KEY_EXPORTTYPE = "ExportType";
        private const string KEY_FILENAMEPATTERN = "FileNamePattern";
        private const string KEY_FILEEXTENSION = "FileExtension";
        private const string KEY_CSVINCLUDEHEADER = "CSVIncludeHeader";
        private const string KEY_CSVTRIMHEADERS = "CSVTrimHeaders";
        private const string KEY_CSVTRIMFIELDS = "CSVTrimFields";
        private const string KEY_CSVDELIMITER = "CSVDelimiter";

        /// <summary>
        /// Fallbacks for absent keys: an empty stored procedure makes UpdateSettings throw, and an
        /// empty parameter string calls the procedure with no arguments.
        /// </summary>
        private const string DEF_STOREDPROCEDURE = "";
        private const string DEF_PARAMETERS = "";
        private const string DEF_TABLENAMECOLUMN = "TableName";
        private const string DEF_INCLUDETABLENAMEINOUTPUT = "true";
        private const string DEF_EXPORTTYPE = "CSV";
        private const string DEF_FILENAMEPATTERN = "yyyyMMdd_HHmmssffff";
        private const string DEF_FILEEXTENSION = "CSV";
        private const string DEF_CSVINCLUDEHEADER = "false";
        private const string DEF_CSVTRIMHEADERS = "false";
        private const string DEF_CSVTRIMFIELDS = "false";
        private const string DEF_CSVDELIMITER = ",";

        private static readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parsed settings, all assigned by UpdateSettings and read by ImportFiles, SelfTest and
        /// tableToCSV; SelfTest may overwrite _exportType.
        /// </summary>
        private string _storedProcedure;
        private string _parameters;
        private string _tableNameColumn;
        private bool _includeTableNameInOutput;
        private string _exportType;
        private string _fileNamePattern;
        private string _fileExtension;
        private bool _csvIncludeHeader;
        private bool _csvTrimHeaders;
        private bool _csvTrimFields;
        private string _csvDelimiter;

        public Stream ImportFile(string filename)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the query specified in SqlStoredProcedure, iterating through each returned resultset and creaing a file from each
        /// </summary>
        /// <param name="searchExpression"></param>
        /// <returns></returns>
        public List<FileMoverImporterStream> ImportFiles(string searchExpression)
        {
            var files = new List<FileMoverImporterStream>();

            DataSet result = null;
            var access = new CxtbllAccess();
            // The JSON array is parsed before the query, and a malformed entry throws out of
            // ImportFiles, since this part is outside any try.
            if (_parameters.Length > 0)
            {
                var parameterList = JsonConvert.DeserializeObject<List<Parameter>>(_parameters,
    new ParameterConverter());
                result = access.FetchSP(_storedProcedure, parameterList);
            }
            else
            {
                result = access.FetchSP(_storedProcedure);
            }
            
            // A null data set yields an empty list rather than an error.
            if (result != null)
            {
                foreach (DataTable output in result.Tables)
                {
                    // Reset for each table so that one table's name substitution does not carry
                    // into the next.
                    string fileNamePattern = _fileNamePattern;

                    // A single file will be created per data table
                    if (output.Columns.Count>0 && output.Rows.Count>0)
                    {
                        try
                        {
                            FileMoverImporterStream inStream = new FileMoverImporterStream();

                            if (!String.IsNullOrWhiteSpace(_tableNameColumn))
                            {
                                int tableNameColumnIndex = output.Columns.IndexOf(_tableNameColumn);
                                if (tableNameColumnIndex != -1)
                                {
                                    // The column name is used as a regex pattern, and the value
                                    // comes from the first row only. The result is passed to
                                    // DateTime.ToString below as a format string, so each character
                                    // of the substituted value is escaped to stay as it is.
                                    string tableName = Regex.Replace(output.Rows[0][tableNameColumnIndex]?.ToString() ?? "", ".", c => "\\" + c.Value);
                                    // Every match of the column name in the pattern is replaced.
                                    // Example: column "TableName", pattern "TableName_yyyyMMdd"
                                    // and first-row value "Orders" give \O\r\d\e\r\s_yyyyMMdd,
                                    // which formats as Orders_ plus eight date digits. The default
                                    // pattern has no such text, so the name appears only with a
                                    // custom pattern.
                                    fileNamePattern = Regex.Replace(fileNamePattern, _tableNameColumn, m => tableName);
                                    if (!_includeTableNameInOutput)
                                    {
                                        // The column is removed from this DataTable itself before
                                        // serialization, so it is missing from every export
                                        // format, but only when it was found.
                                        output.Columns.RemoveAt(tableNameColumnIndex);
                                    }
                                }
                            }

                            // With the default pattern this gives 8 date digits, "_", then 10 time
                            // digits including four fractional-second digits. A table whose name
                            // another table already took gets its index added.
                            string filename = !String.IsNullOrWhiteSpace(fileNamePattern) ? DateTime.Now.ToString(fileNamePattern) : string.Empty;
                            // Every dot is stripped, so ".csv" becomes "csv"; a blank extension
                            // falls back to the export type text as configured.
                            string fileExtension = !String.IsNullOrWhiteSpace(_fileExtension) ? _fileExtension.Replace(".", "") : _exportType;
                            inStream.fileName = $"{filename}.{fileExtension}";
                            if (files.Exists(f => f.fileName == inStream.fileName))
                            {
                                inStream.fileName = $"{filename}_{result.Tables.IndexOf(output)}.{fileExtension}";
                            }

                            //export to json, xml, or csv
                            switch (_exportType?.ToUpper())
                            {
                                case "JSON":
                                    // Newtonsoft writes a DataTable as an array of objects, one
                                    // per row, keyed by column name.
                                    inStream.data = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.None)));
                                    break;
                                case "XML":
                                    inStream.data = new MemoryStream(Encoding.UTF8.GetBytes(tableToXML(output)));
                                    break;
                                case "CSV":
                                    inStream.data = new MemoryStream(Encoding.UTF8.GetBytes(tableToCSV(output)));
                                    break;
                            }

                            files.Add(inStream);
                        }
                        catch (Exception ex)
                        {
                            // A failure affects only this table: it produces no file, and later
                            // tables are still processed.
                            _log.Error("ImportFiles failed.", ex);
                        }
                    }
                }
            }
            
            return files;
        }

        /// <summary>
        /// Provide a self-test for the setup of the import to validate that the import is configured properly.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("SQL import self test started.");

            // The invalid type is replaced in the field itself, not only for the test, so later
            // ImportFiles calls export CSV.
            if (string.IsNullOrWhiteSpace(_exportType) ||
                !(_exportType.Equals("CSV", StringComparison.OrdinalIgnoreCase) ||
                  _exportType.Equals("XML", StringComparison.OrdinalIgnoreCase) ||
                  _exportType.Equals("JSON", StringComparison.OrdinalIgnoreCase)))
            {
                builder.AppendLine($"ExportType: {_exportType} is invalid.  Set to CSV for test.");
                _exportType = "CSV";
            }

            if (string.IsNullOrWhiteSpace(_storedProcedure))
            {
                builder.AppendLine("StoredProcedure value is invalid.");
            }
            else
            {
                //test attempt to execute the stored procedure validating that a single table with some data was returned.
                try
                {
                    DataSet output = null;

                    var access = new CxtbllAccess();
                    if (_parameters.Length > 0)
                    {
                        // A parse failure here is reported and leaves output null, so the null
                        // branch below adds a second line, "data set is NULL".
                        try
                        {
                            var parameterList = JsonConvert.DeserializeObject<List<Parameter>>(_parameters, new ParameterConverter());
                            output = access.FetchSP(_storedProcedure, parameterList);
                        }
                        catch (Exception ex)
                        {
                            builder.AppendLine($"Failed to get parameters, error: {ex.Message}");
                        }
                    }
                    else
                    {
                        output = access.FetchSP(_storedProcedure);
                    }
                    
                    if (output != null)
                    {
                        // Exceptions thrown in this block are caught below and become one report
                        // line, which also ends the checks on the remaining tables.
                        if (output.Tables.Count == 0)
                        {
                            throw new System.ApplicationException($"Call to {_storedProcedure} failed to return any tables.");
                        }

                        //iterate over the tables validating each has enough data
                        foreach (DataTable table in output.Tables)
                        {
                            string tableName = table.TableName;
                            // Each table is checked separately: an empty table and a table lacking
                            // the configured name column each add one line, and a passing table
                            // adds nothing.
                            if (table.Rows.Count > 0)
                            {
                                if (!string.IsNullOrWhiteSpace(_tableNameColumn))
                                {
                                    var pos = table.Columns.IndexOf(_tableNameColumn);
                                    if (pos == -1)
                                    {
                                        builder.AppendLine($"Call to {_storedProcedure}, datatable: {tableName} failed to return data with a column named: {_tableNameColumn}.");
                                    }
                                }

                            }
                            else
                            {
                                builder.AppendLine($"Call to {_storedProcedure}, datatable: {tableName} did not return any data.");
                            }
                        }

                    }
                    else
                    {
                        throw new System.ApplicationException($"Call to {_storedProcedure} failed data set is NULL.");
                    }

                }
                catch (Exception ex)
                {
                    builder.AppendLine($"SQL export failed, error: {ex.Message}");
                }


            }

            builder.AppendLine($"SQL import self test completed.");

            // Removes whitespace-only lines from the report before returning it.
            return Regex.Replace(builder.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }

        /// <summary>
        /// Configure the connection sql server
        /// </summary>
        public void UpdateSettings(Dictionary<string, string> settings)
        {
            // The copy uses a case-insensitive comparer so lookups ignore key case; if the input
            // holds two keys that differ only in case, this constructor throws ArgumentException.
            Dictionary<string, string> configSettings = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);

            _storedProcedure = configSettings.ContainsKey(KEY_STOREDPROCEDURE) ? configSettings[KEY_STOREDPROCEDURE] : DEF_STOREDPROCEDURE;

            // This throws before any other field is assigned, so the remaining settings keep their
            // earlier values on this failure.
            if (string.IsNullOrWhiteSpace(_storedProcedure))
            {
                throw new Exception($"{KEY_STOREDPROCEDURE} setting missing");
            }

            _parameters = configSettings.ContainsKey(KEY_PARAMETERS) ? configSettings[KEY_PARAMETERS] : DEF_PARAMETERS;

            _tableNameColumn = configSettings.ContainsKey(KEY_TABLENAMECOLUMN) ? configSettings[KEY_TABLENAMECOLUMN] : DEF_TABLENAMECOLUMN;

            // TryParse sets the field to false for text it cannot read, such as "yes"; only "true"
            // in any case, optionally surrounded by whitespace, gives true.
            Boolean.TryParse(configSettings.ContainsKey(KEY_INCLUDETABLENAMEINOUTPUT) ? configSettings[KEY_INCLUDETABLENAMEINOUTPUT] : DEF_INCLUDETABLENAMEINOUTPUT, out _includeTableNameInOutput);
            
            _exportType = configSettings.ContainsKey(KEY_EXPORTTYPE) ? configSettings[KEY_EXPORTTYPE] : DEF_EXPORTTYPE;
            
            _fileNamePattern = configSettings.ContainsKey(KEY_FILENAMEPATTERN) ? configSettings[KEY_FILENAMEPATTERN] : DEF_FILENAMEPATTERN;
            
            // A blank pattern would make ImportFiles produce an empty base name, so the default is
            // put back here.
            if (string.IsNullOrWhiteSpace(_fileNamePattern))
            {
                _fileNamePattern = DEF_FILENAMEPATTERN;
            }
            
            // Left as given even when blank; ImportFiles then uses the export type as the
            // extension.
            _fileExtension = configSettings.ContainsKey(KEY_FILEEXTENSION) ? configSettings[KEY_FILEEXTENSION] : DEF_FILEEXTENSION;
            Boolean.TryParse(configSettings.ContainsKey(KEY_CSVINCLUDEHEADER) ? configSettings[KEY_CSVINCLUDEHEADER] : DEF_CSVINCLUDEHEADER, out _csvIncludeHeader);
            Boolean.TryParse(configSettings.ContainsKey(KEY_CSVTRIMHEADERS) ? configSettings[KEY_CSVTRIMHEADERS] : DEF_CSVTRIMHEADERS, out _csvTrimHeaders);
            Boolean.TryParse(configSettings.ContainsKey(KEY_CSVTRIMFIELDS) ? configSettings[KEY_CSVTRIMFIELDS] : DEF_CSVTRIMFIELDS, out _csvTrimFields);
            _csvDelimiter = configSettings.ContainsKey(KEY_CSVDELIMITER) ? configSettings[KEY_CSVDELIMITER] : DEF_CSVDELIMITER;
        }

        /// <summary>
        /// Convers a table to an xml string
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private static string tableToXML(DataTable dt)
        {
            string xml = string.Empty;
            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                // WriteXml called with only a writer emits the rows without an inline schema.
                dt.WriteXml(writer);
                xml = writer.ToString();
            }

            return xml;
        }
        /// <summary>
        /// Converts the specified DataTable to a CSV string
        /// </summary>
        private string tableToCSV(DataTable dt)
        {
            string csv = string.Empty;

            // One MemoryStream is shared: the StreamWriter fills it and the StreamReader reads it
            // back after the flush and rewind below.
            using (var mem = new MemoryStream())
            using (var reader = new StreamReader(mem))
            using (var writer = new StreamWriter(mem))
            using (var csvWriter = new CsvWriter(writer))
            {
                csvWriter.Configuration.Delimiter = _csvDelimiter;
                // Either trim flag selects the same TrimOptions.Trim setting; headers and fields
                // cannot be trimmed separately here.
                csvWriter.Configuration.TrimOptions = _csvTrimHeaders || _csvTrimFields ? TrimOptions.Trim : TrimOptions.None;
                csvWriter.Configuration.HasHeaderRecord = _csvIncludeHeader;

                // The header row is written by hand from the current column names, so a table-name
                // column removed earlier is not included.
                if (_csvIncludeHeader)
                {
                    foreach (DataColumn column in dt.Columns)
                    {
                        csvWriter.WriteField(column.ColumnName);
                    }

                    csvWriter.NextRecord();
                }

                foreach (DataRow row in dt.Rows)
                {
                    int i = 0;
                    for (i = 0; i < dt.Columns.Count; i++)
                    {
                        // Only Environment.NewLine sequences are removed from values ("\r\n" on
                        // Windows), so a lone line feed remains; DBNull values become empty
                        // fields.
                        csvWriter.WriteField(row[i].ToString().Replace(Environment.NewLine, ""));
                    }

                    csvWriter.NextRecord();
                }
                // Flushing pushes the buffered text into the stream, and setting Position to 0
                // lets the reader start at the beginning; without both the result would be cut
                // short or empty.
                writer.Flush();
                mem.Position = 0;
                csv = reader.ReadToEnd();
            }

            return csv;
        }
    }

    class ParameterConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Parameter);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);

            JToken jPToken = null;
            string parameterName = string.Empty;
            string parameterValue = string.Empty;

            try
            {
                // GetValue returns null for an absent property, so ToString throws and the catch
                // reports the property as missing.
                jPToken = jObject.GetValue("parametername", StringComparison.OrdinalIgnoreCase);
                parameterName = jPToken.ToString();
            }
            catch (Exception)
            {
                throw new System.ApplicationException("SQL parameter: parametername is missing or invalid.");
            }

            try
            {
                jPToken = jObject.GetValue("value", StringComparison.OrdinalIgnoreCase);
                // The value is kept as text whatever its JSON type, so 5 and "5" both give "5".
                parameterValue = jPToken.ToString();
            }
            catch (Exception)
            {
                throw new System.ApplicationException("SQL parameter: value is missing or invalid.");
            }

            SqlDbType type;
            try
            {
                jPToken = jObject.GetValue("type", StringComparison.OrdinalIgnoreCase);
                // Type must be the numeric SqlDbType value, such as 8 for Int. A name like "Int"
                // fails Int32.Parse and an undefined number fails IsDefined; both end in the
                // generic message below.
                if (!Enum.IsDefined(typeof(SqlDbType), Int32.Parse(jPToken.ToString())))
                {
                    throw new System.ApplicationException("Invalid type");
                }

                type = (SqlDbType)Enum.Parse(typeof(SqlDbType), jPToken.ToString());
            }
            catch (Exception)
            {
                throw new System.ApplicationException("SQL parameter: type is missing or invalid.");
            }

            int size;
            try
            {
                jPToken = jObject.GetValue("size", StringComparison.OrdinalIgnoreCase);
                // Size must be an integer; a missing or non-numeric size throws rather than taking
                // a default.
                size = Int32.Parse(jPToken.ToString());
            }
            catch (Exception)
            {
                throw new System.ApplicationException("SQL parameter: size is missing or invalid.");
            }

            return new Parameter(parameterName, type, parameterValue, size);
        }

        /// <summary>
        /// With CanWrite false the serializer does not use this converter for writing, so WriteJson
        /// is not reached that way.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
