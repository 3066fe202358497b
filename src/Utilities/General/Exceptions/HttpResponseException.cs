using System;

namespace LordeVan.Utilities.General.Exceptions
{
    /// <summary>
    /// An HTTP call that the server answered with an error status; Response is the body it sent.
    /// </summary>
    public class HttpResponseException : Exception
    {
        public HttpResponseException(string message, int statusCode, string response) : base(message)
        {
            StatusCode = statusCode;
            Response = response;
        }

        public int StatusCode { get; private set; }
        public string Response { get; private set; }
    }
}
