using System.Collections.Generic;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Plugin error email handler - used to handle all managed error email requests.
    /// </summary>
    public class PluginErrorEmailController
    {
        /// <summary>
        /// Keys are case sensitive, unlike the settings dictionary.
        /// </summary>
        private readonly Dictionary<string, IErrorEmailManager> _PluginEmailHandlers = new Dictionary<string, IErrorEmailManager>();

        /// <summary>
        /// Register a plugin with the controller.
        /// </summary>
        /// <param name="pluginId">The plugin ID that the email manger is registered to.</param>
        /// <param name="plugin">The plugin that implements the IManagedErrorEmailPlugin interface.</param>
        public void RegisterAPlugin(string pluginId, IManagedErrorEmailPlugin plugin)
        {
            // The first registration for an ID creates its manager; later ones reuse it.
            if (!_PluginEmailHandlers.ContainsKey(pluginId))
            {
                _PluginEmailHandlers.Add(pluginId, new SimpleErrorEmailManager());
            }
            _PluginEmailHandlers[pluginId].SetErrorEmailHandler(plugin);
        }

        /// <summary>
        /// Removes the requested plugin email notification manager
        /// </summary>
        /// <param name="pluginId">The plugin ID that the email manger is registered to.</param>
        /// <param name="plugin">The plugin that implements the IManagedErrorEmailPlugin interface.</param>
        /// <returns>True if a plugin was registered and removed, false otherwise.</returns>
        public bool UnRegisterAPlugin(string pluginId, IManagedErrorEmailPlugin plugin)
        {
            if (_PluginEmailHandlers.ContainsKey(pluginId))
            {
                _PluginEmailHandlers[pluginId].RemoveErrorEmailHandler(plugin);
                // Returns true whenever the ID is known, even if this plugin was never registered
                // with it.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers and configures a plugin with the controller.
        /// </summary>
        /// <param name="pluginId">The pluginId that the email manger is registered to.</param>
        /// <param name="config">The config containing the plugin settings.</param>
        public void updateConfig(string pluginId, IXStreamPluginConfiguration config)
        {
            // Configuration may arrive before registration, so the manager is created here too.
            if (!_PluginEmailHandlers.ContainsKey(pluginId))
            {
                _PluginEmailHandlers.Add(pluginId, new SimpleErrorEmailManager());
            }

            _PluginEmailHandlers[pluginId].LoadAConfiguration(config);
        }
    }
}
