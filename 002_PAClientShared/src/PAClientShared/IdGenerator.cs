/*
 * Produces random invite codes of a requested length, mapping each cryptographically random
 * nonzero byte onto a fixed 25-character alphabet.
 */
using System.Text;
using System.Security.Cryptography;
using System;
using static PAClientShared.G;


using System.Linq.Expressions;

namespace PAClientShared
{
    public static class IdGenerator
    {
        static IPALog m_log;
        static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger();
                }
                return m_log;
            }
        }
        
        public static string GetInviteId(int maxSize)
        {
            string inviteID = string.Empty;
            try
            {
                // excludes characters that are easily confused with one another
                string chars = "ACDEFGHJKLPQRTUVWXY346789";
                char[] chArray = new char[chars.Length];
                chArray = chars.ToCharArray();

                byte[] bytes = new byte[1];

                using (RNGCryptoServiceProvider crypto = new RNGCryptoServiceProvider())
                {
                    // Fill the array with a random value.
                    crypto.GetNonZeroBytes(bytes);
                    // One random byte is drawn for each output character, and because the bytes
                    // are nonzero each lies in 1 to 255.
                    bytes = new byte[maxSize];
                    crypto.GetNonZeroBytes(bytes);
                }

                StringBuilder idString = new StringBuilder(maxSize);

                // Each byte picks the character at its value modulo 25, so byte 1 gives 'C', byte
                // 25 gives 'A' and byte 26 gives 'C' again, and the code has exactly maxSize
                // characters.
                foreach(byte b in bytes)
                {
                   //* modulo cycles when it hits end of string to start of string
                    idString.Append(chArray[b % (chArray.Length)]);
                }

                inviteID = idString.ToString();
            }
            catch (Exception ex)
            {
                EH.StdLogException( log, ex, new object[] {ReflectionHelper.PrintNameVal(()=>maxSize, false)});
            }
            // A failure such as a negative maxSize is logged and yields the empty string, and
            // maxSize zero also yields an empty code.
            return inviteID;
        }
    }
}
