/*
 * These tests expect ConfigurationSettings to parse an appSettings XML fragment into a lookup
 * whose keys ignore case and surrounding spaces, with typed getters that fall back to a default.
 * They also check that XStreamAppConfigSettings reads a config file from disk, where negative,
 * zero and missing values are turned into expected numbers.
 */
using System;
using System.Configuration;
using System.IO;
using LordeVan.XStream.Library;
using LordeVan.XStream.Library.Tools;
using Xunit;
using ConfigurationSettings = LordeVan.XStream.Library.ConfigurationSettings;

namespace LordeVan.XStream.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ConfigurationSettings_reads_appSettings_xml_with_defaults()
        {
            var cs = new ConfigurationSettings();
            // The key is written as ' Port ', so the lookups of "port" and "PORT" below only pass
            // if keys are trimmed and compared without regard to case.
            cs.LoadSettings("<appSettings><add key=' Port ' value='21'/><add key='Passive' value='true'/><add key='Name' value='x'/></appSettings>");

            Assert.True(cs.ContainsKey("port"));
            Assert.Equal(21, cs.GetSetting("PORT", 0));
            Assert.True(cs.GetSetting("passive", false));
            Assert.Equal("x", cs.GetSetting("Name"));
            Assert.Equal(7, cs.GetSetting("Name", 7));          // not a number: the default
            Assert.Equal("dflt", cs.GetSetting("Missing", "dflt"));
            Assert.Equal(string.Empty, cs.GetSetting("Missing"));
            // With no default to fall back on, a missing key raises a plain Exception whose
            // message names the key.
            var ex = Assert.Throws<Exception>(() => { cs.GetSettingNoDefault("Missing"); });
            Assert.Contains("Missing required setting: Missing", ex.Message);
        }

        [Fact]
        public void ConfigurationSettings_rejects_a_duplicate_key()
        {
            // 'a' and 'A ' become the same key after trimming and case folding, so the second
            // entry collides with the first.
            Assert.Throws<ArgumentException>(() => ConfigurationSettings.GetSettingsFromXML("<appSettings><add key='a' value='1'/><add key='A ' value='2'/></appSettings>"));
        }

        [Fact]
        public void XStreamAppConfigSettings_deserializes_the_config_file()
        {
            // A fresh GUID name keeps each run's config file separate, and the finally block
            // deletes it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(file, @"<?xml version='1.0'?><configuration><appSettings>
  <add key='DoWorkInterval_MS' value='5000'/>
  <add key='DoImportantProcessesInterval_MS' value='-300'/>
  <add key='AppDomainsSamplingInterval_SEC' value='0'/>
  <add key='AppDomainMaxOccurrences' value='4'/>
  <add key='SMSnotificationsURL' value='http://127.0.0.1:1/SMS'/>
</appSettings></configuration>");
            try
            {
                // The file map makes ConfigurationManager read this temporary file instead of the
                // test host's own config.
                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
                var s = new XStreamAppConfigSettings();
                Assert.True(s.Deserialize(config));
                Assert.Equal(5000, s.InstanceProcessingInterval);
                Assert.Equal(300, s.ImportantProcessProcessingInterval);   // a negative value counts as positive
                Assert.Equal(15, s.AppDomainsSamplingInterval);           // zero gives the default
                Assert.Equal(4, s.AppDomainMaxOccurrences);
                Assert.Equal(300, s.AppDomainsLoggingInterval);           // missing key: the default
                // This key is not in the file and is expected to read as 0.
                Assert.Equal(0, s.AppDomainMaxLifetime_SEC);
                Assert.Equal("http://127.0.0.1:1/SMS", s.SMSnotificationsURL);
                // A null configuration makes Deserialize return false rather than throw.
                Assert.False(new XStreamAppConfigSettings().Deserialize(null));
            }
            finally { File.Delete(file); }
        }
    }
}
