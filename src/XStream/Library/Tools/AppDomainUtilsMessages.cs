/*
 * Plain data holders with public get/set properties. The first pairs an AppDomain with run state:
 * an unload flag, an occurrence count, the last run time, a running flag and a CXTID string. The
 * other two share one shape (domain name, processor time, memory figure, assembly count) and
 * differ only in the name of the memory property.
 */
using System;

namespace LordeVan.XStream.Library.Tools {
	public class AppDomainUtilsPluginDomain {
		public bool unloadDomain { get; set; }
		public AppDomain Domain { get; set; }
		public int Ocurrences { get; set; }
		public DateTime LastRun { get; set; }
		public bool IsRunning { get; set; }
		public string CXTID { get; set; }
	}

	public class AppDomainUtilsLogging {
		public string DomainName { get; set; }
		public double TotalProcessorTime { get; set; }
		public double SurvivedMemory { get; set; }
		public int AssembliesCount { get; set; }
	}

	public class AppDomainUtilsLoggingHistory {
		public string DomainName { get; set; }
		public double TotalProcessorTime { get; set; }
		public double TotalSurvivedMemory { get; set; }
		public int AssembliesCount { get; set; }
	}
}
