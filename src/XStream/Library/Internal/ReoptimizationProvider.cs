using System;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs route reoptimization for one instance with configured parallelism and profile settings.
    /// </summary>
    public class ReoptimizationProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(ReoptimizationProvider));

        private int _maxParallelism_ReOptimization = 4;
        private string _profileSettings = string.Empty;

        /// <summary>
        /// Creates the provider for the reoptimization
        /// </summary>
        /// <param name="maxParallelism_ReOptimization">The maximum parallelism for the reoptimization.</param>
        /// <param name="profileSettings">The profile settings passed to the processor.</param>
        public ReoptimizationProvider(int maxParallelism_ReOptimization, string profileSettings)
        {
            // All field setup goes through Initialize.
            Initialize(maxParallelism_ReOptimization, profileSettings);
        }

        /// <summary>
        /// Stores parallelism and profile settings as given, with no range check.
        /// </summary>
        private void Initialize(int maxParallelism_ReOptimization, string profileSettings)
        {
            _maxParallelism_ReOptimization = maxParallelism_ReOptimization;
            _profileSettings = profileSettings;
        }

        /// <summary>
        /// Calls the process method on the ReoptimizationProcessor
        /// </summary>
        public void Process(object[] parameters)
        {
            // Errors are logged and not passed on.
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // A new processor is built each run from the stored settings.
                    var processor = new ReoptimizationProcessor(_maxParallelism_ReOptimization, _profileSettings);
                    processor.Process();
                }

                catch
                {
                    throw;
                }
                finally
                {
                    // Clear the NDC value
                    log4net.NDC.Pop();
                }
            }
            catch (Exception e)
            {
                // The message names the processor class, not this provider.
                _log.Error("There was a problem with the ReoptimizationProcessor class.", e);
            }
        }
    }
}
