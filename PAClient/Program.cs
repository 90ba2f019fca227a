using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AzureCommsCommon;
using Newtonsoft.Json;

namespace PAClient
{
    /// <summary>
    /// The console start of the client core: one process is one device. It starts the core the way
    /// the platform app did, then reads one command a line from standard input and prints what the
    /// core returns, and every event the hosts raise.
    /// </summary>
    public static class Program
    {
        static readonly Dictionary<string, Tuple<string, Action<string[]>>> Commands = new Dictionary<string, Tuple<string, Action<string[]>>>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> Hooked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly ConsolePlatform Platform = new ConsolePlatform();
        static readonly object PrintLock = new object();

        public static int Main(string[] args)
        {
            ConsoleDevice.MainThreadId = Thread.CurrentThread.ManagedThreadId;
            Logging.AppLogger = new ConsoleLogger("PAClient");

            FendaDorConfig.LoadSettings();
            // The loopback hosts of this machine may be named in the environment instead of the settings file.
            FendaDorConfig.Settings.CloudWebsiteHost_v3 = Environment.GetEnvironmentVariable("PACLIENT_WEBSITE_HOST") ?? FendaDorConfig.Settings.CloudWebsiteHost_v3;
            FendaDorConfig.Settings.CloudServiceBus_v3 = Environment.GetEnvironmentVariable("PACLIENT_SERVICE_BUS") ?? FendaDorConfig.Settings.CloudServiceBus_v3;
            Logging.AppLogger.SetLevel(FendaDorConfig.Settings.GetLogLevel());

            ClientShared.OnStartupEvent += (s, e) => Print("startup", e);
            ClientShared.Instance.PlatformSpecificHandler = Platform;
            ClientShared.Bootstrap();
            ClientShared.Instance.OnNewFendaDor += (s, e) => HookHosts();
            ClientShared.Instance.OnNewNonCircleMessage += (s, e) => Print("OnNewNonCircleMessage", e);
            ClientShared.Instance.StartUp(typeof(AzureFileTransferAndTopicSub), typeof(AzureFileTransferAndTopicSub),
                WebServiceForPlatform.GetCircleSupportWS(), typeof(FileKeyProtectData), typeof(ConsoleDevice));
            Console.WriteLine("device {0} started; type 'help' for commands", FendaDorConfig.DeviceProfileID);

            AddCommands();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                ConsoleDevice.LastInput = DateTime.UtcNow;
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (!Commands.TryGetValue(words[0], out var cmd))
                {
                    Console.WriteLine("unknown command '{0}'; type 'help'", words[0]);
                    continue;
                }
                try
                {
                    cmd.Item2(words.Skip(1).ToArray());
                }
                catch (IndexOutOfRangeException)
                {
                    Console.WriteLine("usage: {0} {1}", words[0], cmd.Item1);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: {0}", ex.Message);
                }
                if (words[0].Equals("quit", StringComparison.OrdinalIgnoreCase))
                    return 0;
            }
            ClientShared.Instance.Shutdown(s => Console.WriteLine("shutdown: {0}", s));
            return 0;
        }

        static void Add(string name, string usage, Action<string[]> action)
        {
            Commands[name] = Tuple.Create(usage, action);
        }

