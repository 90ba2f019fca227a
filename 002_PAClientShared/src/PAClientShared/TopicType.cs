using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Topic kinds. The values are the numbers stored in TopicPublicSettings.TopicType (saved as
    /// "ChannelType"): 1 is a normal topic, 2 a direct-message topic. NormalAndDirectMessageTopic
    /// is only a query value that selects both.
    /// </summary>
    public enum TopicType
    {
        [StringValue("NormalTopic")]
        NormalTopic = 1,

        [StringValue("DirectMessageTopic")]
        DirectMessageTopic = 2,

        [StringValue("NormalAndDirectMessageTopic")]
        NormalAndDirectMessageTopic = 3
    }
}
