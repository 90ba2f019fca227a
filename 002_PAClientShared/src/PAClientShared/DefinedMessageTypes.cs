using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// Presence message numbers as PeerCacheMgr compares them with MessageWithUserID.MsgType. They
    /// are the MessageTypes wire values, taken from there so the two cannot drift apart.
    /// </summary>
    public enum DefinedMessageTypes
    {
        [StringValue("UserStatusOffline")]
        OfflineStatus = (int)MessageTypes.UserStatusOffline,

        [StringValue("UserStatusOnline")]
        OnlineStatus = (int)MessageTypes.UserStatusOnline
    }
}
