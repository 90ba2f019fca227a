/*
 * Tests of permissions, notices and profile changes seen across devices. Several steps need data
 * that reaches a device only through sync, so the helpers wait first. KnowsBothProfiles waits
 * until the profile listing is complete, and ReceivesLive waits until messages arrive live. The
 * first J16 test builds its own circle, where one user has two devices, to check that a notice
 * appears and is dismissed on both. The other tests use the shared circle, and the keyword test
 * restores the rule it changes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PAClient.Tests
{
    [Collection("hosts")]
    public class PermissionNoticeProfileTests
    {
        readonly HostsFixture hosts;
        public PermissionNoticeProfileTests(HostsFixture hosts) { this.hosts = hosts; }

        static string Mine(Device d, string circle)
        {
            // The Mine field is the profile id the device reports as its own in the circle; J15
            // grants to it and J16 compares it across devices.
            return (string)Device.Json(d.Do("profiles " + circle))["Mine"];
        }

        /// <summary>
        /// A notice needs the sender's profile and this device's platform, which the first sync of a joined
        /// device records in its profile (no unnamed device left).
        /// </summary>
        static void KnowsBothProfiles(Device d, string circle)
        {
            // The lookahead rejects any Devices array holding an empty name, that is an element ""
            // followed by , or ]. MasterProfileID must then appear twice, so two profiles are
            // listed.
            d.Poll("profiles " + circle, "^(?!.*\"Devices\":\\[[^\\]]*\"\"[,\\]]).*MasterProfileID.*MasterProfileID", 120);
        }

        /// <summary>
        /// Live messages reach a just-joined device once its first sync has brought the topic key; until then
        /// they are dropped there. Sends until one arrives live.
        /// </summary>
        static void ReceivesLive(Device from, Device to, string circle, string topic)
        {
            // Up to 12 sends, each waited on for 10 seconds, so about two minutes in all. Each
            // send has its own MsgID, so a late arrival of an earlier ping does not count.
            for (int i = 0; ; i++)
            {
                string id = (string)Device.Json(from.Do($"send {circle} {topic} ping"))["MsgID"];
                // Only the twelfth timeout (i == 11) is rethrown; earlier ones lead to another
                // send.
                try { to.WaitFor("^OnNewMessage " + circle + ": .*" + id, 10); return; }
                catch (TimeoutException) { if (i == 11) throw; }
            }
        }

        [Fact]
        public void J15_MemberIsRefusedUntilGrantedAndOwnerIsAllowed()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string demand = $"demand {c.CircleId} {c.GeneralTopicId} SecPerm_ManageSettings";
            // Before the grant only c.A, which made the circle, passes the demand. The grant goes
            // to c.B's own profile id and reaches c.B later, hence the poll.
            Assert.Equal("demand: false", c.B.Do(demand));
            Assert.Equal("demand: true", c.A.Do(demand));

            JToken set = Device.Json(c.A.Do($"setperm {c.CircleId} {Mine(c.B, c.CircleId)} SecPerm_ManageSettings"));
            Assert.True((bool)set["Result"], set.ToString());
            c.B.Poll(demand, "^demand: true$", 60);
            Assert.Equal("demand: true", c.A.Do(demand));
        }

        [Fact]
        public void J16_MessageMakesNoticeOnBothDevicesOfTheUserAndDismissingRemovesItOnBoth()
        {
            Device owner = hosts.NewDevice(), member = hosts.NewDevice(), second = hosts.NewDevice();
            string circle = hosts.CreateCircle(owner, "Notices");
            hosts.Join(owner, member, circle);
            JToken invite = Device.Json(member.Do($"invitedevice {circle} second{Guid.NewGuid():N}@example.com"))["ObjectData2"];
            // The second device joins through an invite made by member with invitedevice, so Mine
            // reports the same profile on both.
            Assert.True((bool)Device.Json(second.Do($"join {invite["InviteID"]} {invite["AuthCode"]}"))["Result"]);
            second.Poll("status", circle, 180);
            string memberMpf = Mine(member, circle);
            Assert.Equal(memberMpf, Mine(second, circle));
            KnowsBothProfiles(second, circle);

            string topic = (string)Device.Json(owner.Do("topics " + circle)).First["TopicForJSInfo"]["TopicID"];
            // Each receiving device must get messages live before the real one is sent, otherwise
            // its notice could be dropped.
            ReceivesLive(owner, member, circle, topic);
            ReceivesLive(owner, second, circle, topic);
            string msgId = (string)Device.Json(owner.Do($"send {circle} {topic} a notice for both"))["MsgID"];
            // The toast line carries the message id, the circle name and the text.
            member.WaitFor("^\\[toast\\] " + msgId + " Notices: a notice for both");
            second.WaitFor("^\\[toast\\] " + msgId);
            Assert.Contains(msgId, member.Do("notices"));
            Assert.Contains(msgId, second.Do("notices"));

            // Dismissing on member removes the notice from its answer at once, while second needs
            // polling until the id is gone.
            Assert.DoesNotContain(msgId, member.Do("dismiss " + msgId));
            second.Poll("notices", "^notices: (?!.*" + msgId + ")", 60);
        }

        [Fact]
        public void J16_NoticesOnlyForMessagesWithTheChosenKeywords()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string mine = Mine(c.B, c.CircleId);
            KnowsBothProfiles(c.B, c.CircleId);
            ReceivesLive(c.A, c.B, c.CircleId, c.GeneralTopicId);
            // the saved profile fires ProfileUpdate, which reloads the rules; it may print before or after the answer
            c.B.Send($"notify {c.CircleId} global urgent");
            string either = "^notify: |^ProfileUpdate " + c.CircleId + ": .*" + mine;
            string first = c.B.WaitFor(either), then = c.B.WaitFor(either);
            Assert.True((bool)Device.Json(first.StartsWith("notify") ? first : then)["Result"]);
            try
            {
                string plain = (string)Device.Json(c.A.Do($"send {c.CircleId} {c.GeneralTopicId} nothing special here"))["MsgID"];
                string urgent = (string)Device.Json(c.A.Do($"send {c.CircleId} {c.GeneralTopicId} this is urgent"))["MsgID"];
                c.B.WaitFor("^\\[toast\\] " + urgent);
                string notices = c.B.Do("notices");
                Assert.Contains(urgent, notices);
                Assert.DoesNotContain(plain, notices);
            }
            finally
            {
                // Restores the rule to all, because other tests use the shared circle.
                c.B.Do($"notify {c.CircleId} global all");
            }
        }

        [Fact]
        public void J20_NewNamePictureAndDeviceNameAreSeenByTheOtherDevice()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string name = "Bee " + Guid.NewGuid().ToString("N").Substring(0, 8);
            string picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // Eleven bytes, which is why c.A must later report PictureBytes 11.
            File.WriteAllBytes(picture, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 });
            Assert.Equal("profile: true", c.B.Do($"profile {c.CircleId} {name}"));
            Assert.Equal("picture: true", c.B.Do($"picture {c.CircleId} {picture}"));
            Assert.Equal("devicename: true", c.B.Do($"devicename {c.CircleId} {name} laptop"));
            // The file is removed once the command has answered, and the size checked below comes
            // from what c.A reports.
            File.Delete(picture);

            // The escaped fragment requires the name, the picture size and the device name in
            // exactly this order.
            c.A.Poll("profiles " + c.CircleId, Regex.Escape($"\"MasterProfileDisplayName\":\"{name}\",\"PictureBytes\":11,\"Devices\":[\"{name} laptop\"]"), 120);
        }
    }
}
