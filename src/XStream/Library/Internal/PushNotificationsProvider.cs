/*
 * Runs one push notification pass for the instance named in parameters[0]. It uses the same
 * AppDomain slot "PushNoficationsCerts" as ApplePushNotificationCertificationProvider. The JSON
 * certificate set is loaded into the processor before Process runs and saved back afterwards, so
 * changes the processor makes persist for later runs of either provider.
 */
using System;

namespace LordeVan.XStream.Library.Internal
{
    public class PushNotificationsProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(PushNotificationsProvider));

        /// <summary>
        /// Processes the push notifications.
        /// </summary>
        public void Process(object[] parameters)
        {
            try
            {
                var appDomain = System.AppDomain.CurrentDomain;

                // The access of the instance
                CxtbllAccess.Instance = (string)parameters[0];

                try
                {
                    // Put the instance id in the log4net NDC
                    log4net.NDC.Push(CxtbllAccess.Instance);

                    // Process
                    using (var processor = new PushNotificationsProcessor())
                    {
                        // A slot that was never set makes ToString throw on null, and the outer
                        // catch logs it.
                        var pncsJSON = appDomain.GetData("PushNoficationsCerts").ToString();
                        processor.pncs = Newtonsoft.Json.JsonConvert.DeserializeObject<PushNoficationsCerts>(pncsJSON);

                        processor.Process();

                        pncsJSON = Newtonsoft.Json.JsonConvert.SerializeObject(processor.pncs);
                        // Saved inside the using block, so the write happens before the processor
                        // is disposed; if Process throws, nothing is saved.
                        appDomain.SetData("PushNoficationsCerts", pncsJSON);
                    }
                }

                catch
                {
                    // The bare throw keeps the stack trace; the finally pops the NDC before the
                    // outer catch logs.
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
                // Swallowed after logging, so the caller always sees a normal return.
                _log.Error("There was a problem with the PushNotificationsProvider class.", e);
            }
        }
    }
}
