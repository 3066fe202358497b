using System;
using System.Collections.Generic;
using System.Data;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// Marks a batch plugin type with its export id (the PluginExportType of its schedule rows).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class PluginExportTypeAttribute : Attribute
    {
        public PluginExportTypeAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }

    /// <summary>
    /// Marks a queue plugin type with its export id; it is a plugin export type too, so plugin
    /// import lists queue plugins as well.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExportTypeAttribute : PluginExportTypeAttribute
    {
        public ExportTypeAttribute(string description) : base(description)
        {
        }
    }

    /// <summary>A batch plugin run once per pending schedule row.</summary>
    public interface IXStreamBatchPlugin
    {
        void UpdateSettings(IXStreamPluginConfiguration configuration);
        void Process(DataRow row);
    }

    /// <summary>An older batch plugin that exports everything its settings name.</summary>
    public interface IXExportAllPlugin
    {
        void UpdateSettings(Dictionary<string, string> settings);
        string ExportAll();
    }

    /// <summary>A queue plugin run once per pending queue entry.</summary>
    public interface IXStreamQueuePlugin
    {
        void UpdateSettings(IXStreamPluginConfiguration configuration);
        void Process(DataRow row);
    }

    /// <summary>An older queue plugin; an empty result means the entry was exported.</summary>
    public interface IXExportQueuePlugin
    {
        void UpdateSettings(Dictionary<string, string> settings);
        string Export(DataRow row);
    }

    public interface IXStreamWebServicePlugin
    {
        void UpdateSettings(IXStreamPluginConfiguration configuration);
    }

    /// <summary>A plugin whose errors are e-mailed by an error e-mail manager.</summary>
    public interface IManagedErrorEmailPlugin
    {
        IXStreamPluginConfiguration Configuration { get; }

        /// <summary>Raised with the text of an error to e-mail.</summary>
        event EventHandler<string> ErrorEmail;
    }

    public interface IErrorEmailManager
    {
        void SetErrorEmailHandler(IManagedErrorEmailPlugin plugin);
        void RemoveErrorEmailHandler(IManagedErrorEmailPlugin plugin);
        void LoadAConfiguration(IXStreamPluginConfiguration configuration);
    }
}
