using LordeVan.XStream.Interfaces;
using System;
using System.Collections.Generic;

namespace LordeVan.XStream.Library
{
    public class QueuePluginFactory : PluginFactory
    {
        #region Constructor

        public QueuePluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface) : base(pluginType, instance, updatedWhen, Interface) { }
        public QueuePluginFactory(Type pluginType, string instance) : base(pluginType, instance) { }
        #endregion

        /// <summary>
        /// GetNewPlugin
        /// This plugin returns a fully initialised interface reference to a ready to be run Plugin
        /// The Plugin Provider type might have a specific override
        /// </summary>
        /// <returns></returns>
        public IXExportQueuePlugin GetNewPlugin(string xmlConfiguration)
        {
            // If the type does not implement the interface, the cast yields null and the next
            // UpdateSettings call throws.
            IXExportQueuePlugin plugin = Activator.CreateInstance(ExportPlugin) as IXExportQueuePlugin;
            Dictionary<string, string> dicSettings = ConfigurationSettings.GetSettingsFromXML(xmlConfiguration);
            plugin.UpdateSettings(dicSettings);

            // The timeout override is static, so it applies beyond this plugin; a non-numeric
            // value sets the default timeout.
            if (dicSettings.ContainsKey("SqlQueryTimeout"))
            {
                int timeout;
                if (!int.TryParse(dicSettings["SqlQueryTimeout"], out timeout))
                { timeout = CxtbllAccess.DEFAULT_TIMEOUT; }
                CxtbllAccess.OverrideQueryTimeout = timeout;
            }
            return plugin;
        }

        public IXStreamQueuePlugin GetNewQueuePlugin(string xmlConfiguration)
        {
            IXStreamQueuePlugin plugin = Activator.CreateInstance(ExportPlugin) as IXStreamQueuePlugin;
            var configuration = new ConfigurationSettings();
            configuration.LoadSettings(xmlConfiguration);
            plugin.UpdateSettings(configuration);

            // Same rule as above: a present but non-numeric SqlQueryTimeout sets the default, and a
            // missing one leaves the current override.
            if (configuration.ContainsKey("SqlQueryTimeout"))
            {
                int timeout;
                if (!int.TryParse(configuration.GetSetting("SqlQueryTimeout"), out timeout))
                { timeout = CxtbllAccess.DEFAULT_TIMEOUT; }
                CxtbllAccess.OverrideQueryTimeout = timeout;
            }
            return plugin;
        }

    }
}
