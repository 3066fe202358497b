using System;


namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs the subscriptions job for one instance.
    /// </summary>
    public class SubscriptionsProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(SubscriptionsProvider));

        /// <summary>
        /// Calls the process method on the SubscriptionsProcessor
        /// </summary>
        public void Process(object[] parameters)
        {
            // Failures are logged here and not rethrown.
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                // The NDC is popped in the finally even when the processor throws.
                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    var processor = new SubscriptionsProcessor();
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
                _log.Error("There was a problem with the SubscriptionsProvider class.", e);
            }
        }
    }
}
