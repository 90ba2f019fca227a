using System;
using System.Collections.Generic;
using System.Linq;

using ProtoBuf;

namespace MessagesPCL
{
	//<remarks>
	//  ProtoContract means this object can be serialized by protobuf
	//</remarks>
	[ProtoContract]
	public class SavedMessage
	{
		/// <summary>
		/// Name string used to pick this contract by name when building client messages and
		/// checking service calls.
		/// </summary>
		public static string MessageName = "SavedMessage"; //for use in client msg factory and ServiceCall checks

        /// <summary>
        /// Holds the time as DateTime.ToBinary output, written through MsgTime. Protobuf field
        /// numbers here differ from MessageWithUserID; the two classes are separate contracts.
        /// </summary>
        [ProtoMember(1)]
        public long _date { get; private set; } //UTC Binary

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

        [ProtoMember(2)]
        public int MessageType { get; set; }

        [ProtoMember(3)]
        public string TopicID { get; set; }            //will be dynamically generated from Circle names and other identifying info

        [ProtoMember(4)]
        public string ObjectPath { get; set; }            //where in PA object tree  

        [ProtoMember(5)]
        public string Context { get; set; }            //python hint flag for how to run  

        [ProtoMember(6)]
        public string MarkupText { get; set; }               //the main text of this message, whether its a comment, message etc errrr markdown

		[ProtoMember(7)]
		public string MsgID { get; set; }                	//basically a revID

        [ProtoMember(8)]
        public string Base64Data { get; set; }            //base64 encoded case  

        [ProtoMember(9)]
        public string AdditionalDataJson { get; set; }            //for custom message-xlator extension data that doesnt require fields at all. Think of it as the "elastic"-data field

        /// <summary>
        /// Defaults to Original when no subtype was saved.
        /// </summary>
        [ProtoMember(10)]
        public int MessageSubType { get; set; } = (int)MessageSubTypes.Original;

        /// <summary>
        /// Leaves MsgID null. Code that builds through this constructor must set MsgID itself, as
        /// ToSavedMessage and GetCopy do.
        /// </summary>
        public SavedMessage()
        {

        }

        /// <summary>
        /// Generates a new lowercase GUID as MsgID, so each call makes a message distinct by ID
        /// even with identical content.
        /// </summary>
        public SavedMessage(DateTime msgTime, MessageTypes msgType, MessageSubTypes msgSubType, String channelID,
            String objectPath, string context, String markupText, String base64Data, string additionalDataJson="")
		{
            MsgID = Guid.NewGuid().ToString().ToLower();
            MsgTime = msgTime;
            MessageType = (int)msgType;
            MessageSubType = (int)msgSubType;
            TopicID = channelID;
            ObjectPath = objectPath;
            Context = context;
            MarkupText = markupText;
            Base64Data = base64Data;
            AdditionalDataJson = additionalDataJson;
		}

        public override String ToString()
        {
            string strMsgType = MessageWithUserID.GetMsgTypeString(this.MessageType);
            return
                   String.Format("SAVEDMSG ==> MsgTime:{0} Type:{1}   MarkupText:{2} ObjPath:{3} Context:{4} Channel:{5}. MsgSubType:{6} AddtlJson:{7}", MsgTime, strMsgType,
                        MarkupText, ObjectPath, Context, TopicID, MessageSubType,AdditionalDataJson);
        }

        /// <summary>
        /// Unlike ToString, this calls GetStringValue directly, without the "Unknown-type" fallback
        /// of GetMsgTypeString.
        /// </summary>
        public String ToFriendly()
        {
            string msgTypeString = StringEnum.GetStringValue((MessageTypes)MessageType);
            return String.Format("msgType:{0} msgID:{1}  msgTime:{2}  markupText:{3} ", msgTypeString, MsgID, MsgTime, MarkupText);
        }

        /// <summary>
        /// appID and userID come from the caller because a saved message does not store the sender.
        /// TargetUsers and ContextInt stay at their defaults.
        /// </summary>
        public MessageWithUserID ToMsg(string appID,string userID)
        {
            MessageWithUserID msg = new MessageWithUserID()
            {
                MsgID = MsgID,
                MsgType = MessageType,
                MsgSubType = MessageSubType,
                UserID = userID,
                MsgTime = MsgTime,
                MarkupText = MarkupText,
                Base64Data= Base64Data,
                ChannelID = TopicID,
                ObjectPath = ObjectPath,
                Context = Context,
                AppID=appID,
                AdditionalDataJson = AdditionalDataJson
            };
            return msg;
        }

        public SavedMessage GetCopy()
        {
            SavedMessage sm = new SavedMessage()
            {
                MsgTime = MsgTime,
                MessageType = MessageType,
                TopicID = TopicID,
                ObjectPath = ObjectPath,
                Context = Context,
                MarkupText = this.MarkupText,
                MsgID = MsgID,
                Base64Data = Base64Data,
                AdditionalDataJson = AdditionalDataJson,
                MessageSubType = MessageSubType
            };
            return sm;
        }

    }
    /// <summary>
    /// Matches saved messages by MsgID alone, ignoring case, for example to remove duplicates from
    /// history.
    /// </summary>
    public class SavedMessageComparer : IEqualityComparer<SavedMessage>
    {
        // Messages are equal if their MsgID is the same if they exist. 

        public bool Equals(SavedMessage x, SavedMessage y)
        {
            // Uses current-culture comparison, so GUID text in either case counts as equal.
            return String.Compare(x.MsgID, y.MsgID, StringComparison.CurrentCultureIgnoreCase) == 0;
        }

        public int GetHashCode(SavedMessage obj)
        {
            // Equals compares only MsgID, so all ID-less messages share one hash.
            if (String.IsNullOrEmpty(obj.MsgID))
            {
                return 0;
            }
            else
            {
                // Hashes the MsgID the way Equals compares it, so differing case yields the same
                // hash.
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.MsgID);
            }
        }
    }
}
