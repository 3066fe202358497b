namespace LordeVan.XStream.Library
{
    using System;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// AssemblyResolution Tools.
    /// </summary>
    public static class AssemblyResolveUtils
    {
        /// <summary>
        /// notLog4Net.
        /// </summary>
        private static readonly notLog4Net _log = new notLog4Net(typeof(AssemblyResolveUtils));

        /// <summary>
        /// Initializes the assembly resolution routine.
        /// </summary>
        public static void Initialize()
        {
            // Removing before adding keeps the handler registered at most once, so calling
            // Initialize twice does not make the handler run twice per failed load.
            AppDomain.CurrentDomain.AssemblyResolve -= currentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += currentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Sets the assembly resolution for a domain.
        /// </summary>
        /// <param name="domain">The domain to set the assembly resolution handler.</param>
        public static void Initialize(AppDomain domain)
        {
            // Same remove-then-add pattern for another domain; the handler still searches
            // AppDomain.CurrentDomain, not this domain, when it runs.
            domain.AssemblyResolve -= currentDomain_AssemblyResolve;
            domain.AssemblyResolve += currentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Handles the event where the assembly could not be successfully loaded.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="args">The event arguments.</param>
        /// <returns>The assembly if it could be resolved, else null.</returns>
        public static Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Translate the name into an AssemblyName() object so it can be compared properly with other assemblies later.
            AssemblyName assemblyName = new AssemblyName(args.Name);

            // The Assembly(s) that are currently loaded in the application.
            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Check if the Assembly is already loaded, if it is then we want to return it.
            // When the Version is different it will not return it, so Assemblies with different versions can be loaded.

            Assembly returnedAssembly = Array.Find(loadedAssemblies, assembly => assembly.GetName().Name.Equals(assemblyName.Name, StringComparison.OrdinalIgnoreCase) && assembly.GetName().Version == assemblyName.Version);

            // An exact name and version match is returned first, so a loaded assembly of the
            // requested version always wins over the version fallbacks below.
            if (returnedAssembly != null)

            {
                return returnedAssembly;
            }

            // Satellite resource requests such as "X.resources" are served from a manifest
            // resource embedded in the already loaded parent assembly "X".
            if (assemblyName.Name.EndsWith(".resources"))
            {
                // Replace strips every ".resources" in the name, not only the suffix.
                string parentAssemblyName = assemblyName.Name.Replace(".resources", string.Empty);
                returnedAssembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name.Equals(parentAssemblyName, StringComparison.OrdinalIgnoreCase));

                if (returnedAssembly != null)
                {
                    string[] resourceFiles = returnedAssembly.GetManifestResourceNames();

                    // SingleOrDefault throws if more than one type name contains "resources" in any
                    // case; a parent with none has no resource to find.
                    string resourceToFind = returnedAssembly.GetTypes().SingleOrDefault(t => t.Name.IndexOf("resources", StringComparison.OrdinalIgnoreCase) >= 0)?.Name;

                    // Attempt to locate a resource in the loaded assemblies with the extention .resources.dll.
                    string resource = resourceToFind == null ? null : resourceFiles.SingleOrDefault(n => n.Contains(resourceToFind));

                    // No matching embedded resource means the runtime falls back to its normal
                    // failure for this request.
                    if (string.IsNullOrWhiteSpace(resource))
                    {
                        return null;
                    }

                    // The embedded bytes are loaded as a new assembly each time this branch is
                    // reached.
                    return Assembly.Load(LoadResourceBytes(returnedAssembly, resource));
                }
            }

            // Check to see if this assembly already exists as an XmlSerializer it is site specific and will need to be regenerated at runtime.
            if (assemblyName.Name.IndexOf("XmlSerializers", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Returning null lets the XmlSerializer fall back to generating its serializers at
                // runtime instead of binding to a mismatched prebuilt one.
                return null;
            }

            // If we get to this point we will try to locate the most appropriate version of the assembly requested. This allows all assemblies
            // to be upgraded seemlessly with the core libraries as long as the calling library is well linked.
            string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Use "MostCompatible"
            Assembly[] selectedAssemblies = Array.FindAll(loadedAssemblies, assembly => assembly.GetName().Name.Equals(assemblyName.Name, StringComparison.OrdinalIgnoreCase));

            // Any loaded assembly with the same simple name is accepted regardless of version, so
            // a request for 1.0 can be satisfied by a loaded 2.0.
            if (selectedAssemblies != null && selectedAssemblies.Length > 0)
            {
                // Ascending sort by version puts the highest version last; for loaded 1.0, 1.5 and
                // 2.0 this returns 2.0.
                Array.Sort(selectedAssemblies, (assembly1, assembly2) => assembly1.GetName().Version.CompareTo(assembly2.GetName().Version));
                return selectedAssemblies[selectedAssemblies.Length - 1];
            }

            // Requests for another version of this library family are redirected to the version of
            // the executing assembly; the inequality check keeps an exact request from recursing
            // into itself.
            if (args.Name.StartsWith("SyradexGeneral") && args.Name != "SyradexGeneral, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=0d30a3d64a4ae656")
            {
                return Assembly.Load("SyradexGeneral, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=0d30a3d64a4ae656");
            }

            // This one is pinned to a fixed version rather than the executing assembly's version.
            if (args.Name.StartsWith("SyreZaInterfaces") && args.Name != "SyreZaInterfaces, Version=19.2.0.0, Culture=neutral, PublicKeyToken=4b72e7ed07da2705")
            {
                return Assembly.Load("SyreZaInterfaces, Version=19.2.0.0, Culture=neutral, PublicKeyToken=4b72e7ed07da2705");
            }

            if (args.Name.StartsWith("SyradexUtilities") && args.Name != "SyradexUtilities, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=ba107d74f4ea33bb")
            {
                return Assembly.Load("SyradexUtilities, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=ba107d74f4ea33bb");
            }

            if (args.Name.StartsWith("VelvaVan") && args.Name != "VelvaVan, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=526184e87ee9d087")
            {
                return Assembly.Load("VelvaVan, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=526184e87ee9d087");
            }

            // Reached only when no exact match, resource, loaded same-name assembly or redirect
            // applied.
            _log.Error("Failed to resolve assembly: " + args.Name + "on domain: " + AppDomain.CurrentDomain.FriendlyName);

            return null;
        }

        /// <summary>
        /// Loads the requested resource as a byte array.
        /// </summary>
        /// <param name="executingAssembly">The assembly.</param>
        /// <param name="resourceName">The name of the resource.</param>
        /// <returns>A byte array of the requested resource.</returns>
        private static byte[] LoadResourceBytes(Assembly executingAssembly, string resourceName)
        {
            // GetManifestResourceStream returns null for an unknown name, which would throw on
            // input.Length below.
            using (var input = executingAssembly.GetManifestResourceStream(resourceName))
            {
                byte[] buffer = new byte[input.Length];

                // A single Read call is relied on to fill the whole buffer; the return count is
                // not checked.
                input.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }
    }
}
