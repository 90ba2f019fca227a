/*
 * Implements IPAWebService by forwarding each call to CircleSupport.Invoke, with the web method
 * named after the interface method. The member names of each anonymous object become the JSON
 * keys, so their spelling and case must match the service's parameter names. Void methods call
 * Invoke<object> and discard the answer. SetURI and SetWsTimeout change the shared client's Url
 * and Timeout, so they affect every later call made through it.
 */
using MessagesPCL;
using AzureCommsDroid.net.azurewebsites.padt3website;

namespace AzureCommsDroid
{
    /// <summary>
    /// IPAWebService over the CircleSupport web service client; the parameter names are the names sent.
    /// </summary>
    public class CircleSupportIProxy : IPAWebService
    {
        /// <summary>
        /// Shared by all methods; it holds the address and the time limit they use.
        /// </summary>
        private CircleSupport m_cs;

        public CircleSupportIProxy(CircleSupport cs)
        {
            m_cs = cs;
        }

        /// <summary>
        /// An empty anonymous object serializes to {}, so this call sends no parameters.
        /// </summary>
        public string HelloWorld() { return m_cs.Invoke<string>("HelloWorld", new { }); }

        public string CreateCircleWithID(string ownerUserID, string circleID, string ownerPublicKey, string circlePublicKey, string customerID, string customerAuthToken)
        { return m_cs.Invoke<string>("CreateCircleWithID", new { ownerUserID, circleID, ownerPublicKey, circlePublicKey, customerID, customerAuthToken }); }

        public string CreateCircle(string ownerUserID, string ownerPublicKey, string circlePublicKey, string customerID, string customerAuthToken)
        { return m_cs.Invoke<string>("CreateCircle", new { ownerUserID, ownerPublicKey, circlePublicKey, customerID, customerAuthToken }); }

        /// <summary>
        /// The "d" value of the answer is read as a JSON boolean.
        /// </summary>
        public bool CircleExists(string circleID, string customerID) { return m_cs.Invoke<bool>("CircleExists", new { circleID, customerID }); }

        public string JoinCircleByName(string circleContainerName, string userID, bool bReadAccess, bool bWriteAccess)
        { return m_cs.Invoke<string>("JoinCircleByName", new { circleContainerName, userID, bReadAccess, bWriteAccess }); }

        /// <summary>
        /// Answers the JSON text that CircleCreate.JoinCircle deserializes into a CircleSAS.
        /// </summary>
        public string JoinCircle(string circleID, string userID, bool bReadAccess, bool bWriteAccess, string customerID)
        { return m_cs.Invoke<string>("JoinCircle", new { circleID, userID, bReadAccess, bWriteAccess, customerID }); }

        public string GetPublicKey(string id) { return m_cs.Invoke<string>("GetPublicKey", new { id }); }

        public string GetInviteDetails(string inviteID) { return m_cs.Invoke<string>("GetInviteDetails", new { inviteID }); }

        public string GetCirclePublicKey(string inviteID) { return m_cs.Invoke<string>("GetCirclePublicKey", new { inviteID }); }

        public string RequestVerification(string inviteID, string authCode, string profileID, string inviteePublicKey)
        { return m_cs.Invoke<string>("RequestVerification", new { inviteID, authCode, profileID, inviteePublicKey }); }

        public string RequestVerification2(string inviteID, string authCode, string profileID, string inviteePublicKey)
        { return m_cs.Invoke<string>("RequestVerification2", new { inviteID, authCode, profileID, inviteePublicKey }); }

        public string PullAuthVerificationRequest(string authQueueName) { return m_cs.Invoke<string>("PullAuthVerificationRequest", new { authQueueName }); }

        public string GetCircleKey(string inviteID) { return m_cs.Invoke<string>("GetCircleKey", new { inviteID }); }

        public string GetRAVStatus(string inviteID) { return m_cs.Invoke<string>("GetRAVStatus", new { inviteID }); }

        /// <summary>
        /// Invoke&lt;object&gt; still throws on an HTTP error or a timeout, so the void calls
        /// report failures as exceptions.
        /// </summary>
        public void DeleteCircleKey(string inviteID) { m_cs.Invoke<object>("DeleteCircleKey", new { inviteID }); }

        /// <summary>
        /// Invoke appends "/" and the method name to this value, so uri is the address of the
        /// service itself, with no method name on the end.
        /// </summary>
        public void SetURI(string uri) { m_cs.Url = uri; }

        /// <summary>
        /// The value is in milliseconds, whatever the parameter name says.
        /// </summary>
        public void SetWsTimeout(int timeOutSeconds) { m_cs.Timeout = timeOutSeconds; }

        public void DeleteInvite(string inviteID) { m_cs.Invoke<object>("DeleteInvite", new { inviteID }); }

        public void AbandonVerification(string inviteID, string lockToken) { m_cs.Invoke<object>("AbandonVerification", new { inviteID, lockToken }); }

        /// <summary>
        /// The key circleid is lower case here while OnlineStatus sends circleId; each key is sent
        /// exactly as it is spelled.
        /// </summary>
        public string DoWebStuff(string circleid, string data) { return m_cs.Invoke<string>("DoWebStuff", new { circleid, data }); }

        public string StorePublicKey(string deviceID, string publicKey) { return m_cs.Invoke<string>("StorePublicKey", new { deviceID, publicKey }); }

        public string GetEncryptedMessages(string deviceID, int sinceMsg) { return m_cs.Invoke<string>("GetEncryptedMessages", new { deviceID, sinceMsg }); }

        public string SendEncryptedMessage(string deviceID, string msgToSend) { return m_cs.Invoke<string>("SendEncryptedMessage", new { deviceID, msgToSend }); }

        /// <summary>
        /// The "d" value must be a JSON array; a JSON null gives a null array.
        /// </summary>
        public PeerStatusInfo[] OnlineStatus(string circleId, string customerId) { return m_cs.Invoke<PeerStatusInfo[]>("OnlineStatus", new { circleId, customerId }); }
    }
}
