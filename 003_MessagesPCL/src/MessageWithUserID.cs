using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using PAClientShared;

namespace MessagesPCL
{
    //<remarks>
    //  ProtoContract means this object can be serialized by protobuf
    //</remarks>
    [ProtoContract]
    public class MessageWithUserID
    {
        /// <summary>
        /// Name string used to pick this contract by name when building client messages and
        /// checking service calls; it must match the class name as the factory expects it.
        /// </summary>
        public static string MessageName = "MessageWithUserID"; //for use in client msg factory and ServiceCall checks

        /// <summary>
        /// Subtypes that mark a message as a comment rather than an original chat message.
        /// </summary>
        public static List<MessageSubTypes> CommentMessageSubTypes = new List<MessageSubTypes>() { MessageSubTypes.DocumentComment, MessageSubTypes.FileLevelComment };

		/// <summary>
		/// Types counted as document events by IsDocumentEvent; a file revision is not in this
		/// list.
		/// </summary>
		public static List<MessageTypes> DocumentEvents = new List<MessageTypes>() { MessageTypes.FileAdd, MessageTypes.FileDelete, MessageTypes.FileChange };
        /// <summary>
        /// Types that belong in a chat stream. IsChatMsg tests membership in this list, so adding
        /// a type here changes its answer.
        /// </summary>
        public static List<MessageTypes> ChatStreamRelatedMessageTypes = new List<MessageTypes>() { MessageTypes.MarkupText, MessageTypes.MessageMarkupTextEdited, 
            																						MessageTypes.MessageDeleted, MessageTypes.ImageBase64,
            																						MessageTypes.FileAdd, MessageTypes.FileDelete, MessageTypes.FileNewRevision,
            																						MessageTypes.IssueOpened, MessageTypes.IssueResolved };
		/// <summary>
		/// Types that carry or alter markup text: a new text, an edit of it, or its deletion.
		/// </summary>
		public static List<MessageTypes> MarkupTextMessageTypes = new List<MessageTypes>() { MessageTypes.MarkupText, MessageTypes.MessageMarkupTextEdited, MessageTypes.MessageDeleted };
		/// <summary>
		/// Types allowed as document comments. IsDocComment also needs a non-empty object path and
		/// context before it counts a type from this list.
		/// </summary>
		public static List<MessageTypes> DocCommentMessageTypes = new List<MessageTypes>() { MessageTypes.MarkupText, MessageTypes.MessageMarkupTextEdited, MessageTypes.MessageDeleted, MessageTypes.ImageBase64, 
			MessageTypes.IssueOpened, MessageTypes.IssueResolved };
		
		/// <summary>
		/// Protobuf field numbers are the wire identity of each member. Renumbering or reusing a
		/// number breaks messages already saved or sent with the old layout. Number 8 is not used
		/// here.
		/// </summary>
		[ProtoMember(1)]
        public string UserID { get; set; }

        [ProtoMember(2)]
        public string TargetUsers;

        //AppPlus is the userType + AppID Of the source sender of the message.  Again this is not necessarily the same as what is in the container name.
        [ProtoMember(3)]
        public string AppID;	//this is the AppID
        
        //NB: make sure to change the version field in LogEntryBase at the same time as changing this list
        [ProtoMember(4)]
		public int MsgType;

        [ProtoMember(5)]
        public string ChannelID;            //will be dynamically generated from Circle names and other identifying info

        [ProtoMember(6)]
        public int ContextInt;            //holds an enum python client will use for msg context from enum MessageContextType {HEADER=1, BODY = 2, IMAGEFILES = 3, DOCUMENTFILE = 4, USERDATA = 5, SUBSCRIBE = 6}

        [ProtoMember(7)]
        public string ObjectPath;            //where in PA object tree

        [ProtoMember(9)]
        public string Context;            //python hint flag for how to run

        /// <summary>
        /// Holds the time as DateTime.ToBinary output, so the DateTime Kind travels with the value.
        /// Only the MsgTime setter writes it, apart from GetClone, which copies it as is.
        /// </summary>
        [ProtoMember(10)]
        public long _date { get; private set; }        //UTC Binary --> there is custom getter setter below to create/use .NET DateTime object

        /// <summary>
        /// Convenience view over _date. It is not a protobuf member, so serializing carries the
        /// time only through _date.
        /// </summary>
        public DateTime MsgTime
        {
            get
            {
                return DateTime.FromBinary(_date);
            }

            set
            {
                _date = value.ToBinary();
            }
        }

        [ProtoMember(11)]
        public string MarkupText { get; set; }            //the main text of this message, whether its a comment, message etc errrr markdown

        [ProtoMember(12)]
        public string MsgID { get; set; }            //basically a revID

