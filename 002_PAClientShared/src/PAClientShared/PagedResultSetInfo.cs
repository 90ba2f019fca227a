/*
 * Paging state fields that PagedResultSet extends with its message list.
 */
namespace PAClientShared
{
    public class PagedResultSetInfo
    {
        public bool MoreResultsAvailable;
        public int StreamPageIndex;
    }
}
