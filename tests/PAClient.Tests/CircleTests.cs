/*
 * Drives client processes through the shared hosts fixture to check customer codes, circle
 * creation with its General topic, and a circle's survival across a restart, a rename and schema
 * changes.
 */
using System.IO;
using Xunit;

namespace PAClient.Tests
{
    [Collection("hosts")]
    public class CircleTests
    {
        readonly HostsFixture hosts;
        public CircleTests(HostsFixture hosts) { this.hosts = hosts; }

        [Fact]
        public void J2_RequestedCustomerCodeArrivesInTheMailboxAndOnlyItsTokenIsAccepted()
        {
            Device dev = hosts.NewDevice();
            var code = hosts.CustomerCode(dev);
            Assert.True((bool)Device.Json(dev.Do($"checktoken {code["String1"]} {code["String2"]}"))["Result"]);
            // The same token with one extra character must fail, so the check compares the whole
            // token.
            Assert.False((bool)Device.Json(dev.Do($"checktoken {code["String1"]} {code["String2"]}x"))["Result"]);
        }

        [Fact]
        public void J3_CreateProvisionsTheCircleWithItsGeneralTopic_AndAWrongTokenMakesNone()
        {
            Device dev = hosts.NewDevice();
            var code = hosts.CustomerCode(dev);
            // A create with a wrong token must fail with a message and leave no circle, which the
            // last assertion checks by the name Nope.
            var refused = Device.Json(dev.Do($"create {code["String1"]} wrongtoken Nope refused"));
            Assert.False((bool)refused["r"]["Result"]);
            Assert.NotEmpty((string)refused["r"]["MessageText"]);

            var created = Device.Json(dev.Do($"create {code["String1"]} {code["String2"]} Alpha first circle"));
            string circle = (string)created["CircleID"];
            Assert.True((bool)created["r"]["Result"]);
            // Creation is expected to write CircleSAS.json into the circle's own folder under the
            // device's fendador folder.
            Assert.True(File.Exists(Path.Combine(dev.FendadorFolder, circle, "CircleSAS.json")));
            Assert.Contains("\"DisplayName\":\"General\"", dev.Do("topics " + circle));
            Assert.Contains(circle, dev.Do("circles"));
            Assert.DoesNotContain("Nope", dev.Do("circles"));
        }

        [Fact]
        public void J4_CircleComesBackAfterRestartAndItsNewNameReachesTheOtherDevice()
        {
            // The fixture creates this circle once and hands it to every test that asks for it, so
            // the rename and schema below stay in place for those tests.
            CircleOfTwo c = hosts.SharedCircle;
            c.A.Restart();
            Assert.Contains(c.CircleId, c.A.Do("circles"));

            c.A.Do($"updatecircle {c.CircleId} Renamed now with a description");
            // Device B learns the new name only when the update reaches it on the hosts' timers,
            // so it repeats the command until the name appears.
            c.B.Poll("circles", "\"Name\":\"Renamed\"");

            Assert.True((bool)Device.Json(c.A.Do($"setschema {c.CircleId} dept,Department,optional,SingleLineFreeText"))["Result"]);
            Assert.Contains("Department", c.A.Do("getschema " + c.CircleId));
            // A field type the client does not know must be refused.
            Assert.False((bool)Device.Json(c.A.Do($"setschema {c.CircleId} dept,Department,optional,NoSuchType"))["Result"]);
        }
    }
}
