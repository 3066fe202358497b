/*
 * Holds what a factory knows about one plugin type: the type itself, its instance name, and the
 * export id read from the type's PluginExportTypeAttribute. Subclasses call one of the two
 * protected constructors, and the properties are set only there.
 */
using System;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Creates instances of one plugin type. A factory is disposed when a newer one replaces it;
    /// Dispose releases nothing.
    /// </summary>
    public abstract class PluginFactory : IDisposable
    {
        /// <summary>
        /// Chains to the two-argument constructor first, so the type, instance and export id are
        /// set before UpdatedWhen and Interface; the shorter constructor leaves Interface null and
        /// UpdatedWhen at DateTime.MinValue.
        /// </summary>
        protected PluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface) : this(pluginType, instance)
        {
            UpdatedWhen = updatedWhen;
            this.Interface = Interface;
        }

        protected PluginFactory(Type pluginType, string instance)
        {
            ExportPlugin = pluginType;
            Instance = instance;
            var attributes = pluginType.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);
            // Inherited attributes count, only the first one found is used, and a type without the
            // attribute gets an empty export id, not null.
            PluginExportType = attributes.Length > 0 ? ((PluginExportTypeAttribute)attributes[0]).Description : string.Empty;
        }

        public Type ExportPlugin { get; private set; }
        public Type Interface { get; private set; }
        public string PluginExportType { get; private set; }
        public string Instance { get; private set; }
        public DateTime UpdatedWhen { get; private set; }

        public void Dispose()
        {
        }
    }
}
