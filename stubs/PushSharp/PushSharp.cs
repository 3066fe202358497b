// Stand-in for PushSharp's Apple push broker (PushSharp is not served, and Apple's push service is
// not reached from here): it checks what it is given as the broker would, records each notification
// it is asked to deliver in Sent, and answers through the broker's success and failure events.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PushSharp.Core;

namespace PushSharp.Core
{
    public delegate void NotificationSuccessDelegate<TNotification>(TNotification notification);

    public delegate void NotificationFailureDelegate<TNotification>(TNotification notification, AggregateException exception);
}

namespace PushSharp.Apple
{
    public class ApnsConfiguration
    {
        public enum ApnsServerEnvironment
        {
            Sandbox,
            Production
        }

        /// <summary>A certificate is required, as the real broker loads it here.</summary>
        public ApnsConfiguration(ApnsServerEnvironment serverEnvironment, byte[] certificateData, string certificateFilePassword)
        {
            if (certificateData == null || certificateData.Length == 0)
            {
                throw new ArgumentException("No APNs certificate.");
            }
            ServerEnvironment = serverEnvironment;
            CertificateData = certificateData;
        }

        public ApnsServerEnvironment ServerEnvironment { get; private set; }
        public byte[] CertificateData { get; private set; }
    }

    public class ApnsNotification
    {
        public string DeviceToken { get; set; }
        public JObject Payload { get; set; }
        public object Tag { get; set; }
    }

    public class ApnsNotificationException : Exception
    {
        public ApnsNotificationException(string errorStatusCode, ApnsNotification notification) : base("APNs notification error: " + errorStatusCode)
        {
            ErrorStatusCode = errorStatusCode;
            Notification = notification;
        }

        public string ErrorStatusCode { get; private set; }
        public ApnsNotification Notification { get; private set; }
    }

    public class ApnsServiceBroker
    {
        /// <summary>Every notification delivered, with the certificate it went out with.</summary>
        public static readonly List<KeyValuePair<ApnsNotification, byte[]>> Sent = new List<KeyValuePair<ApnsNotification, byte[]>>();

        private readonly ApnsConfiguration configuration;

        public ApnsServiceBroker(ApnsConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public event NotificationSuccessDelegate<ApnsNotification> OnNotificationSucceeded;
        public event NotificationFailureDelegate<ApnsNotification> OnNotificationFailed;

        public void Start()
        {
        }

        /// <summary>A device token is 64 hexadecimal digits; any other is refused as invalid.</summary>
        public void QueueNotification(ApnsNotification notification)
        {
            if (notification.DeviceToken == null || !Regex.IsMatch(notification.DeviceToken, "^[0-9A-Fa-f]{64}$"))
            {
                OnNotificationFailed?.Invoke(notification, new AggregateException(new ApnsNotificationException("InvalidToken", notification)));
                return;
            }
            lock (Sent) Sent.Add(new KeyValuePair<ApnsNotification, byte[]>(notification, configuration.CertificateData));
            OnNotificationSucceeded?.Invoke(notification);
        }

        public void Stop()
        {
        }
    }
}
