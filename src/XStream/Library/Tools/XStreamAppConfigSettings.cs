/*
 * Holds the service's runtime settings. The constructor fills them with built-in defaults, and
 * Deserialize then overwrites them from a Configuration's appSettings. Each setting is read
 * through GetConfigSetting, which falls back to its default when the key is missing or its text
 * cannot be converted. Numeric results are turned into absolute values, and most are reset to
 * their default if they end up zero. Domain thresholds come from XStream.thresholds.config beside
 * the entry assembly when that file exists, and otherwise from the given configuration.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace LordeVan.XStream.Library.Tools {
	public class XStreamAppConfigSettings {
		/// <summary>
		/// These defaults are 0 or false, and their settings get no zero check in Deserialize, so 0
		/// stays in effect unless the configuration sets another value.
		/// </summary>
		private int DEF_APPDOMAINMAXOCCURRENCES = 0;
		private int DEF_APPDOMAINMAXLIFETIME_SEC = 0;
		private bool DEF_EnableAzureConfigFileSystemWatcher = false;

		public int InstanceProcessingInterval { get; set; }
		public int ImportantProcessProcessingInterval { get; set; }
		public string WorkingDirectory { get; set; }
		public int AppDomainsLoggingInterval { get; set; }
		public int AppDomainsSamplingInterval { get; set; }
		public int FatalLoggingInterval { get; set; }
		public int MaxParallelism_PostProcess { get; set; }
		public int MaxParallelism_AuditTrail { get; set; }
		public int MaxParallelism_Reoptimization { get; set; }
		public int AppDomainMaxOccurrences { get; set; }
		public int AppDomainMaxLifetime_SEC { get; set; }
		public DomainThresholds domainThresholds { get; set; }
		public string thresholdConfig { get; set; }
		public int PushNotificationDelay { get; set; }
		public int tblProfileCheckInterval_SEC { get; set; }
		public int CheckInTimeMS { get; set; }
		public string SMSnotificationsURL { get; set; }
		public int SMSnotificationsURLtimeout { get; set; }
		public bool EnableAzureConfigFileSystemWatcher { get; set; }

		#region WCF Parameters and defaults

		/// <summary>
		/// appSettings key names. Each value is converted to the type of its property.
		/// </summary>
		private string AppSettingsKey_InstanceProcessingInterval = "DoWorkInterval_MS";
		private string AppSettingsKey_ImportantProcessProcessingInterval = "DoImportantProcessesInterval_MS";
		private string AppSettingsKey_AppDomainsLoggingInterval = "AppDomainsLoggingInterval_SEC";
		private string AppSettingsKey_AppDomainsSamplingInterval = "AppDomainsSamplingInterval_SEC";
		private string AppSettingsKey_FatalLoggingInterval = "FatalLoggingInterval_SEC";
		private string AppSettingsKey_MaxParallelism_PostProcess = "MaxParallelism_PostProcess";
		private string AppSettingsKey_MaxParallelism_AuditTrail = "MaxParallelism_AuditTrail";
		private string AppSettingsKey_MaxParallelism_Reoptimization = "MaxParallelism_Reoptimization";
		private string AppSettingsKey_AppDomainMaxOccurrences = "AppDomainMaxOccurrences";
		private string AppSettingsKey_AppDomainMaxLifetime_SEC = "AppDomainMaxLifetime_SEC";
		private string AppSettingsKey_PushNotificationDelay = "PushNotificationDelay_SEC";
		private string AppSettingsKey_tblProfileCheckInterval_SEC = "tblProfileCheckInterval_SEC";
		private string AppSettingsKey_CheckInTimeMS = "CheckInTimeMS";
		private string AppSettingsKey_SMSnotificationsURL = "SMSnotificationsURL";
		private string AppSettingsKey_SMSnotificationsURLtimeout = "SMSnotificationsURLtimeout";
		private string AppSettingsKey_EnableAzureConfigFileSystemWatcher = "EnableAzureConfigFileSystemWatcher";

		#endregion WCF Parameters and defaults

		#region DEFAULTS

		/// <summary>
		/// Fallback values, used both by the constructor and whenever a key is missing,
		/// unconvertible or zero.
		/// </summary>
		private int DEF_DOWORKINTERVAL_MS = 1200;
		private int DEF_DOIMPORTANTPROCESSESINTERVAL_MS = 800;
		private int DEF_APPDOMAINSLOGGINGINTERVAL_SEC = 300;
		private int DEF_APPDOMAINSSAMPLINGINTERVAL_SEC = 15;
		private int DEF_FATALLOGGINGINTERVAL_SEC = 3600;
		private int DEF_MAXPARALLELISM_POSTPROCESS = 10;
		private int DEF_MAXPARALLELISM_AUDITTRAIL = 10;
		private int DEF_MAXPARALLELISM_REOPTIMIZATION = 10;
		private int DEF_PushNotificationDelay_SEC = 10;
		private int DEF_tblProfileCheckInterval_SEC = 300;
		private int DEF_CHECKINTIMEMS = 15000;
		private string DEF_SMSnotificationsURL = "https://sms.example/LicensingService/LicensingService.svc/SMS";
		private int DEF_SMSnotificationsURLtimeout = 10000;

		#endregion DEFAULTS

		public XStreamAppConfigSettings() {
			InstanceProcessingInterval = DEF_DOWORKINTERVAL_MS;
			ImportantProcessProcessingInterval = DEF_DOIMPORTANTPROCESSESINTERVAL_MS;
			// Deserialize never reads WorkingDirectory, so it stays empty unless a caller sets it.
			WorkingDirectory = string.Empty;
			AppDomainsLoggingInterval = DEF_APPDOMAINSLOGGINGINTERVAL_SEC;
			AppDomainsSamplingInterval = DEF_APPDOMAINSSAMPLINGINTERVAL_SEC;
			FatalLoggingInterval = DEF_FATALLOGGINGINTERVAL_SEC;
			MaxParallelism_PostProcess = DEF_MAXPARALLELISM_POSTPROCESS;
			MaxParallelism_AuditTrail = DEF_MAXPARALLELISM_AUDITTRAIL;
			MaxParallelism_Reoptimization = DEF_MAXPARALLELISM_REOPTIMIZATION;
			AppDomainMaxOccurrences = DEF_APPDOMAINMAXOCCURRENCES;
			AppDomainMaxLifetime_SEC = DEF_APPDOMAINMAXLIFETIME_SEC;
			PushNotificationDelay = DEF_PushNotificationDelay_SEC;
			tblProfileCheckInterval_SEC = DEF_tblProfileCheckInterval_SEC;
			CheckInTimeMS = DEF_CHECKINTIMEMS;
			SMSnotificationsURL = DEF_SMSnotificationsURL;
			SMSnotificationsURLtimeout = DEF_SMSnotificationsURLtimeout;
			EnableAzureConfigFileSystemWatcher = DEF_EnableAzureConfigFileSystemWatcher;
		}

		/// <summary>
		/// Returns false for a null configuration, or when anything in the outer try throws. In
		/// that case the settings assigned before the failure keep their new values and the rest
		/// keep their old ones.
		/// </summary>
		public bool Deserialize(Configuration config) {
			if (config == null) return false;
			try {
				// Math.Abs throws OverflowException for int.MinValue. The outer catch then returns
				// false, leaving this and all later settings unchanged.
				InstanceProcessingInterval = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_InstanceProcessingInterval, DEF_DOWORKINTERVAL_MS));
				ImportantProcessProcessingInterval = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_ImportantProcessProcessingInterval, DEF_DOIMPORTANTPROCESSESINTERVAL_MS));
				AppDomainsLoggingInterval = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_AppDomainsLoggingInterval, DEF_APPDOMAINSLOGGINGINTERVAL_SEC));
				AppDomainsSamplingInterval = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_AppDomainsSamplingInterval, DEF_APPDOMAINSSAMPLINGINTERVAL_SEC));
				FatalLoggingInterval = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_FatalLoggingInterval, DEF_FATALLOGGINGINTERVAL_SEC));
				MaxParallelism_PostProcess = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_MaxParallelism_PostProcess, DEF_MAXPARALLELISM_POSTPROCESS));
				MaxParallelism_AuditTrail = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_MaxParallelism_AuditTrail, DEF_MAXPARALLELISM_AUDITTRAIL));
				MaxParallelism_Reoptimization = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_MaxParallelism_Reoptimization, DEF_MAXPARALLELISM_REOPTIMIZATION));
				// AppDomainMaxOccurrences, AppDomainMaxLifetime_SEC, PushNotificationDelay and
				// tblProfileCheckInterval_SEC get no zero check below, so a configured 0 is kept.
				AppDomainMaxOccurrences = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_AppDomainMaxOccurrences, DEF_APPDOMAINMAXOCCURRENCES));
				AppDomainMaxLifetime_SEC = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_AppDomainMaxLifetime_SEC, DEF_APPDOMAINMAXLIFETIME_SEC));
				PushNotificationDelay = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_PushNotificationDelay, DEF_PushNotificationDelay_SEC));
				CheckInTimeMS = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_CheckInTimeMS, DEF_CHECKINTIMEMS));
				tblProfileCheckInterval_SEC = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_tblProfileCheckInterval_SEC, DEF_tblProfileCheckInterval_SEC));

				// After Math.Abs the only non-positive value left is zero, so these checks replace
				// a configured 0. Example: DoWorkInterval_MS "-500" gives 500, "0" gives 1200, and
				// "abc" gives 1200 through the fallback.
				if (CheckInTimeMS <= 0) CheckInTimeMS = DEF_CHECKINTIMEMS;
				if (InstanceProcessingInterval <= 0) InstanceProcessingInterval = DEF_DOWORKINTERVAL_MS;
				if (ImportantProcessProcessingInterval <= 0) ImportantProcessProcessingInterval = DEF_DOIMPORTANTPROCESSESINTERVAL_MS;
				if (AppDomainsLoggingInterval <= 0) AppDomainsLoggingInterval = DEF_APPDOMAINSLOGGINGINTERVAL_SEC;
				if (AppDomainsSamplingInterval <= 0) AppDomainsSamplingInterval = DEF_APPDOMAINSSAMPLINGINTERVAL_SEC;
				if (FatalLoggingInterval <= 0) FatalLoggingInterval = DEF_FATALLOGGINGINTERVAL_SEC;
				if (MaxParallelism_PostProcess <= 0) MaxParallelism_PostProcess = DEF_MAXPARALLELISM_POSTPROCESS;
				if (MaxParallelism_AuditTrail <= 0) MaxParallelism_AuditTrail = DEF_MAXPARALLELISM_AUDITTRAIL;
				if (MaxParallelism_Reoptimization <= 0) MaxParallelism_Reoptimization = DEF_MAXPARALLELISM_REOPTIMIZATION;

				// A missing key falls back to the default URL. A key that is present but empty
				// converts to an empty string, which is kept.
				SMSnotificationsURL = GetConfigSetting<string>(config, AppSettingsKey_SMSnotificationsURL, DEF_SMSnotificationsURL);
				// This timeout has no zero check, so a configured 0 stays 0.
				SMSnotificationsURLtimeout = Math.Abs(GetConfigSetting<int>(config, AppSettingsKey_SMSnotificationsURLtimeout, DEF_SMSnotificationsURLtimeout));

				// Accepts "true" or "false" in any letter case. Other text such as "1" fails
				// conversion and yields false.
				EnableAzureConfigFileSystemWatcher = GetConfigSetting<bool>(config, AppSettingsKey_EnableAzureConfigFileSystemWatcher, DEF_EnableAzureConfigFileSystemWatcher);

				try {
					// The path is built from the entry assembly's folder, not from the current
					// directory.
					thresholdConfig = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"XStream.thresholds.config");
					if (File.Exists(thresholdConfig)) {
						// Opens the separate file as an exe configuration so that its
						// DomainThresholds section can be read.
						Configuration myAppConfig = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = thresholdConfig }, ConfigurationUserLevel.None);
						domainThresholds = myAppConfig.GetSection("DomainThresholds") as DomainThresholds;
					} else {
						// The as cast yields null when the section is missing or has another type,
						// so domainThresholds can be null after Deserialize.
						domainThresholds = config.GetSection("DomainThresholds") as DomainThresholds;
					}
				} catch (Exception ex) { }

				return true;
			} catch (Exception exc) {
				return false;
			}
		}

		/// <summary>
		/// A missing key makes Settings[key] return null, and the .Value access then throws. That
		/// exception, like a failed conversion, sends control to the default.
		/// </summary>
		private T GetConfigSetting<T>(Configuration config, object key, object defvalue) {
			try {
				return (T)Convert.ChangeType(config.AppSettings.Settings[(string)key].Value, typeof(T));
			} catch (Exception exc) {
				// The default itself goes through Convert.ChangeType. Any failure here is not
				// caught and propagates to the caller.
				return (T)Convert.ChangeType(defvalue, typeof(T));
			}
		}
	}
}