        [ProtoMember(13)]
        public string Base64Data { get; set; }            //base64 encoded caseomtemoia

        [ProtoMember(14)]
        public string AdditionalDataJson { get; set; }            //for custom message-xlator extension data that doesnt require fields at all. Think of it as the "elastic"-data field

        /// <summary>
        /// State, Encrypted, Deleted and IsRealTimeMessage have no ProtoMember, so they hold local
        /// state only and come back at their defaults after deserialization.
        /// </summary>
        public int State { get; set; }            //undelivered = 0,  retry = 1, delivered = 2
        public bool Encrypted { get; set; }       //encrypted the details of the message?  
        public bool Deleted { get; set; }        //true if the message has been deleted
        public bool IsRealTimeMessage { get; set; }  //true if message is something that was live rather than one that has been sent that we've received back from the service/server.

        /// <summary>
        /// Not serialized, so it is SameSourceType after deserialization unless set again.
        /// </summary>
        public MessageTypes MsgTypePreTransform = MessageTypes.SameSourceType;

        /// <summary>
        /// Defaults to Original, so a message without a subtype on the wire reads as an original
        /// message rather than a comment.
        /// </summary>
        [ProtoMember(15)]
        public int MsgSubType { get; set; } = (int)MessageSubTypes.Original;

        /// <summary>
        /// A new message starts with MsgType -1, which matches no MessageTypes list, a fresh GUID
        /// as MsgID, and the current UTC time.
        /// </summary>
        public MessageWithUserID()
        {
            MsgType = -1;
            MsgTime = DateTime.UtcNow;
            MsgID = Guid.NewGuid().ToString();
            State = 0;
            Encrypted = false;
        }

        /// <summary>
        /// This constructor leaves MsgType at 0 and MsgID null, unlike the parameterless one. Set
        /// both before the message is saved or compared.
        /// </summary>
        public MessageWithUserID(string userID, string appId, string markupText)
        {
            UserID = userID;
            AppID = appId;
            MarkupText = markupText;
            MsgTime = DateTime.UtcNow;
            State = 0;
        }

		public static Boolean IsChatMsg(int msgType)
		{
			bool bIsChatMsg = false;
			MessageTypes msgTypeEnum = (MessageTypes)msgType;
            if (ChatStreamRelatedMessageTypes.Contains(msgTypeEnum))
				bIsChatMsg = true;
			return bIsChatMsg;
		}

		public static Boolean IsDocumentEvent(int msgType)
		{
			bool bIsDocumentEvent = false;
            MessageTypes msgTypeEnum = (MessageTypes)msgType;
            if (DocumentEvents.Contains(msgTypeEnum))
                bIsDocumentEvent = true;
            return bIsDocumentEvent;
		}

		public static Boolean IsFileEvent(int msgType)
		{
			bool bIsFileEvent = false;
			MessageTypes msgTypeEnum = (MessageTypes)msgType;

			if (DocumentEvents.Contains(msgTypeEnum) || msgTypeEnum == MessageTypes.FileNewRevision)
				bIsFileEvent = true;

			return bIsFileEvent;
		}

		/// <summary>
		/// A message is a document comment only when objectPath and context are both non-null and
		/// non-empty and its type is in DocCommentMessageTypes. A null or empty value for either
		/// gives false whatever the type.
		/// </summary>
		public static Boolean IsDocComment(int msgType, string objectPath, string context)
		{
			bool bIsDocComment = false;
			if (objectPath != null && context != null)
			{
				if (objectPath.Length > 0 && context.Length > 0)
				{
					MessageTypes msgTypeEnum = (MessageTypes)msgType;
					if (DocCommentMessageTypes.Contains(msgTypeEnum))
						bIsDocComment = true;
				}
			}
			return bIsDocComment;
		}

		public Boolean IsChatMsg()
		{
			return IsChatMsg(MsgType);
		}

		public Boolean IsFileEvent()
		{
			return IsFileEvent(MsgType);
		}

        public Boolean IsDocumentEvent()
        {
            return IsDocumentEvent(MsgType);
        }

        public Boolean IsEditDeleteMarkup()
        {
            return IsEditDeleteMarkup(MsgType);
        }

        /// <summary>
        /// True only for a deletion or an edit of existing markup. A new MarkupText message gives
        /// false.
        /// </summary>
        public static Boolean IsEditDeleteMarkup(int msgType)
        {
            MessageTypes msgType_enum = (MessageTypes)msgType;
            if ((msgType_enum == MessageTypes.MessageDeleted) || (msgType_enum == MessageTypes.MessageMarkupTextEdited))
                return true;
            else
                return false;
        }

        //return a string name from its int4 code, using the data from a protobin message
        public String GetMsgTypeString()
        {
            return GetMsgTypeString(MsgType);
        }

