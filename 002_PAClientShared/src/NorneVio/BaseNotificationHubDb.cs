/*
 * Holds persisted notification-hub data and removes notifications older than a configured age.
 * GroomOldEntries sets the age limit in tsGroomLimit and, at most once per 24 hours, calls the
 * overridable GroomEntries. In NotificationHubSharedDb, that override deletes entries from
 * AllEntries whose source creation time falls before now minus the limit. The record classes carry
 * the fields stored for each notification, and static helpers build the file name and path of this
 * data for a master profile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace NorneVio
{

    public class BaseNotificationHubDb : BasePersistedJson
    {
        private static IPALog m_log = null;
        static private IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(LoggingShared.SHARED_LOG_FILE_NAME);
                }
                return m_log;
            }
        }
        #region notifhub utilities remove dismissed notifications that are old
        public DateTime LastGroomedUTC = DateTime.MinValue;
        /// <summary>
        /// Set by GroomOldEntries just before GroomEntries runs, and read by the GroomEntries
        /// override. Calling GroomEntries on its own would use a zero TimeSpan and treat everything
        /// created before now as old.
        /// </summary>
        internal TimeSpan tsGroomLimit;

        /// <summary>
        /// Does nothing here; derived databases override it to remove their own old entries.
        /// </summary>
        internal virtual void GroomEntries(){
        }

        internal void GroomOldEntries()
        {
			try
			{
				int HRS_PER_DAY = 24;
				int PA_DEFAULT_DAYSTOKEEP = FendaDorConfig.Settings.MAX_NOTIF_AGE_IN_DAYS;
				// For example, a configured age of 30 days gives 720 hours, so entries created
				// more than 30 days ago get groomed.
				int hoursToKeep = PA_DEFAULT_DAYSTOKEEP * HRS_PER_DAY;
				//Groom anything older than the configured number of days
				tsGroomLimit = new TimeSpan(hoursToKeep, 0, 0);

				//This is to ensure that we don't groom more than once per day
				if (DateTime.UtcNow.Subtract(LastGroomedUTC).TotalHours > HRS_PER_DAY)
				{
					// LastGroomedUTC starts at DateTime.MinValue, so the first call always grooms.
					// If GroomEntries throws, the timestamp is not advanced and the next call
					// tries again.
					GroomEntries();

					LastGroomedUTC = DateTime.UtcNow;
				}

			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
		}
		#endregion
    }//eoc

    [Serializable]
    public abstract class NotificationHubBaseRecord 
    {
        #region constructor
        protected NotificationHubBaseRecord (){
			
		}
		#endregion

		private static IPALog m_log = null;
		static private IPALog log {
			get {
				if (m_log == null) {
					m_log = Logging.GetClassLogger (LoggingShared.SHARED_LOG_FILE_NAME);
				}
				return m_log;
			}
		}

        #region members
        public bool psnhubr_NeedsCloudUpSync = false;

        public string psnhubr_NotificationID = string.Empty;
		
        public string psnhubr_AppID = string.Empty;

        /// <summary>
        /// Compared against the groom threshold. A record left at MinValue is older than any
        /// threshold and is removed on the next groom.
        /// </summary>
        public DateTime psnhubr_SourceCreateDateUTC = DateTime.MinValue;

        #endregion
    }//eoc

    /// <summary>
    /// This class wraps the database entries we store for the mobile push notification service
    /// </summary>
    [Serializable]
    public class NotificationHubMpnWorkItemRecord : NotificationHubBaseRecord
    {
		#region members
		private static IPALog m_log = null;
		static private IPALog log {
			get {
				if (m_log == null) {
					m_log = Logging.GetClassLogger (LoggingShared.SHARED_LOG_FILE_NAME);
				}
				return m_log;
			}
		}

        /// <summary>
        /// Has no initializer, so it stays null until set.
        /// </summary>
        public List<string> DeviceIDs {get;set;}
		#endregion

		#region ToString methods
		public override string ToString()
		{
			string result = string.Empty;
			try {
				result = string.Format("mobile push notification work item {0} needsCloudUpSync:{1}", psnhubr_NotificationID, psnhubr_NeedsCloudUpSync );

			} catch (Exception ex) {
				EH.StdLogException (log, ex);
			}
			return result;
		}
		#endregion
    }

    





    /// <summary>
    /// Notification store whose AllEntries dictionary is keyed by notification ID without regard to
    /// letter case, so IDs that differ only in case share one entry.
    /// </summary>
    public class NotificationHubSharedDb : BaseNotificationHubDb
    {
		private static IPALog m_log = null;
		static private IPALog log {
			get {
				if (m_log == null) {
					m_log = Logging.GetClassLogger (LoggingShared.SHARED_LOG_FILE_NAME);
				}
				return m_log;
			}
		}

        /// <summary>
        /// key is the notificationid
        /// </summary>
        public Dictionary<string, NotificationHubDismissalRecord> AllEntries = new
                                    Dictionary<string, NotificationHubDismissalRecord>(StringComparer.CurrentCultureIgnoreCase);

        #region location and temp file determination
        public static string GetMasterProfileNTFFilePath(FendaDorHost host, string masterID)
        {
            string pathResult = string.Empty;
            pathResult = PaConverters.GetLocalSysFilePathStatic(GetMasterProfileNTFFileName(masterID), host);
            return pathResult;
        }

        public static string GetMasterProfileNTFFileName(string masterID)
        {
            // For example, masterID "M1" gives "SYS.M1.NTF".
            return string.Format("{0}.{1}.{2}", "SYS", masterID, "NTF");
        }
        #endregion

        /// <summary>
        /// Groom dated dismissed entries
        /// </summary>
        internal override void GroomEntries()
        {
			try
			{
				// With a 720-hour limit, the threshold is 720 hours before now, and any entry
				// created earlier than that is removed.
				DateTime dateThreshold = DateTime.UtcNow.Subtract(tsGroomLimit);
				var removeThem = from entry in AllEntries
								 where entry.Value.psnhubr_SourceCreateDateUTC < dateThreshold
								 select entry;
				// ToList copies the matches first, because removing keys from a Dictionary while
				// it is being enumerated throws.
				foreach (var removeThemItem in removeThem.ToList())
				{
					AllEntries.Remove(removeThemItem.Key);

				}



			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
        }
    }
}
