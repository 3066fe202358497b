using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// Builds a plugin DLL against XStreamLib: a batch plugin (TESTBATCH), an export-all plugin
    /// (TESTALL), a queue plugin (TESTQUEUE) and an old-style queue plugin (TESTOLDQ). Each appends
    /// "kind key version domain" (domain: an id of its AppDomain) to the file its OutFile setting
    /// names; the Throw and NonFatal settings make it fail. The queue plugin raises ErrorEmail when its
    /// settings name ErrorEmailTo.
    /// </summary>
    public static class TestPlugins
    {
        private const string Source = @"
using System; using System.Collections.Generic; using System.Data; using System.IO;
using LordeVan.XStream.Interfaces; using LordeVan.XStream.Library;
[assembly: System.Reflection.AssemblyVersion(""VERSION"")]
[assembly: System.Reflection.AssemblyFileVersion(""VERSION"")]
namespace TestPlugins {
  static class Out {
    static readonly string Domain = Guid.NewGuid().ToString(""N"");
    public static void Write(IDictionary<string, string> s, string line) {
      if (s.ContainsKey(""Throw"")) throw new Exception(s[""Throw""]);
      if (s.ContainsKey(""NonFatal"")) throw new nonFatalPluginException(s[""NonFatal""]);
      File.AppendAllText(s[""OutFile""], line + "" VERSION "" + Domain + Environment.NewLine);
    }
  }
  [PluginExportType(""TESTBATCH"")]
  public class Batch : IXStreamBatchPlugin {
    IXStreamPluginConfiguration c;
    public void UpdateSettings(IXStreamPluginConfiguration configuration) { c = configuration; }
    public void Process(DataRow row) { Out.Write(c.Settings, ""batch "" + row[""ScheduleID""]); }
  }
  [PluginExportType(""TESTALL"")]
  public class All : IXExportAllPlugin {
    Dictionary<string, string> s;
    public void UpdateSettings(Dictionary<string, string> settings) { s = settings; }
    public string ExportAll() { Out.Write(s, ""all""); return """"; }
  }
  [ExportType(""TESTQUEUE"")]
  public class Queue : IXStreamQueuePlugin, IManagedErrorEmailPlugin {
    IXStreamPluginConfiguration c;
    public IXStreamPluginConfiguration Configuration { get { return c; } }
    public event EventHandler<string> ErrorEmail;
    public void UpdateSettings(IXStreamPluginConfiguration configuration) { c = configuration; }
    public void Process(DataRow row) {
      Out.Write(c.Settings, ""queue "" + row[""QueueID""]);
      if (c.ContainsKey(""ErrorEmailTo"") && ErrorEmail != null) ErrorEmail(this, ""queue "" + row[""QueueID""] + "" failed"");
    }
  }
  [ExportType(""TESTOLDQ"")]
  public class OldQueue : IXExportQueuePlugin {
    Dictionary<string, string> s;
    public void UpdateSettings(Dictionary<string, string> settings) { s = settings; }
    public string Export(DataRow row) { Out.Write(s, ""oldqueue "" + row[""QueueID""]); return """"; }
  }
}";

        private static int builds;

        /// <summary>
        /// Builds the plugin with a version higher than any built before, so that its import
        /// replaces the stored one.
        /// </summary>
        public static string Build(string directory, out string version)
        {
            TimeSpan since = DateTime.UtcNow - new DateTime(2026, 1, 1);
            version = string.Format("1.{0}.{1}.{2}", (int)since.TotalDays, (int)since.TotalSeconds % 86400 / 2, ++builds);
            return Build(directory, version);
        }

        private static string Build(string directory, string version)
        {
            Directory.CreateDirectory(directory);
            string output = Path.Combine(directory, "TestPlugin.plugin.dll");
            var parameters = new CompilerParameters { OutputAssembly = output, GenerateInMemory = false };
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Data.dll");
            parameters.ReferencedAssemblies.Add("System.Xml.dll");
            parameters.ReferencedAssemblies.Add(typeof(LordeVan.XStream.Library.CxtbllAccess).Assembly.Location);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, Source.Replace("VERSION", version));
            if (results.Errors.HasErrors)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, results.Output));
            }
            return output;
        }
    }
}
