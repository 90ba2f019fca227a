/*
 * Tests of circle membership through device commands: invites, joining, removing members and
 * leaving. Invite mail is checked in the files the host stub writes for each address under the
 * hosts data folder. Invite and member lists are compared between the two devices of the shared
 * circle after polling. J7 uses a new owner and member of its own, so removing and leaving do not
 * touch the shared circle.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PAClient.Tests
{
    [Collection("hosts")]
    public class MembershipTests
    {
        readonly HostsFixture hosts;
        public MembershipTests(HostsFixture hosts) { this.hosts = hosts; }

        string Mail(string address)
        {
            // There is one text file per address, so a resend to another address can be checked in
            // its own file.
            return File.ReadAllText(Path.Combine(hosts.HostsData, "hoststub", "invites", address + ".txt"));
        }

        /// <summary>ResendInvite and RevokeInvite answer with the dtoResult as a JSON string.</summary>
        static JToken Inner(string line)
        {
            // The JSON value on the line is itself a string, so it is parsed a second time to
            // reach Result.
            return JToken.Parse((string)Device.Json(line));
        }

        [Fact]
        public void J5_InviteIsMailedListedOnBothDevicesResentAndRevoked()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string address = "five" + Guid.NewGuid().ToString("N") + "@example.com";
            JToken sent = Device.Json(c.A.Do($"invite {c.CircleId} {address} Five"));
            Assert.True((bool)sent["Result"], sent.ToString());
            // The invite's id, and its auth code, come back in ObjectData2.
            string id = (string)sent["ObjectData2"]["InviteID"];
            Assert.Contains("InviteID: " + id, Mail(address));
            Assert.Contains(id, c.A.Do("invites " + c.CircleId));
            // c.B sees the invite only after syncing, so it is polled with a 60-second limit.
            c.B.Poll("invites " + c.CircleId, id, 60);

            string other = "again" + Guid.NewGuid().ToString("N") + "@example.com";
            // Resending to another address mails the same InviteID there.
            Assert.True((bool)Inner(c.A.Do($"resendinvite {c.CircleId} {id} {other}"))["Result"]);
            Assert.Contains("InviteID: " + id, Mail(other));

            Assert.True((bool)Inner(c.A.Do($"revokeinvite {c.CircleId} {id}"))["Result"]);
            Assert.DoesNotContain(id, c.A.Do("invites " + c.CircleId));
        }

        [Fact]
        public void J6_JoinedDevicesListEachOther_WrongInviteOrAuthCodeIsRefused()
        {
            CircleOfTwo c = hosts.SharedCircle;
            // Waits for a list of exactly two quoted ids. c.B must then print the very same line,
            // escaped so that the ids are matched literally.
            string members = c.A.Poll("members " + c.CircleId, "^members: \\[\"[^\"]+\",\"[^\"]+\"\\]$", 60);
            c.B.Poll("members " + c.CircleId, "^" + System.Text.RegularExpressions.Regex.Escape(members) + "$", 60);

            JToken unknown = Device.Json(c.B.Do("join NOINVITE ABCD"));
            Assert.False((bool)unknown["Result"]);
            Assert.Contains("The Invitation Code 'NOINVITE' was not found.", (string)unknown["MessageText"]);

            JToken invite = Device.Json(c.A.Do($"invite {c.CircleId} wrong{Guid.NewGuid():N}@example.com Wrong"))["ObjectData2"];
            // A real invite with an X appended to its auth code must be refused. The invite is
            // revoked afterwards so it does not stay listed in the shared circle.
            JToken refused = Device.Json(c.B.Do($"join {invite["InviteID"]} {invite["AuthCode"]}X"));
            Assert.False((bool)refused["Result"], refused.ToString());
            c.A.Do($"revokeinvite {c.CircleId} {invite["InviteID"]}");
        }

        [Fact]
        public void J7_RemovedMemberIsToldAndLeavesTheCircle()
        {
            Device owner = hosts.NewDevice(), member = hosts.NewDevice();
            string circle = hosts.CreateCircle(owner, "Leavers");
            string ownerMpf = (string)Device.Json(owner.Do("members " + circle)).Single();
            hosts.Join(owner, member, circle);
            // Before the join only the owner is listed, hence Single. Afterwards the poll waits
            // for a second entry (the "," between quotes) and takes the one that is not the owner.
            string memberMpf = (string)Device.Json(owner.Poll("members " + circle, "\",\"", 60)).Single(m => (string)m != ownerMpf);

            Assert.True((bool)Device.Json(owner.Do($"removemember {circle} {memberMpf}"))["Result"]);
            member.WaitFor("^CircleMemberStatusChanged " + circle);
            Assert.DoesNotContain(memberMpf, owner.Do("members " + circle));

            // leave answers a bare boolean. The circle must then be gone from status, and its
            // folder under the device folder must be removed.
            Assert.True((bool)Device.Json(member.Do("leave " + circle)));
            Assert.DoesNotContain(circle, member.Do("status"));
            Assert.False(Directory.Exists(Path.Combine(member.FendadorFolder, circle)));
        }
    }
}
