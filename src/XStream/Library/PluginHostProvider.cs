/*
 * Keeps process-wide lists of queue and batch plugin factories and fills them on demand from
 * plugin assemblies stored in the database. A lookup that misses calls LoadPlugin, which fetches
 * the assembly bytes, checks them inside a short-lived AppDomain, loads them into the current
 * domain and registers a factory for the exported type whose export type matches the requested ID.
 * A separate import path scans the Plugins folder, reads each file's plugin IDs in a child domain
 * and inserts or updates the stored binary, after which the files can be deleted. Lookups accept
 * factories for the current CxtbllAccess.Instance or with no instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using LordeVan.XStream.Interfaces;
using Newtonsoft.Json;

namespace LordeVan.XStream.Library
{
	public static class PluginHostProvider
	{
		private static readonly notLog4Net _log = new notLog4Net(typeof(PluginHostProvider));

		/// <summary>
		/// Provides access to the logging capabilities.
		/// </summary>
		public static notLog4Net Log => _log;

		/// <summary>
		/// Gets the entire list of QueuePlugIns in the system.
		/// </summary>
		public static List<QueuePluginFactory> QueuePluginFactories
		{
			get
			{
				// The list is created on first access, so callers never get null, and the same
				// list instance is returned from then on.
				if (queuePluginFactories == null)
				{
					queuePluginFactories = new List<QueuePluginFactory>();
				}
				return queuePluginFactories;
			}
		}

		/// <summary>
		/// Gets the entire list of BatchPlugins loaded into the system.
		/// </summary>
		public static List<BatchPluginFactory> BatchPluginFactories
		{
			get
			{
				// Created lazily in the same way as the queue list.
				if (batchPluginFactories == null)
				{
					batchPluginFactories = new List<BatchPluginFactory>();
				}
				return batchPluginFactories;
			}
		}

		/// <summary>
		/// Backing stores for the lazily created properties; every use elsewhere in this class goes
		/// through those properties.
		/// </summary>
		private static List<QueuePluginFactory> queuePluginFactories;
		private static List<BatchPluginFactory> batchPluginFactories;

		/// <summary>
		/// Seaches the existing store of loaded queue plugin factories for the one that matches the pluginID provided.
		/// </summary>
		/// <param name="pluginID">The plugin ID of the queue plugin you require.</param>
		/// <returns></returns>
		public static QueuePluginFactory FindQueuePluginFactory(string pluginID)
		{
			// Matching ignores case on the export type and accepts a factory tied to the current
			// CxtbllAccess.Instance or one with a null instance; Find returns the first such entry
			// in list order, so when two entries qualify the earlier one wins.
			return QueuePluginFactories.Find(p =>
				p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) && (p?.Instance == CxtbllAccess.Instance || p?.Instance == null));
		}

		/// <summary>
		/// Searches the existing store of loaded queue plugin factories for the one that matches the plugin ID provided.
		/// If none are found, the db is then searched and returned. If nothing is found. Null is returned.
		/// </summary>
		/// <param name="pluginExportType"></param>
		/// <param name="pluginExportPKID"></param>
		/// <param name="connectionString"></param>
		/// <param name="instance"></param>
		/// <param name="syradexID"></param>
		/// <param name="serviceDBs"></param>
		/// <param name="isHosted"></param>
		/// <returns></returns>
		public static QueuePluginFactory FindQueuePluginFactory(string pluginExportType, string pluginExportPKID, string connectionString, string instance, string syradexID, string serviceDBs, bool isHosted)
		{
			// The in-memory lookup runs first, so the database is queried only on a miss.
			var fact = FindQueuePluginFactory(pluginExportType);
			if (fact == null)
			{
				// A type already registered as a batch plugin is reported as a mismatch rather
				// than loaded again from the database as a queue plugin.
				// The registered batch factory stays in use, so it is not disposed here.
				if (FindBatchPluginFactory(pluginExportType) != null)
				{
					// The plugin ID is not found in the known *queue* plugins, but it is a known *batch* plugin.
					throw new Exception($"Plugin Type Mismatch: {pluginExportType} not found as a queue plugin, but found as a batch plugin.");
				}
				// LoadPlugin swaps in the newly built factory, so the second lookup can see it;
				// fact stays null when the PKID is not a number, the row has no binary, validation
				// fails or no exported type matches the ID.
				LoadPlugin(pluginExportType, pluginExportPKID, connectionString, instance, syradexID, serviceDBs,
					isHosted);
				fact = FindQueuePluginFactory(pluginExportType);
			}
			return fact;
		}

		/// <summary>
		/// Seaches the existing store of loaded queue plugin factories for the one that matches the pluginID provided.
		/// </summary>
		/// <param name="pluginID">The plugin ID of the queue plugin you require.</param>
		/// <returns></returns>
		public static BatchPluginFactory FindBatchPluginFactory(string pluginID)
		{
			// Same matching rules as the queue lookup, applied to the batch list.
			return BatchPluginFactories.Find(p =>
				p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) && (p.Instance == CxtbllAccess.Instance || p.Instance == null));
		}

		/// <summary>
		/// Loads the assembly for one plugin row and registers factories in four passes, two for
		/// queue factories and two for batch factories; a pass keeps a type only when it carries
		/// that pass's export attribute and implements that pass's interface, and only a type whose
		/// PluginExportType equals pluginID is registered. Nothing happens when no assembly comes
		/// back.
		/// </summary>
		internal static void LoadPlugin(string pluginID, string pluginPKID, string connectionString, string instance,
			string syradexID, string serviceDBs, bool isHosted)
		{
			PluginAssemblyHost hostAssembly = GetPluginAssemblyFromDatabase(pluginID, pluginPKID, connectionString, instance,
				syradexID, serviceDBs, isHosted);
			if (hostAssembly?.PluginAssembly != null)
			{
				var types = new List<Type>();
				// If GetTypes throws, no types are added, so every pass below finds nothing and no
				// factory is registered; only the first loader exception is logged.
				try
				{
					types.AddRange(hostAssembly.PluginAssembly.GetTypes());
				}
				catch (ReflectionTypeLoadException rtlEx)
				{
					Log.Error(rtlEx.LoaderExceptions[0].Message, rtlEx.LoaderExceptions[0].InnerException);
				}
				catch (Exception ex)
				{
					Log.Error("Error evaluating queue plugin assembly " + hostAssembly.PluginAssembly.FullName, ex);
				}

				// add in the old queue plugins
				foreach (var pluginType in types.FindAll(t =>
				{
					var allInterfaces = new List<Type>(t.GetInterfaces());
					var ats = t.GetCustomAttributes(typeof(ExportTypeAttribute), true);
					return ats != null && ats.Length > 0 && allInterfaces.Contains(typeof(IXExportQueuePlugin));
				}))
				{
					// A factory is built for each candidate type, but only one whose export type
					// equals pluginID is kept.
					var dllHost = new QueuePluginFactory(pluginType, CxtbllAccess.Instance, hostAssembly.UpdatedWhen,
						typeof(IXExportQueuePlugin));
					if (
						dllHost.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
					{
						// The factory already held for this ID and instance is removed before the
						// new one is added, so a reload replaces the entry rather than adding a
						// second one.
						var existing = QueuePluginFactories.Find(p =>
							p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) &&
							(p.Instance == CxtbllAccess.Instance || p.Instance == null));
						try
						{
							// Dispose sits in finally so the old factory is disposed even if
							// Remove throws; with no match, Remove(null) returns false and the
							// null-conditional skips Dispose.
							QueuePluginFactories.Remove(existing);
						}
						finally
						{
							existing?.Dispose();
						}
						QueuePluginFactories.Add(dllHost);
					}
				}

				// add in the new PullPushPluginInterface
				foreach (var pluginType in types.FindAll(t =>
				{
					var allInterfaces = new List<Type>(t.GetInterfaces());
					var ats = t.GetCustomAttributes(typeof(ExportTypeAttribute), true);
					return ats != null && ats.Length > 0 && allInterfaces.Contains(typeof(IXStreamQueuePlugin));
				}))
				{
					var dllHost = new QueuePluginFactory(pluginType, CxtbllAccess.Instance, hostAssembly.UpdatedWhen,
						typeof(IXStreamQueuePlugin));
					if (dllHost.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
					{
						// The using block disposes the old factory once it is removed; a null
						// match is allowed, since using skips Dispose on null.
						using (var existing = QueuePluginFactories.Find(p =>
							p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) &&
							(p.Instance == CxtbllAccess.Instance || p.Instance == null)))
						{
							QueuePluginFactories.Remove(existing);
						}
						QueuePluginFactories.Add(dllHost);
					}
				}

				// add in the old batch plugins
				foreach (var pluginType in types.FindAll(t =>
				{
					var allInterfaces = new List<Type>(t.GetInterfaces());
					var ats = t.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);
					return ats != null && ats.Length > 0 && allInterfaces.Contains(typeof(IXExportAllPlugin));
				}))
				{
					var dllHost = new BatchPluginFactory(pluginType, CxtbllAccess.Instance, hostAssembly.UpdatedWhen,
						typeof(IXExportAllPlugin));
					if (dllHost.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
					{
						var existing = BatchPluginFactories.Find(p =>
							p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) &&
							(p.Instance == CxtbllAccess.Instance || p.Instance == null));
						try
						{
							BatchPluginFactories.Remove(existing);
						}
						finally
						{
							existing?.Dispose();
						}
						BatchPluginFactories.Add(dllHost);
					}
				}

				// add in the new IPluginInterface
				foreach (var pluginType in types.FindAll(t =>
				{
					var allInterfaces = new List<Type>(t.GetInterfaces());
					var ats = t.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);
					return ats != null && ats.Length > 0 && allInterfaces.Contains(typeof(IXStreamBatchPlugin));
				}))
				{
					var dllHost = new BatchPluginFactory(pluginType, CxtbllAccess.Instance, hostAssembly.UpdatedWhen, typeof(IXStreamBatchPlugin));
					if (dllHost.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase))
					{
						using (var existing = BatchPluginFactories.Find(p =>
							p != null && p.PluginExportType.Equals(pluginID, StringComparison.OrdinalIgnoreCase) &&
							(p.Instance == CxtbllAccess.Instance || p.Instance == null)))
						{
							BatchPluginFactories.Remove(existing);
						}

						BatchPluginFactories.Add(dllHost);
					}
				}
			}
		}

		/// <summary>
		/// Copies one plugin file into the database for each plugin ID it declares: existing rows
		/// are updated when their stored version is not newer than the file's FileVersion, and an
		/// ID with no row gets a new one.
		/// </summary>
		private static void MoveAssemblyToDataBase(string filename, string instance, string connectionString, string syradexID,
			string serviceDBs)
		{
			FileVersionInfo ver = FileVersionInfo.GetVersionInfo(filename);
			var assemblyBytes = File.ReadAllBytes(filename);
			// An empty ID list, as returned after a failure in the child domain, leaves the
			// database untouched.
			var pluginIDs = getPluginIDsFromPlugin(filename, instance, connectionString, syradexID, serviceDBs);
			foreach (var pluginID in pluginIDs)
			{
				CxtbllAccess syradexDb = new CxtbllAccess();
				// IncludeAssembly 0 asks for the row without its binary, since only the version
				// and PKID are read here.
				var parms = new List<Parameter>
				{
					new Parameter("@PluginID", SqlDbType.VarChar, pluginID, 15),
					new Parameter("@IncludeAssembly", SqlDbType.Bit, 0),
				};
				using (var pluginTable = syradexDb.FetchSP("spXS_GetPlugin", parms).Tables[0])
				{
					if (pluginTable != null && pluginTable.Rows.Count > 0)
					{
						//update plugin
						foreach (DataRow row in pluginTable.Rows)
						{
							Version pluginVersion;
							if (row["AssemblyVersion"] != null &&
							    row["AssemblyVersion"].ToString().Split(new[] {'.'}).Length == 4)
							{
								pluginVersion = new Version(row["AssemblyVersion"].ToString());
							}
							else
							{
								pluginVersion = new Version("1.0.0.0");
							}
							var dllVersion = new Version(ver.FileVersion);
							if (pluginVersion.CompareTo(dllVersion) <= 0)
							{
								// A PKID that does not parse leaves pkid at 0.
								int.TryParse(row["PKID"].ToString(), out var pkid);
								parms = new List<Parameter>();
								parms.Add(new Parameter("@PKID", SqlDbType.Int, pkid));
								parms.Add(new Parameter("@PluginID", SqlDbType.VarChar, pluginID, 15));
								parms.Add(new Parameter("@AssemblyName", SqlDbType.VarChar,
									Path.GetFileName(filename), 150));
								parms.Add(new Parameter("@AssemblyBinary", SqlDbType.VarBinary, assemblyBytes, -1));
								parms.Add(new Parameter("@AssemblyVersion", SqlDbType.VarChar, ver.FileVersion, 100));
								parms.Add(new Parameter("@UpdatedBy", SqlDbType.VarChar, "X Stream", 50));
								syradexDb.FetchSP("spXS_UpdatePlugin", parms);
							}
						}
					}
					else
					{
						// insert new plugin
						parms = new List<Parameter>();
						parms.Add(new Parameter("@PluginID", SqlDbType.VarChar, pluginID, 15));
						parms.Add(new Parameter("@AssemblyName", SqlDbType.VarChar, Path.GetFileName(filename),
							150));
						parms.Add(new Parameter("@AssemblyBinary", SqlDbType.VarBinary, assemblyBytes, -1));
						parms.Add(new Parameter("@AssemblyVersion", SqlDbType.VarChar, ver.FileVersion, 100));
						parms.Add(new Parameter("@UpdatedBy", SqlDbType.VarChar, "X Stream", 50));
						syradexDb.FetchSP("spXS_InsertPlugin", parms);
					}
				}
			}
		}

		/// <summary>
		/// Reads the plugin IDs a file declares without loading it into the current domain: inputs
		/// go to a child domain through SetData, ReferenceLoader runs there, and the IDs come back
		/// as a JSON list stored under "pluginIDs" in that domain's data.
		/// </summary>
		private static List<string> getPluginIDsFromPlugin(string filename, string instance, string connectionString, string syradexID,
			string serviceDBs)
		{
			var pluginIDs = new List<string>();
			// Declared outside the try so finally can unload it even when setup fails partway.
			AppDomain childDomain = null;
			try
			{
				// The GUID prefix keeps the domain name unique when the same file is examined
				// again.
				string domainName = Guid.NewGuid() + "_" + filename;
				AppDomainSetup domainSetup = new AppDomainSetup
				{
					ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
					LoaderOptimization = LoaderOptimization.SingleDomain,
					ShadowCopyFiles = "true"
				};
				childDomain = AppDomain.CreateDomain(domainName, null, domainSetup);
				childDomain.SetData("filename", filename);
				childDomain.SetData("connectionString", connectionString);
				childDomain.SetData("instance", instance);
				childDomain.SetData("syradexID", syradexID);
				childDomain.SetData("serviceDBs", serviceDBs);

				Type loaderType = typeof(ReferenceLoader);
				// The loader is created inside the child domain, so getPluginIDs runs there and
				// sees the values set above.
				using (var loader = (ReferenceLoader)childDomain.CreateInstanceAndUnwrap(
					loaderType.Assembly.FullName,
					loaderType.FullName, false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null, CultureInfo.CurrentCulture,
					new object[] { }))
				{
					AssemblyResolveUtils.Initialize(childDomain);
					loader.getPluginIDs();
				}
				// A missing "pluginIDs" entry ends in the catch below, and the empty list created
				// at the start is returned.
				pluginIDs = (List<string>)JsonConvert.DeserializeObject(childDomain.GetData("pluginIDs").ToString(), typeof(List<string>));
			}
			catch (Exception ex)
			{
				Log.Error(ex, null);
			}
			finally
			{
				// The child domain is unloaded on every path; after an exception an empty list is
				// returned.
				try
				{
					if (childDomain != null)
					{
						AppDomain.Unload(childDomain);
					}
				}
				catch (Exception ex)
				{
					Log.Error(ex, null);
				}
			}
			return pluginIDs;
		}

		/// <summary>
		/// Returns full paths of plugin files in the Plugins folder under the current working
		/// directory, or null when that folder does not exist; an existing folder with no matches
		/// gives an empty array.
		/// </summary>
		public static string[] GetPluginAssemblyFileNames()
		{
			List<string> assemblies = null;

			string[] pluginAssemblies = null;
			var di = new DirectoryInfo(Path.Combine(Environment.CurrentDirectory, "Plugins"));
			if (di.Exists)
			{
				// get a list of files to import
				var pltFileList = new List<FileInfo>();
				pltFileList.AddRange(di.GetFiles("*.plugin"));
				pltFileList.AddRange(di.GetFiles("*.plugin.dll"));
				pltFileList.AddRange(di.GetFiles("*.plugin1024.dll"));
				// The broad pattern is tried only when none of the three specific patterns
				// matched. Example: a folder holding only abcpluginhost.dll returns that file, but
				// once X.plugin.dll is added only X.plugin.dll is returned.
				if (pltFileList.Count <= 0)
					pltFileList.AddRange(di.GetFiles("*plugin*.dll"));

				assemblies = new List<string>();
				// exclude the translator for now, as it's not normally used and has the 'plugin' word in the title.
				if (pltFileList.Count > 0)
				{
					foreach (var fi in pltFileList)
					{
						// The comparison is exact and case-sensitive, so only this spelling of the
						// name is skipped.
						if (!fi.Name.Equals("XTranslatorPlugin.dll"))
						{
							assemblies.Add(fi.FullName);
						}
					}
				}

				pluginAssemblies = assemblies.ToArray();
			}
			return pluginAssemblies;
		}

		public static void ImportPluginsFromFileToDB(string[] filenames, string instance, string connectionString, string syradexID, string serviceDBs)
		{
			// Files are handled in order, and an exception from one stops the rest because
			// MoveAssemblyToDataBase has no catch of its own; a null array does nothing.
			if (filenames != null)
				foreach (var filename in filenames) MoveAssemblyToDataBase(filename, instance, connectionString, syradexID, serviceDBs);
		}

		public static void DeleteFiles(string[] filenames)
		{
			if (filenames != null)
				foreach (var filename in filenames)
					try
					{
						// A failed delete is logged and the loop goes on to the next file.
						File.Delete(filename);
					}
					catch (Exception ex)
					{
						Log.Error("Failed to delete file, assembly: " + filename, ex);
					}
		}

		/// <summary>
		/// Gets the Plugin byte[] from the database.
		/// </summary>
		/// <param name="pluginID"></param>
		/// <param name="pluginPKID"></param>
		/// <param name="connectionString"></param>
		/// <param name="instance"></param>
		/// <param name="syradexID"></param>
		/// <param name="serviceDBs"></param>
		/// <param name="isHosted"></param>
		/// <returns></returns>
		public static PluginAssemblyHost GetPluginAssemblyFromDatabase(string pluginID, string pluginPKID,
			string connectionString, string instance, string syradexID, string serviceDBs, bool isHosted)
		{
			// Stays null unless pluginPKID parses as an integer, the row exists, its
			// AssemblyBinary is not null and the check in the child domain accepts the bytes for
			// pluginID.
			PluginAssemblyHost plugin = null;
			int pkid = 0;
			if (int.TryParse(pluginPKID, out pkid))
			{
				CxtbllAccess syradexDb = new CxtbllAccess(connectionString, instance, syradexID, isHosted);
				var parms = new List<Parameter>
				{
					new Parameter("PKID", SqlDbType.Int, pkid),
					new Parameter("IncludeAssembly", SqlDbType.Bit, 1),
				};
				// Only the first row is used; IncludeAssembly 1 asks for the binary with the row.
				using (var pluginTable = syradexDb.FetchSP("spXS_GetPlugin", parms).Tables[0])
				{
					if (pluginTable != null && pluginTable.Rows.Count > 0)
					{
						var row = pluginTable.Rows[0];
						if (!row.IsNull("AssemblyBinary"))
						{
							string domainName = Guid.NewGuid() + "_" + pluginPKID;
							var image = (byte[])row["AssemblyBinary"];

							// The check runs in a separate domain whose assemblies are dropped
							// when it is unloaded; only the boolean result comes back from it.
							AppDomainSetup domainSetup = new AppDomainSetup
							{
								ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
								LoaderOptimization = LoaderOptimization.MultiDomain
							};
							AppDomain childDomain = AppDomain.CreateDomain(domainName, null, domainSetup);
							childDomain.SetData("connectionString", connectionString);
							childDomain.SetData("instance", instance);
							childDomain.SetData("syradexID", syradexID);
							childDomain.SetData("serviceDBs", serviceDBs);

							bool valid = false;
							try
							{
								// If creating the loader or the check throws, the exception leaves
								// this method after the domain is unloaded in finally.
								ObjectHandle handle = Activator.CreateInstance(childDomain,
									typeof(ReferenceLoader).Assembly.FullName,
									typeof(ReferenceLoader).FullName, false, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, null,
									CultureInfo.CurrentCulture, new object[] { });
								using (var loader = (ReferenceLoader)handle.Unwrap())
								{
									AssemblyResolveUtils.Initialize(childDomain);
									valid = loader.isPluginValid(image, pluginID);
								}
							}
							finally
							{
								try
								{
									// The domain is unloaded also when the check throws. A failed
									// unload is only logged as a warning and does not change the
									// validity result.
									AppDomain.Unload(childDomain);
								}
								catch (Exception ex)
								{
									_log.Warn("Failed to unload childDomain", ex);
								}
							}

							if (valid)
							{
								AssemblyResolveUtils
									.Initialize(); // now assemblies could have been loaded in the child domain that are not in the curr domain
								string currentAssembly = row["AssemblyName"].ToString();
								// An assembly already in the current domain is reused when its
								// manifest module name contains the stored AssemblyName, ignoring
								// case, so a loaded plugin is not loaded a second time from the
								// bytes; for example stored "Foo.plugin.dll" matches a module
								// scoped "Foo.plugin.dll".
								var loadedAssemb = AppDomain.CurrentDomain.GetAssemblies()
									.FirstOrDefault(r => r.ManifestModule.ScopeName.IndexOf(currentAssembly, StringComparison.OrdinalIgnoreCase) != -1);
								DateTime updated = (DateTime)row["UpdatedWhen"];
								if (loadedAssemb == null)
								{
									loadedAssemb = Assembly.Load(image);
									// The raw image is stored in the current domain's data under
									// "rawbytes:" plus the full name, only when the assembly was
									// loaded from bytes here.
									AppDomain.CurrentDomain.SetData("rawbytes:" + loadedAssemb.FullName, image);
								}

								plugin = new PluginAssemblyHost(loadedAssemb, updated);
							}
							else
							{
								Log.Error("Failed to load pluginID: " + pluginID + ", pluginPKID: " + pluginPKID + " on domain: " + domainName, null);
							}
						}
					}
				}
			}
			return plugin;
		}

		/// <summary>
		/// Collects types from all given assemblies, logging and skipping any assembly whose types
		/// cannot be read, and keeps those with ExportTypeAttribute that implement
		/// IXExportQueuePlugin; null types are rejected.
		/// </summary>
		private static List<Type> GetExportQueuePlugIns(List<Assembly> assemblies)
		{
			var types = new List<Type>();
			foreach (var assembly in assemblies)
			{
				try
				{
					types.AddRange(assembly.GetTypes());
				}
				catch (ReflectionTypeLoadException rtlEx)
				{
					Log.Error(rtlEx.LoaderExceptions[0].Message, rtlEx.LoaderExceptions[0].InnerException);
				}
				catch (Exception ex)
				{
					Log.Error("Error evaluating queue plugin assembly " + assembly.FullName, ex);
				}
			}
			return types.FindAll(t =>
			{
				bool isQueueExport = false;
				if (t != null)
				{
					var allInterfaces = new List<Type>(t.GetInterfaces());
					var ats = t.GetCustomAttributes(typeof(ExportTypeAttribute), true);
					isQueueExport = ats != null && ats.Length > 0 && allInterfaces.Contains(typeof(IXExportQueuePlugin));
				}
				return isQueueExport;
			});
		}

		/// <summary>
		/// Same collection as the queue version, filtered on PluginExportTypeAttribute and
		/// IXExportAllPlugin; unlike that version it does not check for null types.
		/// </summary>
		private static List<Type> GetExportAllPlugIns(List<Assembly> assemblies)
		{
			var types = new List<Type>();
			foreach (var assembly in assemblies)
			{
				try
				{
					types.AddRange(assembly.GetTypes());
				}
				catch (ReflectionTypeLoadException rtlEx)
				{
					Log.Error(rtlEx.LoaderExceptions[0].Message, rtlEx.LoaderExceptions[0].InnerException);
				}
				catch (Exception ex)
				{
					Log.Error("Error evaluating batch plugin assembly " + assembly.FullName, ex);
				}
			}
			return types.FindAll(t =>
			{
				var allInterfaces = new List<Type>(t.GetInterfaces());
				var ats = t.GetCustomAttributes(typeof(PluginExportTypeAttribute), true);
				return ats != null && ats.Length > 0 && allInterfaces.Contains(typeof(IXExportAllPlugin));
			});
		}
	}
}
