/*
 * Defines the SQLite row for a stored message and converts it to and from MessageWithUserID and
 * SavedMessage. The conversions map UserID to DeviceProfileId, ChannelID to TopicID and MsgTime to
 * MsgTimeUTC, and copy the other fields by name. A static list, filled once in the type's static
 * constructor, decides which message types IsPersistable accepts.
 */
using MessagesPCL;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PAClientShared
{
    [SQLite.Table("PaSqlMsgWithUserID")]
    public class PaSqlMsgWithUserID
    {
        private static IPALog m_log;
        private static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(""); }
                return m_log;
            }
        }

        /// <summary>
        /// Auto-incremented key in the _id column; the conversions and GetClone leave it at 0, so
        /// the rows they build carry no key of their own.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int Id { get; set; }

        /// <summary>
        /// NOCASE makes SQLite compare this column ignoring ASCII case, as for TopicID, ObjectPath
        /// and MsgId; Context has no collation and is compared exactly.
        /// </summary>
        [Collation("NOCASE")]
        public string DeviceProfileId { get; set; }
        public int MsgType { get; set; }
        /// <summary>
        /// Defaults to NoSubType when a row is built without a subtype.
        /// </summary>
        public int MsgSubType { get; set; } = (int)MessageSubTypes.NoSubType;
        public MessageTypes MsgTypePreTransform { get; set; } = MessageTypes.SameSourceType;

        [Collation("NOCASE")]
        public string TopicID { get; set; }

        [Collation("NOCASE")]
        public string ObjectPath { get; set; }
        public string Context { get; set; }
        public DateTime MsgTimeUTC { get; set; }
        public string MarkupText { get; set; }
        /// <summary>
        /// None of the three conversions sets this; only GetClone carries it over.
        /// </summary>
        public bool Deleted { get; set; }

        [Collation("NOCASE")]
        public string MsgId { get; set; }
        public string Base64Data { get; set; }
        public string AdditionalDataJson { get; set; }



        // using list, some entries may overlap, eg Hey Press vs Hey Updated
        static List<MessageTypes> persistedTypes = new List<MessageTypes>();
        /// <summary>
        /// Runs once before the type is first used, filling persistedTypes with the chat-stream
        /// types plus the text and asset update, patch, delete and event types.
        /// </summary>
        static PaSqlMsgWithUserID()
        {
            persistedTypes.AddRange(MessageWithUserID.ChatStreamRelatedMessageTypes);
            persistedTypes.AddRange(new List<MessageTypes>
            {
                MessageTypes.TEXT_UPDATE, MessageTypes.TEXT_PATCH, MessageTypes.TEXT_UPDATE_PCO,
                MessageTypes.ASSET_RES_UPDATE, MessageTypes.RES_UPDATE_WITH_STREAM, MessageTypes.ASSET_RES_DELETE,
                MessageTypes.ASSET_RES_UPDATED, MessageTypes.ASSET_RES_EVENT_WITH_DATA, MessageTypes.ASSET_RES_EVENT_PCO
            });
        }
        // note - we don't need "with data" since it's handled as MessageWithUserID
        internal static PaSqlMsgWithUserID FromMessageWithUserId(MessageWithUserID m)
        {
            PaSqlMsgWithUserID s = new PaSqlMsgWithUserID();
            // On an exception the partly filled row is still returned after logging, never null;
            // the same holds for the other two conversions.
            try
            {
                // NOTE any new fields will also be in PCO, this is bare-bones
                s.AdditionalDataJson = m.AdditionalDataJson;
                s.Base64Data = m.Base64Data;
                s.Context = m.Context;
                s.DeviceProfileId = m.UserID;
                s.MarkupText = m.MarkupText;
                s.MsgId = m.MsgID;
                s.MsgSubType = m.MsgSubType;
                s.MsgTimeUTC = m.MsgTime;
                s.MsgType = m.MsgType;
                s.ObjectPath = m.ObjectPath;
                s.TopicID = m.ChannelID;
                s.MsgTypePreTransform = m.MsgTypePreTransform;
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
            return s;
        }

        /// <summary>
        /// Reverse of FromMessageWithUserId; Id and Deleted have no counterpart on
        /// MessageWithUserID and are dropped.
        /// </summary>
        public MessageWithUserID ToMessageWithUserId()
        {
            MessageWithUserID m = new MessageWithUserID();
            try
            {
                // NOTE any new fields will also be in PCO, this is bare-bones
                m.AdditionalDataJson = this.AdditionalDataJson;
                m.Base64Data = this.Base64Data;
                m.Context = this.Context;
                m.UserID = this.DeviceProfileId;
                m.MarkupText = this.MarkupText;
                m.MsgID = this.MsgId;
                m.MsgSubType = this.MsgSubType;
                m.MsgTime = this.MsgTimeUTC;
                m.MsgType = this.MsgType;
                m.ObjectPath = this.ObjectPath;
                m.ChannelID = this.TopicID;
                m.MsgTypePreTransform = this.MsgTypePreTransform;
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
            return m;
        }

        /// <summary>
        /// The copy's Id stays 0, so it is a new row rather than the same key.
        /// </summary>
        public PaSqlMsgWithUserID GetClone()
        {
            return new PaSqlMsgWithUserID
            {
                AdditionalDataJson = this.AdditionalDataJson,
                Base64Data = this.Base64Data,
                TopicID = this.TopicID,
                Context = this.Context,
                Deleted = this.Deleted,
                MarkupText = this.MarkupText,
                MsgId = this.MsgId,
                MsgType = this.MsgType,
                MsgSubType = this.MsgSubType,
                MsgTypePreTransform = this.MsgTypePreTransform,
                ObjectPath = this.ObjectPath,
                DeviceProfileId = this.DeviceProfileId
            };
        }

        /// <summary>
        /// Topic and profile come from the caller rather than the message; MsgTypePreTransform
        /// keeps its SameSourceType default.
        /// </summary>
        internal static PaSqlMsgWithUserID FromSavedMessage(SavedMessage s, string topicId, string deviceProfileId)
        {
            PaSqlMsgWithUserID m = new PaSqlMsgWithUserID();
            try
            {
                m.AdditionalDataJson = s.AdditionalDataJson;
                m.Base64Data = s.Base64Data;
                m.Context = s.Context;
                m.DeviceProfileId = deviceProfileId;
                m.MarkupText = s.MarkupText;
                m.MsgId = s.MsgID;
                // SavedMessage names its type fields MessageType and MessageSubType; both are
                // stored here as ints.
                m.MsgSubType = s.MessageSubType;
                m.MsgTimeUTC = s.MsgTime;
                m.MsgType = s.MessageType;
                m.ObjectPath = s.ObjectPath;
                m.TopicID = topicId;
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
            return m;
        }
        /// <summary>
        /// Shows only the message ID and the markup text, separated by two spaces.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}  Markup:{1} ", MsgId,MarkupText );
        }

        /// <summary>
        /// Casts the stored int to MessageTypes and checks list membership, so an int with no
        /// listed member returns false. A logged exception also reports not persistable.
        /// </summary>
        internal static bool IsPersistable(SavedMessage msg)
        {
            bool persistable = false;
            int msgType = msg.MessageType;
            try
            {
                persistable = persistedTypes.Contains((MessageTypes)msgType);
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e, 
                    ReflectionHelper.PrintNameVal(()=>msgType));
            }
            return persistable;
        }
    } // end class
} // end namespace
