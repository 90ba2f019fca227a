/*
 * Tests of search, support tickets and UDP logging on one device of their own. Setup builds that
 * device once for the whole class. It raises the log level in ClientSettings.json while the device
 * is stopped, then sends the content to be searched, so every test polls the same index. Found
 * polls the search until a hit names a given source id. The ticket test reads the host stub's
 * tickets.log, and the UDP test listens on the loopback port the log lines go to.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PAClient.Tests
{
    [Collection("hosts")]
    public class SearchTicketUdpTests
    {
        readonly HostsFixture hosts;
        public SearchTicketUdpTests(HostsFixture hosts) { this.hosts = hosts; }

        /// <summary>The port UdpTextSender sends its log lines to (its UDP_PORT; the command names only the host).</summary>
        const int UdpLogPort = 6868;

        /// <summary>
        /// xUnit makes a new class instance for each test, so the device and its content are
        /// static, and Gate keeps the first build to one.
        /// </summary>
        static readonly object Gate = new object();
        static Device dev;
        static string circle, topic, fileName;
        static JToken message, kept, gone;

        /// <summary>
        /// One device that keeps its log (PaConfiguredLogLevel 40000, as a user sets it), with a circle where a
        /// message, a shared file and the two messages of the delete rule are sent at first use, so the search
        /// tests wait on the same indexer passes.
        /// </summary>
        void Setup()
        {
            lock (Gate)
            {
                // dev is set only at the end, so a Setup that fails part way is run again in full
                // by the next test.
                if (dev != null)
                    return;
                Device d = hosts.NewDevice();
                // The device is stopped while its settings file is edited, and started again after
                // the edit.
                d.Quit();
                string settings = Path.Combine(d.FendadorFolder, "ClientSettings.json");
                JObject json = JObject.Parse(File.ReadAllText(settings));
                json["PaConfiguredLogLevel"] = 40000;
                File.WriteAllText(settings, json.ToString());
                d.Start();

                circle = hosts.CreateCircle(d, "Search");
                topic = (string)Device.Json(d.Do("topics " + circle)).First["TopicForJSInfo"]["TopicID"];
                message = Device.Json(d.Do($"send {circle} {topic} the pelican landed on thursday"));
                // The file goes into the device's data folder under a fixed name, which J17 looks
                // up in the topic's file list.
                fileName = Path.Combine(d.DataFolder, "marmotplans.txt");
                File.WriteAllText(fileName, "plans");
                Assert.True((bool)Device.Json(d.Do($"share {circle} {topic} {fileName}"))["Result"]);
                // Two messages that differ in one word, so deleting one can be shown to remove
                // only its own hit.
                kept = Device.Json(d.Do($"send {circle} {topic} lunch with the ocelot"));
                gone = Device.Json(d.Do($"send {circle} {topic} lunch with the wallaby"));
                dev = d;
            }
        }

        static JToken Found(string word, string id, int seconds = 240)
        {
            // Polls until a hit with that source id appears, then requires exactly one hit in the
            // answer. For a file, the id matched is its FmapID.
            return Device.Json(dev.Poll("search " + word, "\"paqre_SourceMsgID\":\"" + id + "\"", seconds)).Single();
        }

        [Fact]
        public void J17_SentMessageAndSharedFileAreFoundByTheirWords_AWordInNoneFindsNothing()
        {
            Setup();
            JToken hit = Found("pelican", (string)message["MsgID"]);
            Assert.Equal(circle, (string)hit["paqre_AppID"]);
            Assert.Equal(topic, (string)hit["paqre_TopicID"]);
            Assert.Equal("Search", (string)hit["paqre_CircleName"]);
            Assert.Equal("General", (string)hit["paqre_ChannelName"]);

            string fmapId = (string)Device.Json(dev.Do($"files {circle} {topic}")).Single(f => (string)f["FileName"] == "marmotplans.txt")["FmapID"];
            // Files are found too, and their notice entry starts with the file name.
            Assert.StartsWith("marmotplans.txt", (string)Found("marmot", fmapId)["paqre_NotifEntryMessage"]);

            // A word that is in none of the content gives an empty list.
            Assert.Equal("search: []", dev.Do("search zeppelin"));
        }

        [Fact]
        public void J17_DeletedMessageIsNoLongerFound_OnlyThatOne()
        {
            Setup();
            Found("wallaby", (string)gone["MsgID"]);
            Found("ocelot", (string)kept["MsgID"]);

            Assert.True((bool)Device.Json(dev.Do($"delete {circle} {topic} {gone["MsgID"]}"))["Result"]);
            // After the delete, the wallaby search must become empty while the ocelot message is
            // still found.
            dev.Poll("search wallaby", "^search: \\[\\]$", 180);
            Found("ocelot", (string)kept["MsgID"], 0);
        }

        [Fact]
        public void J18_TicketReachesTheServiceWithTheLastLogEntries()
        {
            Setup();
            string word = "tkt" + Guid.NewGuid().ToString("N").Substring(0, 10);
            dev.Do("search " + word); // logs its criteria: the newest log entry before the ticket
            JToken r = Device.Json(dev.Do($"ticket {circle} feedback {word}"));
            Assert.True((bool)r["Result"], r.ToString());

            string log = Path.Combine(hosts.HostsData, "hoststub", "tickets.log");
            // Each line of the stub's log is a JSON object holding a Ticket. The one with this
            // test's unique word is picked, and Single fails on a duplicate.
            JToken ticket = File.ReadAllLines(log).Select(l => JToken.Parse(l)["Ticket"]).Single(t => (string)t["CustomerMessage"] == "feedback " + word);
            Assert.Equal(circle, (string)ticket["CircleID"]);
            // The search run just before the ticket must appear in the recent log entries sent
            // with it.
            Assert.Contains("DoSearch criteria text is +*" + word + "*", (string)ticket["RecentLogEntries"]);
        }

        [Fact]
        public void J19_UdpLoggingCommandIsRunNotSent_LinesArriveUntilOff()
        {
            Setup();
            // The listener is bound before logging is turned on, so the first lines are not lost.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, UdpLogPort)))
            {
                // The one-second timeout makes each receive throw a SocketException, so the loop
                // in Receive can check its deadline.
                listener.Client.ReceiveTimeout = 1000;
                dev.Send($"send {circle} {topic} /udplogging localhost");
                dev.WaitFor("^OnSystemInternalInfoMessage .*UDP logging is now set to 127\\.0\\.0\\.1");
                // The slash command is run by the device: send answers null, and the page shows no
                // message containing it.
                Assert.Equal("send: null", dev.WaitFor("^send: "));
                Assert.DoesNotContain("udplogging", dev.Do($"page {circle} {topic} 1 100"));

                Assert.Contains("INFO", Receive(listener, 40));

                dev.Send($"send {circle} {topic} /udplogging off");
                dev.WaitFor("^OnSystemInternalInfoMessage .*UDP logging is now off");
                while (Receive(listener, 2) != null) { } // lines sent before it took effect
                dev.Do("search udpquiet");
                // A search logs its criteria, so any datagram in these 6 seconds would mean
                // logging is still on.
                Assert.Null(Receive(listener, 6));
            }
        }

        /// <summary>The next datagram's text, or null when none came within the time.</summary>
        static string Receive(UdpClient listener, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            IPEndPoint from = null;
            while (DateTime.UtcNow < end)
            {
                // Timeouts surface as SocketException and are retried until the deadline. The text
                // is decoded as ASCII.
                try { return Encoding.ASCII.GetString(listener.Receive(ref from)); }
                catch (SocketException) { }
            }
            return null;
        }
    }
}
