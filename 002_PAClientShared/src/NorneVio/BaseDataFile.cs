/*
 * Loads and saves an object that is cached on the device as a JSON file. LoadFromDisk reads a file
 * and deserializes it into the requested type. It then records the file's path on the object
 * through SetLocalPath, and SaveToDisk later writes the object back to that recorded path. The
 * path is kept out of the JSON, so it only exists after a load or after a caller sets PathOnDisk.
 * Saving expects the caller to already hold the named mutex for the file, and the check only logs
 * when it does not.
 */
using System;
using System.IO;
using System.Diagnostics;

using Newtonsoft;
using Newtonsoft.Json;

namespace NorneVio
{
    /// <summary>
    /// Base Type class for local cache on the configured client's device.
    /// </summary>
    [Serializable]
    public class BaseDataFile : IBaseDataFile
    {
        #region members
        /// <summary>
        /// Class logger, created on first access and then reused by every later call.
        /// </summary>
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

		/// <summary>
		/// Left out of the JSON so a saved file never stores its own location. LoadFromDisk or the
		/// caller must set it before SaveToDisk can write anything.
		/// </summary>
		[JsonIgnoreAttribute]
		public string PathOnDisk = string.Empty;

		public int FormatRevision = 0;

        #endregion

        #region algorithm.staticutilities

        #region algorithm.staticutilities.loading

        /// <summary>
        /// Returns true only when the file exists and deserializes to a non-null object. A missing
        /// file returns false without logging and leaves deserObj unchanged. Any read or parse
        /// exception is logged and also gives false.
        /// </summary>
        public static bool LoadFromDisk<T>(string fullPath, ref T deserObj)
            where T : IBaseDataFile
        {
            bool result = false;

            try
            {
                //Get previous data if the file exists
                if (System.IO.File.Exists(fullPath) == false)
                {
                    //file with that name does not exist
                }
                else
                {
                    var contents = System.IO.File.ReadAllText(fullPath);
                    deserObj = JsonConvert.DeserializeObject<T>(contents);
                    if (deserObj != null)
                    {
                        deserObj.SetLocalPath(fullPath);
                    }

                    if (deserObj == null)
                    {
                        log.WarnFormat("{0} got a null deserialized object for: {1}",
                                    new StackFrame().GetMethod().Name,
                                    fullPath);
                    }

                    result = (deserObj != null);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, fullPath.PrintNameVal(() => fullPath));
            }
            return result;
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through IBaseDataFile, which is how
        /// LoadFromDisk reaches it on the generic T.
        /// </summary>
        void IBaseDataFile.SetLocalPath(string path)
        {
            this.PathOnDisk = path;
        }

        #endregion algorithm.staticutilities.loading

        #endregion

		#region save
		public bool SaveToDisk(string mutexLockName)
		{
            bool result = false;
            string fileContentJson = string.Empty ;
			try
			{
				// With no recorded path nothing is written and false is returned.
				if (PathOnDisk.Length == 0)
				{
                    EH.StdLog("PathOnDisk was empty", log, PALogLevel.Error, null, true, null, mutexLockName.PrintNameVal(() => mutexLockName));
				}
				else 
				{
					Paths.EnsureFolderExistsForFile (PathOnDisk);
					//the caller is expected to hold the data file mutex already
					using (var mutex = new PaMutex (mutexLockName, PaConstants.Threading.MUTEX_NO_WAIT, false)) {
						// A non-waiting acquire used only to learn whether this thread already
						// owned the mutex. A missing lock is logged, but the write still goes
						// ahead.
						if (!mutex.ThreadAlreadyOwnedMutex ()) {
							EH.StdLog ("DEV MISTAKE - caller did not lock data file for updating. Check callstack", log, PALogLevel.Error, null, true, null, mutexLockName.PrintNameVal(() => mutexLockName));
						}
					}

					// Serializes the runtime type, so fields added by derived classes are written
					// along with FormatRevision.
					fileContentJson = JsonConvert.SerializeObject(this, Formatting.Indented);
					System.IO.File.WriteAllText (PathOnDisk.MakePathOSFriendly (), fileContentJson);
                    result = true;
				}
			}
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, fileContentJson.PrintNameVal(() => fileContentJson), PathOnDisk.PrintNameVal(() => PathOnDisk));
            }
            return result;
		}
		#endregion

    }//eoc
}//eons
