using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LordeVan.XStream.Library.Tools.FileMoverUtility;
using Newtonsoft.Json;

namespace LordeVan.XStream.Library.Tools
{
    /// <summary>
    /// Runs the stored procedure of its StoredProcedure setting, with the Parameters setting's JSON
    /// list ([{"parametername", "value", "type", "size"}], as SqlImporter reads it).
    /// </summary>
    public class StoredProcedureTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            if (!SettingExists("StoredProcedure")) return GetMissingSettingMsg("StoredProcedure");
            string parameters = GetSetting("Parameters");
            new CxtbllAccess().FetchSP(GetSetting("StoredProcedure"), string.IsNullOrWhiteSpace(parameters)
                ? new List<Parameter>() : JsonConvert.DeserializeObject<List<Parameter>>(parameters, new ParameterConverter()));
            return "";
        }
    }

    /// <summary>
    /// Runs the Command setting with its Arguments (in WorkingDirectory when given); a non-zero exit
    /// code fails the run with the command's error output.
    /// </summary>
    public class ShellCommandTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            if (!SettingExists("Command")) return GetMissingSettingMsg("Command");
            var info = new ProcessStartInfo(GetSetting("Command"), GetSetting("Arguments") ?? "")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = GetSetting("WorkingDirectory") ?? ""
            };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? "" : "Exit code " + process.ExitCode + ": " + error.Trim();
            }
        }
    }

    /// <summary>
    /// Moves files: each source entry (filemover_&lt;entry&gt;_direction import) reads the files
    /// matching its pattern key (all when none) and each is sent to every destination entry.
    /// </summary>
    public class FileMoverTool : Tool, IBatchContact
    {
        private FileMover fileMover;
        private readonly List<KeyValuePair<iFileMoverImporter, string>> sources = new List<KeyValuePair<iFileMoverImporter, string>>();

        public void UpdateSettings()
        {
            fileMover = new FileMover(Configuration);
            foreach (Dictionary<string, string> entry in FileMover.GetEntries(Configuration).Values.Where(FileMover.IsSource))
            {
                iFileMoverImporter importer = FileMover.CreateImporter(entry["type"]);
                importer.UpdateSettings(entry);
                sources.Add(new KeyValuePair<iFileMoverImporter, string>(importer, entry.ContainsKey("pattern") ? entry["pattern"] : "*"));
            }
        }

        public string ExportAll()
        {
            foreach (KeyValuePair<iFileMoverImporter, string> source in sources)
            {
                foreach (FileMoverImporterStream file in source.Key.ImportFiles(source.Value))
                {
                    using (var data = new MemoryStream())
                    {
                        file.data?.CopyTo(data);
                        fileMover.ExportFile(Path.GetFileName(file.fileName), data);
                    }
                }
            }
            return "";
        }
    }

    /// <summary>
    /// Posts the Data setting, or the rows of the StoredProcedure setting as JSON, to the URL
    /// setting (ContentType, SoapAction, Username and Password as given).
    /// </summary>
    public class PostingTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            if (!SettingExists("URL")) return GetMissingSettingMsg("URL");
            string data = SettingExists("StoredProcedure")
                ? JsonConvert.SerializeObject(new CxtbllAccess().FetchSP(GetSetting("StoredProcedure")).Tables[0])
                : GetSetting("Data") ?? "";
            try
            {
                LordeVan.Utilities.General.HttpUtility.SendHttp(data, GetSetting("URL"), GetSetting("ContentType") ?? "application/json", GetSetting("SoapAction"), GetSetting("Username"), GetSetting("Password"));
                return "";
            }
            catch (LordeVan.Utilities.General.Exceptions.HttpResponseException ex)
            {
                return ex.Message + ": " + ex.Response;
            }
        }
    }

    /// <summary>
    /// Runs the post-processing procedure of its StoredProcedure setting (with @QueueID) for each
    /// completed queue entry of its ConfigType setting not yet post-processed, then marks the entry.
    /// </summary>
    public class QueuePostProcessorTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            if (!SettingExists("StoredProcedure")) return GetMissingSettingMsg("StoredProcedure");
            var db = new CxtbllAccess();
            DataTable entries = db.FetchSP("spXS_GetCompletedQueueEntries", new List<Parameter> { new Parameter("@ConfigType", SqlDbType.VarChar, GetSetting("ConfigType"), 15) }).Tables[0];
            foreach (DataRow entry in entries.Rows)
            {
                var queueId = new List<Parameter> { new Parameter("@QueueID", SqlDbType.Int, (int)entry["QueueID"]) };
                db.FetchSP(GetSetting("StoredProcedure"), queueId);
                db.FetchSP("spXS_MarkQueueEntryPostProcessed", queueId);
            }
            return "";
        }
    }
}
