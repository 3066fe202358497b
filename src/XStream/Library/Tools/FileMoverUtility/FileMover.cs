/*
 * Turns filemover_ settings into named entries and routes files to the destination entries.
 * GetEntries groups settings by the entry name between the prefix and the next underscore.
 * IsSource then splits the entries into sources, which FileMoverTool builds with CreateImporter,
 * and destinations, which the FileMover constructor builds with CreateExporter. Each built object
 * is configured with its entry's keys. ExportFile then hands one buffered file to every
 * destination in turn, rewinding the shared stream before each one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// A source of files for the FileMover.
    /// </summary>
    public interface iFileMoverImporter
    {
        /// <summary>
        /// Receives one entry's settings with the filemover_&lt;entry&gt;_ part stripped from the
        /// keys, and the keys are matched ignoring case.
        /// </summary>
        void UpdateSettings(Dictionary<string, string> settings);
        Stream ImportFile(string filename);
        List<FileMoverImporterStream> ImportFiles(string searchExpression);
        IEnumerable<FileMoverImporterStream> ImportFilesYield(string searchExpression);
        string SelfTest();
    }

    /// <summary>
    /// A destination of files for the FileMover.
    /// </summary>
    public abstract class iFileMoverExporter
    {
        public abstract void UpdateSettings(Dictionary<string, string> settings);
        /// <summary>
        /// Every destination of a FileMover is given the same MemoryStream, rewound to position 0
        /// just before its call.
        /// </summary>
        public abstract void ExportFile(string filename, MemoryStream data);
        public abstract string SelfTest();
    }

    /// <summary>
    /// Builds the destinations that the settings name, filemover_&lt;entry&gt;_type with the entry's
    /// other keys (filemover_&lt;entry&gt;_&lt;key&gt;), and sends each file to every one of them. An
    /// entry with direction "import" is a source (FileMoverTool reads it), not a destination.
    /// </summary>
    public class FileMover
    {
        /// <summary>
        /// Matched ignoring case, so FILEMOVER_x_type is read as well.
        /// </summary>
        private const string Prefix = "filemover_";
        private readonly List<iFileMoverExporter> exporters = new List<iFileMoverExporter>();

        /// <summary>
        /// Destinations are built in the entries' enumeration order. An unknown type throws
        /// ArgumentException here, so one bad destination entry fails the whole construction.
        /// </summary>
        public FileMover(ConfigurationSettings configuration)
        {
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in GetEntries(configuration))
            {
                // Sources are skipped here because FileMoverTool builds importers from the same
                // entries.
                if (IsSource(entry.Value)) continue;
                iFileMoverExporter exporter = CreateExporter(entry.Value["type"]);
                exporter.UpdateSettings(entry.Value);
                exporters.Add(exporter);
            }
        }

        /// <summary>
        /// The settings of each entry, its keys without the prefix; only entries with a type.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetEntries(ConfigurationSettings configuration)
        {
            var entries = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> setting in configuration.Settings)
            {
                if (!setting.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = setting.Key.Substring(Prefix.Length);
                int separator = rest.IndexOf('_');
                // For example, filemover_out_type gives rest "out_type" and separator 3, so entry
                // "out" gets key "type". For filemover_a_b_c, only the first underscore splits,
                // giving entry "a" and key "b_c". A rest with no underscore, or one starting with
                // one (separator 0), is dropped.
                if (separator <= 0) continue;
                string name = rest.Substring(0, separator);
                if (!entries.ContainsKey(name)) entries[name] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A later setting with the same entry and key, in any case, overwrites the earlier
                // value.
                entries[name][rest.Substring(separator + 1)] = setting.Value;
            }
            var typed = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Dictionary<string, string>> entry in entries)
            {
                // Entries without a type key are dropped, so callers can index entry["type"]
                // without a KeyNotFoundException.
                if (entry.Value.ContainsKey("type")) typed.Add(entry.Key, entry.Value);
            }
            return typed;
        }

        public static bool IsSource(Dictionary<string, string> entry)
        {
            // The direction is trimmed and compared ignoring case, so " Import " makes a source.
            // Any other direction, or none, makes a destination.
            return entry.ContainsKey("direction") && entry["direction"].Trim().Equals("import", StringComparison.OrdinalIgnoreCase);
        }

        public static iFileMoverImporter CreateImporter(string type)
        {
            // Names are trimmed and lower-cased, so " FTP" matches ftp. "sql" exists only as a
            // source and "email" only as a destination.
            switch (type.Trim().ToLowerInvariant())
            {
                case "filesystem": return new LocalImporter();
                case "ftp": return new FtpImporter();
                case "ftpchilkat": return new FtpChilkatImporter();
                case "sftp": return new SftpImporter();
                case "sftpssh": return new SftpSSHImporter();
                case "sql": return new SqlImporter();
                default: throw new ArgumentException("Unknown FileMover source type: " + type);
            }
        }

        public static iFileMoverExporter CreateExporter(string type)
        {
            switch (type.Trim().ToLowerInvariant())
            {
                case "filesystem": return new LocalExporter();
                case "ftp": return new FtpExporter();
                case "ftpchilkat": return new FtpChilkatExporter();
                case "sftp": return new SftpExporter();
                case "sftpssh": return new SftpSSHExporter();
                case "email": return new EmailExporter();
                default: throw new ArgumentException("Unknown FileMover destination type: " + type);
            }
        }

        /// <summary>
        /// Each destination reads the data from its start.
        /// </summary>
        public void ExportFile(string fileName, MemoryStream data)
        {
            foreach (iFileMoverExporter exporter in exporters)
            {
                // Without this rewind, a destination after one that read to the end would receive
                // an empty stream.
                data.Position = 0;
                exporter.ExportFile(fileName, data);
            }
        }
    }
}
