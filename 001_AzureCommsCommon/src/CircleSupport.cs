/*
 * Sends a CircleSupport web-service call as an HTTP POST and unwraps the answer. Invoke serializes
 * the parameter object to JSON, sends it on one shared HttpClient and reads the "d" member of the
 * reply. Each call's time limit comes from Timeout through a cancellation token.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using PAClientShared;

namespace AzureCommsDroid.net.azurewebsites.padt3website
{
    /// <summary>
    /// Client of the CircleSupport web service: each method is a POST of its named parameters as a JSON object
    /// to {Url}/{method}, answered with {"d": result}.
    /// </summary>
    public class CircleSupport
    {
        /// <summary>
        /// The client never times out by itself; each call is bounded by its own token instead.
        /// </summary>
        private static HttpClient s_http = new HttpClient() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public string Url = FendaDorConfig.CloudWebsiteBaseUri + "/CircleSupport.asmx";

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int Timeout = 100000;

        private class Answer<T>
        {
            public T d = default(T);
        }

        /// <summary>
        /// A non-2xx status throws from EnsureSuccessStatusCode. Cancellation by the timer becomes
        /// a WebException with status Timeout, and the when filter lets any other cancellation pass
        /// unchanged.
        /// </summary>
        public T Invoke<T>(string methodName, object parameters)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(Timeout))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Url + "/" + methodName))
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");
                try
                {
                    using (HttpResponseMessage response = s_http.Send(request, cts.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
                        {
                            return JsonConvert.DeserializeObject<Answer<T>>(reader.ReadToEnd()).d;
                        }
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    throw new WebException("The operation has timed out", WebExceptionStatus.Timeout);
                }
            }
        }
    }
}
