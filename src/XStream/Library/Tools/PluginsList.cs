/*
 * Keeps plugin records (id, assembly hash, assembly name) in a public thread-safe dictionary keyed
 * by int.
 */
using System.Collections.Concurrent;

namespace LordeVan.XStream.Library.Tools {

	public class PluginsList {
		public ConcurrentDictionary<int, Plugin> Plugins = new ConcurrentDictionary<int, Plugin>();
	}

	public class Plugin {
		public string PluginID { get; set; }
		public string AssemblyBinaryHash { get; set; }
		public string AssemblyName { get; set; }
	}
}
