/*
 * Answers permission checks by resolving the ACL for a context and matching its entries against
 * the current user. GetACLForContextOrMaybeAncestor looks up a context's ACL in the host's
 * security settings. When allowed, it walks up from a document container to its channel, then to
 * the circle, and finally to a default ACL. DemandSecurity uses that lookup and collects the
 * user's master profile ID, group IDs and special principal IDs. It then subtracts each matching
 * entry's grants from the required permissions. GetACLForExactContext turns the walk off and
 * returns an empty ACL instead of null.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MessagesPCL;

#endregion

namespace PAClientShared
{
    public class SecurityCommon
    {
        private static IPALog m_log;
        private static IPALog log { get { if (m_log == null) { m_log = Logging.GetClassLogger(""); } return m_log; } }

        /// <summary>
        /// Returns true only when the required permissions are fully covered by ACEs for the user,
        /// one of the user's groups, Everyone, or Owner when the user created the context. A
        /// missing host, a null ACL or any exception gives false. Example: required {View, Edit},
        /// an Everyone ACE grants View and a group ACE grants Edit. After the first ACE the list is
        /// {Edit}; after the second it is empty, so the result is true. An empty required list with
        /// a found ACL also gives true.
        /// </summary>
        public static bool DemandSecurity(String hostId, String channelId, PaObjectType ctxType, String ctxId, List<SecPermission> requiredPermissions)
        {
            var result = false;
            var permsForLog = String.Empty;
            try
            {
                // Computed before anything can fail, so the exception log can still show which
                // permissions were demanded.
                permsForLog = String.Join(",", requiredPermissions);
                var securitySettingsForCtx = GetACLForContextOrMaybeAncestor(hostId, channelId, ctxType, ctxId);
                if (securitySettingsForCtx != null)
                {
                    var host = hostId.GetFendadorHostByID();
                    if (host == null)
                    {
                        log.WarnFormat("{0} could not find host {1}", (new StackFrame()).GetMethod().Name, hostId);
                    }
                    else
                    {
                        var principalIDs = new List<string>();

                        var thisUserMPFId = host.PeerCache.GetMasterProfileCurrentUser().MasterProfileID;
                        principalIDs.Add(thisUserMPFId);
                        principalIDs.AddRange(host.PaGroupCache.GetGroupIdsByMasterProfileId(thisUserMPFId));
                        // Everyone always applies. Owner is added only when this user is the
                        // context's creator, so an ACE for OWNER_ID matches only that creator.
                        principalIDs.AddRange(AddSpecialPrincipalIds(host, channelId, thisUserMPFId, securitySettingsForCtx.CreatorOwnerID));

                        foreach (var ace in securitySettingsForCtx.SecurityACEs)
                        {
                            if (principalIDs.Contains(ace.PrincipalID, true))
                            {
                                // Full control meets any requirement at once, so the remaining
                                // list is emptied and the scan stops.
                                if (ace.PermissionsGranted.Contains(SecPermission.SecPerm_FullControl))
                                {
                                    requiredPermissions.Clear();
                                    break;
                                }

                                log.InfoFormat("{0} reqPerms are {1} before", (new StackFrame()).GetMethod().Name, requiredPermissions.Count);
                                // Grants add up across all matching ACEs, so different permissions
                                // can come from different entries. Except also drops duplicate
                                // requirements.
                                requiredPermissions = requiredPermissions.Except(ace.PermissionsGranted).ToList();
                                log.InfoFormat("{0} reqPerms are {1} after", (new StackFrame()).GetMethod().Name, requiredPermissions.Count);
                                if (requiredPermissions.Count == 0) break;
                            }
                        }
                        // Also reached when no ACE matched; then the result is true only if
                        // nothing was required.
                        result = requiredPermissions.Count == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => permsForLog));
            }
            log.InfoFormat("{0} returning {1}", (new StackFrame()).GetMethod().Name, result);
            return result;
        }

        /// <summary>
        /// Builds the special principal IDs that apply to this user for a context whose creator is
        /// creatorOwnerID. DemandSecurity adds the result to the IDs it matches ACEs against.
        /// </summary>
        private static List<String> AddSpecialPrincipalIds(FendaDorHost host, String channelId, string mpfId, string creatorOwnerID)
        {

            var result = new List<string>();
            result.Add(SecuritySpecialPrincipal.EVERYONE_ID);
            if (creatorOwnerID.EqualsInsensitive(mpfId))
            {
                result.Add(SecuritySpecialPrincipal.OWNER_ID);
            }

            return result;
        }

        /// <summary>
        /// Looks up only the named context and never an ancestor. On a miss it returns a new ACL
        /// with no ACEs, so callers get an object and can use IsSecurityDefined to tell whether the
        /// context has its own entries.
        /// </summary>
        public static SecuritySettingsForContext GetACLForExactContext(String hostId, String channelId, PaObjectType contextType, String contextID)
        {
            var result = SecurityCommon.GetACLForContextOrMaybeAncestor(hostId, channelId, contextType, contextID, false);
            if (result == null)
            {
                result = new SecuritySettingsForContext();
                result.t_ContextID = contextID;
                result.t_ContextType = StringEnum.GetStringValue(contextType);
            }
            return result;
        }


        /// <summary>
        /// With recurseIfNotFound true, the lookup goes from a document container in the channel's
        /// collection, to the channel, to the circle keyed by hostId, and then to GetDefaultACL.
        /// Example: a container miss in channel C calls this for (ContextChannel, C). A miss there,
        /// where contextID equals channelId, calls it for the circle. Any other context type logs
        /// an error and returns null.
        /// </summary>
        public static SecuritySettingsForContext GetACLForContextOrMaybeAncestor(String hostId, String channelId, PaObjectType contextType, String contextID, bool recurseIfNotFound = true)
        {
            SecuritySettingsForContext result = null;
            try
            {
                log.InfoFormat("{0}-{1}  channel:{2} ctxType:{3} ctxId:{4}",
                   (new StackFrame()).GetMethod().Name, hostId, channelId, contextType, contextID);
                var host = hostId.GetFendadorHostByID();
                if (host == null)
                {
                    log.WarnFormat("{0} could not find host {1}", (new StackFrame()).GetMethod().Name, hostId);
                }
                else
                {
                    if (contextType == PaObjectType.ContextCircle)
                    {
                        // The circle's ACL sits in the collection fetched with an empty channel
                        // ID, keyed by the host ID rather than by contextID.
                        var sharedCollection = host.SoMgr.GetSecuritySettingsCopy(hostId, String.Empty);
                        if (sharedCollection != null)
                            sharedCollection.TryGetValue(hostId, out result);
                        if (result == null && recurseIfNotFound)
                        {
                            // The default ACL is used only when recursion is allowed, so an exact
                            // lookup of the circle can still return null.
                            result = SecuritySettingsForContext.GetDefaultACL(String.Empty);
                        }
                    }
                    else if (contextType == PaObjectType.ContextChannel || contextType == PaObjectType.SharedDocumentsContainer)
                    {
                        //Channel and SharedDocumentsContainer can be stored in the same dictionary
                        var sharedCollection = host.SoMgr.GetSecuritySettingsCopy(hostId, channelId);
                        // With no collection for this channel, the lookup goes straight to the
                        // circle and passes recurseIfNotFound on, so an exact lookup here reads
                        // only the circle's own ACL.
                        if (sharedCollection == null)
                        {
                            result = GetACLForContextOrMaybeAncestor(hostId, String.Empty, PaObjectType.ContextCircle, hostId, recurseIfNotFound);
                        }
                        else
                        {
                            if (contextID.IsNullEmpty())
                            {
                                EH.StdLog("Programmer error, should always have a contextID", log, 70000, null, true, null,
                                    ReflectionHelper.PrintNameVal(() => channelId),
                                    ReflectionHelper.PrintNameVal(() => contextType));
                                // An empty context ID resolves to the root.
                                if (recurseIfNotFound)
                                    result = GetACLForContextOrMaybeAncestor(hostId, String.Empty, PaObjectType.ContextCircle, hostId);
                            }
                            else
                            {
                                // TryGetValue leaves result null on a miss, which drives the
                                // ancestor branch below.
                                sharedCollection.TryGetValue(contextID, out result);
                                if (result != null)
                                {
                                    log.InfoFormat("{0} found a matching ACL for ctxID:{1}  ctxType:{2}", (new StackFrame()).GetMethod().Name, contextID,
                                        contextType);
                                }
                                else if (recurseIfNotFound)
                                {
                                    // If the channel's own ACL is missing, the next level is the
                                    // circle. Any other context ID falls back to its channel
                                    // first.
                                    if (contextID.EqualsInsensitive(channelId))
                                    {
                                        result = GetACLForContextOrMaybeAncestor(hostId, String.Empty, PaObjectType.ContextCircle, hostId);
                                    }
                                    else
                                    {
                                        result = GetACLForContextOrMaybeAncestor(hostId, channelId, PaObjectType.ContextChannel, channelId);
                                    }
                                }
                            }

                            // Reaching this point with recursion on and no ACL means every level,
                            // including the default, produced nothing. This is logged and null is
                            // returned.
                            if (result == null && recurseIfNotFound)
                            {
                                EH.StdLog("Programmer recursion error - at this point we should ALWAYS have an ACL. Wake up Dana.", log,
                                    70000, null, true, null,
                                    ReflectionHelper.PrintNameVal(() => contextType),
                                    ReflectionHelper.PrintNameVal(() => channelId),
                                    ReflectionHelper.PrintNameVal(() => contextID));
                            }
                        }
                    }
                    else
                    {
                        EH.StdLog("Bad context type passed", log, 70000, null, true, null,
                            ReflectionHelper.PrintNameVal(() => contextID),
                            ReflectionHelper.PrintNameVal(() => contextType));
                    }

                    // The ACL found may belong to an ancestor, but it is stamped with the
                    // requested context ID and type. On recursion each level stamps it in turn, so
                    // the outermost call's values are the ones that remain.
                    if (result != null)
                    {
                        result.t_ContextID = contextID;
                        result.t_ContextType = StringEnum.GetStringValue(contextType);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and whatever result was assigned so far, possibly null,
                // is returned.
                EH.StdLogException(log, ex, ReflectionHelper.PrintNameVal(() => contextType), ReflectionHelper.PrintNameVal(() => contextID));
            }
            return result;
        }
    }
}
