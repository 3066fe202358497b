/*
 * Pairs a loaded plugin assembly with the UpdatedWhen value read from its database row.
 */
using System;
using System.Reflection;

namespace LordeVan.XStream.Library
{
	public class PluginAssemblyHost
	{
		public Assembly PluginAssembly { get; set; }

		public DateTime UpdatedWhen { get; set; }

		public PluginAssemblyHost(Assembly assembly, DateTime updated)
		{
			PluginAssembly = assembly;
			UpdatedWhen = updated;
		}
	}
}
