using System;
using System.Collections.Generic;
using System.Reflection;
using LordeVan.XStream.Interfaces;

namespace LordeVan.General.PluginAssembly
{
    /// <summary>
    /// Reads a plugin assembly image; meant to run in a throw-away domain, since the image is
    /// loaded into the calling domain.
    /// </summary>
    public class PluginAssemblyUtility
    {
        /// <summary>
        /// The export ids (PluginExportType and ExportType descriptions) the image's types declare.
        /// </summary>
        public string[] getInterfacesFromBytes(ref byte[] image)
        {
            var ids = new List<string>();
            Type[] types;
            try
            {
                types = Assembly.Load(image).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }
            foreach (Type type in types)
            {
                if (type == null) continue;
                foreach (PluginExportTypeAttribute attribute in type.GetCustomAttributes(typeof(PluginExportTypeAttribute), true))
                {
                    ids.Add(attribute.Description);
                }
            }
            return ids.ToArray();
        }
    }
}
