/*
 * Paths gathers file-system helpers: wildcard file listing, probes for whether a folder is
 * writable or files are readable or locked, and copy, delete, rename and attribute changes for
 * files and folders. Most methods catch every exception, log it through EH (StdLog,
 * StdLogException, LogOnce) against a lazily fetched class logger, and return false, zero, an
 * empty array or a fallback path instead of throwing. The helpers lean on each other: SafeCopy
 * creates the destination folder through EnsureFolderExistsForFile, SafeRename clears the
 * destination with SafeDelete before moving, and SafeDelete clears the read-only attribute with
 * RemoveReadOnly before deleting.
 */
using MessagesPCL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace NorneVio
{
    public class Paths
    {
        /// <summary>
        /// Cached logger shared by every static method here; it is filled on first use of the log
        /// property.
        /// </summary>
        static IPALog m_log = null;
        /// <summary>
        /// Logging.GetClassLogger returns null while Logging.AppLogger is unset, so m_log can stay
        /// null and the lookup is retried on the next access; EnsureFolderExists checks for that
        /// null.
        /// </summary>
        static IPALog log { //LAZY INSTNACE!     guaranteeing the value is never null
            get
            {
                if (m_log == null)
                    m_log = Logging.GetClassLogger("");
                return m_log;
            }
        }

        /// <summary>
        /// Anchored, so the whole name must match. Regex.Escape turns "a*.t?t" into "a\*\.t\?t",
        /// and the two replacements give "^a.*\.t.t$", which matches "ab.txt" but not "xab.txt".
        /// </summary>
        public static string WildcardToRegex(string pattern)
        {
            return "^" + Regex.Escape(pattern).
             Replace("\\*", ".*").
             Replace("\\?", ".") + "$";
        }

        /// <summary>
        /// Lists only the top level of path (no subfolders) and keeps the full paths whose file
        /// name matches the wildcard, ignoring case. If listing fails, the error is logged and an
        /// empty array comes back rather than null.
        /// </summary>
        public static string[] GetFiles(string path, string wildcard)
        {
            //http://stackoverflow.com/questions/6181644/case-insensitive-searching-for-wildcard-string-in-list
            List<string> lst = new List<string>();
            // Stays null when Directory.GetFiles throws, which skips the matching below.
            string[] filesFound = null;
            try
            {
                // Directory.GetFiles returns full paths; the anchored pattern is matched against
                // the file name alone, so "a*.txt" matches "/x/a1.txt".
                filesFound = Directory.GetFiles(path);
            }
            catch (Exception ex)
            {
                //If we need to fix this in non-smartphone UI, then the caller has to catch the exception and raise it up to the UI.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => wildcard, false), ReflectionHelper.PrintNameVal(() => path, false));
            }
            if (filesFound != null)
            {
                // Built once per call and reused for every file name.
                Regex regex = new Regex(WildcardToRegex(wildcard), RegexOptions.IgnoreCase);
                foreach (var f in filesFound)
                {
                    if (regex.IsMatch(Path.GetFileName(f)))
                        lst.Add(f);
                }
            }
            return lst.ToArray();
        }

        /// <summary>
        /// Writes a probe file with a GUID name so it cannot collide with an existing file, then
        /// removes it. The result is true as soon as the write succeeds; SafeDelete logs its own
        /// failures and does not throw, so a leftover probe file does not change the answer.
        /// </summary>
        public static bool IsWritable(string folder)
        {
            bool bIsWritable = false;
            try
            {
                string testName = Path.Combine(folder, Guid.NewGuid().ToString());
                using (StreamWriter writer = new StreamWriter(testName))
                {
                    writer.Write("test");
                }
                SafeDelete(testName);
                //SafeMove pulls in other dependencies, so simply deleting it is fine.

                bIsWritable = true;
            }
            catch (UnauthorizedAccessException expected)
            {
                // Access denied is the normal answer for a read-only folder, so it is logged at
                // Info and not as an error.
                log.InfoFormat("EXPECTED FOR NON-WRITABLE FOLDER ->  {0} got '{1}' on {2}",
                    new StackFrame().GetMethod().Name, expected.Message, folder);
            }
            catch (Exception ex)
            {
                // Throttled to one entry per 30 minutes for the same message text, since this
                // probe may run repeatedly on the same folder.
                EH.StdLog("unable to test writable {0}  {1}", log,60000, ex, false,30,ReflectionHelper.PrintNameVal(() => folder, false));
            }
            return bIsWritable;
        }

        /// <summary>
        /// Check if the files can be read.  checkfile
        /// </summary>
        /// <param name="filePaths">target paths</param>
        /// <returns>String containing file name failed to be opened.</returns>
        public static string CheckFilesCanBeRead(string[] filePaths)
        {
            // Empty when every file opened; otherwise the failing file names (without folders),
            // one per line.
            string unableToReadFiles = string.Empty;
            foreach (string filePath in filePaths)
            {
                // The stream is opened and closed at once; only whether the open succeeds matters.
                // FileShare.ReadWrite lets the probe succeed on files other processes are writing.
                try
                {
                    //Open with read only and Read access, sharing read and write with other processes
                    using (FileStream _fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                    }
                }
                catch (Exception ex)
                {
                    // Two failures "a.txt" then "b.log" give "a.txt\r\nb.log"; the separator is
                    // added only from the second name on.
                    if (unableToReadFiles.NotNullEmpty())
                        unableToReadFiles += "\r\n";
                    unableToReadFiles += Path.GetFileName(filePath);
                    // IOException (which includes a missing file or a sharing violation) is
                    // expected and only warned about; anything else is logged unthrottled with the
                    // assert flag set.
                    if (ex is IOException)
                        log.WarnFormat("{0} for {1} got {2}", new StackFrame().GetMethod().Name, filePath, ex.Message);
                    else
                        EH.StdLog("Unexpected exception", log, 70000, ex, true, null, ReflectionHelper.PrintNameVal(() => filePath, false));
                }
            }
            return unableToReadFiles;
        }

        public static string GetEXEPath()
        {
            // Location is the entry assembly's file path, so its Parent is the folder holding the
            // executable.
            return new DirectoryInfo(Assembly.GetEntryAssembly().Location).Parent.FullName;
        }

        /// <summary>
        /// When doing a shared copy with multiple jobs accessing the same files overlaps and bad things can occur.
        /// Assumes overwrite
        /// </summary>
        /// <param name="sSrc"></param>
        /// <param name="sDst"></param>
        public static bool SafeCopy(string sSrc, string sDst)
        {
            // Always overwrites the destination.
            return SafeCopy(sSrc, sDst, true);
        }

        internal static void RemoveReadOnly(string fullPath)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(fullPath);
                // Only the ReadOnly bit is cleared; other attributes are written back unchanged,
                // and nothing is written if the bit is not set.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(fullPath, attributes);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => fullPath, false));
            }
        }

        internal static void MakeReadOnly(string fullPath)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(fullPath);
                // Adds ReadOnly to whatever attributes the file already has.
                File.SetAttributes(fullPath, attributes | FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => fullPath, false));
            }
        }

        /// <summary>
        /// Returns 0 on any failure, so a missing file looks the same as an empty one to the
        /// caller.
        /// </summary>
        public static long GetFileLength(string fullPath)
        {
            long length = 0;
            try
            {
                FileInfo fi = new FileInfo(fullPath);
                length = fi.Length;
            }
            catch (Exception ex)
            {
                // Throttled to once per 5 minutes per distinct text; the text includes the path
                // and exception, so different files or errors each get logged.
                EH.LogOnce(log, 5, false, 60000, "Could not get filesize for  =>{0}<=  {1}", fullPath, ex.ToString());
            }
            return length;
        }

        public static bool SafeCopy(string src, string dest, bool bOverwrite)
        {
            bool bRes = false;
            // Logged before the try, so this line runs even when the copy fails.
            log.DebugFormat("SafeCopy {0} ===>  {1}", src, dest);
            try
            {
                // A missing source is reported as a warning and returns false without an exception
                // or stack logging.
                if (File.Exists(src) == false)
                {
                    log.WarnFormat("{0} source file does not exist: {1}", new StackFrame().GetMethod().Name, src);
                    return bRes;
                }
                // Creates the destination folder first so File.Copy does not fail on a missing
                // directory. With bOverwrite false and an existing destination, File.Copy throws
                // and the catch below returns false.
                Paths.EnsureFolderExistsForFile(dest);
                File.Copy(src, dest, bOverwrite);
                bRes = true;
            }
            catch (Exception ex)
            {
                EH.StdLog("Failed copying file", log, 60000, ex, false, null, ReflectionHelper.PrintNameVal(() => src, false), ReflectionHelper.PrintNameVal(() => dest, false));
            }
            return bRes;
        }

        public static bool SafeDelete(string fullPath)
        {
            bool bRes = false;
            log.DebugFormat("SafeDelete {0}", fullPath);
            // The path is normalized before the existence check and delete, so callers may pass
            // either separator style.
            fullPath = fullPath.MakePathOSFriendly();
            try
            {
                if (File.Exists(fullPath))
                {
                    // Cleared first because File.Delete fails on read-only files.
                    RemoveReadOnly(fullPath);
                    File.Delete(fullPath);
                }
                // True also when the file was already absent: the goal is that it no longer
                // exists.
                bRes = true;
            }
            catch (Exception ex)
            {
                // A file held open by another process is common, so that case is throttled to once
                // an hour per caller, file and message; other failures are logged every time.
                if (ex is IOException && ex.Message.ContainsInsensitive("cannot access"))
                    EH.LogOnce(log, 60, false, 60000, "Safe deleting file failed: caller:{0}  file:{1}  error:{2}", EH.GetCallingMethodName(), fullPath, ex.Message);
                else
                    EH.StdLog("File could not be deleted. This can happen normally", log, 60000, ex, false, null, ReflectionHelper.PrintNameVal(() => fullPath, false));
            }
            return bRes;
        }

        /// <summary>
        /// Just uses system File.Move after removing the destination file if it exists
        /// the Move operation fails if dest exists with no overwrite option
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        public static bool SafeRename(string src, string dest)
        {
            bool bRes = false;
            log.InfoFormat("SafeRename {0} ===>  {1}", src, dest);
            try
            {
                // File.Move fails when the destination exists, so it is removed first. If
                // SafeDelete cannot remove it, Move throws and the catch returns false; if Move
                // fails after a successful delete, the old destination is already gone.
                SafeDelete(dest);
                File.Move(src, dest);
                bRes = true;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => src, false), ReflectionHelper.PrintNameVal(() => dest, false));
            }
            return bRes;
        }

        public static bool EnsureFolderExistsForFile(string fullFilePath)
        {
            // Takes the folder part of the file path, so "C:\a\b\c.txt" ensures "C:\a\b".
            return EnsureFolderExists(Path.GetDirectoryName(fullFilePath));
        }

        /// <summary>
        /// Safe to call and if the folder already exists, return that it exists
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public static bool EnsureFolderExists(string folderPath)
        {
            bool bRes = false;
            try
            {
                if (Directory.Exists(folderPath) == false)
                {
                    Directory.CreateDirectory(folderPath);
                }
                // Rechecked after creation so the result reflects what is on disk, and true when
                // the folder already existed.
                bRes = Directory.Exists(folderPath);
            }
            catch (Exception ex)
            {
                // The log property can return null before the application logger is set, so the
                // error then goes to Trace.
                if (log != null)
                    EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => folderPath, false));
                else
                    Trace.WriteLine(ex.ToString());    //Logger crashes early on when not initialized for eh crash.
            }
            return bRes;
        }

        /// <summary>
        /// Recursive delete a folder
        /// </summary>
        /// <param name="folderToDelete"></param>
        /// <returns></returns>
        public static bool RmDir(string folderToDelete)
        {
            bool bResult = false;
            try
            {
                log.InfoFormat("RmDir folder : {0}", folderToDelete);
                // Deletes the whole tree; a folder that did not exist counts as success.
                if (Directory.Exists(folderToDelete))
                {
                    Directory.Delete(folderToDelete, true);
                }
                // Success is judged by re-checking the disk, not by Delete returning, so a folder
                // that reappears or survives is reported as false with a warning.
                if (!Directory.Exists(folderToDelete))
                {
                    bResult = true;
                }
                else
                {
                    log.WarnFormat("RmDir folder still exists: {0}", folderToDelete);
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => folderToDelete, false));
            }
            return bResult;
        }

        public static string GetCompanyComponentLocalAppDataFolder(string componentName)
        {
            String path = string.Empty;
            String localAppData = string.Empty;
            try
            {
                string companyName = "fendador";
                // The name is a non-empty literal, so this fallback does not run as written.
                if (companyName.Length == 0)
                    companyName = "Your Company";
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Gives "<LocalAppData>\<company>", with componentName appended as a subfolder
                // when it is non-empty; an empty componentName returns the company folder itself.
                path = String.Format("{0}\\{1}", localAppData, companyName);
                if (componentName.Length > 0)
                    path = Path.Combine(path, componentName);
                Paths.EnsureFolderExists(path);
            }
            catch (Exception ex)
            {
                // On failure falls back to LocalAppData alone, or an empty string if reading that
                // folder was what failed.
                path = localAppData;
                log.ErrorFormat("Error in GetCompanyComponentLocalAppDataFolder, returning {0} - {1}", path, ex.ToString());
            }
            return path;
        }

        /// <summary>
        /// Copy an entire directory structure to another location. Does not do a verification of the success.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destDirectory"></param>
        /// <param name="recursive"></param>
        /// <returns>Indication whether everything was copied</returns>
        public static bool CopyFolderRecurse(string source, string destDirectory, bool recursive, bool skipBusyFiles = false)
        {
            bool bRes = false;
            bool bSubFolderSuccess = true;

            try
            {
                DirectoryInfo source_info = new DirectoryInfo(source);
                DirectoryInfo target_info = new DirectoryInfo(destDirectory);

                if (source_info.Exists == false)
                {
                    log.ErrorFormat("Source directory not found: {0}", source_info.FullName);
                    return bRes;
                }
                if (target_info.Exists == false)
                {
                    target_info.Create();
                }
                //Copy Files to Target Directory
                foreach (FileInfo file_info in source_info.GetFiles())
                {
                    try
                    {
                        string targetPath = Path.Combine(target_info.FullName, file_info.Name);
                        // Copies only when the target is missing or its CRC differs from the
                        // source, so repeated runs skip unchanged files.
                        if (File.Exists(targetPath) == false ||
                            HashCrc32.FileCrcsMatch(file_info.FullName, targetPath) == false)
                        {
                            log.InfoFormat("Copying {0} to {1}", file_info.FullName, targetPath);
                            file_info.CopyTo(targetPath, true);
                        }
                    }
                    catch (IOException ex)
                    {
                        // An IOException here can also come from the CRC check reading a busy
                        // file. When skipping, that file is left as it was and the loop moves on.
                        if (skipBusyFiles)
                        {
                            log.InfoFormat("{0} skipping busy file {1}  {2}", 
                                            new StackFrame().GetMethod().Name,
                                            file_info.Name, 
                                            ex.Message);
                            // When not skipping, the rethrow leaves the file loop; the outer catch
                            // logs it and the method returns false without copying the remaining
                            // files or subfolders.
                            continue;
                        }
                        else
                        {
                            // File is busy copying, could normally occur here if we do not check for duplicate files
                            //  that are reused across different requests.
                            throw;
                        }
                    }
                }
                //Done copying files in this folder
                if (recursive == true)
                {
                    // Set before the loop so a folder with no subfolders still reports success.
                    bRes = true;    //Assume all subfolders are successful to copy, override is targets are made.
                    //Copy Each subdirectory using recursion
                    foreach (DirectoryInfo source_sub_dir_info in source_info.GetDirectories())
                    {
                        bSubFolderSuccess = Paths.CopyFolderRecurse(source_sub_dir_info.FullName,
                            Path.Combine(target_info.FullName, source_sub_dir_info.Name),
                            recursive, skipBusyFiles);
                        if (bSubFolderSuccess)
                        {
                            bRes = true;
                        }
                        else
                        {
                            bRes = false;
                            // The first failing subfolder stops the walk; later subfolders are not
                            // copied.
                            break;  // No more processing when we have a failure.
                        }
                    }
                }
                else
                {
                    bRes = true;    //Are done copying, non-recursive mode.
                }
                // bSubFolderSuccess is false only after a failed subfolder, in which case bRes is
                // already false here.
                if (bSubFolderSuccess == false)
                    bRes = false;   //This is the override to be false
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => recursive, false), ReflectionHelper.PrintNameVal(() => source, false), ReflectionHelper.PrintNameVal(() => destDirectory, false));
            }
            return bRes;
        }

        internal static bool SafeDeleteFolder(string folder, bool removeReadOnlyFirst = false)
        {
            bool bRes = false;
            try
            {
                log.InfoFormat("Safe deleting '{0}'", folder);
                if (Directory.Exists(folder))
                {

                    // Clears ReadOnly on every file in the tree, subfolders included, before the
                    // recursive delete.
                    if (removeReadOnlyFirst)
                    {
                        foreach (var file in new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories))
                        {
                            file.Attributes = file.Attributes & ~FileAttributes.ReadOnly;
                        }
                    }
                    Directory.Delete(folder, true);
                }
                // True also when the folder did not exist.
                bRes = true;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => folder, false));
            }
            return bRes;
        }

        /// <summary>
        /// Must have full path
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        internal static bool IsFileLocked(string filePath)
        {
            // Opening with FileShare.None fails with an IOException while another handle is open.
            // Any IOException, including a missing file (FileNotFoundException derives from
            // IOException), yields true; other errors such as denied access are logged and yield
            // false.
            bool bRes = false;
            try
            {
                FileInfo file = new FileInfo(filePath);
                using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    //do nothing
                }
            }
            catch (IOException)
            {
                bRes = true;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => filePath, false));
            }
            return bRes;
        }
    }
}
