/*
 * Declares the settings a plugin reads: a string-keyed dictionary, a key test, lookups that take a
 * default value of several types, one lookup without a default, and two ways to load settings,
 * from XML text or from a dictionary.
 */
using System.Collections.Generic;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// The settings a plugin is configured with (implemented by ConfigurationSettings).
    /// </summary>
    public interface IXStreamPluginConfiguration
    {
        Dictionary<string, string> Settings { get; }
        bool ContainsKey(string key);
        T GetSetting<T>(object key, object defvalue);
        string GetSetting(string strKey);
        string GetSetting(string key, string defaultValue);
        bool GetSetting(string key, bool defaultValue);
        int GetSetting(string key, int defaultValue);
        char GetSetting(string key, char defaultValue);
        string GetSettingNoDefault(string key);
        void LoadSettings(string strXml);
        void LoadSettings(Dictionary<string, string> newSettings);
    }
}
