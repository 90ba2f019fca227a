/*
 * Handles image files: computes thumbnail dimensions, writes thumbnail bytes to a path from the
 * platform handler, and loads default avatar bytes. The two static methods share no state; each
 * instance keeps its own avatar cache, filled on the first successful read.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq.Expressions;


namespace PAClientShared
{
	public class ImageRelated
	{
		static IPALog		m_log               = null;  // For stdLog


		static IPALog log {get{ if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; }}

		/// <summary>
		/// Default avatar bytes, read once on first request
		/// </summary>
		byte[]		m_cachedDefaultAvatarBytes;


		public ImageRelated()
		{
		}


		/// <summary>
		/// Scale the original size so that the longer side fits the thumbnail size
		/// </summary>
		public static bool GetThumbnailSize(int originalWidth, int originalHeight, out int widthThumbnail, out int heightThumbnail)
		{
			bool	ret = false;

			widthThumbnail  = 0;
			heightThumbnail = 0;

			try
			{
				int		thumbnailSize = 200;
				double	scale;

				// The longer side sets the scale. For example, 800x600 gives scale 0.25 and
				// 200x150, while 1000x333 gives 0.2 and a height of 66.6, truncated to 66. Smaller
				// images are scaled up, so 100x50 becomes 200x100.
				if (originalWidth > originalHeight)
				{
					scale = (double)thumbnailSize / (double)originalWidth;
				}
				else
				{
					scale = (double)thumbnailSize / (double)originalHeight;
				}

				widthThumbnail  = (int)(originalWidth * scale);
				heightThumbnail = (int)(originalHeight * scale);

				ret = true;
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => originalWidth), ReflectionHelper.PrintNameVal(() => originalHeight));
			}

			// Logged on both paths, so a failure shows as W:0 H:0 ret:False.
			log.InfoFormat("{0} returning W:{1} H:{2}  ret:{3}", new StackFrame().GetMethod().Name, widthThumbnail, heightThumbnail, ret);

			return ret;
		}


		/// <summary>
		/// Save the thumbnail bytes to disk unless a non-empty file is already there
		/// </summary>
		public static void SaveThumbnailFileToDisk(byte[] imgBytes)
		{
			try
			{
				string	filePath = ClientShared.Instance.PlatformSpecificHandler.GetFilePathForThumbnail(imgBytes, false);

				// A zero-length file counts as missing and is overwritten; a non-empty file is
				// left alone, so the first complete write for a path stays.
				if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0L)
				{
					log.InfoFormat("{0} saving {1} size {2}", EH.MethodName("SaveThumbnailFileToDisk"), filePath, NumberExtension.GetFriendly(imgBytes.Length));

					// File.WriteAllBytes does not create missing folders, so the folder must exist
					// first.
					Paths.EnsureFolderExistsForFile(filePath);

					File.WriteAllBytes(filePath, imgBytes);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
		}


		public byte[] GetDefaultAvatarBytes()
		{
			byte[]	ret = null;

			try
			{
				// When the file is missing the cache stays null, so each later call looks again,
				// warns again and returns null.
				if (m_cachedDefaultAvatarBytes == null)
				{
					string	filePath = WellKnownImages.GetPlatformSpecificFullPathToThumbnailImageMD5ForFileName(WellKnownImages.DEFAULT_USER_ACTIVE);

					if (File.Exists(filePath))
					{
						m_cachedDefaultAvatarBytes = File.ReadAllBytes(filePath);
					}
					else
					{
						log.WarnFormat("{0} could not find {1}", EH.MethodName("GetDefaultAvatarBytes"), filePath);
					}
				}

				ret = m_cachedDefaultAvatarBytes;
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}

			return ret;
		}
	}
}
