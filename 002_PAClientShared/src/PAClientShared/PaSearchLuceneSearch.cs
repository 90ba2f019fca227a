/*
 * Runs queries against the Lucene index held by a PaSearchLuceneIndex: a lookup of one document by
 * its uuid field, and a free-text search that turns hits into PaQueryResultEntry objects. Free
 * text is first rewritten by AutoInsertPlusAndWildcardSigns into Lucene syntax with required terms
 * and contains-style wildcards, then parsed with the index's analyzer against the contents field.
 * Each call opens and disposes its own DirectoryReader, so no reader is kept between searches.
 * EscapeForLucene separately backslash-escapes Lucene's reserved characters in literal text.
 */
#region


using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using MessagesPCL;

#endregion


namespace PAClientShared
{
    public class PaSearchLuceneSearch
    {

        static IPALog log
        {
            get { if (m_log == null) m_log = Logging.GetClassLogger(""); return m_log; }
        }

        static IPALog m_log = null; 
        PaSearchLuceneIndex m_index;

        List<string> appsLoaded = new List<string>();


        public PaSearchLuceneSearch(PaSearchLuceneIndex index)
        {
            m_index = index;
        }

      


        /// <summary>
        /// Returns the top hit for the uuid, or null when nothing matches or the index cannot be
        /// opened or queried; extra matches are only logged.
        /// </summary>
        public Document GetDocumentByUuid(string uuid)
        {

            Document doc = null;
            
            try
            {
                using (var reader = DirectoryReader.Open(m_index._IndexDirectory))
                {
                    var searcher = new IndexSearcher(reader);

           


                    string defaultField = "contents";
                    var analyzer = m_index.analyzer; // the index's analyzer keeps the uuid whole as one term

                    var parser = new QueryParser(LuceneVersion.LUCENE_48, defaultField, analyzer);
                    parser.AllowLeadingWildcard = true;

                    // Quoting parses the uuid as one phrase on the uuid field, and the leading +
                    // makes the clause required.
                    var qstr = $"+(uuid:\"{uuid}\")";
                    log.DebugFormat("{0} for uuid {1}",new StackFrame().GetMethod().Name,uuid);


                    Query query = parser.Parse(qstr);

                    // Collecting up to 500 hits lets the warning report how many duplicates exist,
                    // capped at 500.
                    var collector = TopScoreDocCollector.Create(500, true);
                    searcher.Search(query, collector);
                    var hits = collector.GetTopDocs().ScoreDocs;

                    bool ifFoundMoreThanOne = false;
                    if (hits.Length >= 1)
                    {
                        doc = searcher.Doc(hits[0].Doc);
                        if (hits.Length > 1)
                        {
                            ifFoundMoreThanOne = true;
                        }
                    }

                    if (ifFoundMoreThanOne)
                    {
                        log.WarnFormat("{0} found {1} documents matching -->{2}<--",
                            new StackFrame().GetMethod().Name,
                            hits.Length, qstr);
                    }
                }

            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ()=>uuid);
            }


            return doc; 
        }

