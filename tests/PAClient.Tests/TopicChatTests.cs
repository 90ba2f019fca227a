using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PAClient.Tests
{
    [Collection("hosts")]
    public class TopicChatTests
    {
        readonly HostsFixture hosts;
        public TopicChatTests(HostsFixture hosts) { this.hosts = hosts; }

        static string Id() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        static string Me(Device d, string circle) { return (string)Device.Json(d.Do("online " + circle))["Me"]; }

        static string CreateTopic(Device d, string circle, bool isPublic, string name)
        {
            JToken r = Device.Json(d.Do($"topiccreate {circle} {isPublic.ToString().ToLower()} {name} made by a test"));
            Assert.True((bool)r["Result"], r.ToString());
            return (string)r["ObjectData1"]["ID"];
        }

        static int Unread(Device d, string circle, string topic)
        {
            return (int?)Device.Json(d.Do("unread " + circle))["Stats"][topic]?["MessagesUnread"] ?? 0;
        }

        /// <summary>The shared circle once the owner sees the joined device online (its subscription to the circle's messages is live).</summary>
        CircleOfTwo Ready()
        {
            CircleOfTwo c = hosts.SharedCircle;
            c.A.Poll("online " + c.CircleId, $"\"MasterProfileID\":\"{Me(c.B, c.CircleId)}\"[^}}]*\"Online\":true", 180);
            return c;
        }

        static string Topic(string id) { return "\"TopicID\":\"" + id + "\""; }

        /// <summary>
        /// Repeats the command until its answer matches, asking for a file sync between tries: peer message files,
        /// and settings changes whose sync notice fell within the sender's 3 s notice throttle, arrive by sync.
        /// </summary>
        static string SyncUntil(Device d, string circle, string command, string pattern, int seconds = 150)
        {
            return d.Poll(command, pattern, seconds, "sync " + circle);
        }

        [Fact]
        public void J8_TopicsAndTheirMembersAndKeysReachTheOtherDevice()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string pub = CreateTopic(c.A, c.CircleId, true, "Pub" + Id());
            string priv = CreateTopic(c.A, c.CircleId, false, "Priv" + Id());
            string memberB = Me(c.B, c.CircleId);

            // the other device lists the public topic, not the private one, and joins the public one
            Assert.DoesNotContain(Topic(priv), SyncUntil(c.B, c.CircleId, "topics " + c.CircleId, Topic(pub)));
            Assert.True((bool)Device.Json(c.B.Do($"topicjoin {c.CircleId} {pub}"))["Result"]);
            SyncUntil(c.A, c.CircleId, "topics " + c.CircleId, Topic(pub) + "[^}]*},\"totalMembers\":2");

            // added to the private topic, it lists it and gets its key
            Assert.True((bool)Device.Json(c.A.Do($"topicadd {c.CircleId} {priv} {memberB}"))["Result"]);
            SyncUntil(c.B, c.CircleId, "topics " + c.CircleId, Topic(priv) + "[^}]*},\"totalMembers\":2,\"isJoined\":true");
            string keyFile = Path.Combine(c.B.FendadorFolder, c.CircleId, "channels", priv, "topic.aes");
            for (int i = 0; i < 60 && !File.Exists(keyFile); i++)
                Thread.Sleep(1000);
            Assert.True(File.Exists(keyFile));

            c.A.Send($"topicupdate {c.CircleId} {pub} Renamed{pub.Substring(0, 6)} new description");
            c.A.WaitFor("^updated");
            SyncUntil(c.B, c.CircleId, "topics " + c.CircleId, "\"DisplayName\":\"Renamed" + pub.Substring(0, 6) + "\"");

            Assert.True((bool)Device.Json(c.A.Do($"topicremove {c.CircleId} {priv} {memberB}"))["Result"]);
            SyncUntil(c.B, c.CircleId, "topics " + c.CircleId, "^(?!.*" + Topic(priv) + ")");

            Assert.True((bool)Device.Json(c.B.Do($"topicleave {c.CircleId} {pub}"))["Result"]);
            SyncUntil(c.A, c.CircleId, "topics " + c.CircleId, Topic(pub) + "[^}]*},\"totalMembers\":1");

            Assert.True((bool)Device.Json(c.A.Do($"topicdelete {c.CircleId} {pub}"))["Result"]);
            SyncUntil(c.B, c.CircleId, "topics " + c.CircleId, "^(?!.*" + Topic(pub) + ")");
        }

        [Fact]
        public void J9_MessageArrivesLiveAndFromHistory_EditAndDeleteReachTheOtherDevice()
        {
            CircleOfTwo c = Ready();
            string text = "hello" + Id(), edited = "edited" + Id(), gone = "gone" + Id();

            string msgId = (string)Device.Json(c.A.Do($"send {c.CircleId} {c.GeneralTopicId} {text}"))["MsgID"];
            c.B.WaitFor($"^OnNewMessage {c.CircleId}: .*\"MarkupText\":\"{text}\"");
            string goneId = (string)Device.Json(c.A.Do($"send {c.CircleId} {c.GeneralTopicId} {gone}"))["MsgID"];
            c.B.WaitFor($"^OnNewMessage {c.CircleId}: .*\"MarkupText\":\"{gone}\"");

            Assert.True((bool)Device.Json(c.A.Do($"edit {c.CircleId} {c.GeneralTopicId} {msgId} {edited}"))["Result"]);
            c.B.WaitFor($"^OnNewMessage {c.CircleId}: .*\"Context\":\"{msgId}\".*\"MarkupText\":\"{edited}\"");
            Assert.True((bool)Device.Json(c.A.Do($"delete {c.CircleId} {c.GeneralTopicId} {goneId}"))["Result"]);
            c.B.WaitFor($"^OnNewMessage {c.CircleId}: .*\"MsgType\":5003.*\"Context\":\"{goneId}\"");

            // after a restart the messages come from the sender's synced message file, edited and deleted
            c.B.Restart();
            string page = SyncUntil(c.B, c.CircleId, $"page {c.CircleId} {c.GeneralTopicId} 1 100", $"\"MsgID\":\"{goneId}\"[^}}]*\"Deleted\":true");
            Assert.Contains($"\"MsgID\":\"{msgId}\"", page);
            Assert.Contains($"\"MarkupText\":\"{edited}\"", page);
        }

        [Fact]
        public void J9_BlankTextIsNotSent()
        {
            CircleOfTwo c = hosts.SharedCircle;
            Assert.Equal("send: null", c.A.Do($"send {c.CircleId} {c.GeneralTopicId}"));
        }

        [Fact]
        public void J9_MessageInAPrivateTopicIsNotReadableByANonMember()
        {
            CircleOfTwo c = Ready();
            string priv = CreateTopic(c.A, c.CircleId, false, "Secret" + Id());
            string secret = "secret" + Id(), marker = "marker" + Id();

            c.A.Do($"send {c.CircleId} {priv} {secret}");
            c.A.Do($"send {c.CircleId} {c.GeneralTopicId} {marker}");
            // topic messages arrive in order, so the secret one would come before the marker
            Assert.Contains(marker, c.B.WaitFor($"^OnNewMessage {c.CircleId}: .*({secret}|{marker})"));
            Assert.DoesNotContain(Topic(priv), c.B.Do("topics " + c.CircleId));
        }

        [Fact]
        public void J10_PagesComeFromTheLocalStore_UnreadCountRisesAndDropsAfterReading()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string g = c.GeneralTopicId, text = "unread" + Id();
            c.B.Do($"markread {c.CircleId} {g}");
            Assert.Equal(0, Unread(c.B, c.CircleId, g));

            c.A.Do($"send {c.CircleId} {g} {text}");
            // newest first: once synced, the first page of one holds the new message, the second page does not
            SyncUntil(c.B, c.CircleId, $"page {c.CircleId} {g} 1 1", text);
            Assert.DoesNotContain(text, c.B.Do($"page {c.CircleId} {g} 2 1"));
            Assert.True(Unread(c.B, c.CircleId, g) >= 1);

            c.B.Do($"markread {c.CircleId} {g}");
            Assert.Equal(0, Unread(c.B, c.CircleId, g));
        }

        [Fact]
        public void J10_CommentsOnAFileAreCountedAndDropOutOfNewOnceTheThreadIsRead()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string g = c.GeneralTopicId, path = Path.Combine(Path.GetTempPath(), "c" + Id() + ".txt");
            File.WriteAllText(path, "commented");
            Assert.True((bool)Device.Json(c.A.Do($"share {c.CircleId} {g} {path}"))["Result"]);
            string fmap = (string)Device.Json(c.A.Do($"files {c.CircleId} {g}")).First(f => (string)f["FileName"] == Path.GetFileName(path))["FmapID"];
            SyncUntil(c.B, c.CircleId, $"files {c.CircleId} {g}", fmap);

            string thread = "thread" + Id();
            c.A.Do($"comment {c.CircleId} {g} {fmap} {thread} first remark");
            SyncUntil(c.B, c.CircleId, $"comments {c.CircleId} {fmap}", "\"fresh\":1,\"total\":1,.*\"threads\":1");
            c.B.Do($"markread {c.CircleId} {thread}");
            Assert.Contains("\"fresh\":0,\"total\":1", c.B.Do($"comments {c.CircleId} {fmap}"));
        }

        [Fact]
        public void J11_EachDeviceSeesTheOtherOnlineWhileItRunsAndOfflineAfterItStops()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string memberB = Me(c.B, c.CircleId);
            string online = $"\"MasterProfileID\":\"{memberB}\"[^}}]*\"Online\":true";
            c.A.Poll("online " + c.CircleId, online);
            c.B.Poll("online " + c.CircleId, $"\"MasterProfileID\":\"{Me(c.A, c.CircleId)}\"[^}}]*\"Online\":true");

            c.B.Quit();
            c.A.WaitFor($"^MembersOnlineStatusChanged {c.CircleId}:", 180);
            c.A.Poll("online " + c.CircleId, $"\"MasterProfileID\":\"{memberB}\"[^}}]*\"Online\":false", 180);

            c.B.Start();
            c.A.Poll("online " + c.CircleId, online);
        }
    }
}
