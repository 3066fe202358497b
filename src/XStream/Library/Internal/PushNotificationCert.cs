/*
 * Holds push-notification certificates by string key in a concurrent dictionary, each with its raw
 * bytes and expiration time.
 */
using System;
using System.Collections.Concurrent;

namespace LordeVan.XStream.Library.Internal
{
    public class PushNoficationsCerts
    {
        public ConcurrentDictionary<string, PushNotificationCert> Certs;

        /// <summary>
        /// Init
        /// </summary>
        public PushNoficationsCerts()
        {
            // Certs has no initializer, so this always creates the dictionary.
            if (Certs == null)
            {
                Certs = new ConcurrentDictionary<string, PushNotificationCert>();
            }
        }
    }

    public class PushNotificationCert
    {
        public byte[] CertFileData { get; set; }
        public DateTime Expiration { get; set; }

        public PushNotificationCert()
        {

        }
    }
}
