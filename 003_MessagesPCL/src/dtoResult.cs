/*
 * dtoNavigation holds routing fields for an operation: app, topic, object path and context.
 * dtoResult carries an operation's outcome back to its caller, with a success flag and message
 * text, generic object and string slots, and UI dialog hints. Failed and Succeeded set the flag
 * and the text together.
 */
using System;

namespace MessagesPCL
{
	/// <summary>
	/// dtoNavigation is used with routing dtoOperations.  It is not persistent for log
	/// </summary>
	public class dtoNavigation
	{
		public string AppID { get; set; }
		public string TopicID { get; set; }
		public string ObjectPath { get; set; }
		public string Context { get; set; }           // -- python hint flag for how to run  

		public dtoNavigation()
		{ }
	}

	public class dtoResult
	{
	    /// <summary>
	    /// Defaults to false, so a result counts as failed until Succeeded is called.
	    /// </summary>
	    public bool Result;
	    public string MessageText = string.Empty;
	    public object ObjectData1;
	    public object ObjectData2;
	    public string StringData1 = string.Empty;
	    public string StringData2 = string.Empty;
	    public string StringData3 = String.Empty;
	    public string StringData4 = String.Empty;
	    public string DialogTitle = string.Empty;
	    public string DialogToClose = string.Empty;
	    public bool UnBlockUI = false;
	    public string DialogCloseJQModal = string.Empty;
	    public bool AlwaysShowMessage = false;
	    public string ShowNoMoreIdentifier = string.Empty;
        public string ExecuteFunction = string.Empty; //on screen, by administrative command
        public Exception ThrownException;

	    public dtoResult()
	    {
	    }

	    /// <summary>
	    /// Sets only the three dialog fields; Result stays false.
	    /// </summary>
	    public dtoResult(string dialogTitle, string dialogToClose, bool alwaysShowMessage)
	    {
	        DialogTitle = dialogTitle;
	        DialogToClose = dialogToClose;
	        AlwaysShowMessage = alwaysShowMessage;
	    }

	    public void Failed(string msgText)
	    {
			Result = false;
			this.MessageText = msgText;
	    }

		public void Succeeded(string msgText)
	    {
			Result = true;
			this.MessageText = msgText;
	    }


		public override String ToString()
		{
            // Prints only MessageText, Result and the first two string slots.
            return String.Format("MessageText:{0} Result:{1} StringData1:{2}  StringData2:{3}", MessageText, Result, StringData1, StringData2);
		}
	}
}
