using System;


namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs the stored procedure job for one instance.
    /// </summary>
    public class StoredProcedureProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(StoredProcedureProvider));

        /// <summary>
        /// Processes the stored procedures.
        /// </summary>
        public void Process(object[] parameters)
        {
            // Any failure is logged and swallowed; the caller always sees a normal return.
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                // The NDC entry tags every log line written during the job with the instance.
                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    var storedProcedure = new StoredProcedure();
                    storedProcedure.Process();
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
                _log.Error("There was a problem with the StoredProcedureProvider class.", e);
            }
        }
    }
}
