/*
 * Describes keyword matching and sound choices for computer and mobile notifications in one
 * context, plus helpers that produce defaults. The defaults set both keyword fields to the
 * match-all constant and enable both sounds. GetDefaultNotifScopeSettings wraps such an entry
 * under the global context key. IsEmptyRuleSet treats exactly that shape, or null, as carrying no
 * custom rules.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace PAClientShared
{
    [Serializable]
    public class NotificationSettingsForContext
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        //--

        public const string NOTIF_SETTINGS_MATCH_ALL_ACTIVITY = "9164DCF8-6EDD-42CB-9090-598BEED3E8C4";
        public const string NOTIF_SETTINGS_GLOBAL_CONTEXT = "B7B0B3FE-2854-4D7A-B3DF-DE66EBA74BEC";

        public string ComputerKeywordMatch { get; set; }
        public bool ComputerPlaySound { get; set; }
        public string MobileKeywordMatch{ get; set; }
        public bool MobilePlaySound { get; set; }

        internal static NotificationSettingsForContext GetDefault()
        {
            NotificationSettingsForContext defNotifSettings = new NotificationSettingsForContext();
            defNotifSettings.ComputerKeywordMatch = defNotifSettings.MobileKeywordMatch = NOTIF_SETTINGS_MATCH_ALL_ACTIVITY;
            defNotifSettings.ComputerPlaySound = defNotifSettings.MobilePlaySound = true;
            return defNotifSettings;
        }

        internal static Dictionary<string, NotificationSettingsForContext> GetDefaultNotifScopeSettings()
        {
            // Keys compare ignoring case under the current culture, so a lookup of the global
            // context key in any letter case finds the entry.
            var ret = new Dictionary<string, NotificationSettingsForContext>(StringComparer.CurrentCultureIgnoreCase);
            var globalDefaults = new NotificationSettingsForContext();
            globalDefaults.ComputerKeywordMatch = globalDefaults.MobileKeywordMatch = NotificationSettingsForContext.NOTIF_SETTINGS_MATCH_ALL_ACTIVITY;
            globalDefaults.ComputerPlaySound = globalDefaults.MobilePlaySound = true;
            ret[NOTIF_SETTINGS_GLOBAL_CONTEXT] = globalDefaults;
            return ret;
        }

        public override string ToString()
        {
            return string.Format("NotificationSettingsForContext ComputerKeywordMatch:{0}  MobileKeywordMatch:{1}", ComputerKeywordMatch, MobileKeywordMatch);
        }

        /// <summary>
        /// The result depends only on shape. Null gives true, and one entry keyed by the global
        /// context gives true even if its values were edited. An empty dictionary or two or more
        /// entries give false. Key matching uses the dictionary's own comparer.
        /// </summary>
        public static bool IsEmptyRuleSet(Dictionary<string, NotificationSettingsForContext> ruleSet)
        {
            var bRet = false;
            try
            {
                //defined null or the default GLOBAL_SETTINGS context
                if (ruleSet == null)
                {
                    bRet = true;
                }
                else if (ruleSet.Count == 1)
                {
                    NotificationSettingsForContext nsfc = null;
                    if (ruleSet.TryGetValue(NOTIF_SETTINGS_GLOBAL_CONTEXT, out nsfc))
                    { bRet = true; }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex); }
            return bRet;
        }
    }
}
