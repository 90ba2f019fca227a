using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using MessagesPCL;

namespace PAClientShared
{
    /// <summary>
    /// A record of this person's public files, one per file, which gets shoved to the cloud
    /// where other people can then download the files
    /// </summary>
    [Serializable]
    public class FileRecord
    {
        private static IPALog m_log = null;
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

        #region ownership (who owns this file map)

        // this is the orginal file map that was sent to a peer a moment ago
        [JsonIgnore]
        public string OwningFileMapFileName = string.Empty;

        // the owner is the party to whom the files belong.
        //NO ONE BUT THE OWNER OF THE FILES IS AUTHIRIZED TO WRITE TO THE "owningFileMap"
        [JsonIgnore]
        public string OwnerID = string.Empty;

        #endregion
        
        public string FmapID = string.Empty;
        public string FileName = string.Empty;

        // DANGEROUS -  in the past, we set this to use the old field name, if this changes volunteer a new migration strategy
        [JsonProperty(PropertyName = "ChannelID")]
        public string TopicID = string.Empty;
        public string CloudFileName = string.Empty;
        public string LocalFile_MD5 = string.Empty;
        public DateTime UploadTimeUtc = DateTime.MinValue;
        // the time the contents were last changed
        public DateTime LastModTimeUTC = DateTime.MinValue;
        // if this file was uploaded?
        public bool Uploaded = false;
        // when this record was created, or when the contents were last changed
        public string RevisionComment = string.Empty;
        public DateTime RevisionDate = DateTime.MinValue;
        public int RevisionNumber = 0;
        public bool ShowInDocuments = true;
        public bool UserCircleAttachment = false;
        public bool LocalStoreAsCloudName = false;
        public bool Encrypted = false;
        public long FileSize = 0;
        // the original ID
        public string BaseRevisionID = string.Empty;
        public bool Missing = false;

        [JsonIgnore]
        public FileReplicateBehavior ReplicationBehaviorTransient;

        /// <summary>
        /// RevisionNumber is 0-based, so revision 2 of "Report.docx" is shown as "Report (Rev 3
        /// Read Only).docx".
        /// </summary>
        internal string GetLocalViewName()
        {
            var fileNameNoExtension = Path.GetFileNameWithoutExtension(this.FileName);
            var extension = Path.GetExtension(this.FileName);

            // 0 based is confusing to users
            return string.Format("{0} (Rev {1} Read Only){2}", fileNameNoExtension, this.RevisionNumber + 1, extension);
        }

        /// <summary>
        /// Files go under the app folder, or under "channels/&lt;TopicID&gt;" when TopicID is set.
        /// The name used is CloudFileName when LocalStoreAsCloudName is true, otherwise FileName.
        /// </summary>
        public string GetLocalFullPath(FendaDorHost host)
        {
            var localDir = string.Empty;
            var fname = string.Empty;
            fname = this.LocalStoreAsCloudName == true ? this.CloudFileName : this.FileName;
            localDir = host.GetAppFolder();
            if (this.TopicID.NotNullEmpty())
                localDir = Path.Combine(localDir, "channels", this.TopicID);
            var fullPath = Path.Combine(localDir, fname);
            // Throws InvalidDataException if a FileName or TopicID containing ".." or a rooted
            // path resolves outside the app folder.
            EnsureWithinFolder(host.GetAppFolder(), fullPath);
            return fullPath;
        }

        /// <summary>
        /// The base is trimmed of trailing separators and the test is the base plus one separator,
        /// so a sibling folder like "/app2" does not pass as inside "/app". An empty base means the
        /// current directory.
        /// </summary>
        private static void EnsureWithinFolder(string baseFolder, string path)
        {
            var baseFull = string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : Path.GetFullPath(baseFolder);
            baseFull = baseFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var target = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!string.Equals(target, baseFull, StringComparison.Ordinal)
                && !target.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException(string.Format("File record path '{0}' is outside of the app folder", path));
            }
        }

