using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MessagesPCL;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PAClientShared;

namespace HostStub
{
    public class CustomerRecord
    {
        public string CustomerID;
        public string Token;
        public string DeviceID;
        public string Name;
        public string Email;
        public string Organization;
        public string Note;
        public DateTime IssuedUtc;
    }

    public class CircleRecord
    {
        public string CircleID;
        public string CustomerID;
        public string Container;
        public string Table;
        public string OwnerUserID;
        public string OwnerPublicKey;
        public string CirclePublicKey;
        public List<string> Members = new List<string>();
        public DateTime CreatedUtc;
    }

    public class Mailbox
    {
        public int LastMsgID;
        public List<EncryptedMessage> Messages = new List<EncryptedMessage>();
    }

    public class RavRecord
    {
        public RequestAuthVerification Request;
        public RAVStatus Status;
        public string QueueName;
        public long Seq;
        public string LockToken;
        public DateTime LockUntilUtc;
        public bool Done;
    }

    public class ReleasedKeys
    {
        public string CircleID;
        public string CircleAES;
        public string CirclePrivateKey;
        public string HistoricalMPFID;
    }

    public class MpnState
    {
        public Dictionary<string, int> Platforms = new Dictionary<string, int>();
        public Dictionary<string, int> Unseen = new Dictionary<string, int>();
        public List<string> ProcessedItems = new List<string>();
    }

    /// <summary>
    /// The CircleSupport service's work (IPAWebService members, DoWebStuff operations, Invite.ashx), done for real
    /// from the inputs: circles get a container and a table in the storage emulator and a topic on the bus stand-in,
    /// invites, verification requests, released keys, mailboxes and customer codes are kept in JSON files.
    /// </summary>
    public class CircleSupportService
    {
        /// <summary>The mailbox clients send customer code requests to.</summary>
        public const string OperatorMailboxID = "00000000-0000-0000-0000-000000000001";
        /// <summary>SenderID of what the service itself posts on a circle topic (never a device id).</summary>
        public const string ServiceSenderID = "CircleSupportService";
        const int LockSeconds = 60;
        const int SasHours = 48;

        readonly object m_gate = new object();
        readonly JsonFiles m_files;
        readonly ServiceBus m_bus;
        readonly CloudStorageAccount m_storage;
        readonly int m_inviteExpiresMinutes;

        readonly Dictionary<string, CustomerRecord> m_customers;
        readonly Dictionary<string, CircleRecord> m_circles;       // by container name
        readonly Dictionary<string, string> m_deviceKeys;
        readonly Dictionary<string, Mailbox> m_mailboxes;
        readonly Dictionary<string, JObject> m_invites;
        readonly Dictionary<string, RavRecord> m_ravs;
        readonly Dictionary<string, ReleasedKeys> m_releasedKeys;  // by invite id
        readonly Dictionary<string, CustomerRecord> m_pendingDeliveries; // by device id, waiting for its public key
        readonly MpnState m_mpn;
        long m_ravSeq;

        public CircleSupportService(string dataDir, CloudStorageAccount storage, ServiceBus bus, int inviteExpiresMinutes)
        {
            m_files = new JsonFiles(dataDir);
            m_storage = storage;
            m_bus = bus;
            m_inviteExpiresMinutes = inviteExpiresMinutes;
            m_customers = m_files.LoadMap<CustomerRecord>("customers");
            m_circles = m_files.LoadMap<CircleRecord>("circles");
            m_deviceKeys = m_files.LoadMap<string>("device-keys");
            m_mailboxes = m_files.LoadMap<Mailbox>("mailboxes");
            m_invites = m_files.LoadMap<JObject>("invites");
            m_ravs = m_files.LoadMap<RavRecord>("ravs");
            m_releasedKeys = m_files.LoadMap<ReleasedKeys>("released-keys");
            m_pendingDeliveries = m_files.LoadMap<CustomerRecord>("pending-deliveries");
            m_mpn = m_files.Load<MpnState>("mpn");
            m_ravSeq = m_ravs.Count == 0 ? 0 : m_ravs.Values.Max(r => r.Seq);
            Directory.CreateDirectory(Path.Combine(dataDir, "invites"));
        }

