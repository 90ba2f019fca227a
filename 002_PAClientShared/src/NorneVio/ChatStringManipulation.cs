/*
 * String helpers for chat text. One turns plain web and e-mail addresses into HTML anchors, and
 * the other builds the key under which unsent text is kept for a circle, channel, object path and
 * context. MakeLinksClickable looks at the original markup to decide whether to change the
 * rendered text at all, then rewrites the rendered text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneVio
{
    public class ChatStringManipulation
    {
        private static IPALog m_log = null;
        static private IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(LoggingShared.SHARED_LOG_FILE_NAME);
                }
                return m_log;
            }
        }

        /// <summary>
        /// Wraps web and e-mail addresses in anchor tags, unless the original markup
        /// already holds links or images, two or more pipe characters or a code block
        /// </summary>
        public static string MakeLinksClickable(string markupText, string originalMarkup)
        {
            string result = markupText;
            try
            {
                // Returns markupText unchanged when either text fails NotNullEmpty, or when the
                // original holds "<img", "href=" or "src=" (matched case-sensitively).
                if (markupText.NotNullEmpty() && originalMarkup.NotNullEmpty() &&
                    Regex.IsMatch(originalMarkup, "<img|href=|src=") == false)
                {
                    int pipeCount = originalMarkup.Count(ch => ch == '|');
                    bool hasCodeBlock = originalMarkup.Contains("```");
                    // Two or more pipe characters, or a ``` fence, also leave the text as it is.
                    if (pipeCount < 2 && !hasCodeBlock)
                    {
                        var linkPatterns = new List<Tuple<string, string>>();
                        linkPatterns.Add(new Tuple<string, string>("(?<!(?:href='|<a[^>]*>))(http|https|ftp|ftps)://([\\w+?\\.\\w+])+([a-zA-Z0-9\\~\\!\\@\\#\\$\\%\\^\\&amp;\\*\\(\\)_\\-\\=\\+\\\\\\/\\?\\.\\:\\;\\'\\,]*)?", "<a href='"));
                        linkPatterns.Add(new Tuple<string, string>("\\b[A-Za-z0-9._%-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,4}\\b", "<a class='pa-mailto' href='mailto:"));

                        foreach (var linkPattern in linkPatterns)
                        {
                            MatchCollection matches = new Regex(linkPattern.Item1, RegexOptions.IgnoreCase).Matches(markupText);
                            // replace from the end so the earlier indexes stay valid
                            for (int i = matches.Count - 1; i >= 0; i--)
                            {
                                // Apostrophes are escaped only inside the attribute, whose value
                                // is quoted with '. The visible link text keeps its original
                                // characters.
                                string hrefValue = matches[i].Value.Replace("'", "&#39;");
                                string anchor = linkPattern.Item2 + hrefValue + "'>" + matches[i].Value + "</a>";
                                markupText = markupText.Remove(matches[i].Index, matches[i].Length).Insert(matches[i].Index, anchor);
                            }
                        }
                        // Reached only after both passes finish; an exception midway returns the
                        // untouched input.
                        result = markupText;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, markupText.PrintNameVal(() => markupText));
            }
            return result;
        }

        public static string GetUnsentKeyForContext(string circleID, string channelID = null, string objectPath = null, string context = null)
        {
            string result = string.Empty;
            // A null channelID formats as empty text: ("c1") gives "CR:c1 CH:", and ("c1", "ch",
            // "p") gives "CR:c1 CH:ch OP:p". An empty objectPath or context is still appended, so
            // it yields a different key than null does.
            result = string.Format("CR:{0} CH:{1}", circleID, channelID);
            if (objectPath != null)
            {
                result = result + " OP:" + objectPath;
            }
            if (context != null)
            {
                result = result + " CTX:" + context;
            }
            return result;
        }
    }
}
