/*
 * Writes exported streams as files in a local directory. UpdateSettings must run first, because it
 * reads the target directory and the overwrite and create flags, and it may create the directory
 * at once. ExportFile writes each file to a temporary "name.tmp" beside the target and then moves
 * it into place. ResolveInsideDirectory keeps both paths within the directory. SelfTest reports,
 * as text, whether the directory exists or can be created, and whether a file can be written and
 * deleted there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    /// <summary>
    /// Exports stream contents to a local directory
    /// </summary>
    internal class LocalExporter : iFileMoverExporter
    {
        #region - Local Variables ----

        /// <summary>
        /// May be relative. ResolveInsideDirectory resolves it against the process's current
        /// directory and treats an empty value as ".".
        /// </summary>
        public string directory { get; set; }

        public bool canOverwrite { get; set; }
        public bool createDirectory { get; set; }

        #endregion

        #region - Functions ----
        public override void UpdateSettings(Dictionary<string, string> settings)
        {
            // The "filepath" lookup throws KeyNotFoundException when that key is absent. The two
            // flags below are true only for exactly "true": "True" gives false.
            var dic = new Dictionary<string, string>(settings, StringComparer.InvariantCultureIgnoreCase);

            // mandatory settings
            directory = dic["filepath"];

            canOverwrite = dic.ContainsKey("canoverwrite") ? dic["canoverwrite"] == "true" : false;
            createDirectory = dic.ContainsKey("createfilepath") ? dic["createfilepath"] == "true" : false;

            try
            {
                // A failure here is swallowed and shows up later, when ExportFile writes or when
                // SelfTest checks the directory.
                if (createDirectory) System.IO.Directory.CreateDirectory(directory);
            }
            catch (Exception)
            {
                //ignore
            }

        }

        /// <summary>
        /// stream.CopyTo starts at the stream's current position, so the caller must place it at
        /// the start of the data.
        /// </summary>
        public override void ExportFile(string filename, MemoryStream stream)
        {
            string filepath = ResolveInsideDirectory(filename);
            string filepathTemp = ResolveInsideDirectory(filename + ".tmp");
            // With overwriting off, an existing target makes the call return without writing
            // anything or reporting it.
            if (File.Exists(filepath) && !canOverwrite)
            {
                return;
            }

            // FileMode.Create truncates a ".tmp" left over from an earlier run. If the write
            // fails, the target file stays as it was.
            using (var fstream = new FileStream(filepathTemp, FileMode.Create))
            {
                stream.CopyTo(fstream);
                fstream.Close();
            }
            // The existing file is deleted only once the new data is written, because File.Move
            // fails when the destination exists.
            File.Delete(filepath);
            File.Move(filepathTemp, filepath);
        }

        /// <summary>
        /// The separator added to the prefix stops "C:\outside" from passing as inside "C:\out".
        /// For example, with the directory "C:\out", the name "..\x.txt" resolves to "C:\x.txt" and
        /// throws. An absolute name replaces the base in Path.Combine, so it is caught in the same
        /// way.
        /// </summary>
        private string ResolveInsideDirectory(string name)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, name));
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name resolves outside the export directory: " + name);
            }
            return fullPath;
        }

        /// <summary>
        /// With createDirectory set, this test creates a missing directory as a side effect.
        /// </summary>
        public override string SelfTest()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("FileSystem export self test started.");

            if (string.IsNullOrWhiteSpace(directory))
            {
                sb.AppendLine("Directory not specified.");
            }
            else
            {
                // When the directory is missing and creation is off, this line and the later
                // "cannot be created" line both appear.
                if (!createDirectory && !System.IO.Directory.Exists(directory))
                {
                    sb.AppendLine("Directorty does not exist and create directory set to false.");
                }

                if (createDirectory && !System.IO.Directory.Exists(directory))
                {

                    try
                    {
                        System.IO.Directory.CreateDirectory(directory);
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("Failed to create directory: " + directory + ", error: " + ex.Message);
                    }
                }

                // Checked again so that a directory created just above counts as present.
                if (System.IO.Directory.Exists(directory))
                {
                    try
                    {
                        // Probes write and delete permission with a real file, under a name of its
                        // own so that no file of the directory is touched.
                        string testFile = System.IO.Path.Combine(directory, "test_" + Guid.NewGuid().ToString("N") + ".txt");
                        File.WriteAllText(testFile, "this is a test");

                        try
                        {
                            File.Delete(testFile);
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine("Failed to delete test.txt file from directory: " + directory + ", error: " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine("Failed to write test.txt file to directory: " + directory + ", error: " + ex.Message);
                    }
                }
                else
                {
                    sb.AppendLine("Directory does not exist and cannot be created, directory: " + directory);
                }

            }
            sb.AppendLine("FileSystem export self test completed.");

            // Drops whitespace-only lines from the report.
            return Regex.Replace(sb.ToString(), @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);
        }



        #endregion

    }
}
