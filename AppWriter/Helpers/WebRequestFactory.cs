using System;
using System.Net;

namespace AppWriter.Helpers
{
    /// <summary>
    /// Creates the requests to the services and download servers, with the application header and,
    /// when there is one, the user's session id.
    /// </summary>
    public static class WebRequestFactory
    {
        public const string ApplicationName = "appwriter_windows";

        public static HttpWebRequest CreateWebRequest(string url, string sessionId = null)
        {
            return CreateWebRequest(new Uri(url), sessionId);
        }

        public static HttpWebRequest CreateWebRequest(Uri url, string sessionId)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("GarveTec-Application", ApplicationName);
            if (!string.IsNullOrEmpty(sessionId))
            {
                request.Headers.Add("GarveTec-User-Session-ID", sessionId);
            }
            return request;
        }
    }
}
