/*
 * Receives messages from one Service Bus topic subscription and posts messages to the topic, using
 * the REST API over HttpClient. The constructor starts ReceiveLoop at once. The loop idles until
 * OnMessage is set, then repeatedly takes the head message with ReceiveOne and hands it to
 * OnMessage. SetPriority switches between long polling and spaced-out background reads, Online
 * reports a recent successful round trip, and Stop ends the loop. Every request carries a freshly
 * signed SAS token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MessagesPCL;

namespace AzureCommsCommon
{
    public delegate void OnMessageDelegate(object obj);

    /// <summary>
    /// A subscription of a Service Bus topic, over the Service Bus REST protocol. Each message received is handed
    /// to OnMessage as a Dictionary&lt;string, object&gt; with SenderID, ObjectName and body.
    /// </summary>
    public class TopicSub
    {
        /// <summary>
        /// Seconds the service may hold a foreground receive open before answering that no message
        /// came.
        /// </summary>
        private const int LONG_POLL_SEC = 20;
        private const int RETRY_DELAY_SEC = 10;
        private const int TOKEN_LIFETIME_SEC = 3600;

        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger("TopicSub"); } return m_log; } }
        /// <summary>
        /// Shared client with no timeout of its own; ReceiveOne bounds each receive with a
        /// cancellation token.
        /// </summary>
        private static HttpClient s_http = new HttpClient() { Timeout = Timeout.InfiniteTimeSpan };

        public OnMessageDelegate OnMessage;

        private string m_baseUri;
        private string m_topicName;
        private string m_subscriptionName;
        private string m_keyName;
        private string m_keyValue;
        private SyncRelated.SyncPriority m_priority = SyncRelated.SyncPriority.Foreground;
        /// <summary>
        /// Set on each answered receive and reset to MinValue on a failure, which makes Online
        /// false at once.
        /// </summary>
        private DateTime m_lastRoundTripUtc = DateTime.MinValue;
        /// <summary>
        /// Once cancelled it is never replaced, so a stopped subscription does not start again.
        /// </summary>
        private CancellationTokenSource m_stop = new CancellationTokenSource();

        public TopicSub(string busNameShort, string topicName, string subscriptionName, string keyName, string keyValue)
        {
            // A name with a port (host:port) is a stand-in on this machine, reached over plain http.
            m_baseUri = busNameShort.Contains(":") ? string.Format("http://{0}/", busNameShort) : string.Format("https://{0}.servicebus.windows.net/", busNameShort);
            m_topicName = topicName;
            m_subscriptionName = subscriptionName;
            m_keyName = keyName;
            m_keyValue = keyValue;
            // All the fields are assigned before this line, since the loop reads them as soon as
            // it runs.
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// True while the subscription runs and its last round trip succeeded within two poll intervals.
        /// </summary>
        public bool Online
        {
            // Example: in foreground PollIntervalSec is 20, so Online holds while the last
            // successful receive was under 40 seconds ago.
            get { return !m_stop.IsCancellationRequested && (DateTime.UtcNow - m_lastRoundTripUtc).TotalSeconds < 2 * PollIntervalSec; }
        }

        private int PollIntervalSec
        {
            get { return m_priority == SyncRelated.SyncPriority.Background ? SyncRelated.BACKGROUND_POPMSG_DELAY_IN_SEC : LONG_POLL_SEC; }
        }

        /// <summary>
        /// Foreground polls continuously (long poll); Background polls once every BACKGROUND_POPMSG_DELAY_IN_SEC.
        /// </summary>
        public void SetPriority(SyncRelated.SyncPriority priority)
        {
            m_priority = priority;
        }

        public void Stop()
        {
            m_stop.Cancel();
        }

        /// <summary>
        /// Sends json to the topic, with the properties as message properties.
        /// </summary>
        public void PushMessage(string json, Dictionary<string, string> properties)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, m_baseUri + m_topicName + "/messages"))
            {
                request.Headers.TryAddWithoutValidation("Authorization", SasToken());
                // Each property becomes an HTTP request header, added without format checks.
                foreach (KeyValuePair<string, string> kv in properties)
                    request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // A synchronous send: the caller blocks until the service answers, and any status
                // other than 201 Created throws.
                using (HttpResponseMessage response = s_http.Send(request))
                {
                    if (response.StatusCode != HttpStatusCode.Created)
                        throw new WebException(string.Format("PushMessage to {0} answered {1}", m_topicName, (int)response.StatusCode));
                }
            }
        }

        private async Task ReceiveLoop()
        {
            while (!m_stop.IsCancellationRequested)
            {
                try
                {
                    // Without a handler no message is taken, so none is removed from the
                    // subscription; the loop checks again every 200 ms.
                    if (OnMessage == null)
                    {
                        await Task.Delay(200, m_stop.Token);
                        continue;
                    }

                    bool background = m_priority == SyncRelated.SyncPriority.Background;
                    int timeoutSec = background ? SyncRelated.BACKGROUND_POPMSG_TIMEOUT_IN_SEC : LONG_POLL_SEC;
                    bool gotMessage = await ReceiveOne(timeoutSec);

                    // In the background the queue is drained, then read again a delay later (cut short by a move to foreground).
                    if (!gotMessage && background)
                    {
                        // Waits in one-second steps and checks the priority before each, so a move
                        // to foreground ends the wait within about a second.
                        for (int i = 0; i < SyncRelated.BACKGROUND_POPMSG_DELAY_IN_SEC && m_priority == SyncRelated.SyncPriority.Background; i++)
                            await Task.Delay(1000, m_stop.Token);
                    }
                }
                catch (OperationCanceledException) when (m_stop.IsCancellationRequested)
                {
                }
                catch (Exception e)
                {
                    m_lastRoundTripUtc = DateTime.MinValue;
                    log.WarnFormat("TopicSub {0}/{1} receive failed: {2}", m_topicName, m_subscriptionName, e.Message);
                    // Any other failure, an exception thrown by OnMessage included, waits ten
                    // seconds before the next try; a Stop during that wait is caught so the loop
                    // can exit.
                    try { await Task.Delay(RETRY_DELAY_SEC * 1000, m_stop.Token); } catch (OperationCanceledException) { }
                }
            }
        }

        /// <summary>
        /// One receive-and-delete of the subscription's head message; false when none came within timeoutSec.
        /// </summary>
        private async Task<bool> ReceiveOne(int timeoutSec)
        {
            // A DELETE on messages/head is the REST receive-and-delete: the service removes the
            // message as it returns it. The timeout query tells the service how long to wait for
            // one.
            string uri = string.Format("{0}{1}/subscriptions/{2}/messages/head?timeout={3}", m_baseUri, m_topicName, m_subscriptionName, timeoutSec);
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(m_stop.Token))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, uri))
            {
                // Allows 30 seconds beyond the server-side wait, e.g. 50 seconds for a foreground
                // poll of 20, so an empty answer is not cut off; Stop also cancels it through the
                // linked token.
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec + 30));
                request.Headers.TryAddWithoutValidation("Authorization", SasToken());
                using (HttpResponseMessage response = await s_http.SendAsync(request, cts.Token))
                {
                    // 204 No Content means the wait ended with no message; it still counts as a
                    // successful round trip.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        m_lastRoundTripUtc = DateTime.UtcNow;
                        return false;
                    }
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new WebException(string.Format("receive answered {0}", (int)response.StatusCode));

                    m_lastRoundTripUtc = DateTime.UtcNow;
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict["SenderID"] = HeaderValue(response, "SenderID");
                    dict["ObjectName"] = HeaderValue(response, "ObjectName");
                    dict["body"] = await response.Content.ReadAsStringAsync();
                    // The message has already been removed from the subscription, and the handler
                    // runs before this method returns.
                    OnMessage(dict);
                    return true;
                }
            }
        }

        /// <summary>
        /// Service Bus sends string properties JSON-quoted.
        /// </summary>
        private static string HeaderValue(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            // A missing header gives an empty string, not null. Only the first value is used, and
            // a value sent with surrounding double quotes loses them.
            if (!response.Headers.TryGetValues(name, out values))
                return string.Empty;
            return values.First().Trim('"');
        }

        /// <summary>
        /// SharedAccessSignature for the topic: sig = base64 HMACSHA256(key, url-encoded resource uri + "\n" + expiry).
        /// </summary>
        private string SasToken()
        {
            string sr = Uri.EscapeDataString(m_baseUri + m_topicName);
            // Expiry is in Unix seconds an hour from now; a new token is made for each request, so
            // the long-running loop never sends an expired one.
            string se = DateTimeOffset.UtcNow.AddSeconds(TOKEN_LIFETIME_SEC).ToUnixTimeSeconds().ToString();
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(m_keyValue)))
            {
                string sig = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(sr + "\n" + se)));
                // The signature is URL-escaped because base64 text can contain +, / and =.
                return string.Format("SharedAccessSignature sr={0}&sig={1}&se={2}&skn={3}", sr, Uri.EscapeDataString(sig), se, m_keyName);
            }
        }
    }
}
