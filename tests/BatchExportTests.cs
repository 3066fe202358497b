/*
 * Tests that run built-in batch exports end to end. Each test inserts POD rows for a fresh
 * customer, stores a schedule whose appSettings XML is built with Setting, and makes the schedule
 * due and runs it through RunSingleBatch. It then reads what the export wrote to the FTP root or a
 * local folder, and the schedule row's NextRun, FailedAttempts and LastResult. PGP output is
 * checked against keys that gpg makes in a new folder. The database and the FTP root are shared,
 * so random customer, remote and function names keep the tests from seeing each other's files and
 * rows.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ionic.Zip;
using LordeVan.Utilities.General;
using LordeVan.XStream.Library;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// Built-in batch exports run through HostBatchProvider.RunSingleBatch as ReferenceLoader calls
    /// it, against the database and the FTP server on 127.0.0.1:2121 (files in /tmp/xstream-ftp).
    /// </summary>
    public class BatchExportTests
    {
        private const string Instance = DatabaseTests.Instance;
        internal const string FtpRoot = "/tmp/xstream-ftp";
        internal const string Signature = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"20\"><path d=\"M2 10 L38 10\" stroke=\"black\" stroke-width=\"4\"/></svg>";

        internal static void RunSingleBatch(int scheduleId)
        {
            // Setting NextRun a minute in the past makes the schedule due, so that
            // GetPendingBatches lists it; Single below throws if the row is missing or listed more
            // than once.
            EngineTests.Sql("UPDATE tblRecurringExports SET NextRun = localtimestamp - interval '1 minute' WHERE ScheduleID = @p0", scheduleId);
            DataRow row = new HostBatchProvider().GetPendingBatches(Instance).Rows.Cast<DataRow>().Single(r => (int)r["ScheduleID"] == scheduleId);
            // The array's order and length must match what RunSingleBatch unpacks. The schedule id
            // goes in two slots as a "D" name, for example "D42" for schedule 42.
            new HostBatchProvider().RunSingleBatch(new object[] { PLUGINTYPE.BATCH, row, Instance, "D" + scheduleId, null, "D" + scheduleId, CxtbllAccess.getConnectionString(Instance), Instance, Instance, false });
        }

        internal static string Setting(string key, string value)
        {
            // Escape turns quotes, ampersands and angle brackets in the value into entities, so a
            // path or password containing them keeps the config XML well-formed; the key is not
            // escaped and must be plain.
            return "<add key=\"" + key + "\" value=\"" + System.Security.SecurityElement.Escape(value) + "\"/>";
        }

        private static string AddPods(params string[] signatures)
        {
            // Eight hex digits of a new GUID, for example "C1a2b3c4d", give each call its own
            // customer, so only this test's POD rows match its CustID.
            string customer = "C" + Guid.NewGuid().ToString("N").Substring(0, 8);
            for (int i = 0; i < signatures.Length; i++)
            {
                // The export line is "line{n}", a tab and the customer, in insertion order; the
                // SynoLin test expects these lines back verbatim. A null signature stores a POD
                // row without one.
                EngineTests.Sql("INSERT INTO tblPOD (CustID, PostDate, ExportLine, Signature) VALUES (@p0, current_date, @p1, @p2)", customer, "line" + (i + 1) + "\t" + customer, signatures[i]);
            }
            return customer;
        }

        /// <summary>Runs gpg with the key folder as its home and passphrase "secret"; returns its output.</summary>
        internal static string Gpg(string home, string arguments, string input = "")
        {
            // Batch mode with loopback pinentry takes the passphrase from the command line instead
            // of prompting; standard input carries the key parameters or the plaintext.
            var info = new ProcessStartInfo("gpg", "--batch --homedir " + home + " --pinentry-mode loopback --passphrase secret " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process gpg = Process.Start(info))
            {
                gpg.StandardInput.Write(input);
                // Closing standard input tells gpg the input has ended. Reading all of standard
                // output before WaitForExit keeps gpg from blocking on a full pipe.
                gpg.StandardInput.Close();
                string output = gpg.StandardOutput.ReadToEnd();
                gpg.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A key folder with a key as gpg makes it: a signing primary key and an encryption subkey,
        /// passphrase "secret"; public.asc holds both, secret.asc the subkey's secret alone.
        /// </summary>
        internal static string GenerateKeys()
        {
            string home = EngineTests.NewDirectory();
            // An unattended key-generation parameter block; %commit makes gpg create the key.
            Gpg(home, "--gen-key", "Key-Type: RSA\nKey-Length: 2048\nKey-Usage: sign\nSubkey-Type: RSA\nSubkey-Length: 2048\nSubkey-Usage: encrypt\nName-Real: xstream-test\nPassphrase: secret\n%commit\n");
            File.WriteAllText(Path.Combine(home, "public.asc"), Gpg(home, "--armor --export xstream-test"));
            // Only the subkey's secret is exported, so decrypting with secret.asc proves that the
            // encryption subkey alone is enough.
            File.WriteAllText(Path.Combine(home, "secret.asc"), Gpg(home, "--armor --export-secret-subkeys xstream-test"));
            return home;
        }

        private static string SynoLinSettings(string customer, string remote, string password, string extra = "")
        {
            // The password is a parameter so that a test can force a refused login; extra is
            // inserted inside the same appSettings element.
            return "<appSettings>" + Setting("FtpAddress", "127.0.0.1:2121") + Setting("Login", "xstream") + Setting("Password", password)
                + Setting("RemotePath", remote) + Setting("CustID", customer) + Setting("RequireSigs", "0") + extra + "</appSettings>";
        }

        [Fact]
        public void SynoLin_uploads_the_POD_file_and_signature_zip_plain_and_PGP_encrypted()
        {
            // Two PODs, one signed and one with a null signature; the zip check below expects a
            // single entry, so only the signed row yields an image.
            string customer = AddPods(Signature, null);
            string remote = "synolin-" + customer;
            int scheduleId = EngineTests.AddSchedule("", 0, SynoLinSettings(customer, remote, "xstream"), 13);

            RunSingleBatch(scheduleId);

            string dir = Path.Combine(FtpRoot, remote);
            // Pattern lookups with Single assert that exactly one file of each kind was uploaded,
            // whatever varying part its name carries.
            string pod = Directory.GetFiles(dir, "POD*.txt").Single();
            Assert.Equal(new[] { "line1\t" + customer, "line2\t" + customer }, File.ReadAllLines(pod));
            using (ZipFile zip = ZipFile.Read(Directory.GetFiles(dir, "SIGS*.zip").Single()))
            {
                ZipEntry entry = zip.Entries.Single();
                Assert.EndsWith(".bmp", entry.FileName);
                var bmp = new MemoryStream();
                entry.Extract(bmp);
                // "BM" is the bitmap header, showing that the stored SVG signature was rendered to
                // a BMP.
                Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp.ToArray(), 0, 2));
            }
            // A successful run moves NextRun into the future; the refused-login test checks that a
            // failure does not.
            Assert.True((bool)EngineTests.Scalar("SELECT NextRun > localtimestamp FROM tblRecurringExports WHERE ScheduleID = @p0", scheduleId));

            string keys = GenerateKeys();
            // The second run uploads to a pgp subfolder with UsePGP on, encrypting to the
            // generated public key.
            EngineTests.Sql("UPDATE tblRecurringExports SET ConfigXML = @p0 WHERE ScheduleID = @p1", SynoLinSettings(customer, remote + "/pgp", "xstream", Setting("UsePGP", "yes") + Setting("KeyFileName", keys.TrimStart('/') + "/public.asc")), scheduleId);
            RunSingleBatch(scheduleId);

            string pgpDir = Path.Combine(dir, "pgp");
            var pgp = new PgpUtility();
            // The decrypted POD file must equal the plain file from the first run, since both runs
            // export the same rows.
            Assert.Equal(File.ReadAllText(pod), pgp.DecryptString(File.ReadAllText(Directory.GetFiles(pgpDir, "POD*.txt.pgp").Single()), Path.Combine(keys, "secret.asc"), "secret"));
            string zipFile = Path.Combine(keys, "sigs.zip");
            pgp.Decrypt(Directory.GetFiles(pgpDir, "SIGS*.zip.pgp").Single(), Path.Combine(keys, "secret.asc"), "secret", zipFile);
            using (ZipFile zip = ZipFile.Read(zipFile)) Assert.Single(zip.Entries);
            // Separately from the export, this checks that PgpUtility decrypts a message that gpg
            // itself signed and encrypted.
            Assert.Equal("signed by gpg", pgp.DecryptString(Gpg(keys, "--armor --sign --encrypt -r xstream-test", "signed by gpg"), Path.Combine(keys, "secret.asc"), "secret"));
        }

        [Fact]
        public void A_refused_FTP_login_marks_the_schedule_attempt_failed()
        {
            // The cast makes params receive one null element rather than a null array, so one
            // unsigned POD row is inserted.
            string customer = AddPods((string)null);
            int scheduleId = EngineTests.AddSchedule("", 0, SynoLinSettings(customer, "refused", "wrong"), 13);

            RunSingleBatch(scheduleId);

            // A failed run leaves NextRun due, counts one failed attempt and records the server
            // reply; 530 is the FTP code for a login that is not accepted.
            DataRow row = EngineTests.Sql("SELECT NextRun > localtimestamp AS advanced, FailedAttempts, LastResult FROM tblRecurringExports WHERE ScheduleID = @p0", scheduleId).Tables[0].Rows[0];
            Assert.False((bool)row["advanced"]);
            Assert.Equal(1, row["FailedAttempts"]);
            Assert.Contains("530", (string)row["LastResult"]);
        }

        [Fact]
        public void GenericBatchDelimited_sends_the_delimited_files_and_signature_zip_to_the_folder_and_FTP()
        {
            // The SQL functions created below persist in the shared database, so a random suffix
            // keeps their names unique per run.
            string name = "gbd" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string customer = AddPods(Signature);
            // The data function returns two refcursors, and each becomes one output table. The
            // quoted aliases keep column case, and FileTag holds each table's own name, X1 or X2.
            EngineTests.Db().FetchNonSP(@"CREATE FUNCTION " + name + @"_data(PostDate timestamp, CustID text, RequireSigs boolean) RETURNS SETOF refcursor AS $$
                DECLARE a refcursor := 'a'; b refcursor := 'b';
                BEGIN
                  OPEN a FOR SELECT 'X1' AS ""FileTag"", CustID AS ""Customer"", 'first, table' AS ""Note"", RequireSigs::text AS ""Sigs"";
                  RETURN NEXT a;
                  OPEN b FOR SELECT 'X2' AS ""FileTag"", 'second' AS ""Line"";
                  RETURN NEXT b;
                END $$ LANGUAGE plpgsql");
            // PKID is returned as 77.00; the zip entry expected below is "77.bmp", so the trailing
            // zeros must not reach the file name.
            EngineTests.Db().FetchNonSP("CREATE FUNCTION " + name + "_sigs(CustID text) RETURNS TABLE (\"PKID\" numeric, \"Signature\" text) AS $$ SELECT 77.00::numeric, p.Signature FROM tblPOD p WHERE p.CustID = $1 $$ LANGUAGE sql");
            string folder = EngineTests.NewDirectory();
            // Both destinations are listed, so the same files go to the local folder and to FTP. A
            // RandomStringLength of 0 keeps the names predictable, and xxxx in the filename format
            // is replaced by each table's FileTag value.
            string settings = "<appSettings>" + Setting("DestinationType", "FTP, FILESYSTEM") + Setting("FileSystemPath", folder)
                + Setting("FtpAddress", "127.0.0.1:2121") + Setting("Login", "xstream") + Setting("Password", "xstream") + Setting("RemotePath", name)
                + Setting("CustID", customer) + Setting("DataStoredProcedure", name + "_data") + Setting("SignatureStoredProcedure", name + "_sigs")
                + Setting("DataFilenameFormat", "'export_xxxx.csv'") + Setting("OutputFileNameDataField", "FileTag") + Setting("RandomStringLength", "0")
                + Setting("Delimiter", ";") + "</appSettings>";
            int scheduleId = EngineTests.AddSchedule("", 0, settings, 14);

            RunSingleBatch(scheduleId);

            // Each table is written under its own name; unset, QuoteAllFields and RequireSignatures are on.
            foreach (string dir in new[] { folder, Path.Combine(FtpRoot, name) })
            {
                // Every field is quoted and split on ";", so the comma inside "first, table" stays
                // in one field. "true" shows that the function received RequireSigs as true.
                Assert.Equal(new[] { "\"X1\";\"" + customer + "\";\"first, table\";\"true\"" }, File.ReadAllLines(Path.Combine(dir, "export_X1.csv")));
                Assert.Equal(new[] { "\"X2\";\"second\"" }, File.ReadAllLines(Path.Combine(dir, "export_X2.csv")));
                // The signature zip is named from the unreplaced filename format, SIGS plus
                // "export_xxxx.csv" plus ".zip".
                using (ZipFile zip = ZipFile.Read(Path.Combine(dir, "SIGSexport_xxxx.csv.zip"))) Assert.Equal("77.bmp", zip.Entries.Single().FileName);
            }
            Assert.True((bool)EngineTests.Scalar("SELECT NextRun > localtimestamp FROM tblRecurringExports WHERE ScheduleID = @p0", scheduleId));

            // Without a data field naming them, the second table gets its index added.
            string plainFolder = EngineTests.NewDirectory();
            // The rerun writes to a fresh folder with OutputFileNameDataField removed, so the
            // FileTag values no longer name the files.
            EngineTests.Sql("UPDATE tblRecurringExports SET ConfigXML = @p0 WHERE ScheduleID = @p1", settings.Replace(folder, plainFolder).Replace(Setting("OutputFileNameDataField", "FileTag"), ""), scheduleId);
            RunSingleBatch(scheduleId);
            Assert.Equal(new[] { "\"X1\";\"" + customer + "\";\"first, table\";\"true\"" }, File.ReadAllLines(Path.Combine(plainFolder, "export_xxxx.csv")));
            // The first table keeps the format's name and the second gets "_1" before the
            // extension.
            Assert.Equal(new[] { "\"X2\";\"second\"" }, File.ReadAllLines(Path.Combine(plainFolder, "export_xxxx_1.csv")));
        }
    }
}
