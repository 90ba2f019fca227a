using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Dynamic;
using System.Security.Cryptography;
using System.Net;

namespace PAClientShared
{
    /// <summary>
    /// Static class StringExtension - special string class functions
    /// </summary>
    public static class StringExtension
    {
        private static IPALog m_log = null;
        private static IPALog log
        {   // ntlog instance to use in this class, created at first access using Logging.GetLogger interface
            get
            {
                if(m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }
                return m_log;
            }
        }
        /// <summary>
        /// Left - get the leftmost number_of_characters from a string
        /// </summary>
        /// <param name="str"></param>
        /// <param name="number_of_characters"></param>
        /// <returns></returns>
        public static string Left(this string str, int number_of_characters)
        {
            // A count at or above the length returns the whole string.
            if (str.Length <= number_of_characters)
                return str;

            return str.Substring(0, number_of_characters);
        }

        public static bool Contains(this string str, string lookFor)
        {
            // Defaults to case-insensitive ordinal comparison. An empty lookFor always gives true.
            return str.Contains(lookFor, false);
        }

        public static bool Contains(this string str, string lookFor, bool bCaseSensitive)
        {
            return (str.IndexOf( lookFor, bCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase ) >= 0) ;
        }

        public static string ToCSV(this List<int> list)
        {
            return list.Select(s => s.ToString()).ToList().ToCSV();
        }

        public static string ToCSV(this List<string> list)
        {
            string csvString = string.Empty;

            if (list != null) 
                csvString = (string.Join(",", list)) ;

            return csvString;
        }

        /// <summary>
        /// PrettifyJson - returns the json string indented (pretty printed)
        ///     This returns (on failure) the original string!
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string PrettifyJson(this string str)
        {
            string strPretty = str; // default return value on failure
            try
            {
                strPretty = Newtonsoft.Json.Linq.JToken.Parse(str).ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                // On failure the input is logged and returned unchanged.
                EH.StdLogException(log, ex, ReflectionHelper.MiniPrint(() => str));
            }

            return strPretty;
        }

        public static bool Contains(this List<string> list, string value, bool ignoreCase = false)
        {
            if (!ignoreCase)
            {
                // This overload defaults to case-sensitive, unlike the string Contains above.
                return list.Contains(value);
            }

            return list.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// StripNonAlphaNumeric - remove anything that is not alphanumeric
        ///     may strip "!@(#(!* Do not do this on anything that can divined by what it looks like (e.g., Not an email address))" :)
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string StripNonAlphaNumeric(this string text)
        {
            return new string(text.Where(c => char.IsLetterOrDigit(c)).ToArray());
        }

        /// <summary>
        /// IsGuid returns true if the string is a Guid
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsGuid(this string str)
        {
            return UsefulFunctions.IsGuid(str);
        }

        /// <summary>
        /// IsValidIPV4 - returns true if in xxx.xxxx.xxx.xxx format with digits and dots only and 4 octets
        /// </summary>
        /// <param name="ipString"></param>
        /// <returns></returns>
        public static bool IsValidIPV4(this string ipString)
        {
            bool bIsValidIPV4 = false;
            try
            {
                // Null, empty and whitespace give false.
                if (!string.IsNullOrWhiteSpace(ipString))
                {
                    byte tempForParsing;
                    string[] splitValues = ipString.Split('.');
                    if (splitValues.Length != 4)
                        return false;

                    bIsValidIPV4 = splitValues.All(r => byte.TryParse(r, out tempForParsing));
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => ipString));
            }

            return bIsValidIPV4;
        }


        /// <summary>
        /// StripUnicodeCharacters
        /// </summary>
        /// <param name="inString"></param>
        /// <returns></returns>
        public static string StripUnicodeCharacters(this string inString)
        {
            // Null and empty both give an empty string, never null.
            if ((inString == null) || (inString.Length == 0))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(inString.Length);

            try
            {
                log.DebugFormat("StripUnicodeCharacters Begin clean, incoming text length {0}", inString.Length);
                // Anything up to 0xFF is kept, so Latin-1 letters such as "é" survive. Only
                // characters above it are dropped.
                int cnLargestInt7BitAscii = 0x00FF; // greater than this is Unicode - could have been 0x007F
                bool bStripped = false;

                for (int nIndex = 0; nIndex < inString.Length; nIndex++)
                {
                    char c = inString[nIndex];

                    // Replace 'true' smart quotes with plain double-quote or single-quote char
                    if (c == '“' || c == '”')
                    {
                        // Smart quotes are above 0xFF. Mapping them before the range test keeps
                        // them as plain quotes instead of dropping them.
                        c = '\"';
                    }
                    else if (c == '‘' || c == '’')
                    {
                        c = '\'';
                    }

                    if (c > cnLargestInt7BitAscii)  // string class promotes char to Int32 to do just this signed comparison if you're wondering why it doesn't work on unsigned char
                    { // in other words, c is apparently a Unicode character
                        log.InfoFormat("Stripping unicode char {0}  {1}", c.ToString(), (int)c );
                        bStripped = true;
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }

                // When anything was dropped, the full input and output are written at debug level.
                if (bStripped)
                {
                    log.DebugFormat("StripUnicodeCharacters - some Unicode text was encountered and stripped from the incoming text.");
                    log.DebugFormat( " StripUnicodeCharacters Text that was supplied:\r\n{0}", inString);
                    log.DebugFormat("\r\n\r\nStripUnicodeCharacters New stripped text:\r\n{0}", sb.ToString());
                }

                log.DebugFormat("StripUnicodeCharacters Clean done, length is {0} characters", sb.Length);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("StripUnicodeCharacters Exception occurred: {0}", ex);
            }

            // After an exception, the characters collected so far are returned.
            return sb.ToString();
        } // StripUnicodeCharacters()

        /// <summary>
		/// FixupAccountNameWithDot - in MS  .domain\account  are equivalent to   machinename\account
		/// </summary>
		/// <param name="acctName"></param>
		/// <returns>acct name either unchanged, or leading . replaced with machine name</returns>
		public static string FixupAccountNameWithDot(this string acctName)
        {
            string fixedAcctName = acctName;
            if (fixedAcctName.StartsWith( "."))
            {
                fixedAcctName = RemoveLeft(fixedAcctName, 1); // remove the leading dot...
                // ".\bob" becomes the machine name followed by "\bob". A lone "." becomes just the
                // machine name.
                fixedAcctName = System.Environment.MachineName + fixedAcctName;	//...and prefix the machinename
            }

            return fixedAcctName;
        }

        /// <summary>
		/// EscapeForCsv - Escape strings for csv output
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static string EscapeForCsv(this string s)
        {
            // Always trimmed, even when no quoting is needed. Null throws.
            string outString = s.Trim();
            bool bNeedsSpecialProcessing = false;

            // detect if CR is present - CR is important or the CSV file can't be imported to Excel...Excel, geez...
            if (outString.IndexOf("\r") >= 0 || outString.IndexOf("\n") >= 0)
                bNeedsSpecialProcessing = true;

            // detect embdded , (comma separated string means these commas need to be "protected"
            if (outString.IndexOf(",") >= 0)
                bNeedsSpecialProcessing = true;

            // detect if any " present
            if (outString.IndexOf("\"") >= 0)
            {
                bNeedsSpecialProcessing = true;
                // Quotes are doubled before the outer quotes are added: say "hi" becomes "say
                // ""hi""".
                outString = outString.Replace("\"", "\"\"");
            }

            // if CR present, output string contained within double quotes for proper csv export parsing
            // if " found, put the string in double quotes and double each embedded double quote
            if (bNeedsSpecialProcessing)
                outString = string.Format("\"{0}\"", outString);

            return outString;
        }

        /// <summary>
		/// FixupInvalidFileSystemCharacters - given the string to fix up and the char to replace invalid chars with
		/// 		return a string that is valid for file name usage.
		/// </summary>
		/// <param name="str"></param>
		/// <param name="replacementChar"></param>
		/// <returns></returns>
		public static string FixupInvalidFileSystemCharacters(this string str, char replacementChar)
        {
            string returnStr = str;

            // The set depends on the OS. On Windows it includes both path separators, so the
            // result is a single name component, never a path.
            char[] arrChars = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in arrChars)
            {
                returnStr = returnStr.Replace(c, replacementChar); // Replace all bad chars with our passed in good char
            }

            return returnStr;
        } // FixupInvalidFileSystemCharacters

