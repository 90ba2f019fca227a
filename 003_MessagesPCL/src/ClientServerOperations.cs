/*
 * Defines the request objects a client sends for service calls. Most dto classes here derive from
 * BaseOperation, and each one's parameterless constructor passes a single ServiceCallID, so a new
 * instance already names its call while the public fields carry that call's arguments.
 * dtoMpnWorkItem is the exception: it is a plain item held in dtoMpnWorkItems' list. Alongside sit
 * client-side records for circle configuration and peer status, the device platform enum, and
 * ApplicationState, whose StringValue attributes supply display strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MessagesPCL
{
    public enum ApplicationState
    {
        /// <summary>
        /// Read by StringEnum.GetStringValue; Sleeping takes the value 1 implicitly.
        /// </summary>
        [StringValue("Awake")]
        Awake = 0,
        [StringValue("Sleeping")]
        Sleeping
    };
    #region CreateCirle-AddMember-Message

    //not serialized
    public class PeerStatusInfo
    {
        public DateTime LastAccess;
        public string PeerID; //this is deviceID
        public Int64 MessageCount;
    }

    //not serialized
    public class ClientCircleConfig
    {
        /// <summary>
        /// Ids start as empty strings and dates as DateTime.MinValue, so a new config holds no
        /// nulls in these fields.
        /// </summary>
        public String CircleID = string.Empty;
        public String CustomerID = string.Empty;
        public String MasterID = string.Empty;
        public DateTime DateLastAccessed = DateTime.MinValue;
        public DateTime DateCircleCreatedJoinedUTC = DateTime.MinValue;

        public bool DeviceInRejoinMode = false;   //this device is still trying to sync to a circle that has been deleted.
        public bool HasCompletedInitialSync2 = false;   //whether we've completed sync once.
        public bool HasCompletedPvmSyncEver = false;
        public bool CircleDisabled = false;
        public bool RebuildPaIndex = false;
    }

    /// <summary>
    /// Device platform for creating a Mpn Device record
    /// NB! only not -- it is supposed to match DeviceInstallationPlatform from Microsoft.Azure.NotificationHubs .net
    /// </summary>
    public enum DevicePlatform
    {
        /// <summary>
        /// Numbers are explicit and begin at 1, so default(DevicePlatform) is 0 and matches no
        /// named member.
        /// </summary>
        PLATFORM_IOS = 1,
        PLATFORM_WINDOWS = 2,
        PLATFORM_UNSPECIFIED = 3,
        PLATFORM_NOCHANGE = 4,
        PLATFORM_ANDROID = 5,
        PLATFORM_MAC = 6,
        PLATFORM_PA7WIN = 7
    }

    #endregion


    //Used by pac.cs (on client, not service) to pass to AbandonVerification.
	#region AbandonVerification
	public class dtoAbandonVerification : BaseOperation
	{
		public string inviteID;
		public string lockToken;

		/// <summary>
		/// Fixes OperationID to AbandonVerification; inviteID and lockToken are left for the caller
		/// to fill.
		/// </summary>
		public dtoAbandonVerification() : base(ServiceCallID.AbandonVerification) { }

	}
	#endregion

    #region CompleteVerifyAuthCode
    /// <summary>
    /// Parameters for the completeVerifyAuthCode call. 
    /// </summary>
    public class dtoCompleteVerifyAuthCode : BaseOperation
    {
        public string ravID;
        public string profileID;
        public string inviteID;
        public string lockToken;
        /// <summary>
        /// Defaults to false until the sender sets it.
        /// </summary>
        public bool successful = false;
        public string circleAES;
        public string circlePrivateKey;
        public string HistoricalMPFID;

        public dtoCompleteVerifyAuthCode() : base(ServiceCallID.CompleteVerifyAuthCode) { }
    }

    #endregion

    #region GetCircleKeys
    /// <summary>
    /// Parameters for the getCircleKeys call. 
    /// </summary>
    public class dtoGetCircleKeys : BaseOperation
    {
        public string inviteID;

        public dtoGetCircleKeys() : base(ServiceCallID.GetCircleKeys) { }
    }

    #endregion

    #region GetInviteDetails
    /// <summary>
    /// Parameters for the getInviteDetails call. 
    /// </summary>
    public class dtoGetInviteDetails : BaseOperation
    {
        public string inviteID;

        public dtoGetInviteDetails() : base(ServiceCallID.GetInviteDetails) { }

    }

    #endregion

    #region JoinCircleByName
    /// <summary>
    /// Parameters for the JoinCircleByName call. 
    /// </summary>
    public class dtoJoinCircleByName : BaseOperation
    {
        public string circleContainerName;
        public string userID;
        /// <summary>
        /// Read and write access are separate flags, both false unless set.
        /// </summary>
        public bool bReadAccess;
        public bool bWriteAccess;

        public dtoJoinCircleByName() : base(ServiceCallID.JoinCircleByName) { }

    }

	#endregion

	#region JoinCircle

	public class dtoJoinCircle : BaseOperation
	{
		/// <summary>
		/// Unlike dtoJoinCircleByName, names the circle by circleID plus customerID rather than by
		/// a container name.
		/// </summary>
		public string circleID;
		public string userID;
		public bool bReadAccess;
		public bool bWriteAccess;
	    public string customerID;

		public dtoJoinCircle() : base(ServiceCallID.JoinCircle) { }

	    public override string ToString()
	    {
	        // Lists every field, so the log line shows both access flags as True or False.
	        return string.Format(
	            "circleID:{0} userID:{1} bReadAccess:{2} bWriteAccess:{3} customerID:{4}", 
                circleID,userID,bReadAccess,bWriteAccess,customerID);
	    }
	}
	#endregion

	#region CreateCircleWithName
	/// <summary>
	/// Same fields as dtoCreateCircle plus an explicit circleID, and it sends CreateCircleWithID
	/// instead of CreateCircle.
	/// </summary>
	public class dtoCreateCircleWithID : BaseOperation
    {
        public string ownerUserID;
        public string circleID;
        public string ownerPublicKey;
        public string circlePublicKey;
		public string customerID;		
		public string customerAuthToken;

        public dtoCreateCircleWithID() : base(ServiceCallID.CreateCircleWithID) { }
    }
    #endregion

	#region CheckCustomerAuthToken
   	public class dtoCheckCustomerAuthToken : BaseOperation
    {
     		public string customerID;		
		public string customerAuthToken;

        public dtoCheckCustomerAuthToken() : base(ServiceCallID.CheckCustomerAuthToken) { }
    }
    #endregion

	#region GetExpiration
   	public class dtoGetExpiration : BaseOperation
    {
		    /// <summary>
		    /// Carries no arguments of its own; its OperationID is GetInviteExpires, whose name
		    /// differs from the class name.
		    /// </summary>
		    public dtoGetExpiration() : base(ServiceCallID.GetInviteExpires) { }
    }
    #endregion

	#region CircleExists
   	public class dtoCircleExists : BaseOperation
    {
     		public string customerID;
		public string circleID;

        public dtoCircleExists() : base(ServiceCallID.CircleExists) { }
    }
    #endregion
    #region CreateCircle
	/// <summary>
	/// Like dtoCreateCircleWithID but without a circleID field.
	/// </summary>
	public class dtoCreateCircle : BaseOperation
    {
        public string ownerUserID;
        public string ownerPublicKey;
        public string circlePublicKey;
		public string customerID;		
		public string customerAuthToken;

        public dtoCreateCircle() : base(ServiceCallID.CreateCircle) { }
    }
    #endregion

    #region MpnDeviceRegister
    /// <summary>
    /// Used to register a new mpn device or re-register an existing one.
    /// Very minimal info: deviceid and platform (ios, win mpn, android gcm, etc)
    /// </summary>
    public class dtoMpnDeviceRegister : BaseOperation
    {
        public string DeviceID = string.Empty;
        /// <summary>
        /// Starts at PLATFORM_UNSPECIFIED instead of that unnamed 0.
        /// </summary>
        public DevicePlatform DevicePlatform = DevicePlatform.PLATFORM_UNSPECIFIED;

        public dtoMpnDeviceRegister() : base(ServiceCallID.MpnRegisterDevice) { }

        public override string ToString()
        {
            // GetType().Name is the runtime type, so a subclass logs under its own name.
            return String.Format("{0} OpID:{1} DeviceID:{2} DevicePlatform:{3}", 
                this.GetType().Name, OperationID, this.DeviceID, this.DevicePlatform);
        }
    }
    #endregion

	#region MpnDeviceWorkItems, WorkItem which contains a list o tem
	public class dtoMpnWorkItems:BaseOperation
	{
        public dtoMpnWorkItems() : base(ServiceCallID.ProcessMpnWorkItems) { }
        /// <summary>
        /// Null until assigned; the ?. in ToString then prints an empty count instead of throwing.
        /// </summary>
        public List<dtoMpnWorkItem> WorkItemList;

        public override string ToString()
        {
            return String.Format("dtoMpnWorkItem OpID:{0} WorkItemList count:{1}", OperationID, this.WorkItemList?.Count);
        }
    }

    /// <summary>
    /// Not a BaseOperation, so it has no OperationID and is carried as an element of WorkItemList.
    /// </summary>
    public class dtoMpnWorkItem //NOT a dtoOperation
    {
        public string AppID = String.Empty;
        /// <summary>
        /// Starts as an empty list, not null, so a new item can be added to and joined at once.
        /// </summary>
        public List<string> DeviceIDs = new List<string>();
        public string SourceMsgID = String.Empty;

        public override string ToString()
        {
            string ret = String.Empty;
            // If DeviceIDs has been set to null, String.Join throws and the catch returns an error
            // text instead of propagating.
            try
            {
                ret = String.Format("appid:{0} srcMsgID:{1}  Devices:{2}",
                    this.AppID, String.Join(",", SourceMsgID), String.Join(",", this.DeviceIDs));
            }
            catch (Exception e)
            {
                ret = "Failed ToString dtoMpnWorkItem: " + e.Message;
            }
            return ret;
        }
    }
	#endregion

	#region dtoMpnClearUnseenNotifCount

	/// <summary>
	/// Clear the counter of unseen notifications for the MPN listed
	/// </summary>
	public class dtoMpnClearUnseenNotifCount : BaseOperation
	{
        public List<string> DeviceIDs = new List<string>();

		public dtoMpnClearUnseenNotifCount() : base(ServiceCallID.MpnClearUnseenNotifCount) { }
		public override string ToString()
		{
			// Joins device IDs with commas, so ["a","b"] prints as a,b.
			return String.Format("{0} OpID:{1} DeviceIDs:{2}", this.GetType().Name, OperationID, String.Join(",", this.DeviceIDs));
		}
	}

	#endregion

	#region dtoCustomerCommunication

	public class dtoCustomerCommunication:BaseOperation
    {
        /// <summary>
        /// Values are explicit, starting at 1.
        /// </summary>
        public enum CustomerCommunicationTypes
        {
            CCT_Feedback = 1,
            CCT_Experience = 2
        }
        /// <summary>
        /// String constants defined beside CommSubType, which is otherwise a free-form string.
        /// </summary>
        public const string FEEDBACK_REPORT_PROBLEM = "ReportAProblem";
        public const string FEEDBACK_GENERAL = "General";
        public dtoCustomerCommunication() : base(ServiceCallID.CustomerCommunication){}
        public CustomerCommunicationTypes CommMessageType { get; set; }

        public string CommSubType { get; set; }

        public string CustomerID { get; set; }
        public string CircleID { get; set; }
        public string ClientUsername { get; set; }
        public string ClientUserID { get; set; }
        public string ClientEmail { get; set; }
        public string CustomerMessage { get; set; }
        public string RecentLogEntries { get; set; }

        public override string ToString()
        {
            string ret = string.Empty;
            try
            {
                // Leaves out CommMessageType, CommSubType and RecentLogEntries; any formatting
                // failure becomes an error string rather than an exception.
                ret=string.Format("custID:{0} CircleID:{1} Username:{2} UserID:{3} Email:{4} CustomerMessage:{5}", this.CustomerID, this.CircleID,
                    this.ClientUsername, this.ClientUserID, this.ClientEmail, this.CustomerMessage);
            }
            catch (Exception e)
            {
                ret = string.Format("Error ToString {0} ", e.Message);
            }
            return ret;
        }
	}

	#endregion
}