        /// <summary>
        /// A null msgType returns an empty string rather than an "Unknown-type" text.
        /// </summary>
        public static String GetMsgTypeString(int? msgType)
        {
            string strMsgType = String.Empty;
            try
            {
                if (msgType != null)
                {
                    strMsgType = GetMsgTypeString((int)msgType);
                }
            }
            catch (Exception)
            {
                strMsgType = String.Format("Unknown-type:{0}", msgType);
            }
            return strMsgType;
        }

        /// <summary>
        /// Casting any int to MessageTypes succeeds, so an undefined code reaches GetStringValue
        /// and comes back as its number. The catch covers only failures inside that call.
        /// </summary>
        public static String GetMsgTypeString(int msgType)
        {
            string strMsgType = String.Empty;
            try
            {
                strMsgType = StringEnum.GetStringValue((MessageTypes)msgType);
            }
            catch (Exception)
            {
                strMsgType = String.Format("Unknown-type:{0}", msgType);
            }
            return strMsgType;
        }

        /// <summary>
        /// Cuts AdditionalDataJson to at most 1024 characters so a large payload does not flood log
        /// lines. Any formatting failure turns into a message text instead of a thrown exception.
        /// </summary>
        public override String ToString()
        {
            string strReturnString = String.Empty;
            string strMsgType = this.GetMsgTypeString();
            try
            {
                strReturnString = String.Format("MsgTime:{0} deviceID:{1} Type:{2}   MarkupText:{3} Channel:{4}  AppID:{5} 1KB-of-AdditionalDataJson:{6}",
                    MsgTime, UserID, strMsgType,
                    MarkupText, ChannelID, AppID, TruncateDotDotDot(AdditionalDataJson, 1024));
            }
            catch (Exception e)
            {
                strReturnString = String.Format("Exception in ToString for MsgWithUserID {0} ", e.Message);
            }
            return strReturnString;
        }


        /// <summary>
        /// Strings of up to length characters come back unchanged, as does null. Longer ones keep
        /// length-3 characters plus "...", so the result is exactly length long. For example, 2000
        /// characters with length 1024 gives 1021 characters and "...". A length of 3 or less never
        /// truncates.
        /// </summary>
        public static String TruncateDotDotDot(String s, int length)
        {
            if (s != null && s.Length > length && length > 3)
            {
                s = s.Substring(0, (length - 3));
                s += "...";
            }
            return s;
        }

        /// <summary>
        /// Copies only the fields SavedMessage stores. UserID, AppID, TargetUsers, ContextInt and
        /// the local state flags are dropped, and ChannelID becomes TopicID.
        /// </summary>
        public SavedMessage ToSavedMessage()
        {
            SavedMessage sm = new SavedMessage()
            {
                AdditionalDataJson = AdditionalDataJson,
                Base64Data = Base64Data,
                Context = Context,
                MarkupText = MarkupText,
                MessageType = MsgType,
                MessageSubType = MsgSubType,
                MsgTime = MsgTime,
                MsgID = MsgID,
                ObjectPath = ObjectPath,
                TopicID = ChannelID
            };
            return sm;
        }

        /// <summary>
        /// Runs after each protobuf deserialization and lowercases UserID and AppID, so comparisons
        /// can assume lowercase ids. A message deserialized without either field keeps it null.
        /// </summary>
        [ProtoAfterDeserialization]
        public void Normalize()
        {
            UserID = UserID?.ToLower();
            AppID = AppID?.ToLower();
        }

        /// <summary>
        /// Provides a deep clone of all members.
        /// </summary>
        public MessageWithUserID GetClone()
        {
            // Strings are immutable, so copying the references gives an independent copy. Setting
            // _date directly keeps the exact binary time, including its Kind. The new object's
            // generated MsgID is replaced by the source's.
            MessageWithUserID m = new MessageWithUserID()
            {
                AdditionalDataJson = this.AdditionalDataJson,
                AppID = this.AppID,
                Base64Data = this.Base64Data,
                ChannelID = this.ChannelID,
                Context = this.Context,
                ContextInt = this.ContextInt,
                Deleted = this.Deleted,
                Encrypted = this.Encrypted,
                IsRealTimeMessage = this.IsRealTimeMessage,
                MarkupText = this.MarkupText,
                MsgID = this.MsgID,
                MsgType = this.MsgType,
                MsgSubType = this.MsgSubType,
                MsgTypePreTransform = this.MsgTypePreTransform,
                ObjectPath = this.ObjectPath,
                State = this.State,
                TargetUsers = this.TargetUsers,
                UserID = this.UserID,
                _date = this._date
            };
            return m;
        }
    }
}
