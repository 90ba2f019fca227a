namespace PAClientShared
{
    /// <summary>
    /// Unread messages of one scope: a topic, or a document comment thread.
    /// </summary>
    public class UnreadCount
    {
        public string ScopeID { get; set; }
        public int MessagesUnread { get; set; }
    }
}
