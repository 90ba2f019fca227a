using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace PAClientShared
{
    /// <summary>
    /// JSON-over-HTTP calls to the service's handlers (Invite.ashx).
    /// </summary>
    public static class PaWebRequest
    {
        private static readonly HttpClient s_httpClient = new HttpClient();

        /// <summary>
        /// POSTs jsonBody as application/json to url and waits for the reply. Any HTTP status
        /// comes back in the result with the body text; only a failure to get a reply throws. A
        /// server that cannot be reached throws a WebException saying "Unable to connect", as
        /// callers check for that.
        /// </summary>
        public static WebResponseInfo CallJsonUri(string url, string jsonBody)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                try
                {
                    using (HttpResponseMessage response = s_httpClient.Send(request))
                    using (var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8))
                    {
                        return new WebResponseInfo { StatusCode = response.StatusCode, Body = reader.ReadToEnd() };
                    }
                }
                catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ConnectionError)
                {
                    throw new WebException("Unable to connect to the remote server", ex, WebExceptionStatus.ConnectFailure, null);
                }
            }
        }
    }
}