        /// <summary>
        /// Returns null when no index exists, an empty list for blank text, otherwise at most
        /// maxResults entries picked by score but ordered newest first.
        /// </summary>
        public List<PaQueryResultEntry> SearchLucene(string searchText, int maxResults)
        {
            // The rewrite trims first, so whitespace-only input becomes empty and skips the search
            // below.
            AutoInsertPlusAndWildcardSigns(ref searchText);

            log.InfoFormat("IMPORTANT: DoSearch criteria text is {0}",searchText); 

            var results = new List<PaQueryResultEntry>();
            
            try
            {

                var et = new ElapsedTimer(new StackFrame().GetMethod().Name);

                if (!DirectoryReader.IndexExists(m_index._IndexDirectory))
                {
                    log.WarnFormat("Index does not exist: {0}",m_index._IndexDirectory);
                    return null;
                }

                if (searchText.Trim().NotNullEmpty())
                {


                    string defaultField = "contents";

                    using (var reader = DirectoryReader.Open(m_index._IndexDirectory))
                    {
                        var searcher = new IndexSearcher(reader);

                        var parser = new QueryParser(LuceneVersion.LUCENE_48, defaultField, m_index.analyzer);

                        // Needed because rewritten terms usually start with *, as in +*cost*,
                        // which the classic parser rejects otherwise.
                        parser.AllowLeadingWildcard = true;

                        Query query = parser.Parse(searchText);

                        // Picks the maxResults best-scoring hits; the date sort below only
                        // reorders this set.
                        var hits = searcher.Search(query, maxResults);
                        et.ElapsedMs("Lucene Search");

                        // Split on single spaces of the rewritten text, so each term includes any
                        // + and * the rewrite added, e.g. +*cost*.
                        List<String> searchTermList = new List<string>(Regex.Split(searchText, " "));
                        // Topic names are cached per topic ID for this call only; a null name is
                        // cached too, so a missing topic is looked up once.
                        Dictionary<string, string> channelNameCache = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                        foreach (var result in hits.ScoreDocs)
                        {
                            PaQueryResultEntry entry = new PaQueryResultEntry();
                            var doc = searcher.Doc(result.Doc);
                            entry.paqre_AppID = doc.Get("appid");
                            entry.paqre_TopicID = doc.Get("channelid");
                            FendaDorHost appInfo = PaConverters.GetFendadorHostByID(entry.paqre_AppID);
                            // Hits whose app ID resolves to no host keep empty circle and channel
                            // names and skip the file revision lookup.
                            if (appInfo != null)
                            {
                                entry.paqre_CircleName = appInfo.GetCircleName();
                                string channelName = String.Empty;
                                if (!channelNameCache.TryGetValue(entry.paqre_TopicID, out channelName))
                                {
                                    channelName = appInfo.GetMergedTopicByID(entry.paqre_TopicID)?.PrivateSettings?.Name;
                                    channelNameCache[entry.paqre_TopicID] = channelName;
                                }
                                entry.paqre_ChannelName = channelName;
                            }
                            entry.paqre_NotifEntryMessage = doc.Get("contents");
                            entry.paqre_NotifEntryMessageHighlighted =
                                PaSearchGlobal.HighlightResults(entry.paqre_NotifEntryMessage, searchTermList);
                            entry.paqre_SourceMsgID = doc.Get("uuid");
                            entry.paqre_SourceMPFID = doc.Get("mpfid");
                            entry.paqre_SourceDateUTC =
                                DateTools.StringToDate(doc.Get("createdateutc"));
                            entry.paqre_Context = doc.Get("contextpath");
                            entry.paqre_ObjectPath = doc.Get("objectpath");
                            // A missing padoctype field makes GetField return null, and
                            // reading it then throws. That ends the whole loop in the catch below.
                            entry.paqre_PaObjectType =
                                (PaObjectType) ConvertSafe.ToInt32(doc.GetField("padoctype")
                                    .GetStringValue(), 0);

                            if (entry.paqre_PaObjectType == PaObjectType.EmbeddedFileRev && appInfo != null)
                            {
                                // Only embedded file revisions get a base revision ID, read from
                                // the host's file map by object path, or null if it has no record.
                                entry.paqre_BaseRevisionID_transient = appInfo
                                    .FileMapManager.GetCopyOfGlobalFileRecordFromFMAP(entry.paqre_ObjectPath)
                                    ?.BaseRevisionID;
                            }
                            results.Add(entry);
                        }
                        et.ElapsedMs("Filling out");
                    }
                    et.ElapsedMs("PopulateTransientProperties");
                    // Descending by source date, so the newest hit comes first.
                    results.Sort((a, b) => b.paqre_SourceDateUTC.CompareTo(a.paqre_SourceDateUTC));
                    et.ElapsedMs("Sort");
                }



                
            }
            catch (Exception ex)
            {
                // Because results is filled in place, an exception partway through still returns
                // the entries built before it.
                EH.StdLogException(log, ex, ()=>searchText, ()=>maxResults);
            }


            return results;
        }


