/*
 * Deletes stale temp files from the app's public temp folder, from each host's public circle temp
 * folder, and from an optional read-only view override folder. CleanupTempFiles is the single
 * entry point, and PerformShutdownTasks also runs it. A static per-folder timestamp map limits
 * each folder to roughly one cleaning per day. A lock-guarded flag skips the costly recursive scan
 * for read-only view files until UserViewTempFileWritten signals that new ones may exist. Every
 * stage catches and logs its own exceptions, so one failing folder does not stop the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MessagesPCL;
using Newtonsoft.Json;

namespace PAClientShared
{
    public class TempFileManager
    {
        //
        // Temp Files go in the Public Circle's root folder which makes this file transfer 
        // framework responsible for cleaning them
        //
        private const int THRESHOLD_TO_DELETE_TEMP_FILES_DAYS = 3;
        /// <summary>
        /// Minimum number of days between two cleanings of the same folder, checked against
        /// m_LastCleaned.
        /// </summary>
        private const int RUN_TASK_EVERY_DAYS = 1;
        /// <summary>
        /// Starts true so the first pass always scans. FoundZeroUserViewTempFiles clears it and
        /// UserViewTempFileWritten sets it again.
        /// </summary>
        private bool m_possiblyFilesInUserDocViewTempFolder = true;
        private object m_possiblyFilesInUserDocViewTempFolderLock = new object();

        private static IPALog m_log = null;
        /// <summary>
        /// Static, so the last-cleaned times are shared by every instance of this class. Keys
        /// compare folder paths ignoring case.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> m_LastCleaned = new ConcurrentDictionary<string, DateTime>(System.StringComparer.CurrentCultureIgnoreCase);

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

        /// <summary>
        /// Runs the public folder first, then each host, then the override folder. Any exception
        /// outside the per-folder handlers ends the pass and is logged.
        /// </summary>
        internal void CleanupTempFiles()
        {
            try
            {
                var clk = new ElapsedTimer(new System.Diagnostics.StackFrame().GetMethod().Name);
                var fendaDors = ClientShared.Instance.FendaDors;

                // Public Acts folder
                var publicFolder = ClientShared.GetAppPublicTempFolder();
                if (this.IsTimeToClean(publicFolder))
                {
                    CleanTempFolder(publicFolder, true, false);
                }

                //
                // UserView - scan for Doc Temp view files that we can safely delete.
                // The security sandbox locks these temp files after a user backs off.  If the user
                // returns to the file, any further modifications or fetching of the file results in
                // the same locked temp file.  This results in the temp folder always growing even though
                // they're pretty small so we wont waste time checking if there are temp files that can 
                // be deleted, for every act

                // This also guards clocking the disk for every folder, a *very* popular request.
                //
                foreach (var checkHost in fendaDors)
                {
                    var host = checkHost.Value;
                    // The flag is shared across hosts. Once a host's scan finds nothing, later
                    // hosts in the same loop skip their scan until UserViewTempFileWritten is
                    // called.
                    if (AreTherePossiblyUserDocViewTempFiles() == true)
                        CleanupUserDocViewCommentTempFiles(host);

                    var tmpFolder = host.GetPublicCircleTempFolder();
                    if (IsTimeToClean(tmpFolder))
                    {
                        CleanTempFolder(tmpFolder, true, false);
                    }
                }

                DeleteOverrideWorkingFolderTempFiles();

                // Logs the elapsed time of the whole pass, using the four-second timing threshold
                // id.
                clk.ElapsedMs(string.Empty, EH.ErrId.TimingThreshold4Sec);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }

        /// <summary>
        /// Picks files whose directory path contains ReadOnlyView or ReadOnlyCommenting, with a
        /// case-sensitive match, plus whatever the platform handler returns. Files younger than ten
        /// seconds are kept.
        /// </summary>
        private void CleanupUserDocViewCommentTempFiles(FendaDorHost host)
        {
            try
            {
                log.InfoFormat("{0}-{1} about to do expensive SCAN SCANOPTY", this.GetType().Name, new System.Diagnostics.StackFrame().GetMethod().Name);

                var folder = host.GetAppFolder();

                // A recursive listing of the entire app folder, which is why the possibly-files
                // flag gates this call.
                var files = System.IO.Directory.GetFiles(folder, "*", System.IO.SearchOption.AllDirectories).ToList();

                // only look at ReadOnlyView files for now
                var filesToDelete = files.Where(s => new FileInfo(s).Directory.FullName.Contains("ReadOnlyView")).ToList();
                filesToDelete.AddRange(files.Where(s => new FileInfo(s).Directory.FullName.Contains("ReadOnlyCommenting")).ToList());

                // XAM hack addition
                filesToDelete.AddRange(ClientShared.Instance.PlatformSpecificHandler.FilesToDelete());
              
                if (filesToDelete.Count > 0)
                {
                    log.InfoFormat("Files to delete found: {0}", filesToDelete.Count);
                    foreach (var file in filesToDelete)
                    {
                        var fileInfo = new FileInfo(file);
                        // The ten-second age check skips files that may still be in the middle of
                        // being written.
                        if (IsFileTenSecondsOld(fileInfo))
                        {
                            log.InfoFormat("{0} deleting {1}",
                                new System.Diagnostics.StackFrame().GetMethod().Name,
                                fileInfo.FullName);
                            Paths.SafeDelete(file);
                        }
                    }
                }
                else
                {
                    // Runs only when the candidate list is empty. If candidates exist but are all
                    // too young, the flag stays set and the next pass scans again.
                    FoundZeroUserViewTempFiles();
                    // no work to do
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
        }
        internal void PerformShutdownTasks()
        {
            log.InfoFormat("{0}-{1} starting cleanup...", this.GetType().Name, new System.Diagnostics.StackFrame().GetMethod().Name);
            this.CleanupTempFiles();
            log.InfoFormat("{0}-{1} cleanup DONE.", this.GetType().Name, new System.Diagnostics.StackFrame().GetMethod().Name);
        }

        private void DeleteOverrideWorkingFolderTempFiles()
        {
            // Nothing is done when no override working folder is configured.
            if(FendaDorConfig.Settings.OverrideWorkingFolderForEditView.NotNullEmpty())
            {
                var folder = Path.Combine(FendaDorConfig.Settings.OverrideWorkingFolderForEditView, "ReadOnlyView");
                if (Directory.Exists(folder))
                {
                    // Uses only the ten-second age rule, so override files do not wait for the
                    // several-day threshold.
                    CleanTempFolder(folder, false, true);
                }
            }
        }

        /// <summary>
        /// Returns true the first time a folder is seen, and records the current time right away.
        /// After that it returns true when at least one day has passed since the recorded time,
        /// which CleanTempFolder updates.
        /// </summary>
        private bool IsTimeToClean(string folderPath)
        {
            bool cleanNow = false;

            // deterministic threshold time because we wont be reading RunTasksIns during Shutdown Event
            if (DateTime.UtcNow.Subtract(ClientShared.ClientStarted).TotalMinutes > THRESHOLD_TO_DELETE_TEMP_FILES_DAYS)
            {
                DateTime timeLastCleaned = DateTime.MinValue;
                if (m_LastCleaned.TryGetValue(folderPath, out timeLastCleaned) == true)
                    cleanNow = DateTime.UtcNow.Subtract(timeLastCleaned).TotalDays >= RUN_TASK_EVERY_DAYS;
                else
                {
                    cleanNow = true;
                    // Recording the time here makes the first visit count as a cleaning, so the
                    // next one comes at least a day later.
                    m_LastCleaned[folderPath] = DateTime.UtcNow;
                }
            }

            return cleanNow;
        }

        /// <summary>
        /// A file is deleted when it passes the enabled age rule and is not locked. If both rules
        /// are enabled, the ten-second result replaces the several-day one. If neither is enabled,
        /// every file qualifies.
        /// </summary>
        private static void CleanTempFolder(string folderPath, bool useSeveralDayMinAge, bool useTenSecondMinAge)
        {
            try
            {
                log.InfoFormat("{0} cleaning temp folder '{1}'",
                    new System.Diagnostics.StackFrame().GetMethod().Name, folderPath);
                if (Directory.Exists(folderPath) == true)
                {
                    // The timestamp is updated only when the folder exists, so a missing folder
                    // keeps being retried on every pass.
                    m_LastCleaned[folderPath] = DateTime.UtcNow;

                    try
                    {
                        // Recursive, so files in subfolders are removed too; the subfolders
                        // themselves are left in place.
                        var fileList = Directory.GetFiles(folderPath, "*", System.IO.SearchOption.AllDirectories);
                        var filesToDel = new List<string>();

                        foreach (var file in fileList)
                        {
                            FileInfo fileInfo = new FileInfo(file);
                            bool deleteFile = true;
                            if(useSeveralDayMinAge == true)
                            {
                                // Example: a file last written 4 days ago gives 4 > 3 and is
                                // deleted, while a file written exactly 3 days ago is kept.
                                deleteFile = G.TimeFix.UtcNow.Subtract(fileInfo.LastWriteTimeUtc).TotalDays > THRESHOLD_TO_DELETE_TEMP_FILES_DAYS;
                            }
                            if(useTenSecondMinAge == true)
                            {
                                deleteFile = IsFileTenSecondsOld(fileInfo);
                            }

                            if (deleteFile == true)
                            {
                                filesToDel.Add(file);
                            }
                        }

                        // Candidates are gathered first and deleted afterward, so deleting does
                        // not interfere with reading file ages.
                        foreach (var file in filesToDel)
                        {
                            // Locked files are skipped without error and become candidates again
                            // on the next cleaning.
                            if (Paths.IsFileLocked(file) == false)
                            {
                                Paths.SafeDelete(file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => folderPath, false));
                    }
                }
                else
                {
                    log.InfoFormat("{0} folder '{1}' not found",
                        new System.Diagnostics.StackFrame().GetMethod().Name, folderPath);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => folderPath, false));
            }
        }

        /// <summary>
        /// Call this after writing a read-only view temp file so that the next pass scans again.
        /// </summary>
        public void UserViewTempFileWritten()
        {
            lock (m_possiblyFilesInUserDocViewTempFolderLock)
            {
                m_possiblyFilesInUserDocViewTempFolder = true;
            }
        }

        public void FoundZeroUserViewTempFiles()
        {
            lock (m_possiblyFilesInUserDocViewTempFolderLock)
            {
                m_possiblyFilesInUserDocViewTempFolder = false;
            }

            log.InfoFormat("{0} found zero, no more checking SCANOPTY",
                new System.Diagnostics.StackFrame().GetMethod().Name);
        }

        private bool AreTherePossiblyUserDocViewTempFiles()
        {
            bool rVal = false;
            lock (m_possiblyFilesInUserDocViewTempFolderLock)
            {
                rVal = m_possiblyFilesInUserDocViewTempFolder;
            }

            if (rVal == false)
            {
                log.DebugFormat("{0}-{1} could not possibly be any temp files SCANOPTY", this.GetType().Name, new System.Diagnostics.StackFrame().GetMethod().Name);
            }

            return rVal;
        }

        /// <summary>
        /// Compares the real clock with the file's last write time. Example: a file written 12
        /// seconds ago gives 12 &gt; 10 and returns true. Any error returns false, which keeps the
        /// file.
        /// </summary>
        private static bool IsFileTenSecondsOld(FileInfo fi)
        {
            bool rVal = false;

            try
            {
                // NOTE: This method was tested amongst a bunch of other tests - BE CAREFUL when touching this code
                rVal = (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds > 10;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return rVal;
        }
    }
}
