/*
 * Tracks the progress of file downloads by watching their temp files on disk.
 * MonitorFileDownloadProgress starts a background task that polls a temp file every half second.
 * It passes the file's current length and its expected final size to the singleton tracker's
 * dictionary, keyed by file-map ID. GetPercentDoneForFile and GetFriendlyProgressInfo read that
 * dictionary by the sync status's current download ID. All access to the dictionary is under a
 * lock on the dictionary, because the polling tasks and the readers run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using MessagesPCL;
using G = PAClientShared.G;

namespace PAClientShared
{
	public class FileDetailWithStatus
	{
		public FileDetails FileDetails;
		public bool HasBeenSeen;
	}

	public class FileMapManagerBandwidthTracker
	{
		static IPALog m_log = null;
		static IPALog log
		{
			get { return (m_log ?? (m_log = Logging.GetClassLogger("BandwidthTracker"))); }
		}

		static FileMapManagerBandwidthTracker _instance;
		static FileMapManagerBandwidthTracker()
		{
			m_log = null;
			_instance = new FileMapManagerBandwidthTracker();
		}

		public static FileMapManagerBandwidthTracker Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// Keys ignore case, so file-map IDs that differ only in letter case share one entry.
		/// </summary>
		private Dictionary<string, FileDownloadProgress> m_downloadProgress = new Dictionary<string, FileDownloadProgress>(StringComparer.CurrentCultureIgnoreCase);

		FileMapManagerBandwidthTracker()
		{
		}

		public void ReportDownloadProgress(string fmapID, string localFilename, long totalSize, long dlSoFar)
		{
			lock (m_downloadProgress)
			{
				// Replaces the whole entry on each report, so only the latest sample is kept.
				m_downloadProgress[fmapID] = new FileDownloadProgress
				{
					LastUpdateTime       = DateTime.UtcNow,
					LocalFileName        = localFilename,
					DownloadTotalSize              = totalSize,
					DownloadedSoFar = dlSoFar
				};
			}
		}

		internal int GetPercentDoneForFile(FileSyncStatus syncInfo)
		{
			int percentDone = 0;

			lock (m_downloadProgress)
			{
				FileDownloadProgress prog = null;
				// Returns 0 when there is no entry for this ID yet. For example, total 2,000 and
				// so far 500 gives 25.
				if (m_downloadProgress.TryGetValue(syncInfo.CurrentDownloadFmapID, out prog))
				{
					percentDone = NumberExtension.GetPercentDoneInt(prog.DownloadTotalSize, prog.DownloadedSoFar);
				}
			}

			return percentDone;
		}

		internal string GetFriendlyProgressInfo(FileSyncStatus syncInfo)
		{
			string s = string.Empty;

			lock (m_downloadProgress)
			{
				FileDownloadProgress prog = null;
				if (m_downloadProgress.TryGetValue(syncInfo.CurrentDownloadFmapID, out prog))
				{
					// Stays empty until at least one byte has been written. With 500 and 2,000
					// bytes the text is " (0 KB of 2 KB)", because both values stay under 1 MB.
					if (prog.DownloadedSoFar > 0)
					{
						s = string.Format(" ({0} of {1})", NumberExtension.GetFriendly(prog.DownloadedSoFar), NumberExtension.GetFriendly(prog.DownloadTotalSize));
					}
				}
			}

			return s;
		}

		/// <summary>
		/// Launches a task that watches the target file.
		/// Will report progress to FileMapManagerBandwidthTracker which should be consulted by the ClientShared processor.
		/// </summary>
		/// <param name="tmpFile"></param>
		public static void MonitorFileDownloadProgress(string tmpFile, string fmapID, string circleID)
		{
			// An empty ID starts no task.
			if (fmapID.IsNullEmpty())
			{
				return;
			}

			log.InfoFormat("{0} is about to spawn task for {1}", new StackFrame().GetMethod().Name, tmpFile);

			var t = Task.Factory.StartNew(() =>
			{
				try
				{
					// The null-conditional means that a missing host and a missing record both end
					// up as a null fileRec.
					var fileRec = ClientShared.Instance.GetFendadorHostByID(circleID)?.GetGlobalFileRecordFromFMAP(fmapID);
					if (fileRec == null)
					{
						log.WarnFormat("{0} could not get fileRec or host for circleID:{1} fmapid:{2}  hostNull:{3}  fileRecNull:{4}", new StackFrame().GetMethod().Name, circleID, fmapID, circleID == null, fileRec == null);
						return;
					}

					log.InfoFormat("{0} taskspawn for {1} tempfile => {2}", new StackFrame().GetMethod().Name, fileRec.FileNameWithRevisionNumber(), tmpFile);

					long knownExpectedFinalFileLength = fileRec.FileSize;
					var fName = fileRec.FileName;
					// SLEEP sets only the logging rate below. The real poll delay is the fixed 500
					// ms sleep at the end of the loop.
					var SLEEP = 20;
					var didSeeTemp = false;
					var taskStartTime = DateTime.UtcNow;
					int checkStallCounter = 0;
					long lastChecked = 0;

					int i = 0;
					for (;;)
					{
						i++;
						var fi = new FileInfo(tmpFile);
						if (fi.Exists)
						{
							didSeeTemp = true;
							var fileSizeSoFar = fi.Length;

							// 2 × SLEEP = 40 iterations × 500 ms, so progress is logged about
							// every 20 seconds.
							if (i % (2 * SLEEP) == 0)
							{
								int pct = knownExpectedFinalFileLength.GetPercentDoneInt(fileSizeSoFar);
								log.InfoFormat("{0} monitored file length is {1} ({2}) for '{3}' ------ {4}", new StackFrame().GetMethod().Name, fileSizeSoFar.GetFriendly(), fileSizeSoFar, fName, tmpFile);
								log.InfoFormat("{0}  {1}  is {2}% done", new StackFrame().GetMethod().Name, fileRec.FileName, pct);
							}


							// Any change in the file's length resets the stall count. The count
							// only grows across polls in a row where the length stays the same.
							if (lastChecked != fileSizeSoFar)
							{
								checkStallCounter = 0;
							}
							else
							{
								checkStallCounter++;
							}
							lastChecked = fileSizeSoFar;

							// More than 600 unchanged polls at 500 ms each is roughly 300 seconds
							// of no progress before the task gives up.
							if (checkStallCounter > 600)
							{
								log.WarnFormat("{0} waited too darn long for file d/l to make progress. Abandoning: {1} ------ {2}", new StackFrame().GetMethod().Name, fName, tmpFile);
								break;
							}

							Instance.ReportDownloadProgress(fmapID, fName, knownExpectedFinalFileLength, fi.Length);
						}
						else
						{
							// The temp file disappearing after it was seen is taken to mean the
							// download finished.
							if (didSeeTemp)
							{
								log.InfoFormat("{0} our work is done here for '{1}'", new StackFrame().GetMethod().Name, fName);
								break;
							}

							// If the temp file never shows up within 60 seconds, monitoring stops
							// without reporting anything.
							if (DateTime.UtcNow.Subtract(taskStartTime).TotalSeconds > 60.0)
							{
								log.WarnFormat("{0} never did find temp file. Maybe download completed before monitor was able to start. Abandoning: {1}  ---- {2}", new StackFrame().GetMethod().Name, fName, tmpFile);
								break;
							}
						}

						Thread.Sleep(500);
					}
				}
				catch (Exception ex)
				{
					EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => tmpFile));					
				}
			});
		}

		public void Shutdown()
		{

		}
	}

	public class FileDownloadProgress
	{
		public DateTime LastUpdateTime = DateTime.UtcNow;
		public long DownloadedSoFar;
		public long DownloadTotalSize;
		public string LocalFileName = string.Empty;
	}
}
