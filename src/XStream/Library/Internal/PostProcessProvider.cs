using System;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs post-processing for one instance, passing profile settings to the job and parallelism
    /// to its process call.
    /// </summary>
    public class PostProcessProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(PostProcessProvider));

        /// <summary>
        /// Default of 4 is always overwritten by the constructor.
        /// </summary>
        private int _maxParallelism_PostProcess = 4;
        private string _profileSettings = string.Empty;

        /// <summary>
        /// Creates the provider for the PostProcess
        /// </summary>
        /// <param name="maxParallelism_PostProcess">The maximum parallelism for the PostProcess.</param>
        /// <param name="profileSettings">The profile settings passed to the PostProcess.</param>
        public PostProcessProvider(int maxParallelism_PostProcess, string profileSettings)
        {
            _maxParallelism_PostProcess = maxParallelism_PostProcess;
            _profileSettings = profileSettings;
        }


        /// <summary>
        /// Processes the PostProcess.
        /// </summary>
        /// <param name="parameters">System will pass a string in via this parameter to know what instance to run.</param>
        public void Process(object[] parameters)
        {
            // Parameter zero must be the instance string; a wrong type or an empty array ends up
            // in the log below.
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                // Push and pop must stay paired; the finally keeps the NDC stack balanced for the
                // next job on this thread.
                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    var postProcess = new PostProcess(_profileSettings);
                    postProcess.Process(_maxParallelism_PostProcess);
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
                _log.Error("There was a problem with the PostProcessProvider.", e);
            }
        }
    }
}
