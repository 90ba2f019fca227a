/*
 * Holds the process-wide Lucene index and searcher pair, plus helpers that turn raw hits into
 * display-ready entries. The singleton is built in a static initializer, creating the index first
 * and handing it to the searcher, so both use one index directory and analyzer. Hits from
 * PaSearchLuceneSearch.SearchLucene come back through PopulateTransientPropertiesForSearchResults,
 * which fills UI-only fields and stores the list on the result object.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MessagesPCL;

namespace PAClientShared
{
    public class SearchProgressEvent : EventArgs
    {
        public int PercentDone { get; set; }
        public SearchProgressEvent()
        {
        }

    }
    public class PaSearchGlobal
    {
        static IPALog log
        {
            get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; }
        }

        static IPALog m_log = null;
        static PaSearchGlobal _instance = new PaSearchGlobal();

        public PaSearchLuceneSearch LuceneSearch; 
        public PaSearchLuceneIndex LuceneIndex; 


        public static int MAX_SEARCH_RESULTS = 200;



        #region Singleton
        public static PaSearchGlobal Instance { get { return _instance; } }

       

        public System.EventHandler SearchProgressUpdate = null; 



        PaSearchGlobal()
        {
              

            LuceneIndex = new PaSearchLuceneIndex();
            LuceneSearch = new PaSearchLuceneSearch(LuceneIndex); 

        }


        public static void PopulateTransientPropertiesForSearchResults(dtoResult dto, List<PaQueryResultEntry> entries)
        {
            // SearchLucene returns null when no index exists, which arrives here as a failed
            // result rather than an empty list.
            if (entries == null)
            {
                dto.Failed("There was a problem returning search results."); 
                return;
            }

            // One cache for the whole result set, so profile lookups are shared across entries.
            var memoizeProfileImagePath = new Dictionary<string,MasterProfileSettings>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var entry in entries)
            {
                PopulateTransientPropertiesForSearch(entry, memoizeProfileImagePath); 
            }

            // Set even if some entries threw, because each entry logs and swallows its own errors.
            dto.Result = true;
            dto.ObjectData1 = entries; 
        }

        private static void PopulateTransientPropertiesForSearch(PaQueryResultEntry entry, Dictionary<string, MasterProfileSettings> memoizeProfileImagePath)
        {
            try
            {
                if (entry.paqre_SourceDateFormatted_transient.IsNullEmpty())
                    entry.paqre_SourceDateFormatted_transient = entry.paqre_SourceDateUTC.ToLocalTime().ToString("MM/dd/yyyy HH:mm");

                entry.paqre_PaObjTypeImagePath_transient = WellKnownImages.GetImageForPaObjectType(entry.paqre_PaObjectType);
                entry.paqre_PaObjTypeDescription_transient = PaObjectTypeUiInfo.GetObjectTypeDescription(entry.paqre_PaObjectType);

                MasterProfileSettings.FillInProfileImageOptimized(entry,memoizeProfileImagePath);


            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);

            }
        }

        /// <summary>
        /// Visual Highlight Results
        /// </summary>
        /// <param name="markupText"></param>
        /// <param name="searchTermList"></param>
        /// <returns></returns>
        internal static string HighlightResults(string markupText, List<string> searchTermList)
        {
            // Text and terms are both escaped first, so matching runs on encoded text and the mark
            // tags are the only raw HTML. Matches are literal and case-insensitive and are
            // replaced by the encoded term, so the term cost turns Cost into <mark>cost</mark>.
            var newText = markupText.EscapeHtml(); 
            foreach (var term in searchTermList)
            {
                var encodedTerm = term.EscapeHtml();
                var rx = new Regex(Regex.Escape(encodedTerm), RegexOptions.IgnoreCase);
                newText = rx.Replace(newText, m => $"<mark>{encodedTerm}</mark>");
            }

            return newText;
        }
        #endregion
    }
}
