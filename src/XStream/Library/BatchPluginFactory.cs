/*
 * Adds two creators that each build a new object of the factory's ExportPlugin type with Activator
 * and return it as the older or the newer batch plugin interface.
 */
using System;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
	public class BatchPluginFactory : PluginFactory
	{
		public BatchPluginFactory(Type pluginType, string instance, DateTime updatedWhen,
			Type Interface) : base(pluginType, instance, updatedWhen, Interface) { }

		public BatchPluginFactory(Type pluginType, string instance) : base(pluginType, instance) { }      

		/// <summary>
		/// The as cast gives null when the created type does not implement IXExportAllPlugin.
		/// </summary>
		public IXExportAllPlugin GetNewPlugin()
		{
			return Activator.CreateInstance(ExportPlugin) as IXExportAllPlugin;
		}

		public IXStreamBatchPlugin GetNewBatchPlugin()
		{
			return Activator.CreateInstance(ExportPlugin) as IXStreamBatchPlugin;
		}
	}
}