        static string Json(object o) { return JsonConvert.SerializeObject(o); }

        static string Fail(string text)
        {
            dtoResult r = new dtoResult();
            r.Failed(text);
            return Json(r);
        }

        static string Ok(string text, Action<dtoResult> fill = null)
        {
            dtoResult r = new dtoResult();
            r.Succeeded(text);
            if (fill != null)
                fill(r);
            return Json(r);
        }

        /// <summary>
        /// Runs a string member under the state lock; a fault becomes a failed dtoResult, never "".
        /// </summary>
        string Guard(Func<string> work)
        {
            try
            {
                lock (m_gate)
                {
                    return work();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return Fail(ex.Message);
            }
        }

        static string Random(int bytes)
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        #region customer codes

        bool TokenOk(string customerID, string token)
        {
            CustomerRecord c;
            return customerID != null && token != null && m_customers.TryGetValue(customerID.Trim(), out c) && c.Token == token.Trim();
        }

        string CheckCustomerAuthToken(string customerID, string token)
        {
            if (!TokenOk(customerID, token))
                return Fail("The customer code and token were not accepted.");
            return Ok("The customer code and token are valid.");
        }

        /// <summary>
        /// A code request sent to the operator mailbox gets a new customer code and token, delivered to the asking
        /// device's mailbox as soon as its public key is known.
        /// </summary>
        string HandleOperatorMessage(string msg)
        {
            JObject jo = JObject.Parse(msg);
            m_files.AppendLine("operator-messages.log", JsonConvert.SerializeObject(new { ReceivedUtc = DateTime.UtcNow, Message = jo }));
            if ((int?)jo["MessageType"] != (int)OutOfCircleMessageType.CustomerCodeRequest)
                return Ok("The message has been received.");

            CustomerCodeRequest req = jo.ToObject<CustomerCodeRequest>();
            if (string.IsNullOrWhiteSpace(req.DeviceID))
                return Fail("The request names no device.");

            // lowercase letters and digits only: the code becomes part of container names
            const string chars = "abcdefghjkmnpqrstuvwxyz23456789";
            string code;
            do
            {
                code = new string(Enumerable.Range(0, 8).Select(i => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
            } while (m_customers.ContainsKey(code));

            CustomerRecord c = new CustomerRecord
            {
                CustomerID = code, Token = Random(24), DeviceID = req.DeviceID, Name = req.Name, Email = req.Email,
                Organization = req.Organization, Note = req.Note, IssuedUtc = DateTime.UtcNow
            };
            m_customers[code] = c;
            m_files.Save("customers", m_customers);
            m_pendingDeliveries[req.DeviceID] = c;
            m_files.Save("pending-deliveries", m_pendingDeliveries);
            DeliverPendingCode(req.DeviceID);
            return Ok("Your request has been received. The customer code will be delivered to this device.");
        }

        void DeliverPendingCode(string deviceID)
        {
            CustomerRecord c;
            if (!m_deviceKeys.ContainsKey(deviceID) || !m_pendingDeliveries.TryGetValue(deviceID, out c))
                return;
            CustomerCodeDelivery ccd = new CustomerCodeDelivery
            {
                CustomerCode = c.CustomerID, CustomerToken = c.Token, MsgTime = DateTime.UtcNow,
                Message = string.Format("Customer code for {0}", string.IsNullOrEmpty(c.Organization) ? c.Name : c.Organization)
            };
            AppendToMailbox(deviceID, Json(ccd));
            m_pendingDeliveries.Remove(deviceID);
            m_files.Save("pending-deliveries", m_pendingDeliveries);
        }

        #endregion

        #region mailboxes

        void AppendToMailbox(string deviceID, string plainText)
        {
            string body = EncryptionCore.EncryptGenAES(m_deviceKeys[deviceID], plainText);
            if (string.IsNullOrEmpty(body))
                throw new InvalidOperationException("Could not encrypt for device " + deviceID);
            Mailbox box;
            if (!m_mailboxes.TryGetValue(deviceID, out box))
            {
                box = new Mailbox();
                m_mailboxes[deviceID] = box;
            }
            box.LastMsgID++;
            box.Messages.Add(new EncryptedMessage { MsgID = box.LastMsgID, MsgDate = DateTime.UtcNow, RecipientID = deviceID, MsgBody = body });
            m_files.Save("mailboxes", m_mailboxes);
        }

        public string StorePublicKey(string deviceID, string publicKey)
        {
            return Guard(() =>
            {
                if (string.IsNullOrWhiteSpace(deviceID) || publicKey == null || !publicKey.Contains("RSAKeyValue"))
                    return Fail("A device id and an RSA public key are needed.");
                m_deviceKeys[deviceID] = publicKey;
                m_files.Save("device-keys", m_deviceKeys);
                DeliverPendingCode(deviceID);
                return Ok("The public key has been stored.");
            });
        }

        public string SendEncryptedMessage(string deviceID, string msgToSend)
        {
            return Guard(() =>
            {
                if (string.Equals(deviceID, OperatorMailboxID, StringComparison.OrdinalIgnoreCase))
                    return HandleOperatorMessage(msgToSend);
                if (deviceID == null || !m_deviceKeys.ContainsKey(deviceID))
                    return Fail("The recipient device is not known.");
                AppendToMailbox(deviceID, msgToSend);
                return Ok("The message has been sent.");
            });
        }

        public string GetEncryptedMessages(string deviceID, int sinceMsg)
        {
            return Guard(() =>
            {
                Mailbox box;
                List<EncryptedMessage> list = deviceID != null && m_mailboxes.TryGetValue(deviceID, out box)
                    ? box.Messages.Where(m => m.MsgID > sinceMsg).ToList() : new List<EncryptedMessage>();
                return Ok(list.Count + " messages", r => r.ObjectData1 = list);
            });
        }

        #endregion

        #region circles

        CircleRecord FindCircle(string circleID, string customerID)
        {
            CircleRecord c;
            m_circles.TryGetValue(CircleNaming.GenerateCircleName(circleID, customerID), out c);
            return c;
        }

        static string TableNameFor(string circleID, string customerID)
        {
            string name = "cn" + new string((customerID + circleID).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return name.Length > 63 ? name.Substring(0, 63) : name;
        }

        void EnsureStorage(CircleRecord c)
        {
            m_storage.CreateCloudBlobClient().GetContainerReference(c.Container).CreateIfNotExistsAsync().GetAwaiter().GetResult();
            m_storage.CreateCloudTableClient().GetTableReference(c.Table).CreateIfNotExistsAsync().GetAwaiter().GetResult();
            m_bus.EnsureTopic(c.Container);
        }

        public bool CircleExists(string circleID, string customerID)
        {
            lock (m_gate)
            {
                return circleID != null && customerID != null && FindCircle(circleID, customerID) != null;
            }
        }

        public string CreateCircleWithID(string ownerUserID, string circleID, string ownerPublicKey, string circlePublicKey, string customerID, string customerAuthToken)
        {
            return Guard(() =>
            {
                if (!TokenOk(customerID, customerAuthToken))
                    return Fail("The customer code and token were not accepted.");
                if (string.IsNullOrWhiteSpace(circleID) || string.IsNullOrWhiteSpace(ownerUserID) || circlePublicKey == null || !circlePublicKey.Contains("RSA"))
                    return Fail("A circle id, an owner and a circle public key are needed.");
                CircleRecord c = FindCircle(circleID, customerID);
                if (c != null && !string.Equals(c.OwnerUserID, ownerUserID, StringComparison.OrdinalIgnoreCase))
                    return Fail("A circle with this id already exists.");
                if (c == null)
                {
                    c = new CircleRecord
                    {
                        CircleID = circleID, CustomerID = customerID, Container = CircleNaming.GenerateCircleName(circleID, customerID),
                        Table = TableNameFor(circleID, customerID), OwnerUserID = ownerUserID, OwnerPublicKey = ownerPublicKey,
                        CirclePublicKey = circlePublicKey, CreatedUtc = DateTime.UtcNow
                    };
                    c.Members.Add(ownerUserID);
                }
                EnsureStorage(c);
                m_bus.EnsureSubscription(c.Container, ownerUserID);
                m_circles[c.Container] = c;
                m_files.Save("circles", m_circles);
                if (!string.IsNullOrEmpty(ownerPublicKey) && !m_deviceKeys.ContainsKey(ownerUserID))
                {
                    m_deviceKeys[ownerUserID] = ownerPublicKey;
                    m_files.Save("device-keys", m_deviceKeys);
                }
                return Ok("The circle has been created.", r => r.StringData1 = c.Container);
            });
        }

        /// <summary>
        /// Adds the device to the circle and answers the JSON of a CircleSAS (container and table SAS, topic key).
        /// A refusal is a failed dtoResult instead.
        /// </summary>
        public string JoinCircle(string circleID, string userID, bool bReadAccess, bool bWriteAccess, string customerID)
        {
            return Guard(() =>
            {
                CircleRecord c = circleID == null || customerID == null ? null : FindCircle(circleID, customerID);
                if (c == null)
                    return Fail("The circle does not exist.");
                if (string.IsNullOrWhiteSpace(userID))
                    return Fail("A user id is needed.");
                EnsureStorage(c);
                m_bus.EnsureSubscription(c.Container, userID);
                if (!c.Members.Contains(userID, StringComparer.OrdinalIgnoreCase))
                {
                    c.Members.Add(userID);
                    m_files.Save("circles", m_circles);
                }

                DateTime start = DateTime.UtcNow.AddMinutes(-5);
                DateTime expiry = DateTime.UtcNow.AddHours(SasHours);
                CloudBlobContainer container = m_storage.CreateCloudBlobClient().GetContainerReference(c.Container);
                string blobSas = container.GetSharedAccessSignature(new SharedAccessBlobPolicy
                {
                    Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Create
                        | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Delete | SharedAccessBlobPermissions.List,
                    SharedAccessStartTime = start, SharedAccessExpiryTime = expiry
                });
                CloudTable table = m_storage.CreateCloudTableClient().GetTableReference(c.Table);
                string tableSas = table.GetSharedAccessSignature(new SharedAccessTablePolicy
                {
                    Permissions = SharedAccessTablePermissions.Query | SharedAccessTablePermissions.Add | SharedAccessTablePermissions.Update | SharedAccessTablePermissions.Delete,
                    SharedAccessStartTime = start, SharedAccessExpiryTime = expiry
                });
                Tuple<string, string> key = m_bus.EnsureTopic(c.Container);
                CircleSAS csas = new CircleSAS
                {
                    CircleName = c.Container,
                    StorageSAS = container.Uri.AbsoluteUri + (blobSas.StartsWith("?") ? "" : "?") + blobSas,
                    TableSAS = table.Uri.AbsoluteUri + (tableSas.StartsWith("?") ? "" : "?") + tableSas,
                    TopicKeyName = key.Item1,
                    TopicKeyValue = key.Item2,
                    Expiry = expiry
                };
                return Json(csas);
            });
        }

        public PeerStatusInfo[] OnlineStatus(string circleId, string customerId)
        {
            if (circleId == null || customerId == null)
                return new PeerStatusInfo[0];
            return m_bus.Status(CircleNaming.GenerateCircleName(circleId, customerId));
        }

        #endregion

        #region invites

        JObject FindInvite(string inviteID)
        {
            JObject inv;
            if (inviteID == null || !m_invites.TryGetValue(inviteID.Trim(), out inv))
                return null;
            return inv;
        }

        DateTime InviteExpiresUtc(JObject inv)
        {
            DateTime expires = inv.Value<DateTime?>("DateExpiresUTC") ?? DateTime.MaxValue;
            DateTime byService = (inv.Value<DateTime?>("DateCreatedUTC") ?? DateTime.UtcNow).AddMinutes(m_inviteExpiresMinutes);
            return expires < byService ? expires : byService;
        }

        static bool SignatureOk(string publicKey, string circleID, string signature)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(circleID), Convert.FromBase64String(signature), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Invite.ashx?t=invite-send: stores the invite and writes the "e-mail" (link and, if given, code) to
        /// invites/&lt;address&gt;.txt in the data folder. The same inviter sending the same invite again is a resend.
        /// </summary>
        public string InviteSend(string body)
        {
            return Guard(() =>
            {
                JObject inv = JObject.Parse(body);
                string inviteID = (string)inv["InviteID"];
                string circleID = (string)inv["CircleID"];
                string customerID = (string)inv["CustomerID"];
                string inviterID = (string)inv["InviterID"];
                if (string.IsNullOrWhiteSpace(inviteID) || string.IsNullOrWhiteSpace(circleID) || string.IsNullOrWhiteSpace(inviterID))
                    return Fail("The invite lacks an invite id, a circle id or an inviter.");
                CircleRecord c = FindCircle(circleID, customerID ?? "");
                if (c == null)
                    return Fail("The circle of this invite does not exist.");
                string key;
                string signer = m_deviceKeys.TryGetValue(inviterID, out key) ? key : null;
                if (signer != null && !SignatureOk(signer, circleID, (string)inv["SignatureCheck"]))
                    return Fail("The invite signature does not match the inviter.");

                JObject old = FindInvite(inviteID);
                if (old != null)
                {
                    if (!string.Equals((string)old["CircleID"], circleID, StringComparison.OrdinalIgnoreCase) || !string.Equals((string)old["InviterID"], inviterID, StringComparison.OrdinalIgnoreCase))
                        return Fail("This invite id is already in use.");
                    if ((bool?)old["Completed"] == true)
                        return Fail("This invite has already been used.");
                    if (string.IsNullOrEmpty((string)inv["AuthCode"]))
                        inv["AuthCode"] = old["AuthCode"];
                }
                inv["Completed"] = false;
                if ((inv.Value<DateTime?>("DateCreatedUTC") ?? DateTime.MinValue) == DateTime.MinValue)
                    inv["DateCreatedUTC"] = DateTime.UtcNow;
                m_invites[inviteID.Trim()] = inv;
                m_files.Save("invites", m_invites);

                string to = (string)inv["EmailAddress"];
                if (string.IsNullOrWhiteSpace(to))
                    to = string.IsNullOrWhiteSpace((string)inv["SMSNumber"]) ? "no-address" : (string)inv["SMSNumber"];
                string fileName = new string(to.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) || ch == '@' || ch == '.' || ch == '-' || ch == '_' || ch == '+' ? ch : '_').ToArray());
                StringBuilder mail = new StringBuilder();
                mail.AppendLine("To: " + to);
                mail.AppendLine(string.Format("Subject: {0} invites you to the circle {1}", (string)inv["Inviter"], (string)inv["CircleName"]));
                mail.AppendLine("InviteID: " + inviteID);
                mail.AppendLine("Link: fendador://inviteid=" + inviteID + "/");
                if (!string.IsNullOrEmpty((string)inv["AuthCode"]))
                    mail.AppendLine("AuthCode: " + (string)inv["AuthCode"]);
                mail.AppendLine("ExpiresUTC: " + InviteExpiresUtc(inv).ToString("o"));
                File.WriteAllText(Path.Combine(m_files.Folder, "invites", fileName + ".txt"), mail.ToString());
                return Ok("The invite has been sent.", r => r.StringData2 = inviteID);
            });
        }

        public string GetCirclePublicKey(string inviteID)
        {
            lock (m_gate)
            {
                JObject inv = FindInvite(inviteID);
                CircleRecord c = inv == null ? null : FindCircle((string)inv["CircleID"], (string)inv["CustomerID"] ?? "");
                return c == null ? "" : c.CirclePublicKey;
            }
        }

        public string GetInviteDetails(string inviteID)
        {
            return Guard(() => InviteDetails(inviteID));
        }

        string InviteDetails(string inviteID)
        {
            JObject inv = FindInvite(inviteID);
            if (inv == null)
                return Fail("The invite was not found.");
            JObject copy = (JObject)inv.DeepClone();
            copy["AuthCode"] = "";
            copy["SignatureCheck"] = "";
            return Ok("", r => r.StringData1 = copy.ToString(Formatting.None));
        }

        public string DeleteInvite(string inviteID)
        {
            return Guard(() =>
            {
                JObject inv = FindInvite(inviteID);
                if (inv == null)
                    return Fail("The invite was not found.");
                inv["Completed"] = true;
                m_files.Save("invites", m_invites);
                if (m_releasedKeys.Remove((string)inv["InviteID"]))
                    m_files.Save("released-keys", m_releasedKeys);
                return Ok("The invite has been completed.");
            });
        }

        #endregion

        #region verification

        public string RequestVerification(string inviteID, string authCode, string profileID, string inviteePublicKey)
        {
            return Guard(() =>
            {
                JObject inv = FindInvite(inviteID);
                if (inv == null)
                    return Fail("The invite was not found.");
                if ((bool?)inv["Completed"] == true)
                    return Fail("This invite has already been used.");
                if (InviteExpiresUtc(inv) < DateTime.UtcNow)
                    return Fail("This invite has expired.");
                if (string.IsNullOrWhiteSpace(authCode) || string.IsNullOrWhiteSpace(profileID) || inviteePublicKey == null || !inviteePublicKey.Contains("RSA"))
                    return Fail("The request lacks the auth code, the device id or its public key.");

                string circleID = (string)inv["CircleID"], customerID = (string)inv["CustomerID"] ?? "";
                RequestAuthVerification rav = new RequestAuthVerification
                {
                    ID = Guid.NewGuid().ToString(), InviteID = (string)inv["InviteID"], AuthCode = authCode, DeviceProfileID = profileID,
                    PublicKey = inviteePublicKey, CircleID = circleID, CustomerID = customerID
                };
                rav.Succeeded("Verification requested.");
                RavRecord rec = new RavRecord
                {
                    Request = rav, QueueName = CircleNaming.GenerateAuthQueueName(circleID, customerID), Seq = ++m_ravSeq,
                    Status = new RAVStatus { ID = rav.ID, EventTimeUTC = DateTime.UtcNow, Result = RAVStatusType.PENDING, Details = "Waiting for a member to verify the code.", CircleID = circleID, CustomerID = customerID }
                };
                m_ravs[rav.ID] = rec;
                m_files.Save("ravs", m_ravs);
                if (!m_deviceKeys.ContainsKey(profileID))
                {
                    m_deviceKeys[profileID] = inviteePublicKey;
                    m_files.Save("device-keys", m_deviceKeys);
                }
                // tell the circle's online devices at once; the queue stays the record
                m_bus.Publish(CircleNaming.GenerateCircleName(circleID, customerID), Json(rav), "application/json", RequestAuthVerification.MessageName, ServiceSenderID);
                return Ok("Verification requested.", r => r.ObjectData1 = rav);
            });
        }

        /// <summary>
        /// Peek-lock of the oldest open request of the queue: hidden from other callers for the lock period.
        /// </summary>
        public string PullAuthVerificationRequest(string authQueueName)
        {
            return Guard(() =>
            {
                DateTime now = DateTime.UtcNow;
                RavRecord rec = m_ravs.Values.Where(r => !r.Done && r.LockUntilUtc < now && string.Equals(r.QueueName, authQueueName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(r => r.Seq).FirstOrDefault();
                if (rec == null)
                    return Ok("The queue is empty.");
                rec.LockToken = Guid.NewGuid().ToString();
                rec.LockUntilUtc = now.AddSeconds(LockSeconds);
                rec.Request.LockToken = rec.LockToken;
                m_files.Save("ravs", m_ravs);
                return Ok("", r => r.ObjectData1 = rec.Request);
            });
        }

        public string GetRAVStatus(string ravID)
        {
            return Guard(() =>
            {
                RavRecord rec;
                if (ravID == null || !m_ravs.TryGetValue(ravID, out rec))
                    return Fail("The verification request was not found.");
                return Ok("", r => r.ObjectData1 = rec.Status);
            });
        }

        string CompleteVerifyAuthCode(dtoCompleteVerifyAuthCode dto)
        {
            RavRecord rec;
            if (dto.ravID == null || !m_ravs.TryGetValue(dto.ravID, out rec))
                return Fail("The verification request was not found.");
            if (rec.Done)
                return Fail("The verification request has already been completed.");
            if (rec.LockToken == null || rec.LockToken != dto.lockToken)
                return Fail("The lock token does not match.");
            JObject inv = FindInvite(rec.Request.InviteID);
            if (dto.successful && string.IsNullOrEmpty(dto.circleAES))
                return Fail("A successful verification must carry the circle keys.");

            rec.Done = true;
            rec.LockToken = null;
            rec.Status.EventTimeUTC = DateTime.UtcNow;
            rec.Status.Verifier = inv == null ? "" : (string)inv["InviterID"];
            if (dto.successful)
            {
                rec.Status.Result = RAVStatusType.SUCCESS;
                rec.Status.Details = "The join request was approved.";
                m_releasedKeys[rec.Request.InviteID] = new ReleasedKeys { CircleID = rec.Request.CircleID, CircleAES = dto.circleAES, CirclePrivateKey = dto.circlePrivateKey, HistoricalMPFID = dto.HistoricalMPFID ?? "" };
                m_files.Save("released-keys", m_releasedKeys);
                if (inv != null)
                {
                    inv["Completed"] = true;
                    m_files.Save("invites", m_invites);
                }
            }
            else
            {
                rec.Status.Result = RAVStatusType.FAILED;
                rec.Status.Details = "The invitation code or auth code was not accepted.";
            }
            m_files.Save("ravs", m_ravs);
            return Ok("The verification has been completed.");
        }

        string AbandonVerification(string inviteID, string lockToken)
        {
            RavRecord rec = m_ravs.Values.FirstOrDefault(r => !r.Done && r.LockToken != null && r.LockToken == lockToken && string.Equals(r.Request.InviteID, (inviteID ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (rec == null)
                return Fail("No locked verification request matches.");
            rec.LockToken = null;
            rec.LockUntilUtc = DateTime.MinValue;
            m_files.Save("ravs", m_ravs);
            return Ok("The verification request has been released.");
        }

        public void AbandonVerificationDirect(string inviteID, string lockToken)
        {
            Guard(() => AbandonVerification(inviteID, lockToken));
        }

        string GetCircleKeys(string inviteID)
        {
            ReleasedKeys k;
            if (inviteID == null || !m_releasedKeys.TryGetValue(inviteID.Trim(), out k))
                return Fail("No circle keys have been released for this invite.");
            return Ok("", r => { r.StringData1 = k.CircleID; r.StringData2 = k.CircleAES; r.StringData3 = k.CirclePrivateKey; r.StringData4 = k.HistoricalMPFID; });
        }

        #endregion

        #region DoWebStuff

        public string DoWebStuff(string circleid, string data)
        {
            return Guard(() =>
            {
                JObject jo = JObject.Parse(data);
                ServiceCallID op = (ServiceCallID)(int)jo["OperationID"];
                switch (op)
                {
                    case ServiceCallID.CheckCustomerAuthToken:
                        dtoCheckCustomerAuthToken cc = jo.ToObject<dtoCheckCustomerAuthToken>();
                        return CheckCustomerAuthToken(cc.customerID, cc.customerAuthToken);
                    case ServiceCallID.GetCircleKeys:
                        return GetCircleKeys(jo.ToObject<dtoGetCircleKeys>().inviteID);
                    case ServiceCallID.GetInviteDetails:
                        return InviteDetails(jo.ToObject<dtoGetInviteDetails>().inviteID);
                    case ServiceCallID.GetInviteExpires:
                        return Ok("", r => r.StringData1 = m_inviteExpiresMinutes.ToString());
                    case ServiceCallID.CompleteVerifyAuthCode:
                        return CompleteVerifyAuthCode(jo.ToObject<dtoCompleteVerifyAuthCode>());
                    case ServiceCallID.AbandonVerification:
                        dtoAbandonVerification av = jo.ToObject<dtoAbandonVerification>();
                        return AbandonVerification(av.inviteID, av.lockToken);
                    case ServiceCallID.CustomerCommunication:
                        m_files.AppendLine("tickets.log", JsonConvert.SerializeObject(new { ReceivedUtc = DateTime.UtcNow, Ticket = jo }));
                        return Ok("Thank you, your message has been received.");
                    case ServiceCallID.MpnRegisterDevice:
                        dtoMpnDeviceRegister reg = jo.ToObject<dtoMpnDeviceRegister>();
                        if (string.IsNullOrWhiteSpace(reg.DeviceID))
                            return Fail("A device id is needed.");
                        if (reg.DevicePlatform != DevicePlatform.PLATFORM_NOCHANGE || !m_mpn.Platforms.ContainsKey(reg.DeviceID))
                            m_mpn.Platforms[reg.DeviceID] = (int)reg.DevicePlatform;
                        m_files.Save("mpn", m_mpn);
                        return Ok("The device has been registered.");
                    case ServiceCallID.MpnClearUnseenNotifCount:
                        foreach (string d in jo.ToObject<dtoMpnClearUnseenNotifCount>().DeviceIDs ?? new List<string>())
                            m_mpn.Unseen[d] = 0;
                        m_files.Save("mpn", m_mpn);
                        return Ok("The counters have been reset.");
                    case ServiceCallID.ProcessMpnWorkItems:
                        // no push service here: count the unseen notices per device, once per item
                        foreach (dtoMpnWorkItem wi in jo.ToObject<dtoMpnWorkItems>().WorkItemList ?? new List<dtoMpnWorkItem>())
                        {
                            string itemKey = wi.AppID + "|" + wi.SourceMsgID;
                            if (m_mpn.ProcessedItems.Contains(itemKey))
                                continue;
                            m_mpn.ProcessedItems.Add(itemKey);
                            foreach (string d in wi.DeviceIDs)
                                m_mpn.Unseen[d] = (m_mpn.Unseen.TryGetValue(d, out int n) ? n : 0) + 1;
                            m_files.AppendLine("mpn-pushes.log", JsonConvert.SerializeObject(new { SentUtc = DateTime.UtcNow, Item = wi }));
                        }
                        m_files.Save("mpn", m_mpn);
                        return Ok("The work items have been processed.");
                    case ServiceCallID.CircleExists:
                        dtoCircleExists ce = jo.ToObject<dtoCircleExists>();
                        bool exists = ce.circleID != null && ce.customerID != null && FindCircle(ce.circleID, ce.customerID) != null;
                        return exists ? Ok("The circle exists.") : Fail("The circle does not exist.");
                    default:
                        return Fail("The operation " + op + " is not supported.");
                }
            });
        }

        #endregion
    }
}
