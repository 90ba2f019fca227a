using System;

namespace PAClientShared
{
    /// <summary>
    /// Topic tab data: topic details plus membership counts for the UI.
    /// </summary>
    [Serializable]
    public class PaUiTopicInfo //used for the TOPIC tab button
    {
        public TopicForJS TopicForJSInfo;
        public int totalMembers;
        public bool isJoined;


        public PaUiTopicInfo() { }
    }
}