        /// <summary>
        /// Handles edge case on slow android devices where PA quits while the file is being downloaded.
        /// The FMAP person entry is saved ahead of the content files.  This can result in the user being
        /// told the file is available when it isn't actually yet on disk.
        /// </summary>
        /// <returns></returns>
        public bool OnDiskAndReady(FendaDorHost host)
        {
            var isOnDisk = false;
            var fullLocalPath = this.GetLocalFullPath(host);
            // A file that is still syncing counts as not ready even if a partial copy already
            // exists on disk.
            if (host.FileMapManager.IsFileCurrentlySyncing(this))
            {
                log.InfoFormat("{0} is currently syncing {1} so not ready", new System.Diagnostics.StackFrame().GetMethod().Name, fullLocalPath);
            }
            else
            {
                isOnDisk = File.Exists(fullLocalPath);
            }
            return isOnDisk;
        }

        /// <summary>
        /// Depending on whether  this file has beeb renamed or if its a special version, hte FmapID may or 
        /// may not be the BASE revision ID
        /// </summary>
        /// <returns></returns>
        public string GetBaseRevisionID()
        {
            var s = string.Empty;
            if (this.BaseRevisionID.IsNullEmpty())
            {
                s = this.FmapID;
            }
            else
            {
                s = this.BaseRevisionID;
            }
            return s;
        }

        /// <summary>
        /// Returns true of this is made available to the user for editing
        /// </summary>
        /// <returns></returns>
        internal bool IsRevisionable()
        {
            return this.BaseRevisionID.NotNullEmpty();
        }

        public override string ToString()
        {
            return string.Format("FILERECORD -> FileName:{0} Rev[{1}] SizeMB:{2} FMAPID:{3} FILESIZE:{4} OWNERID:{5}", this.FileName, this.RevisionNumber, this.FileSize.GetFriendly(), this.FmapID, this.FileSize, this.OwnerID);
        }

