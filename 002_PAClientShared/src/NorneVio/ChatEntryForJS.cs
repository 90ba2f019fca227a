using System;
using System.Collections.Generic;

namespace NorneVio
{
    [Serializable]
    public class ChatEntryForJS
    {
        /// <summary>
        /// What is the type of this message?
        /// </summary>
        public EntryTypeEnum ClientEntryType = EntryTypeEnum.ChatMessage;

        // the id of this message. each message has a GUID. convert to string as needed for JSON
        public string MsgID = string.Empty;

        public string ThumbnailPath = string.Empty;

        public string avatarPath = string.Empty;

        // type of message. using non-zero message type values is significant because the
        // server adds these message types, which are outside the range of normal message types.
        public int MessageType;

        // type of message including 'pseudomessage/artificial calculated inserted message' which pertain to UI only 
        // (nonexistent in server) before any transform
        public int MsgTypePreTransform;

        // user name to display for this message
        public string UserName;

        // time string for this message. Javascript won't understand dates so client-side
        // code is responsible for converting string to locale apropriate string.
        public string MessageTime;

        // for sorting on day divider basis
        public DateTime MessageDateTime;

        // header name to display for this message
        public string MessageHeaderName;

        // time string for this message. Javascript won't understand dates so client-side
        // code is responsible for converting string to locale apropriate string.
        public string MessageHeaderDateTime;

        // for selecting appropriate markup including avatar
        public string MasterProfileID;

        // for showing people which device they're interacting with
        public string DeviceProfileId;

        // text of message in HTML format. should already have been marked for
        // links, newlines etc.
        public string MarkupText;

        public string MarkupTextNotEnhanced;

        public string Base64Data = string.Empty;

        public string DayDividerID = string.Empty;

        /// <summary>
        /// for use in (for example) a delete method on the js side (we don't have an easy way to reconstruct base64data)
        /// </summary>
        public bool Deleted = false;

        static IPALog m_log = null;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger();
                }

