using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using MessagesPCL;

using static PAClientShared.G;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PAClientShared
{
    /// <summary>
    /// Turns pending invite join requests (InviteRequestJobs in settings) into joined circles once
    /// the server reports the request was approved, storing the circle keys on the device.
    /// </summary>
    public class PendingInviteProcessor
    {
        private static IPALog m_log;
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

        /// <summary>
        /// Runs every queued job under a named mutex with a short wait. If another thread holds the
        /// mutex, this pass is skipped with a warning rather than waiting for it.
        /// </summary>
        internal void CheckPendingJobs()
        {
            using (PaMutex pending = new PaMutex(GetType().Name, PaConstants.Threading.MUTEX_SHORT_WAIT))
            {
                if (pending.OwnsMutex)
                {
                    // ToList takes a snapshot because CheckJob removes finished jobs from
                    // InviteRequestJobs; enumerating the live list while it shrinks would throw.
                    foreach ( InviteRequestJob job in FendaDorConfig.Settings.InviteRequestJobs.Select(qry => qry).ToList())
                    {
                        // Per-job status and text are not used here. A job that is not finished
                        // simply stays queued for the next pass.
                        string detailsText = string.Empty;
                        CheckJob( job, out detailsText);
                    }
                } else {
                    log.WarnFormat("{0} cannot run, another thread is running it already.", new StackFrame().GetMethod().Name);
                    
                }
            }
        }

        /// <summary>
        /// Check the server for a given job
        /// </summary>
        /// <param name="job"></param>
        /// <returns>
        ///     RAVStatusType.PENDING - the authentication request is not answered yet
        ///     RAVStatusType.SUCCESS - We authenticated to receive the key             
        ///     RAVStatusType.FAILED  - We FAILED authentication. detailsText holds the specific error
        /// </returns>
        public MessagesPCL.RAVStatusType CheckJob( InviteRequestJob job, out string detailsText)
        {
            // Starts as PENDING. Every path that does not set SUCCESS or FAILED returns this value, and
            // the job stays queued.
            RAVStatusType retVal = RAVStatusType.PENDING;
            detailsText = string.Empty;

            try
            {
                log.InfoFormat("Checking InviteRequestJob {0} ravID:{1}", job.InviteID, job.RequestAuthVerificationID);

                string response = ClientShared.Instance.m_webService.GetRAVStatus(job.RequestAuthVerificationID);
                dtoResult result = JsonConvert.DeserializeObject<dtoResult>( response );
                if (result.Result)
                {
                    // Json.NET leaves an object-typed property as a JObject, so ObjectData1 must
                    // be cast before converting it to RAVStatus.
                    RAVStatus rs = ((JObject) result.ObjectData1).ToObject<RAVStatus>();

                    // The request is not answered yet. Returning here leaves detailsText empty and
                    // keeps the job for a later pass.
                    if (rs.Result == RAVStatusType.PENDING)
                    {
                        return RAVStatusType.PENDING;
                    }

                    // A rejected request returns FAILED with the server's text. The job is not
                    // removed here, so it will be checked again on the next pass.
                    if (rs.Result == RAVStatusType.FAILED)
                    {
                        log.WarnFormat("{0} had a failure checking ravID {1} --> {2}", new StackFrame().GetMethod().Name, job.RequestAuthVerificationID, rs.Details);
                        retVal = RAVStatusType.FAILED;
                        detailsText = rs.Details;
                    }
                    else
                    {
                        dtoGetCircleKeys gck = new dtoGetCircleKeys
                        {
                            inviteID = job.InviteID
                        };

                        // Second call: fetches the circle keys for this invite. StringData1..4 of
                        // the reply hold circle ID, encrypted circle key, encrypted circle AES
                        // text and an optional earlier master ID.
                        response = ClientShared.Instance.m_webService.DoWebStuff("unknown", JsonConvert.SerializeObject(gck));
                        dtoResult resultGetCircleKeyID = JsonConvert.DeserializeObject<dtoResult>(response);
                        if (resultGetCircleKeyID.Result)
                        {
                            dtoGetInviteDetails inv = new dtoGetInviteDetails
                            {
                                inviteID = job.InviteID
                            };
                            // Third call: the invite details are needed for CustomerID and
                            // MasterID. A null or failed reply stops the join before anything is
                            // written locally.
                            response = ClientShared.Instance.m_webService.DoWebStuff("unknown", JsonConvert.SerializeObject(inv));
                            dtoResult resultGetInviteDetails = JsonConvert.DeserializeObject<dtoResult>(response);
                            if ( resultGetInviteDetails == null || !resultGetInviteDetails.Result )
                            {
                                detailsText = string.Format("Unable to get invite details.  Invite:" + job.InviteID);
                                log.Error( detailsText );
                                return RAVStatusType.FAILED;
                            }
                            // The invite itself travels as a JSON string inside StringData1, so it
                            // is deserialized a second time.
                            dtoInvite inviteDetails = JsonConvert.DeserializeObject<dtoInvite>(resultGetInviteDetails.StringData1);

                            // for extended license, checking that a license has previously been used means it's a historical device and new MPFID shouldn't be generated
                            // due to paying client device username -> MPFID design logic
                            string masterID = GetMasterIDFromInviteOrRAV( resultGetCircleKeyID, inviteDetails );

                            // These three values come from the circle-key reply, not from the
                            // invite details.
                            string circleID = resultGetCircleKeyID.StringData1;
                            string gckEncrypted = resultGetCircleKeyID.StringData2;
                            string circleAESEncrypted = resultGetCircleKeyID.StringData3;

                            // circleId and gckEncrypted empty or null if usedInviteMode   usedInviteMode = false if new inviteMode.
                            // circleAESEncrypted is empty in inviteMode which indicates circleInviteMaster needs to distribute shared circle key
                            //    so the server knows where/how to send the switch circle key messages
                            if (gckEncrypted.Length > 0 )
                            {
                                // The circle key arrives encrypted to this device's 2k RSA key. It
                                // is decrypted and then re-protected with the platform
                                // IProtectData type, so only cipherCK is written to disk in this
                                // method.
                                byte[] key = EncryptionCore.Decrypt2kToBytes(FendaDorConfig.PrivateKey, gckEncrypted );
                                // ProtectDataType must name a type with a public parameterless
                                // constructor implementing IProtectData. Otherwise this throws,
                                // and the catch below returns FAILED.
                                IProtectData protectData = (IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType);
                                var cipherCK = protectData.Protect(key);

                                // Circle IDs are compared case-insensitively. A repeat join still
                                // reports SUCCESS and still falls through to remove the job and delete
                                // the invite.
                                ClientCircleConfig cc = FendaDorConfig.Settings.ClientCircleInfo_z4.Where(qry => qry.CircleID.ToLower() == circleID.ToLower()).FirstOrDefault();
                                if (cc != null)
                                {
                                    string msg = "You have already joined the circle.";
                                    log.WarnFormat("{0} {1}", msg, circleID);
                                    retVal = RAVStatusType.SUCCESS;
                                    detailsText = msg;
                                }
                                else
                                {
                                    // add to configuration XML
                                    ClientCircleConfig clientCircleConfig = new ClientCircleConfig
                                    {
                                         CircleID = circleID,
                                         MasterID = masterID,
                                         CustomerID = inviteDetails.CustomerID,
                                         DateCircleCreatedJoinedUTC = TimeFix.UtcNow,
                                         DeviceInRejoinMode = true
                                    };
                                    // Settings writes are done under the shared settings mutex,
                                    // and Add and Save happen together. A wait that times out
                                    // throws, so the job stays queued for the next pass.
                                    using (PaMutex pa = new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow: true))
                                    {
                                        FendaDorConfig.Settings.ClientCircleInfo_z4.Add(clientCircleConfig);
                                        FendaDorConfig.Settings.Save();
                                    }
                                    // Reloads from the just-saved settings so running code sees
                                    // the new circle.
                                    ClientShared.Instance.LoadCirclesFromConfiguration(true);

                                    log.InfoFormat("{0} added circle to config: {1}", new StackFrame().GetMethod().Name, circleID);
                                    retVal = RAVStatusType.SUCCESS;
                                    string ckStorageFolder = FendaDorConfig.FendaDorFolder(circleID);

                                    // circle.aes must exist before the next step, which decrypts
                                    // using the AES file path for this circle ID.
                                    File.WriteAllBytes(Path.Combine(ckStorageFolder, "circle.aes"), cipherCK);

                                    // circleAESEncrypted is decrypted to text here and stored as
                                    // circle.pvk in the same folder.
                                    var aesCircleKey = FendaDorEncryption.DecryptAESBase64ToString( FendaDorEncryption.GetCircleAESPathForCircleID(circleID), circleAESEncrypted, null);

                                     // save Epoch key to storage circle.pvk
                                    lock ("circle.pvk")
                                    {
                                        File.WriteAllText(Path.Combine(ckStorageFolder, "circle.pvk"), aesCircleKey);
                                    }
                                }

                                // remove job from list
                                using (new PaMutex(ClientSettings.MOD_SETTINGS_MUTEX, PaConstants.Threading.MUTEX_SHORT_WAIT, lockAndThrow: true))
                                {
                                    FendaDorConfig.Settings.InviteRequestJobs.RemoveAll( qry=> qry.InviteID == job.InviteID);
                                    // The job is removed and saved locally before the server invite is
                                    // deleted. If DeleteInvite throws, the catch reports FAILED even
                                    // though the circle was already joined and the job is gone.
                                    FendaDorConfig.Settings.Save();
                                }

                                // Delete the invite from server
                                ClientShared.Instance.m_webService.DeleteInvite(job.InviteID);
                            }
                            else
                            {
                                // An empty encrypted key ends as FAILED with the job still queued.
                                // No local state has changed at this point.
                                log.ErrorFormat( "{0} failed to GetCircleKey, it was blank for job.InviteID {1}", new StackFrame().GetMethod().Name, job.InviteID );
                                retVal = RAVStatusType.FAILED;
                                detailsText = string.Format("Could not get circle details for this inviteID: {0}", job.InviteID );
                            }
                        }
                        else
                        {
                            retVal = RAVStatusType.FAILED;
                            detailsText = resultGetCircleKeyID.MessageText;
                        }
                    }
                } else {
                    // Failure of the first status call is reported as FAILED with a fixed message.
                    // The server text only goes to the log.
                    log.ErrorFormat( "{0} failed to GetRAVStatus for job.InviteID {1}   {2}", new StackFrame().GetMethod().Name, job.InviteID, result.MessageText );
                    retVal = RAVStatusType.FAILED;  // server down?   We have a good token, so should be able to reach server.
                    detailsText = "Could not get authentication status";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a null reply or a failed cast, becomes FAILED with the
                // exception message, and the job is left queued.
                EH.StdLogException( log, ex, new object[] {ReflectionHelper.PrintNameVal(()=>job.InviteID, false)});
                retVal = RAVStatusType.FAILED;
                detailsText = string.Format("There was a problem checking authentication: {0}", ex.Message );
            }

            return retVal;
        }

        /// <summary>
        /// Picks the master ID in this order: the ID returned with the circle keys (StringData4),
        /// then the invite's MasterID, then a new GUID. For example, StringData4 empty and MasterID
        /// "abc" gives "abc"; if both are empty, a fresh GUID is generated on every call.
        /// </summary>
        static private string GetMasterIDFromInviteOrRAV(dtoResult resultGetCircleKeyID, dtoInvite inviteDetails)
        {
            string masterID;

            // check if existing MPFID returned
            string historicalMPFID = resultGetCircleKeyID.StringData4;
            // NotNullEmpty treats both null and "" as absent, so an empty StringData4 falls
            // through to the invite.
            if (historicalMPFID.NotNullEmpty())
            {
                // historical client, just use MPFID returned in request or RAV
                masterID = historicalMPFID;
                log.InfoFormat("{0} using historicalMPFID {1}", new StackFrame().GetMethod().Name, historicalMPFID);
            }
            else
            {
                // Prefer inviteDetails.MasterID over webRAV.MasterID.
                //    inviteDetails.MasterID will be non-null when this device is being resurrected by invite as primary device
                masterID = inviteDetails.MasterID;
                if (string.IsNullOrEmpty(masterID))
                {
                    // new client, no historic MPFID, generate new
                    masterID = Guid.NewGuid().ToString();
                    log.InfoFormat("{0} using newly generated MPFID {1}", new StackFrame().GetMethod().Name, masterID);
                }
                else
                {
                    log.InfoFormat("{0} using invite-specified MPFID {1}", new StackFrame().GetMethod().Name, masterID);
                }
            }

            return masterID;
        }
    }
}