        /// <summary>
		/// Right - get the rightmost number_of_characters from a string
		/// </summary>
		/// <param name="str"></param>
		/// <param name="number_of_characters"></param>
		/// <returns></returns>
		public static string Right(this string str, int number_of_characters)
        {
            if (str.Length <= number_of_characters)
                return str;

            return (str.Substring(str.Length - number_of_characters));
        }

        /// <summary>
        /// RemoveLeft - remove the leftmost number_of_characters from a string
        /// </summary>
        /// <param name="str"></param>
        /// <param name="number_of_characters"></param>
        /// <returns></returns>
        public static string RemoveLeft(this string str, int number_of_characters)
        {
            // A count at or above the length gives "".
            if (str.Length <= number_of_characters)
                return "";

            return (str.Substring(number_of_characters));
        }

        /// <summary>
        /// RemoveRight - remove the rightmost number_of_characters from a string
        /// </summary>
        /// <param name="str"></param>
        /// <param name="number_of_characters"></param>
        /// <returns></returns>
        public static string RemoveRight(this string str, int number_of_characters)
        {
            if (str.Length <= number_of_characters)
                return "";

            return (str.Substring(0, str.Length - number_of_characters));
        }

        /// <summary>
        /// FormatForDiskUrl - formats a path string for use as a url path (not a full url)
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string FormatForDiskUrl(this string s)
        {
            // Only spaces change. UnFormatForDiskUrl turns every "%20" back into a space,
            // including any that were in the text before.
            return s.Replace(" ", "%20");
        }

        /// <summary>
        /// UnFormatForDiskUrl - goes from a UrlEncoded file path to a User displayable version of the path
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string UnFormatForDiskUrl(this string s)
        {
            return s.Replace("%20", " ");
        }

        /// <summary>
        /// FormatForUrl - Convenience method.
        /// returns a string suitable for embedding in a url
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string FormatForUrl(this string s)
        {
            string returnStr = s;

            // diagnostic output
            foreach (char c in s.ToCharArray())
            {
                // Writes one info line per input character.
                log.InfoFormat(string.Format("FormatForUrl {0}  {1}",(int)c, c.ToString()));
            }
            // Example: "50% off" gives "50%25%20off". Escaping "%" after the space would turn
            // "%20" into "%2520".
            returnStr = returnStr.Replace("%", "%25"); // do this first before rest of the "escaping"
            returnStr = returnStr.Replace(" ", "%20");
            returnStr = returnStr.Replace("#", "%23");
            returnStr = returnStr.Replace("=", "%3D");
            returnStr = returnStr.Replace(":", "%3A");
            returnStr = returnStr.Replace("/", "%2F");
            returnStr = returnStr.Replace("$", "%24");
            returnStr = returnStr.Replace("&", "%26");
            returnStr = returnStr.Replace("+", "%2B");
            returnStr = returnStr.Replace("?", "%3F");
            returnStr = returnStr.Replace("'", "%27");
            returnStr = returnStr.Replace("\"", "%22");
            returnStr = returnStr.Replace("\r", "%0D");
            returnStr = returnStr.Replace("\n", "%0A");
            // smart quotes are not escaped by assigned values of %94 %93, assume they are unprintable...
            char leftSmartQuote = '“';
            char rightSmartQuote = '”';
            // Smart quotes lie above 0xFF, so they must be mapped here, before the pass below
            // would turn them into spaces.
            returnStr = returnStr.Replace(leftSmartQuote.ToString(), "%22");
            returnStr = returnStr.Replace(rightSmartQuote.ToString(), "%22");
            leftSmartQuote = '‘';
            rightSmartQuote = '’';
            returnStr = returnStr.Replace(leftSmartQuote.ToString(), "%27");
            returnStr = returnStr.Replace(rightSmartQuote.ToString(), "%27");

            string strNoHighAscii = string.Empty;
            // now do some cleanup, remove all Unicode
            foreach (char c in returnStr.ToCharArray())
            {
                char chr = c;
                // Characters above 0xFF are replaced by a space, not dropped, so "a€b" becomes "a
                // b" and positions are kept.
                if (chr > 255) // remove all Unicode chars
                {
                    chr = ' ';
                }
                strNoHighAscii = strNoHighAscii + chr.ToString();
            }

            return strNoHighAscii;
        }

        /// <summary>
        /// FormatForXml - will replace xml-active chars = ' " & < > with &amp; etc. Hooked up to System.Security.SecurityElement.Escape
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string FormatForXml(this string str)
        {
            return System.Security.SecurityElement.Escape(str);

        } // FormatForXml

        public static string EscapeXml(this string s)
        {
            string returnStr = s;

            // Null and empty are returned as given. With "&" first, "a<b" gives "a&lt;b". Escaping
            // "&" later would turn that into "a&amp;lt;b".
            if (!string.IsNullOrEmpty(returnStr))
            {
                // order is important here - & has to be first...
                returnStr = returnStr.Replace("&", "&amp;");
                returnStr = returnStr.Replace("<", "&lt;");
                returnStr = returnStr.Replace(">", "&gt;");
                returnStr = returnStr.Replace("\"", "&quot;");
                returnStr = returnStr.Replace("\'", "&apos;");
            }

            return returnStr;
        }

