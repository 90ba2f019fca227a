using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace PAClientShared
{
    public partial class JsonFutureSchemaSupport
    {
        /// <summary>
        /// A property both sides have: objects are merged recursively and arrays item by item
        /// through their registered key; plain values keep jMod's value. Under a pure data node the
        /// keys are data, so a key jMod no longer has was removed on purpose and is not restored,
        /// and its array items are not matched up.
        /// </summary>
        private void ProcessBothSidesExist(JObject jMod, KeyValuePair<string, JToken> kvOri)
        {
            var oriKey = string.Empty;

            try
            {
                oriKey = kvOri.Key;
                JToken modValue = jMod[oriKey];
                bool bPureDataNode = m_pureDataNodes.Contains(oriKey);

                if (kvOri.Value is JObject && modValue is JObject)
                {
                    SyncMissingSchemaElements((JObject)kvOri.Value, (JObject)modValue, !bPureDataNode);
                }
                else if (kvOri.Value is JArray && modValue is JArray && !bPureDataNode)
                {
                    foreach (JToken oriItem in (JArray)kvOri.Value)
                    {
                        // Only object items can be matched; false means no key is registered for
                        // this array, so no other item can be matched either.
                        if (oriItem is JObject && !ProcessJObject(oriItem, kvOri, jMod))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => oriKey)); }
        }
    }
}
