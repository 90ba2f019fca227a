using System.Net;

namespace PAClientShared
{
    /// <summary>
    /// Status and body text of an HTTP reply, as PaWebRequest.CallJsonUri returns it.
    /// </summary>
    public class WebResponseInfo
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Body { get; set; } = string.Empty;
    }
}