        public static string AsString(this XmlDocument xmlDoc)
        {
            using (var sw = new StringWriter())
            using (var xw = new XmlTextWriter(sw))
            {
                xmlDoc.WriteTo(xw);
                return sw.ToString();
            }
        }

        public static string EscapeHtmlExceptLineBreaks(this string html)
        {
            // "<br />" is swapped for CRLF, which HtmlEncode leaves alone, and is swapped back
            // afterwards. CRLF pairs already in the input also come out as "<br />", and any other
            // form such as "<br>" is escaped.
            string replacementText = html.Replace("<br />", "\r\n").EscapeHtml().Replace("\r\n", "<br />");
            return replacementText;
        }

        public static string UnescapeMarkup(this string markup)
        {
            string replacementText = markup.Replace("<br />", "\r\n");
            return replacementText;
        }

        public static string CrLfToHtmlBreak(this string markup)
        {
            // "\r\n" is replaced first, so a CRLF pair gives one break, not two: "a\r\nb" becomes
            // "a<br />b".
            string replacementText = markup.Replace("\r\n", "<br />").Replace("\r", "<br />").Replace("\n", "<br />");
            return replacementText;
        }

        public static string EscapeJson(this string s)
        {
            string returnStr = string.Empty;

            try
            {
                // Null gives an empty string here, while EscapeHtml returns null for null.
                if (s != null)
                {
                    // Doubles braces for use inside a string.Format format: "{x}" becomes "{{x}}",
                    // which Format renders back as "{x}".
                    returnStr = s.Replace("{", "{{");
                    returnStr = returnStr.Replace("}", "}}");
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => s));
            }

            return returnStr;
        }

        public static string EscapeHtml(this string s)
        {
            string returnStr = s;
            // Null and empty are returned unchanged.
            if (!string.IsNullOrEmpty(returnStr))
            {
                returnStr = WebUtility.HtmlEncode(returnStr);

                // remove zero width characters so this won't mess up script
                char zeroWidthChar = '\u200B';
                string zeroWidthStr = zeroWidthChar.ToString();
                returnStr = returnStr.Replace(zeroWidthStr, "");
            }

            return returnStr;
        }

        public static string UnEscapeHtml(this string s)
        {
            string returnStr = s;
            if (!string.IsNullOrEmpty(returnStr))
            {
                returnStr = WebUtility.HtmlDecode(returnStr);
            }

            return returnStr;
        }