        /// <summary>
        /// PERFORMANCE CONCERNS:  https://stackoverflow.com/questions/1445900/do-stringbuilder-replace-and-stringreplace-mind-a-larger-size-of-text
        /// </summary>
        /// <param name="haystack"></param>
        public static void EscapeForLucene(ref string haystack, bool logTransformation = true)
        {
            string orig = haystack; 
            try
            {
                // The split yields the reserved tokens with && and || kept as pairs; backslash
                // comes first so backslashes added for later tokens are not escaped again. Traced:
                // c++ (x) becomes c\+\+ \(x\).
                string[] reservedChars = Regex.Split(@"\ + - && || ! ( ) { } [ ] ^ "" ~ * ? :", " ");
                foreach (var reservedChar in reservedChars)
                {
                    haystack = haystack.Replace(reservedChar, @"\" + reservedChar);
                }

                if (logTransformation & (orig != haystack))
                {
                    log.InfoFormat("{0} transformed =>{1}<= to =>{2}<=", new StackFrame().GetMethod().Name, orig, haystack); 
                }
            }
            catch (Exception ex)
            {
                // A ref parameter cannot be captured by a lambda, so its current value is copied
                // to a local.
                string haystackL = haystack;
                EH.StdLogException(log, ex, ()=>haystackL);
            }
        }


        /// <summary>
        /// Loosely converts a standard search phrase into a Lucene query (Phase I rules).
        /// Nothing is changed if the query already contains a + sign.
        /// Underscores outside quotes are turned into spaces.
        /// When simple-search wildcards are enabled in the settings:
        ///   a single word is wrapped in wildcards (so contains is the way queries are done),
        ///   and unless the query uses AND, OR or NOT, every search term starts with a + (AND).
        ///   This means it must match, in all documents returned.
        ///  Using leading wildcards (*cost) will be slower.
        /// </summary>
        /// <param name="searchText"></param>
        public static void AutoInsertPlusAndWildcardSigns(ref string searchText)
        {
            // Kept so an exception restores the caller's text exactly, untrimmed.
            string origQry = searchText;
            try
            {
                searchText = searchText.Trim();
                var finalFullQry = string.Empty;

                // Text containing a + is passed on as typed apart from trimming.
                bool stillRunning = searchText.NotContainsInsensitive(@"+");
                if (stillRunning)
                {
                    var ifAlsoSimpleWildcards = FendaDorConfig.Settings.SearchAutoWildcardSimpleSearches;

                    var ifWithinQuotes = false;
                    var ifTokenStart = false;

                    const string plusSign = @"+";

                    var tokenNext = string.Empty;
                    var tokenLast = string.Empty;
                    var tokenCur = string.Empty;
                    var tokenLastLast = string.Empty;

                    // Checked once on the whole text: a spaced AND, OR or NOT anywhere stops the
                    // inserted + signs for every term, so cost AND report becomes *cost* AND
                    // *report*.
                    var hadSearchKeyword = HasSearchKeyword(searchText);

                    for (var x = 0; x < searchText.Length; x++)
                    {
                        var currentChar = searchText.Substring(x, 1);

                        // Parentheses, + and - go straight to the output and become tokenLast,
                        // which later decides whether the next token gets a +.
                        if (currentChar.IndexOfAny(@"()+-".ToCharArray()) >= 0)
                        {
                            finalFullQry += currentChar;
                            tokenLast = currentChar;
                            continue;
                        }

                        // A space reached while a token is still open outside quotes closes it;
                        // with wildcards on, a * is added unless the previous character was one.
                        if (currentChar == @" " & ifTokenStart && ifWithinQuotes == false)
                        {
                            ifTokenStart = false;
                            if (ifAlsoSimpleWildcards && (tokenLast != @"*")) finalFullQry += @"*";
                            finalFullQry += currentChar;
                            tokenLast = currentChar;
                            continue;
                        }

                        if (currentChar == @" " && ifTokenStart == false)
                        {
                            finalFullQry += currentChar;
                            tokenLast = currentChar;
                            continue;
                        }

                        // Each quote toggles the state, so spaces inside a pair stay in one token
                        // and the phrase is not wildcarded: "big cost" becomes +"big cost".
                        if (currentChar == @"""")
                        {
                            ifWithinQuotes = !ifWithinQuotes;
                        }

                        // token start stuff
                        if (ifTokenStart == false)
                        {
                            ifTokenStart = true;
                            tokenCur = string.Empty;
                            // Remembers the character just before this token, e.g. the - in -cost,
                            // so a negated term is not also made required.
                            tokenLastLast = tokenLast;
                        }

                        // Underscores outside quotes become spaces inside the token, so big_cost
                        // becomes +*big cost* with wildcards on.
                        if ((ifTokenStart && ifWithinQuotes == false) && currentChar == @"_")
                        {
                            currentChar = @" ";
                        }

                        tokenCur += currentChar;

                        tokenNext = @" ";
                        if (searchText.Length > x + 1)
                            tokenNext = searchText.Substring(x + 1, 1);

                        // token end stuff
                        if ((ifWithinQuotes == false) & ifTokenStart)
                        {
                            // A token ends at a following space, a closing parenthesis or the end
                            // of the text, never inside quotes.
                            if ((tokenNext == @" ") || (tokenNext == @")"))
                            {
                                ifTokenStart = false;

                                var ifCurrentTokenIsSearchKeyword = IsSearchKeyword(tokenCur);

                                if (ifAlsoSimpleWildcards)
                                {
                                    var ifLastTokenEmpty = false;
                                    if (tokenLastLast.IndexOfAny(@"+-".ToCharArray()) < 0) ifLastTokenEmpty = true;

                                    // Field queries such as uuid:abc and the keywords keep their
                                    // text; other words become *word*, leaving an existing leading
                                    // or trailing * or quote alone.
                                    if ((tokenCur.IndexOfAny(@":".ToCharArray()) < 0) & (ifCurrentTokenIsSearchKeyword == false))
                                    {
                                        if (tokenCur.Left(1).IndexOfAny(@"""*".ToCharArray()) < 0) tokenCur = @"*" + tokenCur;
                                        if (tokenCur.Right(1).IndexOfAny(@"""*".ToCharArray()) < 0) tokenCur += @"*";
                                    }

                                    // Traced: cost report gives +*cost* +*report*, and -cost gives
                                    // -*cost*.
                                    if (ifLastTokenEmpty && ifCurrentTokenIsSearchKeyword == false &&
                                        hadSearchKeyword == false) tokenCur = plusSign + tokenCur;
                                }

                                // With wildcards off the token goes out unchanged apart from
                                // underscores, and no + is added.
                                finalFullQry += tokenCur;
                            }
                        }

                        tokenLast = currentChar;
                    }

                    searchText = finalFullQry;
                }

                log.InfoFormat("IMPORTANT: AutoInsertPlusSigns modified query is {0}", searchText);

                return;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in AutoInsertPlusSigns - {0}", ex.ToString()); 
                searchText = origQry;
                return;
            }
        }


        /// <summary>
        /// Keywords count only with a space on each side, so trimmed text starting with AND is not
        /// treated as using keywords.
        /// </summary>
        static bool HasSearchKeyword(string test)
        {
            bool ret = false;
            try
            {
                if (
                    test.ContainsInsensitive(" AND ")
                    || test.ContainsInsensitive(" OR ")
                    || test.ContainsInsensitive(" NOT ")
                )
                {
                    ret = true; 
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in HasSearchKeyword - {0}", ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// The trimmed token must equal the keyword, so ANDROID is not one.
        /// </summary>
        static bool IsSearchKeyword(string curToken)
        {
            bool ret = false;
            try
            {
                if (
                    curToken.EqualsInsensitiveTrim("AND")
                    || curToken.EqualsInsensitiveTrim("OR")
                    || curToken.EqualsInsensitiveTrim("NOT")
                    )
                {
                    ret = true; 
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error in IsSearchKeyword - {0}", ex.ToString());
            }

            return ret;
        }

    }
}
