/*
 * Builds file and folder paths under a host's app folder, parses topic, owner and device profile
 * ids back out of such paths, and classifies stored markup messages into object types. System file
 * names are dot-separated, and a name with five segments carries a channel (topic) id as its last
 * segment. Such files go under channels/<id>/SysFiles, while other names go in the app folder's
 * own SysFiles. The path builders route through GetLocalSysFilePathStatic, and the parsers read
 * the same layout in reverse. Several methods catch exceptions, log them through EH with the
 * offending argument, and return an empty string or a default value instead of throwing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq.Expressions;
using MessagesPCL;
using Newtonsoft.Json;

namespace PAClientShared
{
    public class PaConverters
    {
        private static IPALog m_log;
        /// <summary>
        /// The logger is created on first access and then reused by every static method in the
        /// class.
        /// </summary>
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }
                return m_log;
            }
        }

        public static void GetMasterProfileByBlahBlahBlah()
        {

        }

        

        internal static string GetTopicSharedSettingsFilePath(string topicID, FendaDorHost host)
        {
            string appFolder = string.Empty;


            // The constant prefix supplies three dot-separated segments, so with "CH" and the
            // topic id the name has five segments and lands in that topic's channel SysFiles
            // folder.
            return GetLocalSysFilePathStatic( string.Format("{0}.{1}.{2}",
                (object)"SYS.8888bead-1234-5678-9101-5e52e85bdc7d.SETG", (object)"CH",
                (object)topicID), host);

        }
        /// <summary>
        /// Chooses the folder from the shape of sysFilename. For example "SYS.X.FMAP.CH.abc" with
        /// appFolder "A" gives A/channels/abc/SysFiles/SYS.X.FMAP.CH.abc, while "SYS.X.FMAP.CR"
        /// gives A/SysFiles/SYS.X.FMAP.CR. A null name throws inside the try, is logged, and yields
        /// an empty string.
        /// </summary>
        internal static string GetLocalSysFilePathStatic(string sysFilename, string appFolder)
        {
            string result = string.Empty;

            try
            {
                string channelID = string.Empty;
                string[] parts = sysFilename.Split('.');
                // Only exactly five segments count as channel-scoped. Any other count falls back
                // to the app-level SysFiles folder.
                if (parts.Length == 5)
                {
                    channelID = parts[4];
                }
                string folder = appFolder;
                if (channelID.Length > 0)
                {
                    folder = Path.Combine(folder, "channels", channelID, "SysFiles");
                }
                else
                {
                    folder = Path.Combine(folder, "SysFiles");
                }
                result = Path.Combine(folder, sysFilename);
            }
            catch (Exception ex)
            {
                EH.StdLogException( log, ex, ReflectionHelper.PrintNameVal(() => sysFilename, false));
            }
            return result;
        }
        internal static string GetLocalSysFilePathStatic(string sysFilename, FendaDorHost host)
        {
            return GetLocalSysFilePathStatic( sysFilename, host.GetAppFolder());
        }

        /// <summary>
        /// Inverse of the ".pvm" naming in GetMessageFilePathForUserTopic, lowercased: "/x/AbC.pvm"
        /// gives "abc". A null path makes ToLower throw, which is logged and returns an empty
        /// string.
        /// </summary>
        public static string GetDeviceProfileIdFromPvmPath(string pvmFullPath)
        {
            string result = String.Empty;
            try
            {
                result = Path.GetFileNameWithoutExtension(pvmFullPath).ToLower();
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => pvmFullPath, false));
            }
            return result;
        }

        public static string GetTopicIDFromFullPathUsingTopicsSubfolderName(string fullPath)
        {
            string result = String.Empty;
            
            try
            {
                // The search starts after the length of the base folder, so a "channels" inside
                // the base folder path itself is not matched. When there is no match, -1 leaves
                // the result empty.
                int topicIDLocation = fullPath.IndexOf( "channels", FendaDorConfig.BaseFolder.Length);
                if (topicIDLocation > 0)
                {
                    // Skips "channels" and the separator after it, then keeps only the next path
                    // segment. For example, with base folder "B", "B/channels/T/SysFiles/f" gives
                    // the directory "B/channels/T/SysFiles", then "T/SysFiles", then "T". A file
                    // sitting directly in "B/channels" makes Substring run past the end, and that
                    // is logged by the catch.
                    result = Path.GetDirectoryName(fullPath).Substring(topicIDLocation + "channels".Length+1);
                    result = result.ChopStringAtFirstPositionOf(Path.DirectorySeparatorChar.ToString());
                    
                    // A guid string in the default format is 36 characters long. A value of any
                    // other length is only logged and is still returned.
                    if ( result.Length != Guid.Empty.ToString().Length)
                    { 
                        EH.StdLog("Failed to get a valid topic ID, investigate", log, 70000, null, true, null, new object[] { ReflectionHelper.PrintNameVal(() => fullPath, false) });
                    }

                }
            }
            catch (Exception ex)
            {
                EH.StdLog("Bad data passed", log, 70000, ex, true, 5, new object[] { ReflectionHelper.PrintNameVal(() => fullPath, false) });
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string for a four-segment name (no topic) and the fifth segment when
        /// that segment is a guid. It returns null when the fifth segment is not a guid, or when
        /// the segment count is anything other than four or five, and only that last case is
        /// logged.
        /// </summary>
        public static string GetTopicIdFromSysPathWhereFilenameOnlyHasTopic(string sysFilenameOrFullPath)
        {
            string topicGuid = null;
            string[] pTopicNamePartsArray = Regex.Split(Path.GetFileName(sysFilenameOrFullPath), "\\.");
            if (pTopicNamePartsArray.Length == 4)
            {
                // its not relevant in this context as there is no topic
                topicGuid = string.Empty;
            }
            else if ( pTopicNamePartsArray.Length == 5)
            { 
                string foundTopicGuid = pTopicNamePartsArray[4];
                if (foundTopicGuid.IsGuid())
                {
                    topicGuid = foundTopicGuid;
                }
            }
            else EH.StdLog("Failed to get topic from sysfilename. Likely dev mistake", log,
                70000, null, true, null,
                new object[] { ReflectionHelper.PrintNameVal(() => sysFilenameOrFullPath, false) });

            return topicGuid;
        }


        /// <summary>
        /// A non-empty topic gives the five-segment name SYS.&lt;device&gt;.FMAP.CH.&lt;topic&gt;
        /// in the topic's SysFiles folder. An empty topic gives the four-segment
        /// SYS.&lt;device&gt;.FMAP.CR in the app SysFiles folder. A null topicID throws, because it
        /// is not caught here.
        /// </summary>
        public static string GetMyFmapPathForTopicID(string topicID, FendaDorHost host)
        {
            string retval = string.Empty;
            string folder = host.GetAppFolder();
            if (topicID.Length > 0)
            {
                retval = string.Format("{0}.{1}.{2}.{3}.{4}", "SYS", FendaDorConfig.DeviceProfileID, "FMAP", "CH",
                    topicID);
                retval = PaConverters.GetLocalSysFilePathStatic(retval, host);

            }
            else
            {
                retval = string.Format("{0}.{1}.{2}.{3}", "SYS", FendaDorConfig.DeviceProfileID, "FMAP", "CR");
                retval = PaConverters.GetLocalSysFilePathStatic(retval, host);
            }

            return retval;
        }
        
      

        /// <summary>
        /// Get the owner portion of the filename.
        /// 
        /// Note: Be sure to verify this is an AFMAP before using the return value
        /// </summary>
        public static string GetOwnerIdFromFmapFullPathOrFilename(string fmapFilePath)
        {
            string retval = string.Empty;
            string[] pTopicNamePartsArray = Regex.Split(Path.GetFileName(fmapFilePath), "\\.");
            // The owner guid is the second dot-separated segment. When it is missing or not a
            // guid, the result stays empty and the failure is logged.
            if (pTopicNamePartsArray.Length >= 2)
            {
                string guidStr = pTopicNamePartsArray[1];
                if (guidStr.IsGuid())
                {
                    retval = guidStr;
                }
            }
            if ( retval.IsNullEmpty())
            {
                EH.StdLog("Could not parse userID from FMAP filename", log,
                    70000, null, true, null, new object[] { ReflectionHelper.PrintNameVal(() => fmapFilePath, false) });
            }
            return retval;
        }

        /// <summary>
        /// Returns the same folder that GetLocalSysFilePathStatic would pick for this topic, and
        /// calls Paths.EnsureFolderExists on it before returning.
        /// </summary>
        public static string GetSysFolderForCircleOrTopic(FendaDorHost host, string topicID)
        {
            string retval = host.GetAppFolder();
            if (topicID.Length > 0)
            {
                retval = Path.Combine(retval, "channels", topicID);
            }
            retval = Path.Combine(retval, "SysFiles");
            Paths.EnsureFolderExists(retval);
            return retval;
        }

        

        internal static string GetTestFileFullPath(string sysFilename, string appFolder)
        {
            string result = String.Empty;
            try
            {
                // Unlike GetLocalSysFilePathStatic, this ignores any channel segment and always
                // uses the app-level SysFiles folder.
                result = Path.Combine(Path.Combine(appFolder, "SysFiles"), sysFilename);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => sysFilename, false));
            }
            return result;
        }

        

        /// <summary>
        /// An empty topicID means the app folder itself. A null topicID throws on Length.
        /// </summary>
        public static string GetTopicOrCircleFolder( FendaDorHost host, string topicID)
        {
            string retval = string.Empty;
            if (topicID.Length == 0)
            {
                retval = host.GetAppFolder();
            }
            else
            { 
                retval = Path.Combine(host.GetAppFolder(), "channels", topicID);
            }
            return retval;
        }

        public static string GetFullPathFromRelative(FendaDorHost host, string relPath)
        {
            return Path.Combine(host.GetAppFolder(), relPath); 
        }

        public static string GetMessageFilePathForUserTopic(FendaDorHost host, string userID, string topicID)
        {
            string retval = string.Empty;
                // For example, user "U1" with an empty topic gives <appFolder>/U1.pvm.
                retval = Path.Combine(
                    GetTopicOrCircleFolder(host, topicID), string.Format("{0}{1}", userID, ".pvm"));

            return retval;
        }

        public static string GetImageMD5Path(FendaDorHost host, string mpfIDForSource)
        {
            string result = string.Empty;
            // Returns an empty string when the id is null or empty, or when no platform-specific
            // handler is registered.
            if (mpfIDForSource.NotNullEmpty() && ClientShared.Instance.PlatformSpecificHandler != null)
            { 
                result = ClientShared.Instance.PlatformSpecificHandler.GetMD5ImagePath(mpfIDForSource, host);
            }
            return result;
        }

        
        /// <summary>
        /// An empty or null id means the local device's own profile. PaConstants.Client.UNNAMED is
        /// returned when the peer cache has no master profile for the id, or when the lookup
        /// throws.
        /// </summary>
        public static string GetUserNameForDeviceProfileID( FendaDorHost host, string ownerDeviceProfileID)
        {
            string result = PaConstants.Client.UNNAMED;
            try
            {
                if (ownerDeviceProfileID.IsNullEmpty())
                {
                    ownerDeviceProfileID = FendaDorConfig.DeviceProfileID;
                }
                MasterProfileSettings nextMP = host.PeerCache.GetMasterProfileForDeviceID(ownerDeviceProfileID);
                if (nextMP != null)
                { 
                    result = nextMP.MasterProfileUserName;
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => ownerDeviceProfileID, false));
            }
            return result;
        }

        public static FendaDorHost GetFendadorHostByID(string appID)
        {
            return ClientShared.Instance.GetFendadorHostByID(appID);
        }

        public static PaObjectType GetPaObjectTypeForMarkupTextRelatedMessage(MessageWithUserID msg)
        {
            return GetPaObjectTypeForMarkupTextRelatedMessage(msg.ToSavedMessage());
        }
        /// <summary>
        /// Older entries may carry ContextIndeterminate (no type stored). A path and a context together imply an image comment;
        /// anything else is treated as a post.
        /// </summary>
        public static PaObjectType GetPaObjectTypeForOldNotification(PaQueryResultEntry entry )
        {
            // Entries that already carry a concrete type are returned unchanged.
            PaObjectType result = entry.paqre_PaObjectType;
            if (entry.paqre_PaObjectType == PaObjectType.ContextIndeterminate)
            {
                if (entry.paqre_ObjectPath.NotNullEmpty() && entry.paqre_Context.NotNullEmpty())
                {
                    result = PaObjectType.IMAGECOMMENT;
                }
                else
                {
                    result = PaObjectType.POSTPIECEOFCONTENT;
                }
            }
            return result;
        }

        public static PaObjectType GetPaObjectTypeForMarkupTextRelatedMessage( SavedMessage sm )
        {
            PaObjectType result = PaObjectType.ContextIndeterminate;
            try
            {
                MessageSubTypes mst = (MessageSubTypes)sm.MessageSubType;
                if (mst == MessageSubTypes.MARKUP)
                {
                    // An ObjectPath equal to the Context marks a reply to a post. Differing
                    // non-empty values mark a comment on an image, for example ObjectPath "p" with
                    // Context "p" gives COMMENT_POST, while "img" with "p" gives IMAGECOMMENT.
                    if (sm.ObjectPath == sm.Context && sm.ObjectPath.NotNullEmpty())
                    {
                        result = PaObjectType.COMMENT_POST;
                    }
                    else if (sm.ObjectPath.NotNullEmpty() && sm.Context.NotNullEmpty())
                    {
                        result = PaObjectType.IMAGECOMMENT;
                    }
                    else
                    {
                        result = PaObjectType.POSTPIECEOFCONTENT;
                    }

                }
                else if (mst == MessageSubTypes.MARKUP_POST)
                {
                    result = PaObjectType.POSTPIECEOFCONTENT;
                }
                else if (mst == MessageSubTypes.MARKUP_REPLY)
                {
                    result = PaObjectType.COMMENT_POST;
                }
                else if (mst == MessageSubTypes.MARKUP_IMAGECOMMENT)
                {
                    result = PaObjectType.IMAGECOMMENT;
                }
                else
                {
                    // Unhandled subtypes return ContextIndeterminate.
                    EH.StdLog("DEVELOPER: Why did we encounter a MessageSubType not being handled?", log,
                        70000, null, true, null, new object[] { ReflectionHelper.PrintNameVal(() => sm, false) });

                }
            }
            catch ( Exception ex)
            { 
                // On an exception, such as a null message, this falls back to a post instead of
                // ContextIndeterminate.
                result = PaObjectType.POSTPIECEOFCONTENT;
                EH.StdLog("DEVELOPER: Why did we encounter an exception? ", log,
                    70000, ex, true, null, new object[] { ReflectionHelper.PrintNameVal(() => sm, false) });
            }

            return result;

        }
                   


    }
}
