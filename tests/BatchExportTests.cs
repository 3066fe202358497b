using System;
using System.Data;
using System.IO;
using System.Linq;
using Ionic.Zip;
using LordeVan.Utilities.General;
using LordeVan.XStream.Library;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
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
            EngineTests.Db().FetchNonSP("UPDATE tblRecurringExports SET NextRun = localtimestamp - interval '1 minute' WHERE ScheduleID = " + scheduleId);
            DataRow row = new HostBatchProvider().GetPendingBatches(Instance).Rows.Cast<DataRow>().Single(r => (int)r["ScheduleID"] == scheduleId);
            new HostBatchProvider().RunSingleBatch(new object[] { PLUGINTYPE.BATCH, row, Instance, "D" + scheduleId, null, "D" + scheduleId, CxtbllAccess.getConnectionString(Instance), Instance, Instance, false });
        }

        internal static string Setting(string key, string value)
        {
            return "<add key=\"" + key + "\" value=\"" + System.Security.SecurityElement.Escape(value) + "\"/>";
        }

        private static string AddPods(params string[] signatures)
        {
            string customer = "C" + Guid.NewGuid().ToString("N").Substring(0, 8);
            for (int i = 0; i < signatures.Length; i++)
            {
                EngineTests.Db().FetchNonSP(string.Format("INSERT INTO tblPOD (CustID, PostDate, ExportLine, Signature) VALUES ('{0}', current_date, 'line{1}\t{0}', {2})", customer, i + 1, signatures[i] == null ? "NULL" : "'" + signatures[i] + "'"));
            }
            return customer;
        }

        internal static void GenerateKeys(string publicFile, string secretFile, string passphrase)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            var secret = new PgpSecretKey(PgpSignature.DefaultCertification, PublicKeyAlgorithmTag.RsaGeneral, pair.Public, pair.Private, DateTime.UtcNow, "xstream-test", SymmetricKeyAlgorithmTag.Aes256, passphrase.ToCharArray(), null, null, new SecureRandom());
            using (Stream file = File.Create(secretFile))
            using (var output = new ArmoredOutputStream(file)) secret.Encode(output);
            using (Stream file = File.Create(publicFile))
            using (var output = new ArmoredOutputStream(file)) secret.PublicKey.Encode(output);
        }

        private static string SynoLinSettings(string customer, string remote, string password, string extra = "")
        {
            return "<appSettings>" + Setting("FtpAddress", "127.0.0.1:2121") + Setting("Login", "xstream") + Setting("Password", password)
                + Setting("RemotePath", remote) + Setting("CustID", customer) + Setting("RequireSigs", "0") + extra + "</appSettings>";
        }

        [Fact]
        public void SynoLin_uploads_the_POD_file_and_signature_zip_plain_and_PGP_encrypted()
        {
            string customer = AddPods(Signature, null);
            string remote = "synolin-" + customer;
            int scheduleId = EngineTests.AddSchedule("", 0, SynoLinSettings(customer, remote, "xstream"), 13);

            RunSingleBatch(scheduleId);

            string dir = Path.Combine(FtpRoot, remote);
            string pod = Directory.GetFiles(dir, "POD*.txt").Single();
            Assert.Equal(new[] { "line1\t" + customer, "line2\t" + customer }, File.ReadAllLines(pod));
            using (ZipFile zip = ZipFile.Read(Directory.GetFiles(dir, "SIGS*.zip").Single()))
            {
                ZipEntry entry = zip.Entries.Single();
                Assert.EndsWith(".bmp", entry.FileName);
                var bmp = new MemoryStream();
                entry.Extract(bmp);
                Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp.ToArray(), 0, 2));
            }
            Assert.True((bool)EngineTests.Scalar("SELECT NextRun > localtimestamp FROM tblRecurringExports WHERE ScheduleID = " + scheduleId));

            string keys = EngineTests.NewDirectory();
            GenerateKeys(Path.Combine(keys, "public.asc"), Path.Combine(keys, "secret.asc"), "secret");
            EngineTests.Db().FetchNonSP("UPDATE tblRecurringExports SET ConfigXML = '" + SynoLinSettings(customer, remote + "/pgp", "xstream", Setting("UsePGP", "yes") + Setting("KeyFileName", keys.TrimStart('/') + "/public.asc")) + "' WHERE ScheduleID = " + scheduleId);
            RunSingleBatch(scheduleId);

            string pgpDir = Path.Combine(dir, "pgp");
            var pgp = new PgpUtility();
            Assert.Equal(File.ReadAllText(pod), pgp.DecryptString(File.ReadAllText(Directory.GetFiles(pgpDir, "POD*.txt.pgp").Single()), Path.Combine(keys, "secret.asc"), "secret"));
            string zipFile = Path.Combine(keys, "sigs.zip");
            pgp.Decrypt(Directory.GetFiles(pgpDir, "SIGS*.zip.pgp").Single(), Path.Combine(keys, "secret.asc"), "secret", zipFile);
            using (ZipFile zip = ZipFile.Read(zipFile)) Assert.Single(zip.Entries);
        }

        [Fact]
        public void A_refused_FTP_login_marks_the_schedule_attempt_failed()
        {
            string customer = AddPods((string)null);
            int scheduleId = EngineTests.AddSchedule("", 0, SynoLinSettings(customer, "refused", "wrong"), 13);

            RunSingleBatch(scheduleId);

            DataRow row = EngineTests.Db().FetchNonSP("SELECT NextRun > localtimestamp AS advanced, FailedAttempts, LastResult FROM tblRecurringExports WHERE ScheduleID = " + scheduleId).Tables[0].Rows[0];
            Assert.False((bool)row["advanced"]);
            Assert.Equal(1, row["FailedAttempts"]);
            Assert.Contains("530", (string)row["LastResult"]);
        }

        [Fact]
        public void GenericBatchDelimited_sends_the_delimited_files_and_signature_zip_to_the_folder_and_FTP()
        {
            string name = "gbd" + Guid.NewGuid().ToString("N").Substring(0, 8);
            EngineTests.Db().FetchNonSP(@"CREATE FUNCTION " + name + @"_data(PostDate timestamp, CustID text, RequireSigs boolean) RETURNS SETOF refcursor AS $$
                DECLARE a refcursor := 'a'; b refcursor := 'b';
                BEGIN
                  OPEN a FOR SELECT 'X1' AS ""FileTag"", CustID AS ""Customer"", 'first, table' AS ""Note"";
                  RETURN NEXT a;
                  OPEN b FOR SELECT 'X2' AS ""FileTag"", 'second' AS ""Line"";
                  RETURN NEXT b;
                END $$ LANGUAGE plpgsql");
            EngineTests.Db().FetchNonSP("CREATE FUNCTION " + name + "_sigs(CustID text) RETURNS TABLE (\"PKID\" numeric, \"Signature\" text) AS $$ SELECT 77.00::numeric, '" + Signature + "'::text $$ LANGUAGE sql");
            string folder = EngineTests.NewDirectory();
            string settings = "<appSettings>" + Setting("DestinationType", "FTP, FILESYSTEM") + Setting("FileSystemPath", folder)
                + Setting("FtpAddress", "127.0.0.1:2121") + Setting("Login", "xstream") + Setting("Password", "xstream") + Setting("RemotePath", name)
                + Setting("CustID", "CUST1") + Setting("DataStoredProcedure", name + "_data") + Setting("SignatureStoredProcedure", name + "_sigs")
                + Setting("DataFilenameFormat", "'export_xxxx.csv'") + Setting("OutputFileNameDataField", "FileTag") + Setting("RandomStringLength", "0")
                + Setting("Delimiter", ";") + Setting("QuoteAllFields", "yes") + "</appSettings>";
            int scheduleId = EngineTests.AddSchedule("", 0, settings, 14);

            RunSingleBatch(scheduleId);

            // Every table is written under the one name: the folder keeps the first, FTP the last.
            Assert.Equal(new[] { "\"X1\";\"CUST1\";\"first, table\"" }, File.ReadAllLines(Path.Combine(folder, "export_X1.csv")));
            Assert.Equal(new[] { "\"X2\";\"second\"" }, File.ReadAllLines(Path.Combine(FtpRoot, name, "export_X1.csv")));
            foreach (string zipFile in new[] { Path.Combine(folder, "SIGSexport_xxxx.csv.zip"), Path.Combine(FtpRoot, name, "SIGSexport_xxxx.csv.zip") })
            {
                using (ZipFile zip = ZipFile.Read(zipFile)) Assert.Equal("77.bmp", zip.Entries.Single().FileName);
            }
            Assert.True((bool)EngineTests.Scalar("SELECT NextRun > localtimestamp FROM tblRecurringExports WHERE ScheduleID = " + scheduleId));
        }
    }
}