                return m_log;
            }
        }



        /// <summary>
        /// The id is built from the local calendar day of a UTC time, so all messages of one local
        /// day share it. It is meant to line up with the ids NewDayDivider builds.
        /// </summary>
        public static string GetDayDividerId(DateTime dtUTC)
        {
            return dtUTC.ToLocalTime().ToString("yyyMMdd");
        }

        /// <summary>
        /// Step order matters. MarkupTextNotEnhanced keeps the raw markup before the transform and
        /// enhancement. UserName must be filled before the transform, which receives it.
        /// </summary>
        public static ChatEntryForJS FromMessageWithUserIdFillOutMasterProfileDetails(MessagesPCL.MessageWithUserID msg, FendaDorHost host)
        {
            var retCE4JS = new ChatEntryForJS();

            retCE4JS.MsgID = msg.MsgID;
            retCE4JS.DeviceProfileId = msg.UserID;
            retCE4JS.MessageType = msg.MsgType;
            retCE4JS.MarkupText = msg.MarkupText;
            retCE4JS.MessageTime = msg.MsgTime.UtcToJavascriptMillisecondsLocal();
            retCE4JS.MessageDateTime = msg.MsgTime;
            retCE4JS.DayDividerID = ChatEntryForJS.GetDayDividerId(msg.MsgTime);
            retCE4JS.Base64Data = msg.Base64Data;
            // This is the stored markup before the transform and EnhanceMarkup change MarkupText.
            retCE4JS.MarkupTextNotEnhanced = msg.MarkupText;

            ChatEntryMPFLookupCache.PopulateMPFDetails(msg, host, retCE4JS);

            // msg is passed by ref and may come back with a different MsgType and markup, so both
            // are read again afterwards.
            UserInterfaceShared.TransformSpecialMessageTypesForTopicChat(ref msg, retCE4JS.UserName);

            retCE4JS.MessageType = msg.MsgType;
            retCE4JS.MsgTypePreTransform = (int)msg.MsgTypePreTransform;
            retCE4JS.MarkupText =
                ClientShared.Instance.PlatformSpecificHandler.EnhanceMarkup(msg.MarkupText);

            retCE4JS.MessageHeaderName = retCE4JS.UserName;
            // ToLocalTime treats a DateTime with Unspecified kind as UTC.
            retCE4JS.MessageHeaderDateTime = msg.MsgTime.ToLocalTime().ToShortTimeString();
            retCE4JS.DayDividerID = msg.MsgTime.ToLocalTime().ToString("yyyyMMdd");
            retCE4JS.Deleted = msg.Deleted;

            return retCE4JS;
        }

        /// <summary>
        /// Same steps as the method above, but for a database row.
        /// </summary>
        public static ChatEntryForJS FromDbMsgWithUserIdFillOutMasterProfileDetails(PaSqlMsgWithUserID msg, FendaDorHost host)
        {
            var retCE4JS = new ChatEntryForJS();

            retCE4JS.MsgID = msg.MsgId;
            retCE4JS.DeviceProfileId = msg.DeviceProfileId;
            retCE4JS.MessageType = msg.MsgType;
            retCE4JS.MarkupText = msg.MarkupText;
            retCE4JS.MessageTime = msg.MsgTimeUTC.UtcToJavascriptMillisecondsLocal();
            retCE4JS.MessageDateTime = msg.MsgTimeUTC;
            retCE4JS.DayDividerID = ChatEntryForJS.GetDayDividerId(msg.MsgTimeUTC);
            retCE4JS.Base64Data = msg.Base64Data;
            retCE4JS.MarkupTextNotEnhanced = msg.MarkupText;

            ChatEntryMPFLookupCache.PopulateMPFDetails(msg, host, retCE4JS);

            UserInterfaceShared.TransformSpecialMessageTypesForTopicChat(ref msg, retCE4JS.UserName);

            retCE4JS.MessageType = msg.MsgType;
            retCE4JS.MsgTypePreTransform = (int)msg.MsgTypePreTransform;
            retCE4JS.MarkupText =
                ClientShared.Instance.PlatformSpecificHandler.EnhanceMarkup(msg.MarkupText);

            retCE4JS.MessageHeaderName = retCE4JS.UserName;
            retCE4JS.MessageHeaderDateTime = msg.MsgTimeUTC.ToLocalTime().ToShortTimeString();
            retCE4JS.Deleted = msg.Deleted;

            return retCE4JS;
        }

        // native day divider object.
        // repackages this depending on things like platform, type of caller, etc.
        internal static ChatEntryForJS NewDayDivider(ChatEntryForJS msg)
        {
            // The divider carries no message fields. It is marked by ClientEntryType, and its day
            // comes from the given entry.
            ChatEntryForJS ret = new ChatEntryForJS();

            var localDate = msg.MessageDateTime.ToLocalTime();
            ret.ClientEntryType = EntryTypeEnum.DayDivider;
            // Local midnight converted back to UTC, so sorting by MessageDateTime puts the divider
            // before that day's first message. In a UTC+2 zone, local midnight becomes 22:00 UTC
            // on the previous day.
            ret.MessageDateTime = new DateTime(localDate.Year, localDate.Month, localDate.Day).ToUniversalTime();
            ret.MarkupText = localDate.ToShortDateString();
            // The same key format as the entries' DayDividerID, so the divider and the messages of
            // its day share an id.
            ret.DayDividerID = localDate.ToString("yyyyMMdd");

            return ret;
        }

        public override string ToString()
        {
            string ret = string.Empty;
            try
            {
                ret =
                    string.Format("CE4JS {0} {1} ==>{2}<== Deleted:{3}  {4}  {5}",
                        MessageDateTime,
                        ClientEntryType,
                        MarkupText,
                        Deleted,
                        MessageHeaderDateTime,
                        UserName
                        );
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            return ret;
        }
    }

    /// <summary>
    /// class to aggregate paged chat entries and a bool indicating more pages available.
    /// </summary>
    [Serializable]
    public class PagedChatEntriesForJS
    {
        /// <summary>
        /// True when further pages remain beyond Messages.
        /// </summary>
        public bool MorePagesAvailable;

        public List<ChatEntryForJS> Messages = new List<ChatEntryForJS>();
    }
}
