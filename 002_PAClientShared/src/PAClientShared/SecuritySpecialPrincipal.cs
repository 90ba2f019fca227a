/*
 * Defines the two special principals, Everyone and Owner, with fixed IDs, display names and image
 * names. GetAll builds a new list of both on each call, and GetDisplayNameById searches it to map
 * an ID to a display name.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

#endregion

namespace PAClientShared
{
    [Serializable]
    public class SecuritySpecialPrincipal
    {
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }
        public static List<SecuritySpecialPrincipal> GetAll()
        {
            return new List<SecuritySpecialPrincipal>
            {
                new SecuritySpecialPrincipal
                {
                    DisplayName = "Everyone",
                    PrincipalID = EVERYONE_ID,
                    ImageFilename = WellKnownImages.EVERYONE_IMAGE
                },
                new SecuritySpecialPrincipal
                {
                    DisplayName = "Owner",
                    PrincipalID = OWNER_ID,
                    ImageFilename = WellKnownImages.OWNER_IMAGE
                }
            };
        }

        public string DisplayName = String.Empty;
        public string PrincipalID = String.Empty;
        public string ImageFilename = String.Empty;

        /// <summary>
        /// Compares IDs after lowering both sides, so case does not matter. An unknown ID returns
        /// "(Unknown)". A null argument throws inside the try, is logged, and also gives
        /// "(Unknown)".
        /// </summary>
        public static String GetDisplayNameById(String secPrincipalId)
        {
            String result = "(Unknown)";
            try
            {
                var displayName = GetAll().Where(qry => qry.PrincipalID.ToLower() == secPrincipalId.ToLower()).Select(qry => qry.DisplayName).FirstOrDefault();

                if (displayName.NotNullEmpty())
                {
                    result = displayName;
                }


            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => secPrincipalId));
            }
            return result;
        }
        private static IPALog m_log = null;
        /// <summary>
        /// These are the IDs that ACEs store as PrincipalID for the special principals.
        /// SecurityCommon adds them to the user's principal list when matching.
        /// </summary>
        public static String EVERYONE_ID = "76EA514A-959F-4431-B944-2D1F7E8F2498";
        public static String OWNER_ID = "B63CB28A-6ACA-4D05-978E-B9D4222EC595";
    }
}
