/*
 * Holds one private static logger, fetched from Logging on the first read of the log property and
 * reused by every later read.
 */
using MessagesPCL;


namespace PAClientShared
{
    public class SyncStatusUserInterface
    {
        private static IPALog m_log;

        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }

                return m_log;
            }
        }
    }
}
