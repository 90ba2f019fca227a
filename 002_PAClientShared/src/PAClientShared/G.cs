namespace PAClientShared
{
    // creates a time fixer on call to it. This should be the main way we access it so we can put a single getter in here so it's created at need
    public class G
    {
        private static TimeFixer m_TimeFix;
        /// <summary>
        /// Lazily creates one shared TimeFixer on first access; the check is not locked.
        /// </summary>
        public static TimeFixer TimeFix
        {
            get
            {
                if (m_TimeFix == null)
                {
                    m_TimeFix = new TimeFixer();
                }
                return m_TimeFix;
            }
        }

    }
}
