/*
 * Event argument types that carry data with notifications. Most derive from BaseCircleEventArgs,
 * so a handler can read the AppID of the circle concerned and one added payload, such as a join
 * status, a sync status, a settings path or a file list. MessagesChangedEvtArgs also decides
 * whether a change concerns a given host or topic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagesPCL;

namespace PAClientShared
{
	public class BaseCircleEventArgs : EventArgs
	{
		public string AppID { get; set; }
	}

	public class CircleMemberStatusChangedEventArgs : BaseCircleEventArgs
	{
		public MemberJoinStatus MemberJoinStatus { get; set; }
	}
	public class NewMessageEventArgs:EventArgs
	{
		public MessageWithUserID Message { get; set; }
	}

	public class MessagesChangedEvtArgs : EventArgs
	{
		/// <summary>
		/// Returns true when the host's AppID matches CircleAffectedForMessagesChanged. Only if
		/// that fails does it test topicId against TopicsAffectedForMessagesChanged, so a null host
		/// or an empty topicId just skips its own check. Example: with a null host and "t1" in the
		/// list, topicId "t1" gives true.
		/// </summary>
		public bool MatchesHostTopic(FendaDorHost host, string topicId)
		{
			var res = false;
			if (host != null && host.AppID.EqualsInsensitive(this.CircleAffectedForMessagesChanged))
			{
				res = true;
			}

			if (res==false && topicId.NotNullEmpty() && TopicsAffectedForMessagesChanged.Contains(topicId,true))
			{
				res = true;
			}
			return res;
		}
		public List<string> TopicsAffectedForMessagesChanged { get; set; } = new List<string>();
		public string CircleAffectedForMessagesChanged { get; set; } = string.Empty;
	}


	public class NewMessagesEventArgs:EventArgs
	{
		public List<MessageWithUserID> Msgs { get; set; }
	}

	public class FileUpdatedEventArgs : BaseCircleEventArgs
	{
	}

	public class FileMapUpdatedEventArgs : BaseCircleEventArgs
	{
	}

	public class PeerDetailsUpdatedEventArgs : BaseCircleEventArgs
	{
		public string MasterProfileID { get; set; }
	}

	public class SyncStatusEventArgs : BaseCircleEventArgs
	{
		public FileSyncStatus SyncStatus { get; set; }
	}


	public class SettingsUpdatedEventArgs : BaseCircleEventArgs
	{
		public string SettingsFilePath { get; set; }
	}


	public class FileSyncListEventArgs : BaseCircleEventArgs
	{
		public List<MessagesPCL.FileDetails> FilesToSync { get; set; }
	}


	public class SystemInfoMessageEventArgs : BaseCircleEventArgs
	{
		public string SystemInternalInfoMessageText { get; set; }
	}
}
