/*
 * Runs one certificate pass for the instance named in parameters[0]. The certificate set lives as
 * JSON in the current AppDomain data slot "PushNoficationsCerts", which PushNotificationsProvider
 * also reads and writes. The set is deserialized, handed to PushNotificationCertification.Process,
 * then serialized and stored back, so the slot carries state from one run to the next.
 */
using System;

namespace LordeVan.XStream.Library.Internal
{
    public class ApplePushNotificationCertificationProvider : InternalProvider
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(ApplePushNotificationCertificationProvider));

        /// <summary>
        /// Processes the push notification certificates.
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
                    var certification = new PushNotificationCertification();
                    // If the slot was never set, GetData returns null and ToString throws; the
                    // outer catch then logs that exception.
                    var pncsJSON = appDomain.GetData("PushNoficationsCerts").ToString();
                    certification.pncs = Newtonsoft.Json.JsonConvert.DeserializeObject<PushNoficationsCerts>(pncsJSON);

                    certification.Process();

                    pncsJSON = Newtonsoft.Json.JsonConvert.SerializeObject(certification.pncs);
                    // Reached only after Process returns, so if Process throws, the slot keeps its
                    // earlier JSON.
                    appDomain.SetData("PushNoficationsCerts", pncsJSON);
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
                // Every failure ends here and is logged, so callers always see a normal return.
                _log.Error("There was a problem with the PushNotificationsProvider class.", e);
            }
        }
    }
}
