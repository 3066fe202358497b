using System;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs the audit trail job for one instance with a configured degree of parallelism.
    /// </summary>
    public class AuditTrailProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(AuditTrailProvider));

        /// <summary>
        /// Replaced by the constructor value, so this default of 4 is never what the job sees.
        /// </summary>
        private int _maxParallelism_AuditTrail = 4;

        /// <summary>
        /// Creates the provider for the AuditTrail
        /// </summary>
        /// <param name="maxParallelism_AuditTrail">The maximum parallelism for the AuditTrail.</param>
        public AuditTrailProvider(int maxParallelism_AuditTrail)
        {
            _maxParallelism_AuditTrail = maxParallelism_AuditTrail;
        }


        /// <summary>
        /// Processes the AuditTrail.
        /// </summary>
        /// <param name="parameters">System will pass a string in via this parameter to know what instance to run.</param>
        public void Process(object[] parameters)
        {
            // Errors are logged and swallowed, so the scheduler never sees a failed run.
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                // The instance must be set before the push below, since the NDC takes its value
                // from it.
                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    var auditTrail = new AuditTrail();
                    // Parallelism is passed per call, so one provider can be reused across runs.
                    auditTrail.Process(_maxParallelism_AuditTrail);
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
                _log.Error("There was a problem with the AuditTrailProvider.", e);
            }
        }

    }
}
