// Stand-in for the WebPush library (not served on NuGet here), in the form XStream calls it:
// SendNotification returns the push service's response, and WebPushException carries the
// status as CodeStatus/CodeMessage.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace WebPush
{
    /// <summary>A browser's push subscription: its endpoint and its keys.</summary>
    public class PushSubscription
    {
        public PushSubscription(string endpoint, string p256dh, string auth)
        {
            Endpoint = endpoint;
            P256DH = p256dh;
            Auth = auth;
        }

        public string Endpoint { get; set; }
        public string P256DH { get; set; }
        public string Auth { get; set; }
    }

    /// <summary>The application server's VAPID identity.</summary>
    public class VapidDetails
    {
        public VapidDetails(string subject, string publicKey, string privateKey)
        {
            Subject = subject;
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string Subject { get; set; }
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
    }

    public class WebPushClient
    {
        public HttpResponseMessage SendNotification(PushSubscription subscription, string payload, VapidDetails vapidDetails)
        {
            throw new NotImplementedException("Web push sending comes with issue #10.");
        }
    }

    public class WebPushException : Exception
    {
        public WebPushException(string message, HttpStatusCode statusCode, HttpResponseHeaders headers, PushSubscription pushSubscription, int codeStatus) : base(message)
        {
            StatusCode = statusCode;
            Headers = headers;
            PushSubscription = pushSubscription;
            CodeStatus = codeStatus;
            CodeMessage = message;
        }

        public HttpStatusCode StatusCode { get; set; }
        public HttpResponseHeaders Headers { get; set; }
        public PushSubscription PushSubscription { get; set; }
        public int CodeStatus { get; set; }
        public string CodeMessage { get; set; }
    }
}