        /// <summary>
        /// Converts *bold*, _italic_, |pipe| and ```code``` pairs to HTML, leaving markers that sit
        /// inside a URI untouched. On any exception the input comes back unchanged.
        /// </summary>
        public static string MarkdownToHtml(this string markdown)
        {
            string strReturnValue = markdown;
            const int sanityLimit = 3000;
            int nSanityCnt = 0;

            try
            {
                List<Tuple<string, string>> foundStrings = new List<Tuple<string, string>>();

                // Keys are applied one after another over the whole text, so every "*" pair is
                // already markup before "_", "|" and "```" are searched.
                foundStrings.Add(new Tuple<string, string>("*", "<strong>{0}</strong>"));
                foundStrings.Add(new Tuple<string, string>("_", "<i>{0}</i>"));
                foundStrings.Add(new Tuple<string, string>("|", "{0}"));
                foundStrings.Add(new Tuple<string, string>("```", "<pre>{0}</pre>"));

                // strip specified markdown characters
                string strRval = markdown;

                foreach (Tuple<string, string> kvp in foundStrings)
                {
                    int nPosToLookFrom = 0;

                    string srchKey = kvp.Item1;
                    int keyLen = srchKey.Length;
                    while (strRval.IndexOf(srchKey, nPosToLookFrom) != -1)
                    {
                        
                        // One counter is shared by both loops and all four keys, so the limit of
                        // 3000 counts loop passes across the whole call, not per key or per
                        // character.
                        if(nSanityCnt++ > sanityLimit)
                        {   // Guard against this method being called wrong and deadlocking - this will catch most cases...big deal if we
                            //  can't render some data this way
                            break;
                        }
                        int nBeginTokenPos = strRval.IndexOf(srchKey, nPosToLookFrom);

                        // get the position of the ending token, if it's there
                        int nEndTokenPos = strRval.IndexOf(srchKey, nBeginTokenPos + keyLen);
                        if (nEndTokenPos != -1)
                        {
                            // Only the opening marker is tested here. A closing marker inside a
                            // URI is skipped by the look-ahead loop below.
                            if (IsInUri(strRval, nBeginTokenPos))
                            {   // the begin token is part of a URI, not markdown - go to the next char
                                nPosToLookFrom = nBeginTokenPos + keyLen;
                            }
                            else
                            {
                                // find the next valid closing tag, skipping those that are part of a URI
                                bool bStraightGotoNextChar = true;
                                int nTagLookAheadPosition = nEndTokenPos;
                                do
                                {
                                    if (nSanityCnt++ > sanityLimit)
                                    {   // Guard against this method being called wrong and deadlocking
                                        bStraightGotoNextChar = false;
                                        break;
                                    }

                                    // Walks forward through later markers until one lies outside a
                                    // URI. If none does, the opening marker is stepped over and
                                    // nothing is replaced.
                                    if (!IsInUri(strRval, nTagLookAheadPosition))
                                    {   // We found a legit close tag (that's not in a Uri)
                                        nEndTokenPos = nTagLookAheadPosition;
                                        bStraightGotoNextChar = false;
                                        break;
                                    }

                                    // this close tag is in a uri, keep looking
                                    nTagLookAheadPosition = strRval.IndexOf(srchKey, nTagLookAheadPosition + keyLen);
                                } while (nTagLookAheadPosition != -1);

                                if (bStraightGotoNextChar)
                                {   // every close tag found was in a uri, nothing to render for this begin tag
                                    nPosToLookFrom = nBeginTokenPos + keyLen;
                                }
                                else
                                {
                                    // Text strictly between the two markers. For "a *b* c": begin
                                    // 2, keyLen 1, end 4, so Substring(3, 1) = "b".
                                    string markedString = strRval.Substring(nBeginTokenPos + keyLen, nEndTokenPos - (nBeginTokenPos + keyLen));
                                    string strFormat = kvp.Item2;
                                    // Code content is HTML-escaped, so "<" inside a code block
                                    // shows literally.
                                    if (srchKey == "```")
                                    {
                                        // have to escape the actual content since it's not changed by the markdown.
                                        markedString = markedString.EscapeHtml();
                                    }
                                    string formatted = string.Format(strFormat, markedString);
                                    // The pipe format "{0}" only drops the markers. The content is
                                    // then HTML-decoded, so "|&lt;b&gt;|" becomes "<b>".
                                    if (srchKey == "|")
                                    {   // USER data converted to HTML needs decoding since EscapeHtml was not called
                                        formatted = formatted.UnEscapeHtml();
                                    }
                                    // Splices the formatted text over both markers: "a *b* c"
                                    // becomes "a <strong>b</strong> c".
                                    strRval = strRval.Substring(0, nBeginTokenPos) + formatted + strRval.Substring(nEndTokenPos + keyLen, strRval.Length - (nEndTokenPos + keyLen));
                                    // explained - string len is still 1 before */_ terminator, so add 1 to get past the one we just processed
                                    if (nEndTokenPos != strRval.Length - 1)
                                        nPosToLookFrom++;
                                }
                            }
                        }   // if nEndTokenPos meaning there is an ending token char * _ | markdown
                        else
                        {
                            nPosToLookFrom = nBeginTokenPos + keyLen;
                        }
                    }   // while there's another open token begin, * _ | ```,

                }

                if(nSanityCnt > sanityLimit)
                {
                    EH.StdLog("Sanity limit hit, coding error", log, 70000, null, true, 1, ReflectionHelper.PrintNameVal(() => markdown));
                }
                // Once over the limit the partly converted text is discarded and the original
                // markdown is returned, never a partial result.
                strReturnValue = ( nSanityCnt > sanityLimit) ? markdown : strRval;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => markdown));
            }

            return strReturnValue;
        }

        /// <summary>
        /// IsInUri - tries to determine if a specific position of a string is part of a Uri, based on finding string "://" and url terminating characters
        ///     Note: carriage returns and newlines are treated as whitespace (terminating characters)
        /// </summary>
        /// <param name="stringCheckForUri"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        private static bool IsInUri(string stringCheckForUri, int pos)
        {
            bool bIsInUri = false;
            try
            {
                // Some sanity - a URI has ftp://...or http://....
                if (pos > "ftp://".Length)
                {
                    // Find some markers around the '*' to see if it looks like this could be in a URI or not
                    int nBegin = 0;
                    int nEnd = stringCheckForUri.Length - 1; // default to end of string
                    // CR and LF end a URI just as a space does.
                    string urlTerminatingChars = " \"'<>{}|\\^~[]`" + '\r' + '\n'; // No double backslashes...a carriage return
                                                                                   // looking behind, find beginning of URI
                    for (int nReverse = pos - 1; nReverse >= 0; nReverse--)
                    {
                        string str = stringCheckForUri[nReverse].ToString();
                        if (urlTerminatingChars.Contains(str))
                        {
                            // The span starts on the terminating character itself, or at 0 when
                            // there is none before pos.
                            nBegin = nReverse;
                            break;
                        }
                    }

                    // looking ahead, find end of URI or  End of string
                    for (int nForward = pos + 1; nForward < stringCheckForUri.Length; nForward++)
                    {
                        string str = stringCheckForUri[nForward].ToString();
                        if (urlTerminatingChars.Contains(str))
                        {
                            nEnd = nForward;
                            break;
                        }
                    }

                    // examine the extremes - is "://" present? If so, we're going to treat it specially
                    if (stringCheckForUri.Substring(nBegin, nEnd - nBegin).Contains("://"))
                    {   // found "://" - we're not going to touch this string for the time being -not safe to do replaces with markers
                        bIsInUri = true;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => stringCheckForUri), ReflectionHelper.PrintNameVal(() => pos));
            }
            return bIsInUri;
        }

        /// <summary>
        /// oldMarkdownToHtml - will handle *Text* changes to <strong>Text</strong>
        /// </summary>
        /// <param name="markdown"></param>
        /// <returns></returns>
        public static string oldMarkdownToHtml(this string markdown)
        {
            string strReturnValue = markdown;
            try
            {
                List<Tuple<string, string>> foundStrings = new List<Tuple<string, string>>();

                foundStrings.Add(new Tuple<string, string>("*", "<strong>{0}</strong>"));

                // strip specified markdown characters
                string strRval = markdown;

                foreach (Tuple<string, string> kvp in foundStrings)
                {
                    int nPosToLookFrom = 0;
                    string srchKey = kvp.Item1;
                    while (strRval.IndexOf(srchKey, nPosToLookFrom) != -1)
                    {
                        // Searching from 0 always takes the first remaining marker. Unlike
                        // MarkdownToHtml, there is no URI check and no iteration limit.
                        int nBeginTokenPos = strRval.IndexOf(srchKey);

                        // Assumes a single marker can only be between two other markers
                        int nEndTokenPos = strRval.IndexOf(srchKey, nBeginTokenPos + 1);
                        if (nEndTokenPos != -1)
                        {
                            string markedString = strRval.Substring(nBeginTokenPos + 1, nEndTokenPos - (nBeginTokenPos + 1));
                            string strFormat = kvp.Item2;
                            string formatted = string.Format(strFormat, markedString);
                            strRval = strRval.Substring(0, nBeginTokenPos) + formatted + strRval.Substring(nEndTokenPos + 1, strRval.Length - (nEndTokenPos + 1));
                        }
                        else
                        {
                            nPosToLookFrom = nBeginTokenPos + 1;
                        }
                    }
                }
                strReturnValue = strRval;
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => markdown));
            }

            return strReturnValue;
        }


        /// <summary>
        /// Splits a name with a backslash into its two parts, the domain and the user
        ///   a name without a backslash gets the domain "."
        /// </summary>
        /// <param name="s"></param>
        /// <param name="domain"></param>
        /// <param name="user"></param>
        public static void ParseUserDomain(this string s, out string domain, out string user)
        {
            // The pattern matches a single backslash.
            string[] un = System.Text.RegularExpressions.Regex.Split(s, @"\\");

            // "DOM\bob" gives "DOM" and "bob". "bob" gives "." and "bob". FixupAccountNameWithDot
            // turns a leading "." into the machine name.
            domain = un.Length == 1 ? "." : un[0];
            user = un.Length == 1 ? un[0] : un[1];
        }

        /// <summary>
        /// ToInt32 - necessary for forever kvp.Value.ToInt32();
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int ToInt32(this string s)
        {
            return ConvertSafe.ToInt32(s);
        }

        /// <summary>
        /// ToInt32 - necessary for forever kvp.Value.ToInt32();
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static int ToInt32(this double d)
        {
            return ConvertSafe.ToInt32(d);
        }

        /// <summary>
        /// ToInt64 - necessary for forever kvp.Value.ToInt64();
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static long ToInt64(this double d)
        {
            return ConvertSafe.ToInt64(d);
        }

        /// <summary>
        /// ToInt32 - necessary for forever kvp.Value.ToInt32();
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static long ToInt64(this string s)
        {
            return ConvertSafe.ToInt64(s);
        }


        /// <summary>
        /// Unescapes an XML string as otherwise this is going to wreak havoc.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string UnescapeXml(this string s)
        {
            string returnStr = s;

            // Null and empty are returned as given. With "&amp;" last, "&amp;lt;" decodes to
            // "&lt;". Decoding it first would go on to give "<".
            if (!string.IsNullOrEmpty(returnStr))
            {
                // order is important here - & has to be last...
                returnStr = returnStr.Replace("&apos;", "'");
                returnStr = returnStr.Replace("&quot;", "\"");
                returnStr = returnStr.Replace("&gt;", ">");
                returnStr = returnStr.Replace("&lt;", "<");
                returnStr = returnStr.Replace("&amp;", "&");
            }

            return returnStr;
        }

        /// <summary>
        /// WrapParens - will wrap the string in parentheses
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string WrapParens(this string query)
        {
            string returnValue = query;

            // Empty stays empty rather than becoming "()". Null throws.
            if (query.Length > 0)
            {
                returnValue = string.Format("({0})", query);
            }

            return returnValue;
        }

        /// <summary>
        /// GetPluralOfText - given text, tries to return the plural form of it
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string GetPluralOfText(this string text)
        {
            return Pluralizer.ToPlural(text);
        }

        /// <summary>
        /// TrimWhitespaceAndNewlines - removes beginning and trailing whitespace, spaces and newlines
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string TrimWhitespaceAndNewlines(this string s)
        {
            string prevS = null;

            // Repeats until a pass removes nothing, with at least one pass.
            do
            {
                prevS = s;
                s = s.Trim();
                s = s.TrimStart(Environment.NewLine.ToCharArray());
                s = s.TrimEnd(Environment.NewLine.ToCharArray());
            } while (prevS.Length != s.Length);

            return s;
        }


        /// <summary>
        /// TruncateDotDotDot - truncates a string with "..."
        /// </summary>
        /// <param name="s"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string TruncateDotDotDot(this string s, int length)
        {
            if (s.Length > length)
            {
                // "abcdefgh" with 6 gives "abc...". A length of 3 or less returns the string
                // unchanged even when it is longer.
                if (length > 3)
                {
                    s = s.Substring(0, length - 3);
                    s = s + "...";
                }
            }

            return s;
        }

        // ********************* PathHelper type functions ************************ //
        /// <summary>
        /// ChopLastChars - Removes n characters from the end of a string - error checks and logs
        /// </summary>
        /// <param name="s"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static string ChopLastChars(this string s, int count)
        {
            string returnStr = s;
            try
            {
                // A count above the length or below zero throws here. It is logged and the input
                // is returned unchanged.
                returnStr = s.Substring(0, s.Length - count);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in ChopLastChars - {0}", ex.ToString());
            }
            return returnStr;
        }

        /// <summary>
        /// ChopLastComponent - given a path, return last path element removed.   C:\dir1\dir2 becomes C:\dir1
        ///   !! Note: the most popular use of this function is to remove the filename. For that use, it probably
        ///   makes more sense to use Path.GetDirectoryName().
        /// </summary>
        /// <param name="str"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string ChopLastComponent(this string sPath, string separator)
        {
            string returnStr = sPath;

            int nPos = sPath.LastIndexOf(separator);

            // No separator, or one only at index 0, leaves the string unchanged. "C:\a\" becomes
            // "C:\a".
            if (nPos > 0)
            {
                returnStr = sPath.Substring(0, nPos);
            }
            return returnStr;
        }

        public static string ChopLastComponent(this string sPath)
        {
            return ChopLastComponent(sPath, Path.DirectorySeparatorChar.ToString());
        }

        public static string GetEverythingPastLastInstanceOf(this string text, string separator)
        {
            string returnStr = text;

            int nPos = text.LastIndexOf(separator);

            if (nPos > 0)
            {
                if (nPos == text.Length)
                {
                    returnStr = string.Empty;
                }
                else
                {
                    returnStr = text.Substring(nPos + 1);
                }
            }
            return returnStr;
        }

        public static string ChopLastComponent(this string sPath, int nComponentsToChop)
        {
            string returnStr = sPath;

            // Each pass removes one component. Once no separator remains past index 0, further
            // passes change nothing.
            for (int n = 0; n < nComponentsToChop; n++)
            {
                returnStr = ChopLastComponent(returnStr);
            }
            return returnStr;
        }

        /// <summary>
        /// ChopLastComponent - given a path, return last path element removed.   C:\dir1\dir2 becomes C:\dir1
        /// </summary>
        /// <param name="str"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string ChopLastComponent(this string path, string separator, int nComponentsToChop)
        {
            string returnStr = path;

            for (int n = 0; n < nComponentsToChop; n++)
            {
                returnStr = returnStr.ChopLastComponent(separator);
            }
            return returnStr;
        }

        public static string GetUrlFileName(this string url)
        {
            string returnStr = url;

            try
            {
                if (url.IndexOf("/") >= 0)
                {
                    returnStr = url.Substring(url.LastIndexOf("/"));
                    returnStr = returnStr.TrimStart('/');
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in GetUrlFileName --->{0}<---   {1}", url, ex.ToString());
            }
            return returnStr;
        }


        /// <summary>
        /// UrlEncode
        /// </summary>
        /// <returns></returns>
        public static string UrlEncode(this string text)
        {
            return Uri.EscapeDataString(text);
        }

        public static string UrlDecode(this string text)
        {
            text = text.Replace("+", " ");  // UnescapeDataString does not 'escape many special characters'
            // "+" is turned into a space before percent-decoding, so "a+b%2Bc" becomes "a b+c",
            // and an encoded plus still survives.
            return Uri.UnescapeDataString(text);
        }

        public static string GetUrlEncodedKey(this string urlEncoded, string key)
        {
            // Wrapping in "&" lets the first and last pairs match the same way as middle ones, and
            // anchors the key to a whole name, so "id" never matches "userid=".
            urlEncoded = "&" + urlEncoded + "&";
            // Key names match ordinal, ignoring case. A missing key gives "".
            int pos = urlEncoded.IndexOf("&" + key + "=",StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
            {
                return "";
            }
            // Worked example: "a=1&b=x%20y" with key "b" becomes "&a=1&b=x%20y&". pos = 4, pos2 =
            // 4 + 2 + 1 = 7, pos3 = 12, value "x%20y", decoded to "x y".
            int pos2 = pos + 1 + 1 + key.Length; // '&' '=' seps
            int pos3 = urlEncoded.IndexOf("&", pos2); // trailing &
            if (pos3 < 0)
            {
                return "";
            }
            return urlEncoded.Substring(pos2, pos3 - pos2).UrlDecode();
        }

        /// <summary>
        /// IsFirstVersionGreater
        /// 
        /// Returns true if the first text version string is greater than the second one.
        /// !!! Only works with standard 4 block dotted version "1.0.0.0", returns false in any other case, the last (build) part is not compared !!!
        /// </summary>
        /// <param name="verToTest"></param>
        /// <returns></returns>
        public static bool IsFirstVersionGreater(this string v1, string v2)
        {
            bool bIsVersionGreater = false;
            try
            {
                log.DebugFormat("IsVersionGreater #1:   {0}  >  #2:  {1}  ", v1, v2);
                string[] splitVersion1 = v1.Split('.');
                string[] splitVersion2 = v2.Split('.');

                // Any string not split into exactly four parts gives false, with a warning.
                if (splitVersion1.Length != 4 || splitVersion2.Length != 4)
                {
                    log.WarnFormat("Version not expected 4-dotted format #1:{0}  #2:{1} ", v1, v2);

                }
                else
                {   // compare version components - not checking last, build, assume always a number
                    for (int nVerPart = 0; nVerPart < (splitVersion1.Length - 1); nVerPart++)
                    {
                        // A non-numeric part throws a FormatException. It is caught and logged,
                        // and the result is false.
                        if (Convert.ToInt32(splitVersion1[nVerPart]) > Convert.ToInt32(splitVersion2[nVerPart]))
                        {
                            bIsVersionGreater = true;
                            break;
                        }
                        if (Convert.ToInt32(splitVersion1[nVerPart]) < Convert.ToInt32(splitVersion2[nVerPart]))
                        {
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException( log, ex, ReflectionHelper.PrintNameVal(() => v1), ReflectionHelper.PrintNameVal(() => v2) );
            }

            return bIsVersionGreater;
        }

        public static bool IsNullEmpty(this string inString)
        {
            return (string.IsNullOrEmpty(inString));
        }

        public static bool NotNullEmpty(this string inString)
        {
            return (string.IsNullOrEmpty(inString) == false);
        }

        public static bool IsDottedVersion(this string ver)
        {
            bool bIsDottedVersion = false;
            try
            {
                // Only the part count is checked, so "a.b.c.d" passes. Null is logged and gives
                // false.
                bIsDottedVersion = (ver.Split('.').Length == (int)DottedVersionParts.Four);
            }
            catch (Exception ex)
            {
                log.WarnFormat(" IsDottedVersion  {0}- {1}", ex.ToString(), ver);
            }
            return bIsDottedVersion;
        }

        public static bool ContainsInsensitive(this string s, string lookFor)
        {
            return s.IndexOf(lookFor, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool NotContainsInsensitive(this string s, string lookFor)
        {
            return !s.ContainsInsensitive(lookFor);
        }

        /// <summary>
        /// The loaded host for this circle ID, or null when none is loaded.
        /// </summary>
        public static FendaDorHost GetFendadorHostByID(this string circleID)
        {
            return ClientShared.Instance.GetFendadorHostByID(circleID);
        }

        /// <summary>
        /// Extension form of StringEnum.GetEnumStringEnumType: case-insensitive parse, default(T)
        /// when the text names no member.
        /// </summary>
        public static T GetEnumStringEnumType<T>(this string s) where T : struct
        {
            return StringEnum.GetEnumStringEnumType<T>(s);
        }

        /// <summary>
        /// ContainsInsensitiveTrim
        /// </summary>
        /// <param name="s"></param>
        /// <param name="lookFor"></param>
        /// <returns></returns>
        public static bool ContainsInsensitiveTrim(this string s, string lookFor)
        {
            return s.Trim().IndexOf(lookFor, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// GetEverythingPastFirstSeparator
        /// </summary>
        /// <param name="s"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static string GetEverythingPastFirstSeparator(this string s, string separator)
        {
            string returnStr = s;

            int nPos = s.IndexOf(separator);
            if (nPos >= 0)
            {
                returnStr = s.Substring(nPos + 1);
            }

            return returnStr;
        }

        /// <summary>
        /// CapitalizeWord
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string CapitalizeWord(this string s)
        {
            string returnStr = s;

            if (s.NotNullEmpty())
            {
                char upperChar = s.First();
                // Only the first character changes: "hELLO" becomes "HELLO".
                returnStr = upperChar.ToString().ToUpper() + s.Substring(1);
            }

            return returnStr;
        }

        /// <summary>
        /// ChopStringAtFirstPositionOf
        /// </summary>
        /// <param name="s"></param>
        /// <param name="lookFor"></param>
        /// <returns></returns>
        public static string ChopStringAtFirstPositionOf(this string s, string lookFor)
        {
            string returnStr = s;

            int nPos = s.IndexOf(lookFor);

            if (nPos >= 0)
            {
                returnStr = s.Substring(0, nPos);
            }

            return returnStr;
        }

        /// <summary>
        /// ChopStringAtLastPositionOf
        /// </summary>
        /// <param name="s"></param>
        /// <param name="lookFor"></param>
        /// <returns></returns>
        public static string ChopStringAtLastPositionOf(this string s, string lookFor)
        {
            string returnStr = s;

            int nPos = s.LastIndexOf(lookFor);
            if (nPos >= 0)
            {
                returnStr = s.Remove(nPos);
            }

            return returnStr;
        }

        /// <summary>
        /// EqualsInsensitiveTrim, trims each parameter before comparison
        /// </summary>
        /// <param name="s"></param>
        /// <param name="lookFor"></param>
        /// <returns></returns>
        public static bool EqualsInsensitiveTrim(this string s, string lookFor)
        {
            bool bIsEqual = false;
            try
            {
                // Any null argument ends in the catch and gives false, so two nulls are not equal
                // here.
                if ((s == null) || (lookFor == null))
                {
                    throw new ArgumentException(string.Format("Null argument passed to {0}", new System.Diagnostics.StackFrame().GetMethod().Name));
                }
                bIsEqual = (s.Trim().ToLower().Equals(lookFor.Trim().ToLower()));
            }
            catch (Exception ex)
            {
                {
                    string sForLog = (s == null) ? "<null>" : s.NullSafeToString();
                    string lookFor4Log = (lookFor == null) ? "<null>" : lookFor.NullSafeToString();
                    EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => sForLog), ReflectionHelper.PrintNameVal(() => lookFor4Log));
                }
            }
            return bIsEqual;
        }

        public static bool EqualsInsensitive(this string str1, string str2)
        {
            // Two nulls compare equal, and null against "" does not. Case is folded by the current
            // culture.
            return string.Compare(str1, str2, true) == 0;
        }

        /// <summary>
        /// RelativeToPaRoot - 
        /// </summary>
        /// <param name="fullPathOfPaDataFile"></param>
        /// <returns></returns>
        public static string RelativeToPaRoot(this string fullPathOfPaDataFile)
        {
            string returnValue = fullPathOfPaDataFile;
            try
            {
                if (returnValue.Length > (FendaDorConfig.BaseFolder.Length))
                {
                    returnValue = fullPathOfPaDataFile.Substring(FendaDorConfig.BaseFolder.Length);
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => fullPathOfPaDataFile));
            }
            return returnValue;
        }

        public static bool BlankOrEqualsInsensitive(this string str1, string str2)
        {
            bool bRet = false;

            // A null or empty str2 matches any str1, so it acts as "no filter".
            if (str2.IsNullEmpty())
            {
                bRet = true;
            }
            else
            {
                bRet = string.Compare(str1, str2, true) == 0;
            }

            return bRet;
        }

        /// <summary>
        /// MakePathOSFriendly - Convert "Windows centric" '\' chars to native directory separator char.
        /// </summary>
        /// <returns></returns>
        public static string MakePathOSFriendly(this string fPath)
        {
            // Every "\" becomes "/" first, and then every "/" becomes the native separator, so
            // mixed input such as "a\b/c" gives "a/b/c" on Unix.
            return fPath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        }

        // ************************************************************************** //
        // *** other path related functions
        // ************************************************************************** //

        /// <summary>
        /// MakeFendaDorPath - make a path suitable to pass to the server
        ///   both '\' and '/' are converted to the FendaDor path separator char 'ヽ'
        /// </summary>
        /// <param name="fPath"></param>
        /// <returns></returns>
        public static string MakeFendaDorPath(this string fPath)
        {
            // "a\b/c" becomes "aヽbヽc".
            return fPath.Replace('\\', '/').Replace('/', 'ヽ');
        }

        /// <summary>
        /// GetOSPathFromFendaDorPath
        /// </summary>
        /// <param name="fPath"></param>
        /// <returns></returns>
        public static string GetOSPathFromFendaDorPath(this string fPath)
        {
            // Reverses MakeFendaDorPath. Stray "\" or "/" are normalised to the native separator
            // as well.
            return fPath.Replace('ヽ', Path.DirectorySeparatorChar).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        }



        /// <summary>
        /// IsRelativeUrl is true when string not contain "://"
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool IsRelativeUrl(this string s)
        {
            return (s.ContainsInsensitive("://")) == false;
        }



        /// <summary>
        /// Repeat - repeats the string "count" times
        /// </summary>
        /// <param name="input"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static string Repeat(this string input, int count)
        {
            if (string.IsNullOrEmpty(input))
            {
                return String.Empty;
            }
            // A count of 0 gives "".
            var builder = new StringBuilder(input.Length * count);
            for (int i = 0; i < count; i++) builder.Append(input);
            return builder.ToString();
        }

        public static string RemoveHTMLTags(this string s)
        {
            string temp = s;
            try
            {
                // Breaks and &nbsp; become two spaces before tags are stripped, so words on either
                // side stay apart: "a<br>b" gives "a  b".
                string replace_char = "  ";
                temp = Regex.Replace(temp, "<br>", replace_char, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                temp = Regex.Replace(temp, "<br />", replace_char, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                temp = Regex.Replace(temp, "&nbsp;", replace_char, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                // The lazy match ends at the first ">", and (.|\n) lets a tag span lines. Other
                // entities are left as they are.
                temp = Regex.Replace(temp, @"<(.|\n)*?>", string.Empty);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception occurred in RemoveHTMLTags: {0}", ex);
                temp = s;   // keep default when exception hit, return the original string
            }
            return temp;
        }

        public static string TruncateWithMessageInMiddle(this string stringToTruncate, int maxLength, string truncateMsg = "_[truncated]_")
        {
            string strReturnValue = stringToTruncate;
            // With the default 13-character message the threshold is 18.
            int TRUNCATE_MIN_MAX_LENGTH = truncateMsg.Length + 5; // to get some significant chars at the front and back

            try
            {
                // Null gives an empty string and a log entry with the current stack trace. Strings
                // not longer than maxLength come back unchanged.
                if( stringToTruncate == null)
                {
                    string stack = System.Environment.StackTrace; // Normally (?) this will add a lot of logfile bloat, but the developer passed in some null data we're trying to truncate...
                    EH.StdLog("Called with null string - you might want to fix this could indicate a bigger problem", log, 70000, null, true,15, ReflectionHelper.PrintNameVal(() => stack));
                    strReturnValue = string.Empty;
                }
                else if (stringToTruncate.Length > maxLength)
                {   // we'll need to modify this...
                    // A maxLength of 18 or less with the default message returns an empty string,
                    // not a shortened one.
                    if (maxLength <= TRUNCATE_MIN_MAX_LENGTH)
                    {
                        EH.StdLog("A too short maxLength was passed in", log, 60000, null, false, 5, ReflectionHelper.PrintNameVal(() => TRUNCATE_MIN_MAX_LENGTH), ReflectionHelper.PrintNameVal(() => maxLength), ReflectionHelper.PrintNameVal(() => stringToTruncate));
                        strReturnValue = string.Empty;    // we can't truncate, user will never know why his button is 0 length or whatever this was attempting to render...
                    }
                    else if (maxLength > truncateMsg.Length)    // somewhat more sanity... 
                    {   // our minimum size checking catches any case that we can't return any real data, so
                        // Head and tail get the same share. For maxLength 30: (30 - 13) / 2 = 8,
                        // giving 8 + 13 + 8 = 29 characters. The result is maxLength when
                        // maxLength minus the message length is even, and one less when it is odd.
                        int nMidStringSize = (maxLength - truncateMsg.Length) / 2;  // add to get full size
                        strReturnValue = string.Format("{0}{1}{2}", stringToTruncate.Left(nMidStringSize), truncateMsg, stringToTruncate.Right(nMidStringSize));
                        strReturnValue = strReturnValue.Left(maxLength);    // OBE except for odd lengths
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLog("", log, 70000, ex, true, 60, ReflectionHelper.PrintNameVal(() => maxLength), ReflectionHelper.PrintNameVal(() => stringToTruncate));
            }

            return strReturnValue;
        }

        /// <summary>
        /// Quote Adding Items - we need to do these often, create a method
        /// </summary>
        /// <param name="thisStr"></param>
        /// <param name="items"></param>
        public static void CsvAddItems(ref string thisStr, params object [] items)
        {

            foreach (var item in items)
            {
                // The comma is added only after existing text, so starting from "" gives "a,b"
                // with no leading comma.
                if (thisStr.Length > 0)
                {
                    thisStr += ",";
                }
                thisStr += item.ToString();
            }
        }

        public static List<string> CsvSimpleGetStringList(this string csv)
        {
            List<string> retList = new List<string>();
            try
            {
                // Null gives an empty list.
                if (csv != null)
                {
                    // "" gives one empty element, and "a,,b" keeps the empty middle element.
                    string[] strArray = Regex.Split(csv, ",");

                    retList.AddRange(strArray);

                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => csv));
            }
            return retList;
        }

        /// <summary>
        /// ContainsCSVElement - case insensitive, trim
        /// </summary>
        /// <param name="csvString"></param>
        /// <param name="element"></param>
        /// <returns></returns>
        public static bool ContainsCSVElement(this string csvString, string element, string pattern = ",")
        {
            bool bRet = false;
            try
            {
                // The pattern is a regular expression, so a separator such as "|" must be passed
                // as "\|". A null csvString is logged and gives false.
                string[] strRvalArray =  Regex.Split(csvString, pattern);
                    foreach (string rvalElement in strRvalArray)
                    {
                        // Elements are trimmed and compared ignoring case, so "a, B ,c" contains
                        // "b".
                        if (rvalElement.EqualsInsensitiveTrim(element))
                        {
                            bRet = true;
                            break;
                        }
                    }
            }
            catch(Exception ex)
            {
                EH.StdLogException(log, ex);
            }

            return bRet;
        }

        public static string GetServiceBusNameFromAddress(this string svcBusAddress)
        {
            string inst = string.Empty;
            try
            {
                inst = Regex.Split(svcBusAddress, @"//|\.")[1];
            }
            catch (Exception ex)
            {
                EH.StdLog("UNEXPECTED EXCEPTION GETTING SVC BUS NAME!!! Investigate!", log, 70000, ex, true, 5, ReflectionHelper.PrintNameVal(() => svcBusAddress));
            }
            return inst;
        }


        /// <summary>
        /// JsMethodExecute - converts "foobar" to "foobar();" so that js on Android can execute it
        /// </summary>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public static string JsMethodExecute(this string methodName)
        {
            return string.Format("{0}();", methodName);
        }

        public static string ReplaceWordChars(this string text)
        {
            string s = text;
            s = Regex.Replace(s, @"[\u2018\u2019\u201A]", "\'"); // smart single quotes and apostrophe
            s = Regex.Replace(s, @"[\u201C\u201D\u201E]", "\""); // smart double quotes
            s = Regex.Replace(s, @"\u2026", "..."); // ellipsis
            s = Regex.Replace(s, @"[\u2013\u2014]", "-"); // em dash, en dash
            s = Regex.Replace(s, @"\u02C6", "^"); // circumflex accent
            s = Regex.Replace(s, @"\u2039", "<"); // open angle quote
            s = Regex.Replace(s, @"\u203A", ">"); // close angle quote
            s = Regex.Replace(s, @"[\u02DC\u00A0]", " "); // spaces
            return s;
        }


        /// <summary>
        /// RemoveNonAlphaNumeric - remove anything that is not alphanumeric or whitespace
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string RemoveNonAlphaNumeric(this string str)
        {
            return new string(Array.FindAll<char>(str.ToCharArray(), (c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c))));
        }

        /// <summary>
        ///  RemoveMultispace - replaces each run of whitespace in a string with a single space
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string RemoveMultispace(this string str)
        {
            return Regex.Replace(str, @"\s+", " ");
        }

        /// <summary>
        /// MakeCircleAbbreviation - 
        /// 
        /// Collapses each run of whitespace to a single space, then removes anything that is not alphanumeric or whitespace.
        ///  This is used as an intermediate function to massage a circle name out of a job name
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string MakeCircleAbbreviation(this string str)
        {
            str = str.RemoveMultispace();
            str = str.RemoveNonAlphaNumeric();  // remove punctuation and symbols
            return str;
        }

        public static IEnumerable<string> ToChunks(this string str, int chunkSize, bool remainingInFront = false)
        {
            // Number of chunks, rounded up. An empty string gives 0 and an empty sequence.
            int count = (int)Math.Ceiling((double)str.Length / (double)chunkSize);
            // With remainingInFront the short chunk comes first. For 10 characters and chunkSize
            // 4: starts are 0, 4, 8 giving "abcd","efgh","ij", or -2, 2, 6 giving
            // "ab","cdef","ghij".
            Func<int, int> start = (index) => remainingInFront
                                                ? str.Length - (count - index) * chunkSize
                                                : index * chunkSize;

            // A negative start is clamped to 0 and the length shrinks by the same amount, so only
            // the first chunk can be short when remainingInFront is set.
            Func<int, int> end = (index) => Math.Min(str.Length - Math.Max(start(index), 0),
                                                     Math.Min(start(index) + chunkSize - Math.Max(start(index), 0),
                                                              chunkSize)
                                                    );
            // Evaluated lazily. Substring runs only as the sequence is enumerated.
            return Enumerable.Range(0, count)
                             .Select(i => str.Substring(Math.Max(start(i), 0), end(i)));

        }


        /// <summary>
        /// ToCamelWithSeparator - inserts a separator before each upper case char that follows a non upper case char, for example:
        /// ClassName -> Class_Name
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string ToCamelWithSeparator(this string source, char separator)
        {
            if (String.IsNullOrEmpty(source))
                return source;

            char[] chars = source.ToCharArray();
            StringBuilder sb = new StringBuilder(chars[0].ToString());
            for (int i = 1; i <= chars.Length - 1; i++)
            {
                // A run of capitals stays together: "myHTTPServer" with '_' becomes
                // "my_HTTPServer".
                if (Char.IsUpper(chars[i]) && !Char.IsUpper(chars[i - 1]))
                    sb.Append(separator);
                sb.Append(chars[i]);
            }
            return sb.ToString();
        }

        public static bool IsNullOrEmptyOrEquals(this string a, string b, StringComparison comparisonType)
        {
            // Null and "" are treated alike on both sides.
            if (String.IsNullOrEmpty(a))
            {
                return String.IsNullOrEmpty(b);
            }

            return String.Equals(a, b, comparisonType);
        }

        public static bool IsNullOrEmptyOrEquals(this Guid a, Guid b)
        {
            // An empty a gives true for any b, unlike the string overload, which needs b empty
            // too.
            if (a.Equals(Guid.Empty) == true)
            {
                return true;
            }

            return a.Equals(b);
        }

        public static string ExtractInitials(this string name)
        {
            name = name.Trim(' ');         // if there is a space in the firstname it means the first is null and shouldn't add to the initial

            // "John Smith" gives "JS". "Mary Ann Lee" gives "ML", since only the last word adds a
            // second letter.
            int firstLetterPosition = name.LastIndexOf(' ') + 1; // this is the first letter of the last name

            // An empty or all-space name throws here.
            string initials = name.Substring(0, 1); // this is the first letter of the first name


            if (firstLetterPosition > 0)
            {
                initials += name.Substring(firstLetterPosition, 1);       //only adds the second initial if there is a space in the name
            }

            return initials;
        }

    }
}
