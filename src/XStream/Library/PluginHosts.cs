/*
 * Wraps four plugin interfaces in the host shapes the batch and queue runners use, forwarding each
 * settings and work call to the wrapped plugin. The two batch hosts create their own
 * ConfigurationSettings and hand it to the plugin on UpdateSettings. The two queue hosts pass the
 * Configuration they inherit from HostContact. UpdateSettings is the only point where a plugin
 * receives its configuration, so it must run before Process or ExportAll if the plugin needs its
 * settings.
 */
using System;
using System.Data;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>Runs an IXStreamBatchPlugin as a batch: its settings, then the schedule row.</summary>
    public class XStreamBatchPluginHost : IBatch
    {
        private readonly IXStreamBatchPlugin plugin;
        private readonly ConfigurationSettings configuration = new ConfigurationSettings();

        public XStreamBatchPluginHost(IXStreamBatchPlugin plugin)
        {
            this.plugin = plugin;
        }

        public ConfigurationSettings Configuration { get { return configuration; } }

        public void UpdateSettings()
        {
            // This batch plugin gets the whole configuration object, while ExportAllPluginHost
            // passes only its Settings.
            plugin.UpdateSettings(configuration);
        }

        public void Process(DataRow row)
        {
            plugin.Process(row);
        }
    }

    /// <summary>Runs an IXExportAllPlugin as a batch contact.</summary>
    public class ExportAllPluginHost : IBatchContact, IManagedErrorEmailPlugin
    {
        private readonly IXExportAllPlugin plugin;
        private readonly ConfigurationSettings configuration = new ConfigurationSettings();

        public ExportAllPluginHost(IXExportAllPlugin plugin)
        {
            this.plugin = plugin;
        }

        public ConfigurationSettings Configuration { get { return configuration; } }

        IXStreamPluginConfiguration IManagedErrorEmailPlugin.Configuration
        {
            // If the plugin manages its own error emails, its configuration is reported; otherwise
            // the host's own is used. Because the fallback field is readonly and set at
            // construction, this property never returns null.
            get { return (plugin as IManagedErrorEmailPlugin)?.Configuration ?? configuration; }
        }

        event EventHandler<string> IManagedErrorEmailPlugin.ErrorEmail
        {
            // Subscriptions go straight to the plugin's event. For a plugin that does not
            // implement IManagedErrorEmailPlugin, they are silently dropped, so handlers added
            // here never fire.
            add { if (plugin is IManagedErrorEmailPlugin managed) managed.ErrorEmail += value; }
            remove { if (plugin is IManagedErrorEmailPlugin managed) managed.ErrorEmail -= value; }
        }

        public void UpdateSettings()
        {
            plugin.UpdateSettings(configuration.Settings);
        }

        public string ExportAll()
        {
            return plugin.ExportAll();
        }
    }

    /// <summary>The attempt tiers for an IXStreamQueuePlugin's entries.</summary>
    public class XStreamQueuePluginHost : HostContact
    {
        private readonly IXStreamQueuePlugin plugin;

        public XStreamQueuePluginHost(IXStreamQueuePlugin plugin)
        {
            this.plugin = plugin;
        }

        public override void UpdateSettings()
        {
            // The two queue hosts differ only here: this one passes the whole inherited
            // Configuration, and ExportQueuePluginHost passes only its Settings.
            plugin.UpdateSettings(Configuration);
        }
    }

    /// <summary>The attempt tiers for an IXExportQueuePlugin's entries.</summary>
    public class ExportQueuePluginHost : HostContact
    {
        private readonly IXExportQueuePlugin plugin;

        public ExportQueuePluginHost(IXExportQueuePlugin plugin)
        {
            this.plugin = plugin;
        }

        public override void UpdateSettings()
        {
            plugin.UpdateSettings(Configuration.Settings);
        }
    }
}
