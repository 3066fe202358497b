using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LordeVan.Utilities.CloudUtils
{
    /// <summary>
    /// One hosted instance: its connection string and the machine and folder that serve it.
    /// </summary>
    public class AzureInstanceConfig
    {
        public string instanceId;
        public string dotNetDbConnectionString;
        public string serviceBus;
        public string serviceBusDirectory;
    }

    public class AzureConfig
    {
        public IDictionary<string, AzureInstanceConfig> instanceInfo = new Dictionary<string, AzureInstanceConfig>();
    }

    /// <summary>
    /// Reads the hosted-instance file: one &lt;instance&gt; element per instance, its fields as
    /// attributes.
    /// </summary>
    public class AzureUtilities : IDisposable
    {
        public AzureConfig config = new AzureConfig();

        public void LoadConfig(string path)
        {
            foreach (XElement e in XDocument.Load(path).Root.Elements("instance"))
            {
                var info = new AzureInstanceConfig
                {
                    instanceId = (string)e.Attribute("instanceId"),
                    dotNetDbConnectionString = (string)e.Attribute("dotNetDbConnectionString"),
                    serviceBus = (string)e.Attribute("serviceBus"),
                    serviceBusDirectory = (string)e.Attribute("serviceBusDirectory")
                };
                config.instanceInfo[info.instanceId] = info;
            }
        }

        public void Dispose()
        {
        }
    }
}
