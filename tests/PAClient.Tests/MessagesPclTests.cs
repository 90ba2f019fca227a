/*
 * Checks the message library's naming, JSON defaults and message equality without any running
 * host. Circle and auth queue names are built from two codes, a message with no subtype on the
 * wire reads as Original, and saved messages whose ids differ only in letter case count as one.
 */
using System.Linq;
using MessagesPCL;
using Newtonsoft.Json;
using Xunit;

namespace PAClient.Tests
{
    public class MessagesPclTests
    {
        [Fact]
        public void CircleNamesPutCustomerFirstInLowercase()
        {
            // With ("X1", "AB") the second argument comes first and both are lowercased, so the
            // result is cn-ab-x1.
            Assert.Equal("cn-ab-x1", CircleNaming.GenerateCircleName("X1", "AB"));
            Assert.Equal("aqn-auth-ab-x1", CircleNaming.GenerateAuthQueueName("X1", "AB"));
        }

        [Fact]
        public void MessageWithoutSubtypeOnTheWireReadsAsOriginal()
        {
            // The JSON carries only MessageText, so the subtype comes from the default.
            var msg = JsonConvert.DeserializeObject<MessageWithUserID>("{\"MessageText\":\"hi\"}");
            Assert.Equal((int)MessageSubTypes.Original, msg.MsgSubType);
            Assert.Equal((int)MessageSubTypes.Original, msg.ToSavedMessage().MessageSubType);
        }

        [Fact]
        public void CopiesOfAMessageCollapseWhateverTheCaseOfTheirId()
        {
            var copies = new[] { new SavedMessage { MsgID = "ab12-cd" }, new SavedMessage { MsgID = "AB12-CD" } };
            // The comparer ignores letter case in MsgID, so Distinct keeps one of the two copies.
            Assert.Single(copies.Distinct(new SavedMessageComparer()));
        }
    }
}
