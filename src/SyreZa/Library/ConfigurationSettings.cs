/*
 * Holds plugin settings as a case-insensitive key/value map parsed from an appSettings-style XML
 * fragment, and reads them back as string, bool, int or char with fallback defaults. Both
 * LoadSettings overloads replace the whole map rather than merging into it, so keys from an
 * earlier load are dropped. Every typed getter routes through GetSetting<T>.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    public class ConfigurationSettings : IXStreamPluginConfiguration
    {
        private Dictionary<string, string> dSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> Settings
        {
            get { return dSettings; }
        }

        public bool ContainsKey(string key)
        {
            return Settings.ContainsKey(key.Trim());
        }

        public T GetSetting<T>(object key, object defvalue)
        {
            try
            {
                // A missing key, a non-string key or a failed conversion all land in the catch;
                // for example "5" read as int gives 5, while "abc" read as int gives the default.
                return (T)Convert.ChangeType(Settings[(string)key], typeof(T));
            }
            catch (Exception)
            {
                // The default is converted as well, so a default that cannot convert to T throws
                // out of this method.
                return (T)Convert.ChangeType(defvalue, typeof(T));
            }
        }
        
        public string GetSetting(string strKey)
        {
            return GetSetting<string>(strKey, string.Empty);
        }

        public string GetSetting(string key, string defaultValue)
        {
            return GetSetting<string>(key, defaultValue);
        }

        public bool GetSetting(string key, bool defaultValue)
        {
            return GetSetting<bool>(key, defaultValue);
        }

        public int GetSetting(string key, int defaultValue)
        {
            return GetSetting<int>(key, defaultValue);
        }

        public char GetSetting(string key, char defaultValue)
        {
            return GetSetting<char>(key, defaultValue);
        }

        public string GetSettingNoDefault(string key)
        {
            if (!Settings.ContainsKey(key.Trim()))
            {
                 MissingRequiredSetting(key);
            }
            return GetSetting<string>(key, string.Empty); 
        }

        private void MissingRequiredSetting(string key)
        {
            throw new Exception("Missing required setting: " + key);
        }

        /// <summary>
        /// Loading settings for SyreZaPlugin
        /// </summary>
        /// <param name="strXml"></param>
        public void LoadSettings(string strXml)
        {
            this.dSettings = ConfigurationSettings.GetSettingsFromXML(strXml);
        }

        // Allows setting values at runtime.
        public void LoadSettings(Dictionary<string, string> newSettings)
        {
            // The caller's dictionary is kept as given, including its comparer, so
            // case-insensitive lookup holds only if the caller built it that way.
            this.dSettings = newSettings;
        }

        public static Dictionary<string, string> GetSettingsFromXML(string xmlConfigSettings)
        {
            Dictionary<string, string> newSettings = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

            var xmlSettings = new System.Xml.XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the XML is
            // parsed.
            xmlSettings.XmlResolver = null;
            xmlSettings.LoadXml(xmlConfigSettings);
            // Only add elements directly under a root appSettings element are read; for example
            // <appSettings><add key=" a " value="1"/></appSettings> gives key "a" mapped to "1",
            // with keys trimmed and values left as written.
            var nList = xmlSettings.SelectNodes("/appSettings/add");
            foreach (XmlNode node in nList)
            {
                // A key repeated in any letter case makes Add throw, and an add element lacking a
                // key or value attribute throws as well, so nothing is returned in either case.
                newSettings.Add(node.Attributes["key"].Value.Trim(), node.Attributes["value"].Value);
            }

            return newSettings;
        }
    }
}