        static void Print(string what, object result)
        {
            lock (PrintLock)
                Console.WriteLine("{0}: {1}", what, JsonConvert.SerializeObject(result, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Error = (s, e) => e.ErrorContext.Handled = true }));
        }

        static string Rest(string[] a, int from) { return string.Join(" ", a.Skip(from)); }

        static FendaDorHost Host(string id)
        {
            return ClientShared.Instance.GetFendadorHostByID(id) ?? throw new ArgumentException("no circle " + id);
        }

        static TopicMergedSettings Topic(FendaDorHost host, string id)
        {
            return host.GetMergedTopicByID(id) ?? throw new ArgumentException("no topic " + id);
        }

        /// <summary>The topic's messages as a chat view shows them (its first page), which edits and deletes act on.</summary>
        static ClientSideMessageCache Shown(FendaDorHost host, string topic)
        {
            var cache = new ClientSideMessageCache(host);
            cache.LoadPageOfMessages(topic, 1, 100, null, null, null, null, null);
            return cache;
        }

        /// <summary>Prints each host's events as they come.</summary>
        static void HookHosts()
        {
            foreach (var kvp in ClientShared.Instance.FendaDors.ToList())
            {
                if (!Hooked.Add(kvp.Key))
                    continue;
                FendaDorHost h = kvp.Value;
                // the console is the app in front, so its circles sync at foreground priority
                h.SetSyncPriority(SyncRelated.SyncPriority.Foreground);
                h.OnNewMessage += (s, e) => Print("OnNewMessage " + h.AppID, e);
                h.OnNewMessages += (s, e) => Print("OnNewMessages " + h.AppID, e);
                h.OnMessagesChangedEvt += (s, e) => Print("OnMessagesChanged " + h.AppID, e);
                h.FileUpdated += (s, e) => Print("FileUpdated " + h.AppID, e);
                h.FileMapUpdated += (s, e) => Print("FileMapUpdated " + h.AppID, e);
                h.SettingsUpdated += (s, e) => Print("SettingsUpdated " + h.AppID, e);
                h.ProfileUpdate += (s, e) => Print("ProfileUpdate " + h.AppID, e);
                h.CircleMemberStatusChanged += (s, e) => Print("CircleMemberStatusChanged " + h.AppID, e);
                h.SyncStatusChanged += (s, e) => Print("SyncStatusChanged " + h.AppID, e);
                h.MembersOnlineStatusChanged += (s, e) => Print("MembersOnlineStatusChanged " + h.AppID, e);
                h.OnUnreadCountsUpdated += (s, e) => Print("OnUnreadCountsUpdated " + h.AppID, e);
                h.OnSystemInternalInfoMessage += (s, e) => Print("OnSystemInternalInfoMessage " + h.AppID, e);
            }
        }

        static void AddCommands()
        {
            Add("help", "", a => { foreach (var c in Commands) Console.WriteLine("{0} {1}", c.Key, c.Value.Item1); });

            // J1 start and stop
            Add("status", "", a => Print("status", new { FendaDorConfig.DeviceProfileID, Circles = ClientShared.Instance.FendaDors.Values.Select(h => new { h.AppID, Name = h.GetCircleName(), h.Online }) }));
            Add("sleep", "", a => { Platform.State = ApplicationState.Sleeping; ClientShared.Instance.Sleep(); Print("sleep", Platform.State); });
            Add("wakeup", "", a => { Platform.State = ApplicationState.Awake; ClientShared.Instance.Wakeup(); Print("wakeup", Platform.State); });
            Add("quit", "", a => ClientShared.Instance.Shutdown(s => Console.WriteLine("shutdown: {0}", s)));

            // J2 customer code
            Add("requestcode", "<name> <email> <organisation> <note...>", a => Print("requestcode", ClientShared.Instance.RequestCustomerIdAndAuthToken(a[0], a[1], a[2], Rest(a, 3))));
            Add("codes", "", a => Print("codes", FendaDorConfig.Settings.CodesAndTokens));
            Add("checktoken", "<customerID> <token>", a => Print("checktoken", ClientShared.Instance.CheckCustomerAuthToken(a[0], a[1])));

            // J3, J4 circles
            Add("create", "<customerID> <token> <name> <description...>", a =>
            {
                dtoResult r = FendaDorHost.CreateNewCircle(a[2], Rest(a, 3), FendaDorConfig.DeviceProfileID, a[0], a[1], out FendaDorHost host);
                HookHosts();
                Print("create", new { r, CircleID = host?.AppID });
            });
            Add("circles", "", a => Print("circles", ClientShared.Instance.FendaDors.Values.Select(h => new { h.AppID, Name = h.GetCircleName(), h.Settings?.Description })));
            Add("updatecircle", "<circle> <name> <description...>", a => { Host(a[0]).UpdateCircle(a[0], a[1], Rest(a, 2)); Print("updatecircle", Host(a[0]).GetSettings()); });
            Add("getschema", "<circle>", a => Print("getschema", Host(a[0]).GetCustomSchema()));
            Add("setschema", "<circle> <schema json...>", a => Print("setschema", Host(a[0]).SetCustomSchema(Rest(a, 1))));

            // J5 invites
            Add("invite", "<circle> <email> [name...]", a =>
            {
                FendaDorHost h = Host(a[0]);
                Print("invite", h.SendInvite(new dtoInvite { CircleID = h.AppID, CustomerID = h.CustomerID, EmailAddress = a[1], InviteeName = Rest(a, 2) }));
            });
            Add("invites", "<circle>", a => Print("invites", Host(a[0]).GetPendingInvites()));
            Add("resendinvite", "<circle> <inviteID> <email>", a => Print("resendinvite", Host(a[0]).ResendInvite(a[1], a[2])));
            Add("revokeinvite", "<circle> <inviteID>", a => Print("revokeinvite", Host(a[0]).RevokeInvite(a[1])));
            Add("cleanupinvites", "<circle>", a => { Host(a[0]).CleanupInvalidInvites(); Print("invites", Host(a[0]).GetPendingInvites()); });

            // J6, J7 members
            Add("join", "<inviteID> <authCode>", a => Print("join", ClientShared.Instance.ValidateInvitationAuthCode(a[0], a[1])));
            Add("members", "<circle>", a => Print("members", Host(a[0]).GetActiveCircleMembersMasterProfileIDs()));
            Add("removemember", "<circle> <masterProfileID>", a => Print("removemember", Host(a[0]).RemoveMember(a[1])));
            Add("revokedevice", "<circle> <deviceProfileID>", a => Print("revokedevice", Host(a[0]).RevokeDevice(a[1])));
            Add("leave", "<circle>", a => { Host(a[0]).Stop(); bool r = FendaDorConfig.RemoveCircle(a[0]); FendaDorHost.DeleteLocalCircleDataOnCircleLeave(a[0]); Print("leave", r); });

            // J8 topics
            Add("topics", "<circle>", a => Print("topics", Host(a[0]).GetChannelsList()));
            Add("topiccreate", "<circle> <public true|false> <name> <description...>", a => Print("topiccreate", Host(a[0]).TopicCreate2(a[2], Rest(a, 3), FendaDorConfig.DeviceProfileID, bool.Parse(a[1]), (int)TopicType.NormalTopic, null)));
            Add("topicupdate", "<circle> <topic> <name> <description...>", a => { Host(a[0]).TopicUpdate(a[1], a[2], Rest(a, 3)); Console.WriteLine("updated"); });
            Add("topicdelete", "<circle> <topic>", a => { var h = Host(a[0]); Print("topicdelete", h.DeleteTopic(Topic(h, a[1]))); });
            Add("topicjoin", "<circle> <topic...>", a => Print("topicjoin", Host(a[0]).JoinChannels(a.Skip(1).ToArray())));
            Add("topicleave", "<circle> <topic>", a => Print("topicleave", Host(a[0]).LeaveTopic(a[1])));
            Add("topicadd", "<circle> <topic> <masterProfileID...>", a => { var h = Host(a[0]); Print("topicadd", h.AddTopicMembers(Topic(h, a[1]).PublicSettings, a.Skip(2).ToArray())); });
            Add("topicremove", "<circle> <topic> <masterProfileID...>", a => { var h = Host(a[0]); Print("topicremove", h.RemoveChannelMembers(Topic(h, a[1]).PublicSettings, a.Skip(2).ToArray())); });

            // J9, J10, J19 chat
            Add("send", "<circle> <topic> <text...>", a => Print("send", UserInterfaceShared.SendMarkupTextMessage(MessageTypes.MarkupText, UserInterfaceShared.GetMsgSubType(ChatHostType.ChatHostTypeChannelMessaging), Host(a[0]), Rest(a, 2), a[1], string.Empty, string.Empty, string.Empty)));
            Add("edit", "<circle> <topic> <messageID> <text...>", a => { var h = Host(a[0]); Print("edit", Shown(h, a[1]).SaveEditedMessage(h, a[1], ChatHostType.ChatHostTypeChannelMessaging, string.Empty, Rest(a, 3), a[2])); });
            Add("delete", "<circle> <topic> <messageID>", a => { var h = Host(a[0]); Print("delete", Shown(h, a[1]).MarkMessageDeleted(h, a[1], ChatHostType.ChatHostTypeChannelMessaging, string.Empty, a[2])); });
            Add("page", "<circle> <topic> <pageIndex from 1> <pageSize>", a =>
            {
                var cache = new ClientSideMessageCache(Host(a[0]));
                Print("page", new { Info = cache.LoadPageOfMessages(a[1], int.Parse(a[2]), int.Parse(a[3]), null, null, null, null, null), cache.CurrentMessages });
            });
            Add("markread", "<circle> <topic>", a => { Host(a[0]).SetLastReadTime(a[1], G.TimeFix.UtcNow, MessageSubTypes.ChannelMessaging); Print("markread", Host(a[0]).GetUnreadCountForCircle()); });
            Add("comment", "<circle> <topic> <fmapID> <thread> <text...>", a => Print("comment", UserInterfaceShared.SendMarkupTextMessage(MessageTypes.MarkupText, MessageSubTypes.DocumentComment, Host(a[0]), Rest(a, 4), a[1], a[3], a[2], string.Empty)));
            Add("comments", "<circle> <fmapID>", a =>
            {
                var h = Host(a[0]);
                h.GetCommentCount(h.GetGlobalFileRecordFromFMAP(a[1]), out int fresh, out int total, out DateTime earliest, out DateTime latest, out int threads);
                Print("comments", new { fresh, total, earliest, latest, threads });
            });
            Add("unread", "<circle>", a => Print("unread", new { Total = Host(a[0]).GetUnreadCountForCircle(), Stats = Host(a[0]).GetUnreadStats() }));

            // J11 presence
            Add("online", "<circle>", a => Print("online", new { Me = Host(a[0]).GetMasterID(), Members = Host(a[0]).PeerCache.GetMasterProfiles().Select(m => new { m.MasterProfileID, m.MasterProfileDisplayName, m.Online }) }));

            // J12 - J14 files
            Add("share", "<circle> <topic> <file path>", a => Print("share", Host(a[0]).AddFileBase64(new FileMetadata { FileFullPath = a[2], FileNameOnly = Path.GetFileName(a[2]), FileNameWithoutExtension = Path.GetFileNameWithoutExtension(a[2]) }, File.ReadAllBytes(a[2]), a[1])));
            Add("addfile", "<circle> <topic> <file path>", a => Print("addfile", Host(a[0]).AddUpdateFileAndMetadata(new FileMetadata { FileNameOnly = Path.GetFileName(a[2]), FileNameWithoutExtension = Path.GetFileNameWithoutExtension(a[2]) }, new SavedMultipleFileAddEntry { FilesFullPath = { a[2] } }, a[1])));
            Add("sync", "<circle>", a => { Host(a[0]).FileMapManager.SyncNow(true); Print("sync", Host(a[0]).FileMapManager.GetFileSyncStats()); });
            Add("files", "<circle> <topic>", a => Print("files", Host(a[0]).GetDisplayFileRecordsForChannel(a[1])));
            Add("open", "<circle> <fmapID>", a =>
            {
                dtoResult r = Host(a[0]).PrepareChannelFileForReadOnlyView(a[1], false, out string path, out bool mine);
                Print("open", new { r, path, mine, Text = r.Result && File.Exists(path) ? File.ReadAllText(path) : null });
            });
            Add("fetch", "<circle> <fmapID>", a => { var r = new dtoResult(); Print("fetch", new { Available = Host(a[0]).EnsureFileAvailableLocally(r, a[1], true), r }); });
            Add("filebytes", "<circle> <fmapID>", a => { var h = Host(a[0]); var r = new dtoResult(); byte[] b = h.GetDecryptedCircleFileBytes(h.GetGlobalFileRecordFromFMAP(a[1]), ref r); Print("filebytes", new { r.Result, r.StringData1, Text = b == null ? null : System.Text.Encoding.UTF8.GetString(b) }); });
            Add("checkout", "<circle> <fmapID>", a => { var h = Host(a[0]); Print("checkout", h.EnsureCheckoutChannelFile(h.GetGlobalFileRecordFromFMAP(a[1]))); });
            Add("checkin", "<circle> <fmapID> <comment...>", a => { var h = Host(a[0]); Print("checkin", h.ReleaseChannelFile(h.GetGlobalFileRecordFromFMAP(a[1]), Rest(a, 2))); });
            Add("editpath", "<circle> <fmapID>", a => { var h = Host(a[0]); Print("editpath", h.GetChannelEditAttachmentsFullPath(h.GetGlobalFileRecordFromFMAP(a[1]))); });
            Add("revert", "<circle> <fmapID>", a => Print("revert", Host(a[0]).RevertChannelFile(a[1])));
            Add("newrev", "<circle> <topic> <fmapID> <file path> <comment...>", a => Print("newrev", Host(a[0]).AddNewRevision(a[1], a[3], a[2], Rest(a, 4))));
            Add("rename", "<circle> <topic> <fmapID> <new name>", a =>
            {
                FileMetadata m = Host(a[0]).GetFileMetadata(a[2]);
                m.FileNameOnly = a[3];
                m.FileNameWithoutExtension = Path.GetFileNameWithoutExtension(a[3]);
                Print("rename", Host(a[0]).AddUpdateFileAndMetadata(m, null, a[1]));
            });
            Add("deletefile", "<circle> <topic> <fmapID>", a => { var h = Host(a[0]); Print("deletefile", h.DeleteChannelFile(Topic(h, a[1]), a[2])); });
            Add("keep", "<circle> <baseRevisionID> <behavior>", a => { ClientShared.Instance.ReplicationBehaviorUpdate(a[0], a[1], PaObjectType.FileMap, Enum.Parse<FileReplicateBehavior>(a[2], true)); Print("keep", ClientShared.Instance.ReplicationBehaviorGetLockSafeCopy()); });
            Add("syncstats", "<circle>", a => Print("syncstats", Host(a[0]).FileMapManager.GetFileSyncStats()));

            // J15 permissions
            Add("setperm", "<circle> <masterProfileID> <permission...>", a =>
            {
                // the circle's own ACL with this principal's entry replaced
                SecuritySettingsForContext acl = SecurityCommon.GetACLForExactContext(a[0], string.Empty, PaObjectType.ContextCircle, a[0]);
                acl.SecurityACEs.RemoveAll(ace => ace.PrincipalID.EqualsInsensitive(a[1]));
                acl.SecurityACEs.Add(new SecurityACE { PrincipalID = a[1], PermissionsGranted = a.Skip(2).Select(p => Enum.Parse<SecPermission>(p, true)).ToList() });
                Print("setperm", Host(a[0]).SoMgr.SCU_CircleSetPermissions(acl));
            });
            Add("demand", "<circle> <topic> <permission...>", a => Print("demand", SecurityCommon.DemandSecurity(a[0], a[1], PaObjectType.ContextChannel, a[1], a.Skip(2).Select(p => Enum.Parse<SecPermission>(p, true)).ToList())));

            // J16 notifications
            // a second device of this user joins with an invite that names the user's master profile
            Add("invitedevice", "<circle> <email>", a => { FendaDorHost h = Host(a[0]); Print("invitedevice", h.SendInvite(new dtoInvite { CircleID = h.AppID, CustomerID = h.CustomerID, EmailAddress = a[1], MasterID = h.GetMasterID() })); });
            Add("notices", "[search words...]", a => Print("notices", NotificationHubGlobal.Instance.GetAllEntries(string.Empty, Rest(a, 0))));
            Add("dismiss", "<messageID>", a => { NotificationHubGlobal.Instance.UserDismissedNotification(a[0]); Print("dismiss", NotificationHubGlobal.Instance.GetAllEntries(string.Empty)); });
            Add("notify", "<circle> <topic|global> <all|none|keywords...>", a =>
            {
                var h = Host(a[0]);
                string match = a[2] == "all" ? NotificationSettingsForContext.NOTIF_SETTINGS_MATCH_ALL_ACTIVITY : a[2] == "none" ? string.Empty : Rest(a, 2);
                var settings = new NotificationSettingsForContext { ComputerKeywordMatch = match, MobileKeywordMatch = match, ComputerPlaySound = true, MobilePlaySound = true };
                Print("notify", h.SoMgr.SCU_SetNotificationSettings(h.GetMasterID(), a[1] == "global" ? NotificationSettingsForContext.NOTIF_SETTINGS_GLOBAL_CONTEXT : a[1], settings));
            });

            // J17 search, J18 feedback, J20 profile
            Add("search", "<words...>", a => Print("search", new PaSearchLuceneSearch(PaSearchGlobal.Instance.LuceneIndex).SearchLucene(Rest(a, 0), 50)));
            Add("ticket", "<circle> <text...>", a => Print("ticket", Host(a[0]).SendTicket(dtoCustomerCommunication.CustomerCommunicationTypes.CCT_Feedback, dtoCustomerCommunication.FEEDBACK_GENERAL, Rest(a, 1))));
            Add("profile", "<circle> <display name...>", a => { var h = Host(a[0]); Print("profile", h.SoMgr.SCU_UploadNewMasterProfile(new MasterProfileSettings { MasterProfileID = h.GetMasterID(), MasterProfileDisplayName = Rest(a, 1) })); });
            Add("picture", "<circle> <image file>", a => { var h = Host(a[0]); Print("picture", h.SoMgr.SCU_UploadNewMasterProfile(new MasterProfileSettings { MasterProfileID = h.GetMasterID(), MasterProfileImageThumbnailBase64 = Convert.ToBase64String(File.ReadAllBytes(a[1])) })); });
            Add("devicename", "<circle> <device name...>", a => { var h = Host(a[0]); Print("devicename", h.SoMgr.SCU_UpdateDevice(h.MasterProfile(), FendaDorConfig.DeviceProfileID, Rest(a, 1), DevicePlatform.PLATFORM_UNSPECIFIED)); });
            Add("profiles", "<circle>", a => { var h = Host(a[0]); Print("profiles", new { Mine = h.GetMasterID(), Profiles = h.PeerCache.GetMasterProfiles().Select(m => new { m.MasterProfileID, m.MasterProfileDisplayName, PictureBytes = UserInterfaceShared.GetMasterProfileImageBytesSafe(m)?.Length ?? 0, Devices = m.MasterProfileDeviceProfiles?.Select(d => d.DeviceName) }) }); });
        }
    }
}
