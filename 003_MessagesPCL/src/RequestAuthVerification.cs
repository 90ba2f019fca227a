/*
 * RequestAuthVerification carries an auth-code verification request and inherits dtoResult's
 * outcome fields; RAVStatus records one verification outcome with its time, verifier and result
 * type.
 */
using System;

namespace MessagesPCL
{
    public class RequestAuthVerification : dtoResult
    {
        public string ID;
        public string InviteID;
        public string AuthCode;
        public string DeviceProfileID;
        public string HistoricalMPFID;
        public string PublicKey;
        public string LockToken;
		public string CircleID;
	    public string CustomerID;

        public static string MessageName = "RequestAuthVerification"; //for use in client msg factory and ServiceCall checks


        public override string ToString()
        {
            // Omits AuthCode, PublicKey and the circle and customer IDs; the LockToken value
            // follows its label with no colon.
            return string.Format("{0} InviteID:{1}  DeviceProfileID:{2} LockToken{3}", ID, InviteID,DeviceProfileID,LockToken);
        }
    }

    public class RAVStatus
    {
        public string ID;
        public DateTime EventTimeUTC;
        public string Verifier;
        public RAVStatusType Result;
        public string Details;
		public string CircleID;
		public string CustomerID;
    }

}
