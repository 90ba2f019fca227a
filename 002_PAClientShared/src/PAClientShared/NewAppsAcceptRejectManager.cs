using System;
using MessagesPCL;
using Newtonsoft.Json;
using G = PAClientShared.G;

namespace PAClientShared
{
	/// <summary>
	/// Event-argument classes that carry the data for client events: a found app host, startup
	/// status, an out-of-circle message and a release-channel change.
	/// </summary>
	public class NewFendaDorFoundEventArgs : EventArgs
	{
		public string AppID { get; set; }
		public IFendaDorHost Host { get; set; }
		public bool WasRejoin { get; set; }
	}

	public class StartupEventArgs : EventArgs
	{
		public StartupEvents Status { get; set; }
		public string Details { get; set; }
	}

	public class NewNoneCircleMessage : EventArgs
	{
		public OutOfCircleMessage OOCMessage { get; set; }
	}

	public class ReleaseChannelChangedEventArgs : EventArgs
	{
		public string ReleaseChannel { get; set;}
	}
}
