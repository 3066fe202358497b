using System;
using System.IO;
using System.Net;
using System.Text;
using LordeVan.Utilities.General.Exceptions;

namespace LordeVan.Utilities.General
{
    public static class HttpUtility
    {
        /// <summary>
        /// POSTs data to url with the given content type, SOAPAction header (when not blank) and
        /// Basic credentials (when a user is given), and returns the response body. An error
        /// status throws HttpResponseException with the body the server sent, or the error's message when
        /// that body is empty.
        /// </summary>
        public static string SendHttp(string data, string url, string contentType, string soapAction, string username, string password)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = string.IsNullOrWhiteSpace(contentType) ? "text/plain" : contentType;
            if (!string.IsNullOrWhiteSpace(soapAction))
            {
                request.Headers["SOAPAction"] = soapAction;
            }
            if (!string.IsNullOrEmpty(username))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            }
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                using (errorResponse)
                using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                {
                    string text = reader.ReadToEnd();
                    throw new HttpResponseException(ex.Message, (int)errorResponse.StatusCode, text.Length > 0 ? text : ex.Message);
                }
            }
        }
    }
}
