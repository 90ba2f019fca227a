/*
 * Holds one page of messages on top of the paging state inherited from PagedResultSetInfo.
 */
using MessagesPCL;
using System.Collections.Generic;

namespace PAClientShared
{
    public class PagedResultSet : PagedResultSetInfo
    {
        public List<MessageWithUserID> Messages = new List<MessageWithUserID>();
    }
} // end of namespace PAClientShared
