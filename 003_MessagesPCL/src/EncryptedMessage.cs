using System;

namespace MessagesPCL
{
    /// <summary>
    /// MsgID, MsgDate and RecipientID are marked deprecated; MsgBody carries the base64 payload.
    /// </summary>
    public class EncryptedMessage
    {
        public int MsgID { get; set; }  //id of message instance, for deduping and tracking purposes, way deprecated
        public DateTime MsgDate { get; set; }  //original message origination time, way deprecated
        public string RecipientID { get; set; }  //deviceID of recipient (or whatever type container "UserID")...way deprecated
        public string MsgBody { get; set; }   //for PA, base-64 encrypted data
        public override string ToString()
        {
            return String.Format("MsgID {0} MsgDate: {1} RecipientID: {2}  MsgBody:{3} ", MsgID, MsgDate, RecipientID, MsgBody);
        }
    }
}
