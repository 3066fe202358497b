using System;


namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs one database execution job for an instance.
    /// </summary>
    public class DatabaseExecutionProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(DatabaseExecutionProvider));

        /// <summary>
        /// Processes the database execution.
        /// </summary>
        public void Process(object[] parameters)
        {
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    var execution = new DatabaseExecution();
                    // Needs at least eight parameters; the eighth is cast to string and handed to
                    // the job, and a shorter array is logged as an error.
                    execution.Process((string)parameters[7]);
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
                // The logged message names a different provider than this class.
                _log.Error("There was a problem with the DBCleanupAndMaintenanceProvider.", e);
            }
        }
    }
}
