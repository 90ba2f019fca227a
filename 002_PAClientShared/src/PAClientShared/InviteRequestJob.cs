/*
 * Plain record of when an invite request was sent and which invite and verification IDs it
 * concerns; TimeSentUTC stays DateTime.MinValue until assigned.
 */
using System;

namespace PAClientShared
{
    public class InviteRequestJob
    {
        public DateTime     TimeSentUTC = DateTime.MinValue;
        public string       InviteID = string.Empty;
        public string       RequestAuthVerificationID = string.Empty;

        public override string ToString()
        {
            return string.Format("TimeSentUTC {0} InviteID {1} RequestAuthVerificationID {2} ", TimeSentUTC.ToString(), InviteID, RequestAuthVerificationID);
        }
    }
}
