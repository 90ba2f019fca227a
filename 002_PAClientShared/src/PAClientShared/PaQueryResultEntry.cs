/*
 * Serializable row describing one notification query result: message text, source message and
 * date, circle and channel, object path and type, plus display-only fields whose names end in
 * _transient. ShouldSerialize lets the persisted form leave out the transient fields while
 * PersistToDiskMode is on. PopulateBaseRevisionID fills one transient field by looking up the file
 * record for File and Folder entries.
 */
using System;

using PAClientShared;
using MessagesPCL;

namespace PAClientShared
{
    [Serializable]
    public class PaQueryResultEntry //for JS data object
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }
        
        //................
        //persistent properties
        public string                       paqre_NotifEntryMessage { get; set; } = string.Empty;
        public string                       paqre_NotifEntryMessageHighlighted { get; set; } = string.Empty;
        public string                       paqre_SourceMsgID { get; set; } = string.Empty;
        public DateTime                     paqre_SourceDateUTC { get; set; } = DateTime.MinValue;
        public string                       paqre_AppID { get; set; } = string.Empty;
        public string                       paqre_TopicID { get; set; } = string.Empty;
        public string                       paqre_ObjectPath { get; set; } = string.Empty;
        public string                       paqre_Context { get; set; } = string.Empty;
        public string                       paqre_CircleName { get; set; } = string.Empty; //used for ordering
        public string                       paqre_ChannelName { get; set; } = string.Empty; //used for ordering
        /// <summary>
        /// Has no initializer, so a new entry starts at the enum's zero value; the other persistent
        /// strings start empty and dates at DateTime.MinValue.
        /// </summary>
        public PaObjectType                 paqre_PaObjectType { get; set; }
        public DateTime                     paqre_NotifProcessedDateUTC { get; set; } = DateTime.MinValue;
        public string                       paqre_SourceMPFID { get; set; } = string.Empty;
        //
        //transient proeprties
        public string                       paqre_UIProfileImagePath_transient { get; set; } = string.Empty;
        public string                       paqre_ProfileUserName_transient { get; set; } = string.Empty;
        public string                       paqre_PaObjTypeImagePath_transient { get; set; } = string.Empty;
        public string                       paqre_PaObjTypeDescription_transient { get; set; } = string.Empty;
        public string                       paqre_SourceDateFormatted_transient { get; set; } = string.Empty;
        public string                       paqre_BaseRevisionID_transient { get; set; } = string.Empty; //if applicable, for identifying that the host file is the same base Revision ID
        //
        public bool                         paqre_Dismissed_transient { get; set; }
        //................

        public bool ShouldSerialize(string memberName)
        {
            // Example: with PersistToDiskMode on, "paqre_Dismissed_transient" gives false and
            // "paqre_AppID" gives true; with it off, every name gives true. "_transient" matches
            // anywhere in the name, in any letter case.
            bool ret = true;
            if (NotificationHubGlobal.PersistToDiskMode)
            {
                if (memberName.ContainsInsensitive("_transient")) //exclusion of the transient properties for our file persistence source
                { ret = false; }
            }
            return ret;
        }

        public override string ToString()
        {
            string sRet = string.Empty;
            try
            {
                // Any formatting failure is logged and an empty string is returned.
                sRet = string.Format("PAQRYRESULT ==>{0}<== topic:{1}  type:{2}-{3} user:{4}  msgid:{5}", paqre_NotifEntryMessage, paqre_ChannelName, paqre_PaObjectType,
                                     paqre_PaObjTypeDescription_transient, paqre_ProfileUserName_transient, paqre_SourceMsgID);
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return sRet;
        }

        public void PopulateBaseRevisionID()
        {
            try
            {
                // Other object types leave paqre_BaseRevisionID_transient unchanged, and so does a
                // missing host or file record.
                if (paqre_PaObjectType == PaObjectType.File || paqre_PaObjectType == PaObjectType.Folder)
                {
                    var host = ClientShared.Instance.GetFendadorHostByID(paqre_AppID);
                    if (host != null)
                    {
                        // paqre_AppID picks the host and paqre_ObjectPath picks the record in its
                        // file map; only the copy's BaseRevisionID is read.
                        var fileToBaseRevID = host.FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(paqre_ObjectPath);
                        if (fileToBaseRevID != null)
                        {
                            paqre_BaseRevisionID_transient = fileToBaseRevID.BaseRevisionID;
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                EH.StdLogException(log, ex);
            }
        }

    }
}
