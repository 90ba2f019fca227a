namespace MessagesPCL
{
    /// <summary>
    /// These numbers name service calls, so an existing member must keep its value; a new call
    /// should take 16 or above.
    /// </summary>
    public enum ServiceCallID
    {
        CompleteVerifyAuthCode = 1,
        GetCircleKeys = 2,
        AbandonVerification = 3,
        GetInviteDetails = 4,
        JoinCircleByName = 5,
        JoinCircle = 6,
        CreateCircleWithID = 7,
        CreateCircle = 8,
        CustomerCommunication = 9,
        ProcessMpnWorkItems = 10,
        MpnRegisterDevice = 11,
        GetInviteExpires = 12,
        MpnClearUnseenNotifCount = 13,
        CircleExists = 14,
        CheckCustomerAuthToken = 15
    }

    // Return from the RequestVerification endpoint.
    public enum RAVStatusType
    {
        FAILED = 0,
        SUCCESS = 1,
        PENDING = 2
    }

    /// <summary>
    /// Circle keys reach an invitee in steps: GetInviteDetails, then RequestVerification, then poll
    /// GetRAVStatus until SUCCESS, then GetCircleKey, then DeleteCircleKey.
    /// </summary>
    public interface IPAWebService
    {
        /// <summary>
        /// Used only to verify the web service is running and accepting connections. 
        /// </summary>
        /// <returns>string saying hello world...</returns>
        string HelloWorld();

        /// <summary>
        /// Create a new circle with a user provided name. 
        /// </summary>
        /// <param name="ownerUserID">UserID of the owner</param>
        /// <param name="ownerPublicKey">Owners profile public key</param>
        /// <param name="circlePublicKey">Circle public key</param>
        /// <param name="circleID">Client provided, 12 char circle id</param>
        /// <param name="customerID">Customer id of customer app</param>
        /// <param name="customerAuthToken">Authentication token issued by records management system</param>
        /// <returns>circlecontainername</returns>
        string CreateCircleWithID(
            string ownerUserID, string circleID, string ownerPublicKey,
            string circlePublicKey, string customerID, string customerAuthToken);

        /// <summary>
        /// Create a new circle that will have a server issued name. 
        /// </summary>
        /// <param name="ownerUserID"></param>
        /// <param name="ownerPublicKey"></param>
        /// <param name="circlePublicKey"></param>
        /// <param name="customerID"></param>
        /// <param name="customerAuthToken"></param>
        /// <returns></returns>
        string CreateCircle(
            string ownerUserID, string ownerPublicKey,
            string circlePublicKey, string customerID, string customerAuthToken);

        /// <summary>
        /// Confirm whether the given circle exists under a customer or not. 
        /// </summary>
        /// <param name="circleID">Id of the circle</param>
        /// <param name="customerID">Customer id of the caller</param>
        /// <returns>true/false value indicating whether circle exists</returns>
        bool CircleExists(string circleID, string customerID);

        /// <summary>
        /// Adds a given user to the given circle and schedules a queue to contain the 
        /// verification requests necessary to prove the user actually has the circle keys.
        /// </summary>
        /// <param name="userID">User to add to circle</param>
        /// <param name="circleContainerName">Container name of the circle</param>
        /// <returns>Queue name containing verification requests</returns>
        string JoinCircleByName(string circleContainerName, string userID, bool bReadAccess, bool bWriteAccess);

        /// <summary>
        /// Just add a user to a given circle, this is identical to the previous function except that the circle ID
        /// is extracted from the circle container during the join.
        /// </summary>
        /// <param name="userID">User to add to circle</param>
        /// <param name="circleID">ID of circle to look for</param>
        /// <param name="customerID">Validates that this customer controls this circle</param>
        /// <returns>Queue name containing verification requests</returns>
        string JoinCircle(string circleID, string userID, bool bReadAccess, bool bWriteAccess, string customerID);

        /// <summary>
        /// Get the public key of a particular userid
        /// </summary>
        /// <param name="id">userid of user</param>
        /// <returns>public key</returns>
        string GetPublicKey(string id);

        /// <summary>
        /// Get the invite details of an outstanding invite. 
        /// </summary>
        /// <param name="inviteID">invite id</param>
        /// <returns>invite details</returns>
        string GetInviteDetails(string inviteID);

        /// <summary>
        /// Get the public key of an invite public/private key pair. 
        /// </summary>
        /// <param name="inviteID">Invite ID</param>
        /// <returns>Invite public key</returns>
        string GetCirclePublicKey(string inviteID);

        /// <summary>
        /// Requests that an inviter go through the steps to release the key set associated with the invite.
        /// </summary>
        /// <param name="inviteID">inviteID</param>
        /// <param name="authCode">authentication code</param>
        /// <param name="profileID">the invitees profile id</param>
        /// <param name="inviteePublicKey">the public key of the invitee</param>
        /// <returns></returns>
        string RequestVerification(string inviteID, string authCode, string profileID, string inviteePublicKey);

        /// <summary>
        /// Takes the same arguments as RequestVerification.
        /// </summary>
        string RequestVerification2(string inviteID, string authCode, string profileID, string inviteePublicKey);

        /// <summary>
        /// Retrieve request from the inviters queue
        /// </summary>
        /// <param name="authQueueName">name of the queue to pull from</param>
        /// <returns>packed encrypted key</returns>
        string PullAuthVerificationRequest(string authQueueName);

        /// <summary>
        /// Retrieve encrypted key of an invite, typically performed after requesting verification 
        /// and getting back a call from the inviter.
        /// </summary>
        /// <param name="inviteID">inviteID</param>
        /// <returns>PackedEncryptedKey</returns>
        string GetCircleKey(string inviteID);

        /// <summary>
        /// Used to prompt the user to wait until their request has been granted before performing the GetCircleKey step.
        /// It returns an RAVStatus object serialized as a string
        /// </summary>
        /// <param name="inviteID">inviteID</param>
        /// <returns>RAVStatus item</returns>
        string GetRAVStatus(string inviteID);

        /// <summary>
        /// Called by the invitee after they have requested disposition on this invite. 
        /// </summary>
        /// <param name="inviteID"></param>
        void DeleteCircleKey(string inviteID);

        /// <summary>
        /// Changes the base URI of the web service connection
        /// </summary>
        /// <param name="uri">URI to connect to.</param>
        void SetURI(string uri);

        /// <summary>
        /// Change the webservice timeout. 
        /// </summary>
        /// <param name="timeOutSeconds"></param>
        void SetWsTimeout(int timeOutSeconds);

		/// <summary>
		/// Takes the same invite id as GetInviteDetails and GetCircleKey.
		/// </summary>
		void DeleteInvite(string inviteID);
		
        /// <summary>
        /// Takes the invite id together with a lock token.
        /// </summary>
        void AbandonVerification(string inviteID, string lockToken);

        string DoWebStuff(string circleid, string data);

        /// <summary>
        /// The methods keyed by deviceID take a device id rather than a user id.
        /// </summary>
        string StorePublicKey(string deviceID, string publicKey);

        /// <summary>
        /// sinceMsg is a message position for the device, so only messages after it are wanted.
        /// </summary>
        string GetEncryptedMessages(string deviceID, int sinceMsg);

        string SendEncryptedMessage(string deviceID, string msgToSend);

        /// <summary>
        /// Takes the same customer id as CircleExists and JoinCircle, so the lookup is scoped to
        /// one customer.
        /// </summary>
        PeerStatusInfo[] OnlineStatus(string circleId, string customerId);
    }
}