        public string FileNameWithRevisionNumber()
        {
            return string.Format("{0} Rev:[{1}]", this.FileName, this.RevisionNumber);
        }
    }

    /// <summary>
    /// (same format as simple io for forms, etc  except not a list), which describes allt he files on ths person's machine
    /// </summary>
    public class FileMap : BaseDataFile, IBaseDataFile
    {
        private static IPALog m_log = null;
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
        /// Replaces the file record entry with a new one that reflects the renamed file and possible new revision
        /// </summary>
        /// <param name="fileMapMgr"></param>
        /// <param name="fileRec"></param>
        /// <param name="newFilename"></param>
        /// <param name="mutexName"></param>
        /// <returns></returns>
        internal FileRecord NewRevisionForRename(FileMapManager fileMapMgr, FileRecord fileRec, string newFilename, string mutexName)
        {
            var newFileRecord = new FileRecord();
            try
            {
                newFileRecord.FmapID = System.Guid.NewGuid().ToString();
                newFileRecord.FileName = newFilename;
                newFileRecord.RevisionComment = "Renamed";
                newFileRecord.RevisionDate = G.TimeFix.UtcNow;
                newFileRecord.RevisionNumber = fileRec.RevisionNumber + 1;
                newFileRecord.BaseRevisionID = fileRec.BaseRevisionID;
                newFileRecord.CloudFileName = fileRec.CloudFileName;
                newFileRecord.TopicID = fileRec.TopicID;
                newFileRecord.Encrypted = fileRec.Encrypted;
                newFileRecord.FileSize = fileRec.FileSize;
                newFileRecord.LocalStoreAsCloudName = fileRec.LocalStoreAsCloudName;
                newFileRecord.LastModTimeUTC = fileRec.LastModTimeUTC;
                newFileRecord.LocalFile_MD5 = fileRec.LocalFile_MD5;
                newFileRecord.Missing = fileRec.Missing;
                newFileRecord.ShowInDocuments = fileRec.ShowInDocuments;
                newFileRecord.Uploaded = fileRec.Uploaded;
                newFileRecord.UploadTimeUtc = fileRec.UploadTimeUtc;
                newFileRecord.UserCircleAttachment = fileRec.UserCircleAttachment;

                this.Files[newFileRecord.FmapID] = newFileRecord;
                // The new entry is already in Files before the save. If the save throws, the entry
                // stays in memory even though null is returned.
                fileMapMgr.SaveToDiskUpdateGlobal(this, mutexName);
            }
            catch (Exception ex)
            {
                newFileRecord = null;
                EH.StdLogException(FileMap.log, ex, ReflectionHelper.PrintNameVal(() => newFilename, false), ReflectionHelper.PrintNameVal(() => mutexName, false));
            }

            return newFileRecord;
        }

        #region map manipulation (non-locking)

        /// <summary>
        /// Can't call this one w/ locked FMAP
        /// </summary>
        /// <param name="fileRec"></param>
        /// <returns></returns>
        public bool DeleteEntry(FileRecord fileRec)
        {
            bool removed = false;

            log.InfoFormat("{0} for {1} PathOnDisk->{2}",
                new System.Diagnostics.StackFrame().GetMethod().Name,
                fileRec.FileName, this.PathOnDisk);

            if (this.Files.ContainsKey(fileRec.FmapID))
            {
                removed = this.Files.Remove(fileRec.FmapID);
            }

            return removed;
        }

        /// <summary>
        /// Returns the FmapID of the matching entry or of the new one. The map is saved only when
        /// content or flags changed.
        /// </summary>
        internal string AddOrUpdate(FileMapManager fileMapMgr, string channelID, string fullPathFmapEntry, string mutexName,
            bool showInDocuments, bool userCircleAttachment, bool revisionable, bool localStoreAsCloudName, bool encrypted)
        {
            var fmapID = string.Empty;
            var fileChanged = false;
            FileRecord fileRec = null;

            var md5 = PAClientShared.HashCrc32.GetAzureMD5(fullPathFmapEntry);

            var fn = Path.GetFileName(fullPathFmapEntry);

            // check for overwrite of existing (by filename) in the INCOMING map
            var alreadyAdded = false;
            // The match is by file name, ignoring case, within the same channel. The existing entry is reused only if it is
            // the latest revision and not deleted, otherwise a fresh entry is created with the
            // same name.
            if (this.TryGetFileMapEntry(fn, channelID, fileMapMgr, out fileRec, mutexName))
            {
                if (fileMapMgr.IsLatestRevision(fileRec) == true)
                {
                    if (fileMapMgr.IsFileDeleted(fileRec) == false)
                    {
                        alreadyAdded = true;
                    }
                }

            }

            if (alreadyAdded == true)
            {
                fmapID = fileRec.FmapID;

                if (md5 != fileRec.LocalFile_MD5
                    || encrypted != fileRec.Encrypted
                    || localStoreAsCloudName != fileRec.LocalStoreAsCloudName
                    || userCircleAttachment != fileRec.UserCircleAttachment
                    || showInDocuments != fileRec.ShowInDocuments
                    )
                {
                    log.InfoFormat("Updating existing FMAP entry.  MD5-was:{0} MD5-now:{1} file:{2}",
                        fileRec.LocalFile_MD5, md5, fullPathFmapEntry);
                    fileChanged = true;
                }
            }
            else
            {
                // create it
                fmapID = System.Guid.NewGuid().ToString();
                fileRec = new FileRecord();

                fileRec.FileName = fn;
                fileRec.TopicID = channelID;
                // A fresh GUID for the cloud name keeps uploads of files that share a local name
                // from colliding.
                fileRec.CloudFileName = System.Guid.NewGuid().ToString();
                fileRec.RevisionComment = string.Empty;

                fileRec.FmapID = fmapID;
                if (revisionable == true)
                {
                    // Revisionable entries start their own chain by pointing BaseRevisionID at
                    // themselves, and IsRevisionable checks for exactly that.
                    fileRec.BaseRevisionID = fileRec.FmapID;
                }
                else
                {
                    fileRec.BaseRevisionID = string.Empty;
                }
                fileRec.RevisionDate = G.TimeFix.UtcNow;

                this.Files.Add(fmapID, fileRec);

                fileChanged = true;
            }

            if (fileChanged == true)
            {
                fileRec.LocalFile_MD5 = md5;
                fileRec.FileSize = Paths.GetFileLength(fullPathFmapEntry);
                fileRec.LastModTimeUTC = System.IO.File.GetLastWriteTimeUtc(fullPathFmapEntry);

                fileRec.ShowInDocuments = showInDocuments;
                fileRec.UserCircleAttachment = userCircleAttachment;
                fileRec.LocalStoreAsCloudName = localStoreAsCloudName;
                // Any change to content or flags forces a re-upload.
                fileRec.Uploaded = false;   // hey, its a new file, so it needs uploading
                fileRec.Encrypted = encrypted;

                this.SaveToDiskUpdateCache(mutexName, fileMapMgr);
            }
            return fmapID;
        }
        #endregion

        #region save to FMAP to disk, with cache aware support

        internal bool SaveToDiskUpdateCache(string mutexName, FileMapManager fileMapMgr)
        {
            // The cached MD5 for this map file is cleared before writing, so a stale hash of the
            // old contents is not reused.
            fileMapMgr.ClearMD5Cache(Path.GetFileName(this.PathOnDisk));
            return SaveToDisk(mutexName);
        }
        #endregion

        /// <summary>
        /// Simple wrapper, no locking, called when you already know the FMAP exists since you called TryGetFileRecord
        /// </summary>
        /// <param name="fmapID"></param>

        internal FileRecord GetEntryById(string fmapID)
        {
            FileRecord fileRec = null;
            if (!this.Files.TryGetValue(fmapID, out fileRec))
            {
                log.WarnFormat("Could not {0} for {1}", new System.Diagnostics.StackFrame().GetMethod().Name, fmapID);
            }
            return fileRec;
        }

        /// <summary>
        /// The caller must already hold mutexName. The no-wait mutex here only checks ownership and
        /// logs a developer mistake when it is missing. Errors are logged and turn into false.
        /// Only the latest, undeleted entry of that name in the channel matches.
        /// </summary>
        public bool TryGetFileMapEntry(string fileName, string channelID, FileMapManager fileMapMgr, out FileRecord fmap, string mutexName)
        {
            bool found = false;
            fmap = null;

            try
            {
                using (var ia_lock = new PaMutex(mutexName, PaConstants.Threading.MUTEX_NO_WAIT, false))
                {
                    if (ia_lock.ThreadAlreadyOwnedMutex() == false)
                    {
                        EH.StdLog("DEV MISTAKE - caller did not lock FMAP before calling this method. Check callstack", log, EH.ErrId.DevMistake,
                            null, true, null, ReflectionHelper.PrintNameVal(() => mutexName, false), new System.Diagnostics.StackFrame().GetMethod().Name);
                    }
                    // The name match uses ToLower, while the Files keys use a culture-aware,
                    // case-insensitive comparer.
                    var qry = (from p in this.Files.Values
                               where p.FileName.ToLower() == fileName.ToLower()
                                     && string.Equals(p.TopicID ?? string.Empty, channelID ?? string.Empty, StringComparison.Ordinal)
                                     && fileMapMgr.IsLatestRevision(p) == true
                                     && fileMapMgr.IsFileDeleted(p) == false
                               select p
                    ).FirstOrDefault();

                    if (qry != null)
                    {
                        fmap = qry;
                        found = true;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => mutexName, false), ReflectionHelper.PrintNameVal(() => fileName, false));
            }

            return found;
        }

        #region standard methods

        public override string ToString()
        {
            return string.Format("{0}", this.PathOnDisk);
        }

        #endregion

        /// <summary>
        /// the container for the available files
        /// </summary>
        public Dictionary<string, FileRecord> Files = new Dictionary<string, FileRecord>(StringComparer.CurrentCultureIgnoreCase);
    }


}
