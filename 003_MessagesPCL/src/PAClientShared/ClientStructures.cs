using MessagesPCL;
using System;

namespace PAClientShared
{
    // Instances of this class are used to record problems reported by clients
    // so that the service desk representatives can respond.
    // Created 2/4/14
    public class TroubleTicket
    {
        /// <summary>
        /// A client problem report. MessageType here is a plain int, not tied to MessageTypes.
        /// </summary>
        public string CustomerID { get; set; }
        public string CircleID { get; set; }
        public int MessageType { get; set; }
        public string Name { get; set; }
        public string UserID { get; set; }
        public string Email { get; set; }
        public string Message { get; set; }
        public string RecentLogEntries { get; set; }
    }


    #region Out-of-Circle Message Classes
    /// <summary>
    /// Base type for messages exchanged before a device belongs to a circle. MessageType tells the
    /// subclasses apart: 1 is a code request, 2 a plain string, 3 a code delivery.
    /// </summary>
    public class OutOfCircleMessage
    {
        public int MessageType { get; set; }
        public int RecNo { get; set; }      //the sequential account number of this key's usage. starts at zero
        public DateTime MsgTime { get; set; }    //the time the key was originally issued by the server
    }

    public class StringMessage : OutOfCircleMessage
    {
        public StringMessage()
        {
            // Value 2 identifies a plain string message among out-of-circle types.
            MessageType = 2;
        }
        public string Msg { get; set; }
    }

    public class CustomerCodeRequest : OutOfCircleMessage
    {
        public string DeviceID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Organization { get; set; }
        public string Note { get; set; }

        public CustomerCodeRequest()
        {
            // Value 1 identifies a customer code request.
            MessageType = 1;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", MsgTime, Name, Organization);
        }
    }

    public class CustomerCodeDelivery : OutOfCircleMessage
    {
        public string CustomerCode { get; set; }
        public string CustomerToken { get; set; }
        public string Message { get; set; }
        public CustomerCodeDelivery()
        {
            // Value 3 identifies the server's customer code delivery.
            MessageType = 3;
        }
    }


    #endregion
}
