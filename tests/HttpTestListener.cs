/*
 * Runs a small HTTP server on a loopback port for tests. A background thread takes requests one at
 * a time and copies the method, path, headers and body into a Request, which it adds to Requests
 * under a lock. It then asks the replaceable Respond delegate for the status and body to send
 * back. Tests read Requests after their own call and may swap Respond between calls to change the
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that records every request and answers with the status and body
    /// that Respond gives (200 and an empty body by default).
    /// </summary>
    public sealed class HttpTestListener : IDisposable
    {
        public class Request
        {
            public string Method, Path, Body;
            public byte[] BodyBytes;
            public NameValueCollectionCopy Headers;
        }

        /// <summary>
        /// Headers are keyed without regard to case, so a lookup such as Headers["Authorization"]
        /// works however the client spelled the name.
        /// </summary>
        public class NameValueCollectionCopy : Dictionary<string, string>
        {
            public NameValueCollectionCopy() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        private readonly HttpListener listener = new HttpListener();
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// Read on the serving thread for each request, so a newly assigned delegate applies from
        /// the next request on.
        /// </summary>
        public Func<Request, Tuple<int, string>> Respond = r => Tuple.Create(200, "");
        public readonly string Url;

        /// <summary>On the given port, or a free one.</summary>
        public HttpTestListener(int port = 0)
        {
            // Port 0 opens a TCP listener on a port the OS assigns, reads its number and releases
            // it so the HTTP listener can bind it.
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            // HttpListener prefixes must end with a slash, and tests append paths such as post or
            // SMS directly to Url.
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and returning here ends the
                // thread.
                try { context = listener.GetContext(); } catch { return; }
                var request = new Request { Method = context.Request.HttpMethod, Path = context.Request.Url.PathAndQuery, Headers = new NameValueCollectionCopy() };
                foreach (string key in context.Request.Headers.AllKeys) request.Headers[key] = context.Request.Headers[key];
                using (var received = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(received);
                    request.BodyBytes = received.ToArray();
                    // Body is the UTF-8 decoded text, while BodyBytes keeps the exact bytes
                    // received.
                    request.Body = Encoding.UTF8.GetString(request.BodyBytes);
                }
                lock (Requests) Requests.Add(request);
                Tuple<int, string> answer = Respond(request);
                // A null body from Respond is sent as empty content.
                byte[] body = Encoding.UTF8.GetBytes(answer.Item2 ?? "");
                try
                {
                    context.Response.StatusCode = answer.Item1;
                    // Answers that start with < are labelled as UTF-8 XML, and all other answers
                    // get no content type.
                    if (answer.Item2 != null && answer.Item2.StartsWith("<")) context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client gave up waiting.
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
