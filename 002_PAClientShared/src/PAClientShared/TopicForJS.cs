/*
 * Flattens a topic's public and private settings into plain fields for a JavaScript view. It
 * HTML-escapes the name and description and resolves the creator's display name through the host's
 * peer cache. The constructor sets unread, message and member counts to zero and
 * IsCurrentUserCreator to false.
 */
using System;

using MessagesPCL;

namespace PAClientShared
{
    [Serializable]
    public class TopicForJS
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        public string       DisplayName;
        public string       Description;
        public string       TopicID;
        public bool         IsPublicTopic;
        public bool         IsDefaultChannel;
        public int          UnreadCount;
        public int          MsgCount;
        public bool         IsCurrentUserCreator;
        public int          MemberCount;
        public string       DateCreated;
        public string       CreatedByUsername;

        public TopicForJS(TopicMergedSettings settings, FendaDorHost host)
        {
            // A missing private part is replaced with a blank named "<loading>" in the settings
            // object the caller passed, not just locally, so later reads of that object also see
            // it.
            if (settings.PrivateSettings == null)
            {
                settings.PrivateSettings = TopicPrivateSettings.GetBlank();
                settings.PrivateSettings.Name = "<loading>";
            }
            TopicID = settings.PublicSettings.ID;
            DisplayName = settings.PrivateSettings.Name.EscapeHtml(); //js was screaming already escaped
            IsPublicTopic = settings.PublicSettings.IsPublicTopic.Value;
            Description = settings.PrivateSettings.Description.EscapeHtml(); //js was screaming already escaped
            IsDefaultChannel = settings.PublicSettings.IsDefaultChannel.Value;
            this.UnreadCount = 0;
            MsgCount = 0;
            IsCurrentUserCreator = false;
            MemberCount = 0;
            DateCreated = string.Empty;

            // DateCreated ends up as the long date of TopicCreateDateUtc, formatted with the
            // current culture.
            DateCreated = settings.PrivateSettings.TopicCreateDateUtc.ToLongDateString();
            CreatedByUsername = GetDisplayName(settings, host);
        }

        private static string GetDisplayName(TopicMergedSettings settings, FendaDorHost host)
        {
            // Falls back to the UNNAMED constant when no master profile is found for CreatorID or
            // the lookup throws. The missing-profile case is logged, not raised.
            var ret = PaConstants.Client.UNNAMED;
            try
            {      
                var mpfCreator = host.PeerCache.GetMasterProfileForDeviceID(settings.PublicSettings.CreatorID);
                if (mpfCreator != null)
                { ret = mpfCreator.MasterProfileDisplayName; }
                else
                {
                    EH.StdLog("Could not get MPF, possibly initial join of circle and MPF not replicated yet?", log, 40000, null, false,
                              null, ReflectionHelper.PrintNameVal(() => host.AppID));
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return ret;
        }
    }
}
