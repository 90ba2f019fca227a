namespace PAClientShared
{
    /// <summary>
    /// Caller of FendaDorHost.TopicCreate, told when the new topic exists.
    /// </summary>
    public interface ICircleManipulator
    {
        void NewChannelCreated(string channelID);
    }
}
