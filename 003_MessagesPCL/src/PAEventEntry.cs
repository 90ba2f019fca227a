using System;
using System.Linq;

namespace MessagesPCL
{
	/// <summary>
	/// Log entry format for error logging support and client usage review.
	/// These are mapped to log entries from Windows and other client devices.
	/// </summary>
	public class PAEventEntry
	{
	    public string Source = string.Empty;        // M, S, W, w - mobile, service, wpfClient, winservice;
	    public DateTime EventTime = DateTime.MinValue;  // UTCtime of this entry was made;
	    /// <summary>
	    /// Client event numbers lie in -2^10..2^10, that is -1024..1024. Negative numbers are
	    /// internal to the Python side.
	    /// </summary>
	    public Int32 EventNo = -1;        //      Always0Until  int type of client log entry -2^10..2^10. negative numbers are internal to python, leaving space for additional
	    public Int32 Level = -1;           // Table 1  1-->5     EventLevel;
	    public string Details = string.Empty;// text info; // e.g., "content markup", "StackTrace", etc.
	    public string Data1 = string.Empty;
	    public string Data2 = string.Empty;
	    public string Data3 = string.Empty;
	    public string Data4 = string.Empty;
	    public string Data5 = string.Empty;
	    public string Data6 = string.Empty;
	    public string Data7 = string.Empty;
	    public string Data8 = string.Empty;
	    public string Data9 = string.Empty;
	}
}
