using System;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Runs web push notifications for one instance.
    /// </summary>
    public class WebPushNotificationsProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(WebPushNotificationsProvider));

        /// <summary>
        /// Processes the web push notifications.
        /// </summary>
        public void Process(object[] parameters)
        {
            try
            {
                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                // Pop sits in the finally so the NDC is restored even if disposal throws.
                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    using (var processor = new WebPushNotificationProcessor())
                    {
                        // The processor is disposed when this returns or throws.
                        processor.Process();
                    }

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
                _log.Error("There was a problem with the WebPushNotificationsProvider class.", e);
            }
        }
    }
}
