/*
 * Defines the message vocabulary and the push/pop contract for real-time messaging: MessageTypes
 * names what happened, MessageSubTypes gives finer context, and MessageState carries an issue
 * status. IMessagePushPop sends objects with PushObject and lets a caller register a NewMessage
 * callback that takes an object name and a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessagesPCL
{
    /// <summary>
    /// Sub-type values step by ten from 10 to 140, leaving gaps, and only Indeterminate1110 sits
    /// outside that run, at 1. Every value is explicit, so reordering members keeps their numbers.
    /// </summary>
    public enum MessageSubTypes
    {
        [StringValue("Indeterminate1110")]
        Indeterminate1110 = 1,

        [StringValue("NoSubType")]
        NoSubType = 10,

        [StringValue("ChannelMessaging")]
        ChannelMessaging = 20,


        [StringValue("DocumentComment")]
        DocumentComment = 30,

        [StringValue("FileLevelComment")]
        FileLevelComment = 40,

        [StringValue("Original")]
        Original = 50,

        [StringValue("PresentationMode")]
        PresentationMode = 60,

        [StringValue("Whiteboard")]
        Whiteboard = 70,

        [StringValue("APresentationIsNotNeeded")]
        APresentationIsNotNeeded = 80,

        [StringValue("SystemGeneratedMessage")]
        SystemGeneratedMessage = 90,

        [StringValue("NOTIFICATION_DISMISSAL")]
        NOTIFICATION_DISMISSAL = 100,

        [StringValue("MARKUP")]
        MARKUP = 110,

        [StringValue("MARKUP_POST")]
        MARKUP_POST = 120,

        [StringValue("MARKUP_REPLY")]
        MARKUP_REPLY = 130,

        [StringValue("MARKUP_IMAGECOMMENT")]
        MARKUP_IMAGECOMMENT = 140
    }

    /// <summary>
    /// NoState is zero, so a defaulted MessageState field reads as NoState until something sets it.
    /// </summary>
    public enum MessageState
    {
        [StringValue("Default state is no state")]
        NoState = 0,

        [StringValue("Marks message as an open issue")]
        OpenIssue = 1,

        [StringValue("Marks message as a resolved issue")]
        ResolvedIssue = 2
    }

    /// <summary>
    /// Values fall into bands: 2 to 21, 100 to 111, 2000 to 2006, 2100 to 2108, 5000 to 5005, and
    /// 7001. Casting any other integer to MessageTypes gives an unnamed value without error, so
    /// numbers read from outside can be checked with Enum.IsDefined.
    /// </summary>
    public enum MessageTypes
    {
        [StringValue("TypingStarted")]
        TypingStarted = 2,

        [StringValue("TypingStopped")]
        TypingStopped = 3,

        [StringValue("DocumentOpened")]
        DocumentOpened = 4,

        [StringValue("DocumentClosed")]
        DocumentClosed = 5,

        [StringValue("SnapChatStart")]
        SnapChatStart = 6,

        [StringValue("SnapChatEnd")]
        SnapChatEnd = 7,

        [StringValue("SnapChatRichText")]
        SnapChatRichText = 8,

        [StringValue("SnapChatTypingStarted")]
        SnapChatTypingStarted = 9,

        [StringValue("SnapChatTypingStopped")]
        SnapChatTypingStopped = 10,

        [StringValue("Wakeup")]
        Wakeup = 11,

        [StringValue("FileAdd")]
        FileAdd = 12,

        [StringValue("FileDelete")]
        FileDelete = 13,

        [StringValue("FileChange")]
        FileChange = 14,

        [StringValue("FileSyncNow")]
        FileSyncNow = 15,

        [StringValue("CircleEntered")]
        CircleEntered = 16,

        [StringValue("CircleExited")]
        CircleExited = 17,

        [StringValue("UserStatusOffline")]
        UserStatusOffline = 18,

        [StringValue("UserStatusOnline")]
        UserStatusOnline = 19,

        [StringValue("FileNewRevision")]
        FileNewRevision = 20,

        [StringValue("AESKeyNotFound")]
        AESKeyNotFound = 21,

        [StringValue("MarkupText")]
        MarkupText = 100,

        [StringValue("ImageBase64")]
        ImageBase64 = 101,

        [StringValue("TEXT_UPDATE")]
        TEXT_UPDATE = 102,

        [StringValue("TEXT_PATCH")]
        TEXT_PATCH = 103,

        [StringValue("TEXT_UPDATE_PCO")]
        TEXT_UPDATE_PCO = 104,

        [StringValue("ASSET_RES_UPDATE")]
        ASSET_RES_UPDATE = 105,

        [StringValue("RES_UPDATE_WITH_STREAM")]
        RES_UPDATE_WITH_STREAM = 106,

        [StringValue("ASSET_RES_DELETE")]
        ASSET_RES_DELETE = 107,

        [StringValue("ASSET_RES_UPDATED")]
        ASSET_RES_UPDATED = 108,

        [StringValue("ASSET_RES_EVENT_WITH_DATA")]
        ASSET_RES_EVENT_WITH_DATA = 109,

        [StringValue("ASSET_RES_EVENT_PCO")]
        ASSET_RES_EVENT_PCO = 110,

        [StringValue("PersistentAnnounceFileObject")]
        PersistentAnnounceFileObject = 111,

        /// <summary>
        /// The 2000 band covers channel, circle, member, device and device-to-device profile
        /// updates. The 2100 band covers questions, answers, comments and votes.
        /// </summary>
        [StringValue("ChannelAddUpdate")]
        ChannelAddUpdate = 2000,

        [StringValue("CircleAddUpdate")]
        CircleAddUpdate = 2001,

        [StringValue("ChannelMembersManage")]
        ChannelMembersManage = 2002,

        [StringValue("CircleMembersManage")]
        CircleMembersManage = 2003,

        [StringValue("MasterProfileDeviceManage")]
        MasterProfileDeviceManage = 2004,

        [StringValue("DeviceToDevice_ProfileName")]
        DeviceToDevice_ProfileName = 2005,

        [StringValue("DeviceToDevice_ProfilePic")]
        DeviceToDevice_ProfilePic = 2006,


        [StringValue("Question")]
        Question = 2100,

        [StringValue("QuestionComment")]
        QuestionComment = 2101,

        [StringValue("QuestionAnswer")]
        QuestionAnswer = 2102,

        [StringValue("Answer")]
        Answer = 2103,

        [StringValue("AnswerComment")]
        AnswerComment = 2104,

        [StringValue("QuestionVoteUp")]
        QuestionVoteUp = 2105,

        [StringValue("QuestionVoteDown")]
        QuestionVoteDown = 2106,

        [StringValue("AnswerVoteUp")]
        AnswerVoteUp = 2107,

        [StringValue("AnswerVoteDown")]
        AnswerVoteDown = 2108,

        [StringValue("IssueOpened")]
        IssueOpened = 5000,

        [StringValue("IssueResolved")]
        IssueResolved = 5001,

        [StringValue("MessageMarkupTextEdited")]
        MessageMarkupTextEdited = 5002,

        [StringValue("MessageDeleted")]
        MessageDeleted = 5003,

        [StringValue("SameSourceType")]
        SameSourceType = 5004,

        [StringValue("NotificationDismissed")]
        NotificationDismissed = 7001,

        /// <summary>
        /// Although declared after 7001, this member holds 5005, continuing the 5000 band.
        /// Declaration order does not set any value here, because each value is explicit.
        /// </summary>
        [StringValue("XXXXXXXX")]
        TheNextMessage = 5005,
    }

    /// <summary>
    /// Callback shape for incoming real-time messages: an object name and its JSON text. This is
    /// the delegate type SetNewCloudRealTimeMessageCallback accepts.
    /// </summary>
    public delegate void NewMessage(string objName, string jsonObj);

    public interface IMessagePushPop
    {
        /// <summary>
        /// Initialize returns void, unlike the Task-returning Initialize of IRemoteFileSystem, so
        /// callers cannot await its completion.
        /// </summary>
        void Initialize(string appFolder, string userID, string circleName);
        void Shutdown();

        /// <summary>
        /// PushObject can be awaited and accepts any object. The parameter name says the object is
        /// expected to be serializable.
        /// </summary>
        Task PushObject(string objName, object serializableObject);

		/// <summary>
		/// Take an object of type CommFrameDto and convert it to a NotificationMessage and do Push (deliver to client)
		/// </summary>
		/// <param name="obj"></param>
		void OnNewSubscriptionClientMessage(object obj);

        void SetNewCloudRealTimeMessageCallback(NewMessage callback);

        /// <summary>
        /// Returns a map from string keys to DateTime. Callers that omit iTimeout pass 15000, and
        /// C# compiles that default into each call site, so changing it needs callers rebuilt.
        /// </summary>
        Task<Dictionary<string, DateTime>> GetLastAccessTimes(int iTimeout = 15000);

		/// <summary>
		/// Online has both a getter and a setter, so callers can set it as well as read it.
		/// </summary>
		bool Online { get; set; }

        void SetPriority(SyncRelated.SyncPriority priority);
    }
}
