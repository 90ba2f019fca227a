/*
 * Client helpers for chat display and profile data. The two
 * TransformSpecialMessageTypesForTopicChat overloads turn file and issue event messages into
 * readable markup sentences, reading file names from the message's JSON extra data. Other methods
 * send markup messages through the host, map chat host types to message subtypes, check message
 * ownership and edit rights, and load profile avatar bytes with a default avatar as fallback. Most
 * methods catch and log their own exceptions and return a default value instead of throwing.
 */
using MessagesPCL;
using Newtonsoft.Json;
using System;

namespace PAClientShared
{
	public class UserInterfaceShared
	{
		/// <summary>
		/// Logger is created on the first read of log and reused afterwards.
		/// </summary>
		static IPALog m_log;
		static IPALog log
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
		/// Through ref, msg is swapped for a clone when its type is FileAdd, FileDelete,
		/// FileNewRevision, IssueOpened or IssueResolved; any other type leaves it as it was. For
		/// example, FileAdd by user1 for a.txt becomes MarkupText "'user1' added a file: 'a.txt'.".
		/// </summary>
		public static void TransformSpecialMessageTypesForTopicChat(ref MessageWithUserID msg, string userName)
		{
			try
			{
				bool userMsgSpecialType = false;
				string transformedText = string.Empty;

				if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.FileAdd)
				{
					transformedText = $"'{userName}' added a file: '{GetFileNameFromAddtlData(msg)}'.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.FileDelete)
				{
					transformedText = $"'{userName}' deleted a file: '{GetFileNameFromAddtlData(msg)}'.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.FileNewRevision)
				{
					transformedText = $"'{userName}' added a new revision of file: '{GetFileNameFromAddtlData(msg)}'.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.IssueOpened)
				{
					transformedText = $"'{userName}' marked this as an open issue.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.IssueResolved)
				{
					transformedText = $"'{userName}' marked this issue as resolved.";
					userMsgSpecialType = true;
				}

				if (userMsgSpecialType == true)
				{
					// msg is reassigned only after the clone is fully set, so an exception before
					// then leaves the caller's reference unchanged.
					MessageWithUserID retMsg = msg.GetClone();

					retMsg.MarkupText = transformedText;
					// The original event type is kept so later code can still tell which event
					// this was after MsgType becomes MarkupText.
					retMsg.MsgTypePreTransform = (MessagesPCL.MessageTypes)msg.MsgType;
					retMsg.MsgType = (int)MessagesPCL.MessageTypes.MarkupText;
					msg = retMsg;
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
		}

		/// <summary>
		/// Same transform as the MessageWithUserID overload, applied to PaSqlMsgWithUserID
		/// messages.
		/// </summary>
		public static void TransformSpecialMessageTypesForTopicChat(ref PaSqlMsgWithUserID msg, string userName)
		{
			try
			{
				bool userMsgSpecialType = false;
				string transformedText = string.Empty;

				if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.FileAdd)
				{
					transformedText = $"'{userName}' added a file: '{GetFileNameFromAddtlData(msg)}'.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.FileDelete)
				{
					transformedText = $"'{userName}' deleted a file: '{GetFileNameFromAddtlData(msg)}'.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.FileNewRevision)
				{
					transformedText = $"'{userName}' added a new revision of file: '{GetFileNameFromAddtlData(msg)}'.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.IssueOpened)
				{
					transformedText = $"'{userName}' marked this as an open issue.";
					userMsgSpecialType = true;
				}
				else if ((int)msg.MsgType == (int)MessagesPCL.MessageTypes.IssueResolved)
				{
					transformedText = $"'{userName}' marked this issue as resolved.";
					userMsgSpecialType = true;
				}

				if (userMsgSpecialType == true)
				{
					PaSqlMsgWithUserID retMsg = msg.GetClone();

					retMsg.MarkupText = transformedText;
					retMsg.MsgTypePreTransform = (MessagesPCL.MessageTypes)msg.MsgType;
					retMsg.MsgType = (int)MessagesPCL.MessageTypes.MarkupText;
					msg = retMsg;
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}
		}

		/// <summary>
		/// Reads FDFM_FileName from AdditionalDataJson. JSON that deserializes to null, or a parse
		/// error (including null JSON), gives the UNNAMED constant. An object without a file name
		/// gives null.
		/// </summary>
		static string GetFileNameFromAddtlData(MessageWithUserID msg)
		{
			string fileName = PaConstants.Client.UNNAMED;
			try
			{
				FileDetailsForMessage file_info = null;
				file_info = JsonConvert.DeserializeObject<FileDetailsForMessage>(msg.AdditionalDataJson);

				if (file_info != null)
				{
					fileName = file_info.FDFM_FileName;
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}

			return fileName;
		}

		/// <summary>
		/// Same lookup as the MessageWithUserID overload.
		/// </summary>
		static string GetFileNameFromAddtlData(PaSqlMsgWithUserID msg)
		{
			string fileName = PaConstants.Client.UNNAMED;
			try
			{
				FileDetailsForMessage file_info = null;
				file_info = JsonConvert.DeserializeObject<FileDetailsForMessage>(msg.AdditionalDataJson);

				if (file_info != null)
				{
					fileName = file_info.FDFM_FileName;
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}

			return fileName;
		}

		public static MessageWithUserID SendMarkupTextMessage(MessagesPCL.MessageTypes msgType, MessageSubTypes msgSubType, FendaDorHost host, string markup, string channelID, string context, string objectPath, string addtlJsonDetails)
		{
			// Stays null if nothing was sent or an exception was logged; otherwise holds the
			// message the host returns.
			MessageWithUserID msg = null;
			try
			{
				bool send = true;
				// Only markup (chat) messages are dropped when blank; other types are sent even
				// with empty text. A null markup throws here and is logged, returning null.
				if (msgType == MessagesPCL.MessageTypes.MarkupText)
				{
					send = markup.Trim().NotNullEmpty();
				}

				if (send == true)
				{
					msg = host.SaveMessageSendEncrypted(msgType, msgSubType, markup, channelID, context, objectPath, string.Empty, addtlJsonDetails, true);
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}

			return msg;
		}

		public static MessageSubTypes GetMsgSubType(ChatHostType hostType)
		{
			// Hosts other than channel messaging, WorkSpace and Whiteboard get NoSubType.
			MessageSubTypes retType = MessageSubTypes.NoSubType;

			if (hostType == ChatHostType.ChatHostTypeChannelMessaging)
			{
				retType = MessageSubTypes.ChannelMessaging;
			}
			else if (hostType == ChatHostType.WorkSpace)
			{
				retType = MessageSubTypes.PresentationMode;
			}
			else if (hostType == ChatHostType.Whiteboard)
			{
				retType = MessageSubTypes.Whiteboard;
			}

			return retType;
		}

		/// <summary>
		/// A message is in the main stream unless IsDocComment marks it as a document comment. If
		/// that check throws, the result stays true.
		/// </summary>
		public static bool IsCurrentChannelMainChatStreamMsg(MessageWithUserID msg)
		{
			bool retBool = true;
			try
			{
				if (MessageWithUserID.IsDocComment(msg.MsgType, msg.ObjectPath, msg.Context) == true)
				{
					retBool = false;
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => msg));
			}

			return retBool;
		}

		/// <summary>
		/// Looks up the device's master profile in the host's peer cache and decodes its thumbnail.
		/// A null host, an unknown device, an empty image or an exception each give the default
		/// avatar.
		/// </summary>
		public static byte[] GetMPF_ImageBytesForDeviceProfileID(FendaDorHost host, string deviceProfileID)
		{
			byte[] imgBytes = null;

			try
			{
				if (host != null)
				{
					MasterProfileSettings mpf = host.PeerCache.GetMasterProfileForDeviceID(deviceProfileID);
					if (mpf != null)
					{
						imgBytes = GetMasterProfileImageBytesSafe(mpf);
					}
				}

				// This check covers the null-host and missing-profile paths, which never reach
				// GetMasterProfileImageBytesSafe.
				if (imgBytes == null || imgBytes.Length == 0)
				{
					imgBytes = ClientShared.Instance.ImageRelated.GetDefaultAvatarBytes();
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => deviceProfileID));
				imgBytes = ClientShared.Instance.ImageRelated.GetDefaultAvatarBytes();
			}

			return imgBytes;
		}

		/// <summary>
		/// A null profile, an empty thumbnail string, invalid base64 (FormatException is caught) or
		/// an empty decode result each give the default avatar.
		/// </summary>
		public static byte[] GetMasterProfileImageBytesSafe(MasterProfileSettings mpf)
		{
			byte[] imgBytes = null;
			try
			{
				if (mpf != null && mpf.MasterProfileImageThumbnailBase64.NotNullEmpty())
				{
					imgBytes = Convert.FromBase64String(mpf.MasterProfileImageThumbnailBase64);
				}

				if (imgBytes == null || imgBytes.Length == 0)
				{
					imgBytes = ClientShared.Instance.ImageRelated.GetDefaultAvatarBytes();
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
				imgBytes = ClientShared.Instance.ImageRelated.GetDefaultAvatarBytes();
			}

			// This is reached only when the default avatar itself is null or empty. It is logged
			// with the profile ID, and that value is still returned.
			if (imgBytes == null || imgBytes.Length == 0)
			{
				string mpfMasterProfileID = mpf?.MasterProfileID;
				EH.StdLog("Should never return null or empty byte[]", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => mpfMasterProfileID));
			}

			return imgBytes;
		}

		/// <summary>
		/// True when the current user's profile ID matches masterProfileID under EqualsInsensitive.
		/// A null host, no current profile or an exception gives false.
		/// </summary>
		public static bool IsMyMasterProfileId(FendaDorHost host, string masterProfileID)
		{
			bool retBool = false;
			try
			{
				if (host != null)
				{
					MasterProfileSettings mpf = host.PeerCache.GetMasterProfileCurrentUser();
					if (mpf != null && mpf.MasterProfileID.EqualsInsensitive(masterProfileID))
					{
						retBool = true;
					}
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => masterProfileID));
			}

			return retBool;
		}

		/// <summary>
		/// True only for the current user's own message whose pre-transform type is IssueOpened and
		/// whose MessageDateTime is under 60 minutes before UtcNow. For example, 59 minutes ago
		/// gives true and 60 gives false.
		/// </summary>
		public static bool CanEditDeleteMessage(ChatEntryForJS msg, FendaDorHost host)
		{
			bool retBool = false;
			try
			{
				if (UserInterfaceShared.IsMyMasterProfileId(host, msg.MasterProfileID) && msg.MsgTypePreTransform == (int)MessagesPCL.MessageTypes.IssueOpened)
				{
					if (DateTime.UtcNow.Subtract(msg.MessageDateTime).TotalMinutes < 60)
					{
						//Within last 60 minutes
						retBool = true;
					}
				}
			}
			catch (Exception ex)
			{
				EH.StdLogException(log, ex);
			}

			return retBool;
		}
	}
}
