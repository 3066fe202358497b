/*
 * Data holder of four strings: two plugin identifiers, a connection string and an instance.
 */
namespace LordeVan.XStream.Library.Tools {
	public class Plugin32BitMessage {
		public string PluginID { get; set; }
		public string PluginPKID { get; set; }
		public string ConnectionString { get; set; }
		public string Instance { get; set; }
	}
}
