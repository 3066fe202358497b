/*
 * Tests CxtbllAccess against a live database. They cover finding the instance in the registry and
 * tblProfile, connection strings, stored procedures that return several result sets, parameterized
 * plain SQL, the helper that takes a procedure name and values, and how a missing procedure
 * surfaces. The 32-bit registry test moves the instance's registry values from the native key to
 * the Wow6432Node key and reads them back in a fresh AppDomain. Its finally block restores the
 * native key whether the assertions pass or not. The SQL text is PostgreSQL dialect, while
 * parameters are given as SqlDbType values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using LordeVan.XStream.Library;
using Microsoft.Win32;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// CxtbllAccess against the database that db/setup.sh prepares (instance XS0001 behind the SQL
    /// Server stand-in).
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Instance id shared by every test class. It is also expected as the CXTID that
        /// spXS_GetProfile returns.
        /// </summary>
        public const string Instance = "XS0001";

        [Fact]
        public void Finds_the_instance_from_the_registry_and_tblProfile()
        {
            Assert.Contains(Instance, CxtbllAccess.SQLServerInstances);
            string cs = CxtbllAccess.getConnectionString(Instance);
            Assert.Contains("Data Source=127.0.0.1,", cs);
            // An unknown instance gives an empty string, not an exception.
            Assert.Equal(string.Empty, CxtbllAccess.getConnectionString("NOSUCH"));
            Assert.Equal(Instance, CxtbllAccess.cxtids[Instance]);
            Assert.Equal(Instance, new CxtbllAccess(Instance).FetchSP("spXS_GetProfile").Tables[0].Rows[0]["CXTID"]);
        }

        [Fact]
        public void Finds_the_instance_from_the_32_bit_registry_key_when_the_native_key_is_missing()
        {
            const string native = @"SOFTWARE\Alrora Technology", redirected = @"SOFTWARE\Wow6432Node\Alrora Technology";
            var values = new Dictionary<string, object>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(native))
            {
                // Copies every value of the native key before the key is deleted, so the finally
                // block can write them back.
                foreach (string name in key.GetValueNames()) values[name] = key.GetValue(name);
            }
            // With the native key gone, instance lookup can only succeed through the redirected
            // 32-bit key.
            Registry.LocalMachine.DeleteSubKeyTree(native);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(redirected))
                {
                    foreach (var value in values) key.SetValue(value.Key, value.Value);
                }
                // A new domain starts with no settings loaded.
                AppDomain domain = AppDomain.CreateDomain("registry32", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // DoCallBack runs LoadInstances inside the new domain. The result comes back
                    // through SetData and GetData as one comma-joined string.
                    domain.DoCallBack(LoadInstances);
                    Assert.Contains(Instance, (string)domain.GetData("instances"));
                }
                finally
                {
                    // The domain is unloaded before the outer finally restores the native key.
                    AppDomain.Unload(domain);
                }
            }
            finally
            {
                // Passing false avoids an exception if the redirected key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(redirected, false);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(native))
                {
                    foreach (var value in values) key.SetValue(value.Key, value.Value);
                }
            }
        }

        private static void LoadInstances()
        {
            // The ?? guard turns a null instance list into an empty string, because string.Join
            // throws on a null sequence. A null list then fails the Contains assertion instead of
            // throwing inside the callback.
            AppDomain.CurrentDomain.SetData("instances", string.Join(",", CxtbllAccess.SQLServerInstances ?? new List<string>()));
        }

        [Fact]
        public void FetchSP_returns_every_table_and_FetchNonSP_takes_parameters()
        {
            var db = new CxtbllAccess(Instance);
            // The function opens two refcursors and returns both, and FetchSP is expected to turn
            // each cursor into its own DataTable.
            db.FetchNonSP(@"CREATE OR REPLACE FUNCTION spTestTwoTables(Name text, Amount numeric, Since timestamp, Flag boolean) RETURNS SETOF refcursor AS $$
                DECLARE a refcursor := 'a'; b refcursor := 'b';
                BEGIN
                  OPEN a FOR SELECT upper(Name) AS ""Name"", Amount * 2 AS ""Amount"", Since + interval '1 day' AS ""Since"", NOT Flag AS ""Flag"";
                  RETURN NEXT a;
                  OPEN b FOR SELECT g AS ""N"", decode('0102', 'hex') AS ""Bytes"" FROM generate_series(1, 3) g;
                  RETURN NEXT b;
                END $$ LANGUAGE plpgsql");

            // Traced values: "abc" becomes ABC, 1.25 × 2 = 2.5, 10:00 plus one day is 10:00 the
            // next day, and true becomes false.
            DataSet ds = db.FetchSP("spTestTwoTables", new List<Parameter>
            {
                new Parameter("@Name", SqlDbType.VarChar, "abc", 10),
                new Parameter("@Amount", SqlDbType.Decimal, 1.25m),
                new Parameter("@Since", SqlDbType.DateTime, new DateTime(2026, 1, 31, 10, 0, 0)),
                new Parameter("@Flag", SqlDbType.Bit, true)
            });
            Assert.Equal(2, ds.Tables.Count);
            DataRow r = ds.Tables[0].Rows[0];
            Assert.Equal("ABC", r["Name"]);
            Assert.Equal(2.5m, r["Amount"]);
            Assert.Equal(new DateTime(2026, 2, 1, 10, 0, 0), r["Since"]);
            Assert.Equal(false, r["Flag"]);
            // generate_series(1, 3) gives three rows, and the third has N = 3. Decoding the hex
            // text 0102 gives the bytes 1 and 2.
            Assert.Equal(3, ds.Tables[1].Rows.Count);
            Assert.Equal(3, ds.Tables[1].Rows[2]["N"]);
            Assert.Equal(new byte[] { 1, 2 }, (byte[])ds.Tables[1].Rows[0]["Bytes"]);

            // A unique recipient lets the SELECT below find only the row inserted here.
            string to = "nonsp-" + Guid.NewGuid();
            db.FetchNonSP("INSERT INTO tblMailOutbox (ToEmail, Subject) VALUES (@to, @subject)", new List<Parameter>
            {
                new Parameter("@to", SqlDbType.VarChar, to, 100),
                new Parameter("@subject", SqlDbType.VarChar, "it's here", 100)
            });
            DataTable dt = db.FetchNonSP("SELECT Subject FROM tblMailOutbox WITH (NOLOCK) WHERE ToEmail = @to", new List<Parameter> { new Parameter("@to", SqlDbType.VarChar, to, 100) }).Tables[0];
            Assert.Equal("it's here", dt.Rows[0][0]);
        }

        [Fact]
        public void FetchGenericDataTableSP_runs_the_spName_value_text()
        {
            var db = new CxtbllAccess(Instance);
            // ON CONFLICT DO NOTHING keeps the insert harmless when GENERIC1 already exists from
            // an earlier run.
            db.FetchNonSP("INSERT INTO tblImportExportConfig (ConfigType, ConfigXML) VALUES ('GENERIC1', '<appSettings/>') ON CONFLICT DO NOTHING");
            // The first array element is the procedure name, and the remaining elements are its
            // argument values.
            DataTable dt = db.FetchGenericDataTableSP(new[] { "spGetImportExportConfig", "GENERIC1" });
            Assert.Equal("<appSettings/>", dt.Rows[0]["ConfigXML"]);
        }

        [Fact]
        public void An_unknown_procedure_reaches_the_caller()
        {
            // The failure arrives as a plain Exception whose InnerException is the SqlException
            // and whose message names the procedure.
            var ex = Assert.Throws<Exception>(() => new CxtbllAccess(Instance).FetchSP("spNoSuchProcedure", new List<Parameter>()));
            Assert.IsType<SqlException>(ex.InnerException);
            Assert.Contains("spNoSuchProcedure", ex.Message);
        }
    }
}
