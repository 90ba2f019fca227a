/*
 * Holds every topic, its key and its subscriptions' queues in memory under one lock, and writes a
 * topic to its JSON file after each change. Publish copies a message into each subscription's
 * queue under one sequence number, then completes and replaces a shared task to wake waiting
 * receivers. ReceiveAsync removes the head of a queue, or waits for that task, the deadline or
 * cancellation, and then looks again. CheckSas reads the topic's key under the lock and checks the
 * token outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MessagesPCL;

namespace HostStub
{
    public class BusMessage
    {
        public long SequenceNumber;
        public DateTime EnqueuedTimeUtc;
        public string ContentType;
        public string Body;
        public string ObjectName;
        public string SenderID;
    }

    public class BusSubscription
    {
        public string Name;
        public DateTime CreatedAtUtc;
        public DateTime AccessedAtUtc;
        public List<BusMessage> Messages = new List<BusMessage>();
    }

    public class BusTopic
    {
        public string Name;
        public string KeyName;
        public string KeyValue;
        public long NextSequenceNumber = 1;
        public Dictionary<string, BusSubscription> Subscriptions = new Dictionary<string, BusSubscription>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stand-in for the Service Bus topics: a durable FIFO queue per subscription, every subscription of a topic
    /// gets each message, and each subscription keeps the time its subscriber last polled it. Access is checked
    /// with the topic's shared access key the way Service Bus checks a SharedAccessSignature token.
    /// </summary>
    public class ServiceBus
    {
        readonly object m_gate = new object();
        readonly JsonFiles m_files;
        readonly Dictionary<string, BusTopic> m_topics = new Dictionary<string, BusTopic>(StringComparer.OrdinalIgnoreCase);
        TaskCompletionSource<bool> m_changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ServiceBus(string dir)
        {
            m_files = new JsonFiles(dir);
            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                BusTopic topic = m_files.Load<BusTopic>(Path.GetFileNameWithoutExtension(file));
                topic.Subscriptions = new Dictionary<string, BusSubscription>(topic.Subscriptions, StringComparer.OrdinalIgnoreCase);
                m_topics[topic.Name] = topic;
            }
        }

        void Save(BusTopic topic)
        {
            m_files.Save(topic.Name.ToLowerInvariant(), topic);
        }

        /// <summary>
        /// Creates the topic with a fresh key the first time; the key then stays for the topic's life.
        /// Returns (KeyName, KeyValue).
        /// </summary>
        public Tuple<string, string> EnsureTopic(string name)
        {
            lock (m_gate)
            {
                BusTopic topic;
                if (!m_topics.TryGetValue(name, out topic))
                {
                    topic = new BusTopic { Name = name.ToLowerInvariant(), KeyName = "CircleSendListen", KeyValue = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
                    m_topics[topic.Name] = topic;
                    Save(topic);
                }
                return Tuple.Create(topic.KeyName, topic.KeyValue);
            }
        }

        public void EnsureSubscription(string topicName, string subscription)
        {
            lock (m_gate)
            {
                BusTopic topic = m_topics[topicName];
                if (!topic.Subscriptions.ContainsKey(subscription))
                {
                    topic.Subscriptions[subscription] = new BusSubscription { Name = subscription, CreatedAtUtc = DateTime.UtcNow, AccessedAtUtc = DateTime.UtcNow };
                    Save(topic);
                }
            }
        }

        public bool TopicExists(string topicName)
        {
            lock (m_gate)
            {
                return m_topics.ContainsKey(topicName);
            }
        }

        /// <summary>
        /// One entry per subscription: LastAccess is the subscriber's last poll (UTC), MessageCount what waits for it.
        /// </summary>
        public PeerStatusInfo[] Status(string topicName)
        {
            lock (m_gate)
            {
                BusTopic topic;
                if (!m_topics.TryGetValue(topicName, out topic))
                    return new PeerStatusInfo[0];
                return topic.Subscriptions.Values.Select(s => new PeerStatusInfo { PeerID = s.Name, LastAccess = DateTime.SpecifyKind(s.AccessedAtUtc, DateTimeKind.Utc), MessageCount = s.Messages.Count }).ToArray();
            }
        }

        /// <summary>
        /// Puts a copy of the message in the queue of every subscription of the topic. False if there is no such topic.
        /// </summary>
        public bool Publish(string topicName, string body, string contentType, string objectName, string senderID)
        {
            TaskCompletionSource<bool> changed;
            lock (m_gate)
            {
                BusTopic topic;
                if (!m_topics.TryGetValue(topicName, out topic))
                    return false;
                long seq = topic.NextSequenceNumber++;
                foreach (BusSubscription sub in topic.Subscriptions.Values)
                {
                    sub.Messages.Add(new BusMessage { SequenceNumber = seq, EnqueuedTimeUtc = DateTime.UtcNow, ContentType = contentType, Body = body, ObjectName = objectName, SenderID = senderID });
                }
                Save(topic);
                changed = m_changed;
                m_changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            changed.TrySetResult(true);
            return true;
        }

        public enum ReceiveOutcome { Message, Timeout, NoSuchSubscription }

        /// <summary>
        /// Receive-and-delete of the head of a subscription's queue, waiting up to timeout for one to arrive.
        /// </summary>
        public async Task<Tuple<ReceiveOutcome, BusMessage>> ReceiveAsync(string topicName, string subscription, TimeSpan timeout, CancellationToken ct)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                Task changed;
                lock (m_gate)
                {
                    BusTopic topic;
                    BusSubscription sub = null;
                    if (!m_topics.TryGetValue(topicName, out topic) || !topic.Subscriptions.TryGetValue(subscription, out sub))
                        return Tuple.Create(ReceiveOutcome.NoSuchSubscription, (BusMessage)null);
                    sub.AccessedAtUtc = DateTime.UtcNow;
                    if (sub.Messages.Count > 0)
                    {
                        BusMessage msg = sub.Messages[0];
                        sub.Messages.RemoveAt(0);
                        Save(topic);
                        return Tuple.Create(ReceiveOutcome.Message, msg);
                    }
                    if (DateTime.UtcNow >= deadline || ct.IsCancellationRequested)
                    {
                        Save(topic);
                        return Tuple.Create(ReceiveOutcome.Timeout, (BusMessage)null);
                    }
                    changed = m_changed.Task;
                }
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left > TimeSpan.Zero)
                {
                    try { await Task.WhenAny(changed, Task.Delay(left, ct)); }
                    catch (OperationCanceledException) { }
                }
            }
        }

        /// <summary>
        /// Checks "SharedAccessSignature sr=..&amp;sig=..&amp;se=..&amp;skn=.." against the topic's key: sig must be
        /// base64(HMACSHA256(UTF-8 key, sr as sent + "\n" + se)), skn the topic's key name, se not passed, sr a path
        /// of this topic. Null when it is fine, otherwise why not.
        /// </summary>
        public string CheckSas(string topicName, string authorization)
        {
            string keyName, keyValue;
            lock (m_gate)
            {
                BusTopic topic;
                if (!m_topics.TryGetValue(topicName, out topic))
                    return "no such topic";
                keyName = topic.KeyName;
                keyValue = topic.KeyValue;
            }
            const string scheme = "SharedAccessSignature ";
            if (authorization == null || !authorization.StartsWith(scheme, StringComparison.Ordinal))
                return "missing SharedAccessSignature";
            Dictionary<string, string> parts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in authorization.Substring(scheme.Length).Trim().Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                    parts[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            string sr, sig, se, skn;
            if (!parts.TryGetValue("sr", out sr) || !parts.TryGetValue("sig", out sig) || !parts.TryGetValue("se", out se) || !parts.TryGetValue("skn", out skn))
                return "token lacks sr, sig, se or skn";
            if (Uri.UnescapeDataString(skn) != keyName)
                return "unknown key name";
            long expiry;
            if (!long.TryParse(se, out expiry) || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return "token expired";
            Uri resource;
            if (!Uri.TryCreate(Uri.UnescapeDataString(sr), UriKind.Absolute, out resource))
                return "sr is not a URI";
            // Only the path of sr is compared here, so a token signed for another host is
            // accepted, whereas Service Bus ties the token to its own namespace.
            string path = resource.AbsolutePath.Trim('/');
            if (!path.Equals(topicName, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(topicName + "/", StringComparison.OrdinalIgnoreCase))
                return "sr is not this topic";
            byte[] expected;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(keyValue)))
            {
                expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(sr + "\n" + se));
            }
            byte[] given;
            try { given = Convert.FromBase64String(Uri.UnescapeDataString(sig)); }
            catch (FormatException) { return "sig is not base64"; }
            if (!CryptographicOperations.FixedTimeEquals(expected, given))
                return "bad signature";
            return null;
        }
    }
}
