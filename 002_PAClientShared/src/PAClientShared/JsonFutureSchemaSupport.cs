/*
 * Restores JSON properties that a re-serialization dropped: given the original text and the newer
 * copy, it copies back each top-level property found only in the original, unless its name starts
 * with a configured excluded prefix. RestoreJsonBitsWeDontKnowAbout parses both texts and passes
 * them to SyncMissingSchemaElements, which hands keys present on both sides to
 * ProcessBothSidesExist. ProcessJObject pairs one object from an original array with the modified
 * array item that has the same registered key value, then syncs those two objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using SQLite;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PAClientShared
{
    public partial class JsonFutureSchemaSupport
    {
        private static IPALog m_log; private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }
        //.....................................................................

        private List<string>                        m_pureDataNodes = new List<string>();
        private List<Tuple<string, string>>         m_jRegisteredArrayKeys = new List<Tuple<string, string>>();
        private List<string>                        m_PropertyPrefixNamesToIgnore = new List<string>();

        /// <summary>
        /// Stores the caller's list references, not copies, so later changes the caller makes to
        /// these lists affect matching.
        /// </summary>
        public JsonFutureSchemaSupport(List<string> pureDataNodes, List<Tuple<string, string>> jRegisteredArrayKeys, List<string> prefixExclusions)
        {
            m_pureDataNodes         = pureDataNodes;
            m_jRegisteredArrayKeys  = jRegisteredArrayKeys;
            m_PropertyPrefixNamesToIgnore = prefixExclusions;
        }

        /// <summary>
        /// Returns true with joOut set to the modified JObject. Invalid JSON in either argument is
        /// logged and yields false with joOut null. Example: original {"a":1,"b":2} and modified
        /// {"a":1} give {"a":1,"b":2}, unless "b" starts with an excluded prefix.
        /// </summary>
        public bool RestoreJsonBitsWeDontKnowAbout(string jsonOriginalBeforeIUpdatedIt, string jsonWithStuffMissingBecauseISerializedItWithOldCode, out object joOut)
        {
            var bRet = false;
            joOut = null;
            try
            {
                JObject joOriginal = JObject.Parse(jsonOriginalBeforeIUpdatedIt);
                JObject joMissingStuff = JObject.Parse(jsonWithStuffMissingBecauseISerializedItWithOldCode);

                SyncMissingSchemaElements(joOriginal, joMissingStuff, true);

                joOut = joMissingStuff;//return the new json that contains the missing stuff
                bRet = true;
            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => jsonOriginalBeforeIUpdatedIt), ReflectionHelper.PrintNameVal(() => jsonWithStuffMissingBecauseISerializedItWithOldCode)); }

            return bRet;
        }

        private void SyncMissingSchemaElements(JObject jOri, JObject jMod, bool doMergeThisLevel)
        {
            //if there are attributes in jOri that are NOT in jMod, prepopulate jMod with them.  recursively

            // save list of jMod properties because we'll modify the actual list later.
            IList<string> modPropertyList = jMod.Properties().Select(p => p.Name).ToList();

            // A key present in both objects is handed to ProcessBothSidesExist. A key present only
            // in jOri is copied when doMergeThisLevel is true and skipped otherwise.
            foreach (KeyValuePair<string, JToken> kvOri in jOri)
            {
                if (modPropertyList.Contains(kvOri.Key))
                {
                    ProcessBothSidesExist(jMod, kvOri);
                }
                else if (doMergeThisLevel)
                {
                    bool bIgnoreProperty = false;
                    // The loop does not stop at the first match, so a key matching two prefixes is
                    // logged once for each; it is skipped as soon as any prefix matches.
                    foreach (var ignoreProp in m_PropertyPrefixNamesToIgnore)
                    {
                        if (kvOri.Key.StartsWith(ignoreProp))
                        {
                            bIgnoreProperty = true;
                            EH.LogOnce(log, 5, false, 40000, "{0} is ignoring node {1} due to prefix exclusion", new StackFrame().GetMethod().Name, kvOri.Key);
                        }
                    }
                    if (!bIgnoreProperty)
                    {
                        log.InfoFormat("{0} merging back in missing node {1}", new StackFrame().GetMethod().Name, kvOri.Key);
                        jMod[kvOri.Key] = kvOri.Value;
                    }
                }
            }
        }

        private bool ProcessJObject(JToken kvOriArrayItem, KeyValuePair<string, JToken> kvOri, JObject jMod)
        {
            var bRet = true;
            var oriKey = string.Empty;

            try
            {
                oriKey = kvOri.Key;
                JObject joOriginal = (JObject)kvOriArrayItem;

                //can we restore missing nodes in the original json object?  We need to match up the array items.
                //does the developer previously specify keys to use for mathch up?
                var sKeyName = m_jRegisteredArrayKeys.Where(qry => qry.Item1 == kvOri.Key).Select(qry => qry.Item2).FirstOrDefault();
                if (sKeyName == null)
                {
                    var keyNotFound = kvOri.Key;
                    EH.StdLog("dev did not register this obj graph array - we need to know how to match items on both sides, so need to know key property"
                            , log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => keyNotFound));

                    // This is the only path that returns false; an exception is logged but leaves
                    // the result true.
                    bRet = false;
                }
                else
                {
                    var joRefKeyProperty = joOriginal[sKeyName];
                    var joMissingStuffArray = jMod[kvOri.Key];
                    foreach (JObject itemMod in (JArray)jMod[kvOri.Key])
                    {
                        foreach (KeyValuePair<string, JToken> itemMissingStuff in itemMod)
                        {
                            if (itemMissingStuff.Key == sKeyName)
                            {
                                // Values are compared as text, so 7 and "7" match. If the original
                                // item lacks the key property, this ToString call throws and the
                                // catch logs it.
                                if (itemMissingStuff.Value.ToString() == joRefKeyProperty.ToString())
                                {
                                    SyncMissingSchemaElements(joOriginal, itemMod, true);
                                    // Leaves the property loop of itemMod right after it may have
                                    // gained new properties. Other items in the modified array
                                    // with the same key value are still synced.
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => oriKey)); }
            return bRet;
        }
    }
}
