using System;
using System.Linq;

namespace MessagesPCL
{
    /// <summary>
    /// Instances of InviteEvent are never deleted, except by the server which is allowed to truncate
    /// the oldest entries from time to time. This information is emphemeral and must not be critical.
    /// </summary>
    public class InviteEvent   // Needed for importing into array
    {
        public DateTime EventTime;
        public string Details; // step 0 Device submitted auth code
    }
}
