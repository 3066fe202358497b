/*
 * Holds what the exporters derived from it share: a ConfigurationSettings filled from their
 * ConfigXML, the remote user name and password, and the retry tier numbers. LoadSettings parses
 * the XML and then passes the tier values through UpdateSettings, which is also the way to set
 * everything directly. Subclasses read their own settings in the parameterless UpdateSettings and
 * may override ProcessQueueEntry.
 */
using System;
using System.Data;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Base of the built-in exporters: the settings from their ConfigXML, the remote credentials,
    /// and the attempt tiers that space out retries of a failing queue entry (Tier1Attempts..3 and
    /// Tier1Delay..3 in minutes, then TierDefaultDelay).
    /// </summary>
    public abstract class HostContact
    {
        private ConfigurationSettings csConfiguration = new ConfigurationSettings();
        /// <summary>
        /// These are the defaults until LoadSettings or UpdateSettings runs: 3, 6 and 10 attempts,
        /// with delays of 1, 5 and 15 minutes, then 60.
        /// </summary>
        private int[] tiers = { 3, 6, 10 };
        private int[] tierDelays = { 1, 5, 15 };
        private int tierDefaultDelay = 60;

        public ConfigurationSettings Configuration
        {
            get { return csConfiguration; }
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public DateTime UpdateTime { get; private set; }
        public int[] Tiers { get { return tiers; } }
        public int[] TierDelays { get { return tierDelays; } }
        public int TierDefaultDelay { get { return tierDefaultDelay; } }

        /// <summary>
        /// Loads the ConfigXML settings; tier settings that are missing keep their values.
        /// </summary>
        public void LoadSettings(string configXml)
        {
            csConfiguration.LoadSettings(configXml);
            // Current values are the fallbacks, so a missing key keeps whatever was set before:
            // with only Tier2Attempts=8 on the defaults, tiers become {3, 8, 10}. Username and
            // Password pass through unchanged, and UpdateTime becomes now.
            UpdateSettings(Username, Password, DateTime.Now,
                csConfiguration.GetSetting("Tier1Attempts", tiers[0]), csConfiguration.GetSetting("Tier2Attempts", tiers[1]), csConfiguration.GetSetting("Tier3Attempts", tiers[2]),
                csConfiguration.GetSetting("Tier1Delay", tierDelays[0]), csConfiguration.GetSetting("Tier2Delay", tierDelays[1]), csConfiguration.GetSetting("Tier3Delay", tierDelays[2]),
                csConfiguration.GetSetting("TierDefaultDelay", tierDefaultDelay));
        }

        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime, int intTier1Attempts, int intTier2Attempts, int intTier3Attempts, int intTier1MinuteDelay, int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay)
        {
            Username = strUsername;
            Password = strPassword;
            UpdateTime = objUpdateTime;
            // New arrays replace the old ones, so an array a caller took from Tiers or TierDelays
            // earlier keeps the old values; nothing checks the numbers.
            tiers = new[] { intTier1Attempts, intTier2Attempts, intTier3Attempts };
            tierDelays = new[] { intTier1MinuteDelay, intTier2MinuteDelay, intTier3MinuteDelay };
            tierDefaultDelay = intTierDefaultDelay;
        }

        public abstract void UpdateSettings();

        public virtual string ProcessQueueEntry(DataRow queueRow)
        {
            throw new NotSupportedException(GetType().Name + " does not process queue entries.");
        }
    }
}
