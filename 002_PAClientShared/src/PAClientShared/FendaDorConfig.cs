/*
 * Acts as a static configuration hub for the client. It resolves per-app folders under the local
 * application data folder, holds the loaded ClientSettings, reads the user's key files, and reads
 * or edits per-circle entries in those settings. Settings must be assigned, or loaded through
 * LoadSettings, before anything that reads it runs. Most methods that touch circle entries
 * construct the shared settings PaMutex with lockAndThrow set, inside a try block that logs and
 * swallows any exception. GetCircleConfigFromAppID reads without that mutex, and
 * GetFileReplicationThresholdForAlwaysReplicateBytesSafe takes it without a catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using MessagesPCL;
using Newtonsoft.Json;

using G = PAClientShared.G;
using PaConstants = PAClientShared.PaConstants;
using ChatStringManipulation = NorneVio.ChatStringManipulation;

namespace PAClientShared
{
	public class FendaDorConfig
	{
		public class WebServer
		{
			public static int KbPerMinuteThrottle = 1024;
		}		

		/// <summary>
		/// The logger is created on first access and cached in m_log.
		/// </summary>
		private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }
		private static IPALog m_log = null;

		public static bool ClientSettingsRequired = true;

		public static string BaseFolder
		{
			get
			{
				// The folder is ensured on every read, so callers can write into the returned path
				// right away.
				var path = Path.Combine(Environment.GetFolderPath(
								Environment.SpecialFolder.LocalApplicationData), "fendador");
				Paths.EnsureFolderExists(path);
				return path;
			}
		}

		public static string DataFile(string fileName)
		{
			return Path.Combine(BaseFolder, fileName);
		}

		/// <summary>
		/// Scheme and host of the cloud website: a loopback host is reached over plain http, any other over https.
		/// </summary>
		public static string CloudWebsiteBaseUri
		{
			get { return (new Uri("http://" + Settings.CloudWebsiteHost_v3).IsLoopback ? "http://" : "https://") + Settings.CloudWebsiteHost_v3; }
		}

		public static string FendaDorRelativeFilePath(FendaDorHost host, string fullPath)
		{
			string fendaDorFolder = FendaDorFolder(host.AppID);
			// Yields fullPath relative to the app's own folder, which is created if absent.
			return UsefulFunctions.GetRelativePath(fullPath, fendaDorFolder);
		}

		public static string FendaDorFolder(string appID)
		{
			var path = Path.Combine(BaseFolder, appID);
			Paths.EnsureFolderExists(path);
			return path;
		}

		public static string UserScratchPad(string appID)
		{
			// The extension is appended after Combine, so it attaches to the profile ID: appID
			// "A1" and profile "dev" give BaseFolder\A1\dev.usp.
			return Path.Combine(FendaDorFolder(appID), DeviceProfileID) + ".usp";
		}

		public static string DeviceProfileID
		{
			get
			{
				return Settings.DeviceProfileID;
			}
		}

		public static ClientSettings m_settings = null;
		public static ClientSettings Settings
		{ 
			get
			{
				// Only logs when settings are missing; null is still returned, and nothing is
				// logged when ClientSettingsRequired is false.
				if (m_settings == null && ClientSettingsRequired)
				{
					EH.StdLog("Host client app must load ClientSettings", log, 70000);
				}
				return m_settings;
			}
			set
			{
				m_settings = value;
			}
		}

		public static void LoadSettings()
		{
			// Replaces any settings object assigned earlier through the setter.
			m_settings = BasePersistedJson.LoadJsonObject<ClientSettings>();
		}

		public static string PublicKey
		{
			get
			{
				// A missing public key file yields an empty string, while a missing private key
				// below yields null.
				lock ("User.pub")
				{
					string key = FendaDorConfig.DataFile("User.pub");
					if (!File.Exists(key))
					{
						return "";
					}
					return File.ReadAllText(key);
				}
			}
		}


		public static string PrivateKey
		{
			get
			{
				lock ("User.pvk")
				{
					string key = FendaDorConfig.DataFile("User.pvk");
					if (!File.Exists(key))
					{
						return null;
					}
					byte[] protectedData = File.ReadAllBytes(key);
					// A new protector of the platform-supplied type is created for each read; the
					// unprotected bytes are decoded as UTF-8.
					IProtectData protector = (IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType);
					var data = protector.Unprotect(protectedData);
					return Encoding.UTF8.GetString(data);
				}
			}
		}

		#region remove circle and related normal strings
		/// <summary>
		/// Caller SHOULD already hold mutex
		/// </summary>
		public static bool RemoveCircle(string appID)
		{
			bool retVal = false;
			try
			{
				using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow: true))
				{
					// Checking for a match first means Save runs only when something is removed;
					// RemoveAll then drops every case-insensitive match, and the count is logged.
					if (Settings.ClientCircleInfo_z4.Where(qry => qry.CircleID.EqualsInsensitive(appID)).FirstOrDefault() != null)
					{
						int removed = Settings.ClientCircleInfo_z4.RemoveAll((q) => q.CircleID.EqualsInsensitive(appID));
						Settings.Save();
						log.InfoFormat("{0} removed {1} circle entries from ClientSettings", new System.Diagnostics.StackFrame().GetMethod().Name, removed);
						retVal = true;
					}
					else
					{
						log.WarnFormat("Client got circle removed event but GUID was not found - {0}", appID);
					}
					// The in-memory entry is removed whether or not settings held a matching
					// circle.
					ClientShared.Instance.FendaDors.Remove(appID);
				}
			}
			catch (Exception exc)
			{
				EH.StdLogException(log, exc, ReflectionHelper.PrintNameVal(() => appID, false));
			}
			// True only if matching entries were removed and the save and log calls completed
			// without an exception.
			return retVal;
		}

        #endregion remove circle and related normal strings

        /// <summary>
        /// batches DateLastAccessed &amp; Settings.LastSelectedCircle
        /// </summary>
		public static void SaveSelectedCircle(string appID)
		{
			try
			{
				using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow:true))
				{
					// LastSelectedCircle is set and saved even when no circle entry matches.
					Settings.LastSelectedCircle = appID;
					ClientCircleConfig circle = Settings.ClientCircleInfo_z4.Where(qry => qry.CircleID.EqualsInsensitive(appID)).FirstOrDefault();
					if (circle != null)
					{
						circle.DateLastAccessed = G.TimeFix.UtcNow;
					}
					else
					{
						EH.StdLog("Failed to find circle in settings, investigate", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => appID, false)); 
					}
					Settings.Save();
				}
			}
			catch (Exception exc)
			{
				EH.StdLogException(log, exc, ReflectionHelper.PrintNameVal(() => appID, false));
			}
		}

		public static ClientCircleConfig GetCircleConfigFromAppID(string appID)
		{
			ClientCircleConfig circle = null;
			try
			{
				// Unlike the other lookups, this one uses a trimming comparison and takes no
				// mutex; it returns null on a miss or an exception.
				circle = Settings.ClientCircleInfo_z4.Where(qry => qry.CircleID.EqualsInsensitiveTrim(appID)).FirstOrDefault();
				if (circle == null)
				{
					log.WarnFormat("{0} did not find {1}", new System.Diagnostics.StackFrame().GetMethod().Name, appID); 
				}
			}
			catch (Exception exc)
			{
				EH.StdLogException(log, exc, ReflectionHelper.PrintNameVal(() => appID, false));
			}
			return circle;
		}

		public static DateTime GetDateLastAccessedForHost(string appID)
		{
			// Stays DateTime.MinValue when the circle is missing or the lookup throws.
			var retVal = DateTime.MinValue;
			try
			{
				using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow: true))
				{
					ClientCircleConfig circle = Settings.ClientCircleInfo_z4.Where(qry => qry.CircleID.EqualsInsensitive(appID)).FirstOrDefault();
					if (circle != null)
					{
						retVal = circle.DateLastAccessed;
					}
					else
					{
						EH.StdLog("Failed to find circle in settings, investigate", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => appID, false));
					}
				}
			}
			catch (Exception exc)
			{
				EH.StdLogException(log, exc, ReflectionHelper.PrintNameVal(() => appID, false));
			}
			return retVal;
		}

		/// <summary>
		/// No catch here, so a mutex or settings failure reaches the caller. Example: 512 KB gives
		/// 524288 bytes.
		/// </summary>
		public static long GetFileReplicationThresholdForAlwaysReplicateBytesSafe()
		{
			long retVal = 0;
			using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow: true))
			{
				retVal = Settings.FileReplicationThresholdForAlwaysReplicateKB_v2 * 1024;
			}
			return retVal;
		}

		public static void DeleteCircleRelatedSettings(string appID)
		{
			try
			{
				log.InfoFormat("{0} for {1}", new System.Diagnostics.StackFrame().GetMethod().Name, appID);
				//remove file replication settings
				//last selected topics

				int deleted = 0;
				using (var mutex = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow: true))
				{
					// ToList snapshots the matches, so removing keys does not disturb the
					// enumeration.
					foreach (var kvp in Settings.FileReplicationBehaviorThisDevice.Where(kvp => kvp.Value.AppId.EqualsInsensitive(appID)).ToList())
					{
						Settings.FileReplicationBehaviorThisDevice.Remove(kvp.Key);
						deleted++;
					}
					Settings.LastSelectedTopic.Remove(appID);
					// Any InProgressText key containing the context's unsent key, cut at its first
					// space, is removed, compared case-insensitively.
					foreach (var desiredKvp in Settings.InProgressText.Where(kvp => kvp.Key.ContainsInsensitive(ChatStringManipulation.GetUnsentKeyForContext(appID).ChopStringAtFirstPositionOf(" ")))
						.ToList())
					{
						Settings.InProgressText.Remove(desiredKvp.Key);
						deleted++;
					}
					Settings.Save();
				}

				// Logged as "at least" because the LastSelectedTopic removal is not counted.
				log.InfoFormat("{0} deleted at least {1} entries from client settings", new System.Diagnostics.StackFrame().GetMethod().Name, deleted);
			}
			catch (Exception exc)
			{
				EH.StdLogException(log, exc, ReflectionHelper.PrintNameVal(() => appID, false));
			}
		}

		internal static string GetDefaultDeviceName()
		{
			// Device naming is delegated to the platform-specific handler.
			return ClientShared.Instance.PlatformSpecificHandler.GetDeviceIdentifierOfSomeSort();
		}
	}
}
