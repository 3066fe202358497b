using System;
using System.Configuration;
using System.Linq;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Builds web-service plugins whose settings come from an XML configuration string.
    /// </summary>
    public class WebServicePluginFactory : PluginFactory
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(WebServicePluginFactory));

        //Constructors
        public WebServicePluginFactory(Type pluginType, string instance, DateTime updatedWhen, Type Interface) : base(pluginType, instance, updatedWhen, Interface)
        {

        }
        public WebServicePluginFactory(Type pluginType, string instance) : base(pluginType, instance)
        {

        }

        //Public Methods
        public IXStreamWebServicePlugin GetNewPlugin(string xmlConfiguration)
        {
            _log.Debug("Begin WebServicePluginFactory.GetNewPlugin method", null);
            //Create plugin instance
            IXStreamWebServicePlugin plugin = System.Activator.CreateInstance(ExportPlugin) as IXStreamWebServicePlugin;
            //Create new Source configuraton
            ConfigurationSettings configuration = new ConfigurationSettings();
            //Load generic source configuration from xml doc
            configuration.LoadSettings(xmlConfiguration);
            //set source specific configuration, add extra settings as required
            plugin.UpdateSettings(configuration);


            // The timeout is only touched when the key is present, so configurations without it
            // leave whatever timeout CxtbllAccess already holds.
            if(configuration.ContainsKey("SqlQueryTimeout"))
            {
                int sqlQueryTimeout;
                if(!int.TryParse(configuration.GetSetting("SqlQueryTimeout"), out sqlQueryTimeout))
                {
                    // An unparsable value such as "abc" or an empty string still overrides the
                    // timeout, with the default rather than being ignored.
                    sqlQueryTimeout = CxtbllAccess.DEFAULT_TIMEOUT;
                }
                //Override the default query timeout
                CxtbllAccess.OverrideQueryTimeout = sqlQueryTimeout; 
            }
            _log.Debug("End WebServicePluginFactory.GetNewPlugin method", null);
            return plugin;
        }
    }
}
