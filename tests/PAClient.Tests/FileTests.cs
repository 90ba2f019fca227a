/*
 * End-to-end tests of files in the General topic of the shared circle. They drive two devices
 * through text commands and check each device's answers, its folder on disk and the blobs in the
 * storage host. Put creates a uniquely named temporary file and adds it to the topic. Changes
 * reach the other side only through sync rounds, so SyncUntil, WaitUntil and the polling loops
 * wait for them instead of expecting them at once. LocalCopy and FileText read a downloaded copy,
 * and Blob reads the cloud side with the SAS the device saved in its circle folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PAClient.Tests
{
    [Collection("hosts")]
    public class FileTests
    {
        /// <summary>
        /// This is the shared fixture of the "hosts" collection, which xUnit passes in through the
        /// constructor. Every class in that collection uses the same hosts and the same
        /// SharedCircle, so these tests keep their records apart with fresh names and texts.
        /// </summary>
        readonly HostsFixture hosts;
        public FileTests(HostsFixture hosts) { this.hosts = hosts; }

        /// <summary>Writes a new file with the text and puts it into the General topic by the command ("share" or "addfile"); returns its name.</summary>
        static string Put(Device d, CircleOfTwo c, string command, string text)
        {
            // The name is "f" plus the first 12 of the 32 hex digits of a new Guid, for example
            // f3c9a01b27d4e.txt. SyncUntil finds records by FileName, so a fresh name per call
            // keeps this file apart from others in the shared topic.
            string path = Path.Combine(Path.GetTempPath(), "f" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".txt");
            File.WriteAllText(path, text);
            // A false Result fails the test here, rather than leaving SyncUntil to time out much
            // later.
            Assert.True((bool)Device.Json(d.Do($"{command} {c.CircleId} {c.GeneralTopicId} {path}"))["Result"]);
            return Path.GetFileName(path);
        }

        /// <summary>Syncs the device until its file list holds a record of that name that matches.</summary>
        static JToken SyncUntil(Device d, CircleOfTwo c, string name, Func<JToken, bool> ok, int seconds = 120)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Each round syncs first, so the listing read next reflects the latest state.
                d.Do("sync " + c.CircleId);
                // rec is null while no record of that name is listed, and ok receives that null,
                // so predicates that read fields must test for null first or rely on the record
                // being there already.
                JToken rec = Device.Json(d.Do($"files {c.CircleId} {c.GeneralTopicId}")).FirstOrDefault(f => (string)f["FileName"] == name);
                if (ok(rec))
                    return rec;
                // The deadline is checked after ok, so a match found in the round that crosses it
                // still counts. The exception shows the last record seen, which is empty text when
                // there was none.
                if (DateTime.UtcNow > end)
                    throw new TimeoutException($"{name} never matched; last: {rec}");
                // With the default 120 seconds and a 2-second pause this gives about 60 rounds,
                // and fewer when the sync commands themselves take time.
                Thread.Sleep(2000);
            }
        }

        static string LocalCopy(Device d, CircleOfTwo c, JToken rec)
        {
            // The downloaded copy lies in the topic's folder under the circle's channels folder.
            // It is named by CloudFileName, not by the FileName users see, which is why callers
            // pass the record.
            return Path.Combine(d.FendadorFolder, c.CircleId, "channels", c.GeneralTopicId, (string)rec["CloudFileName"]);
        }

        static void WaitUntil(Func<bool> ok, int seconds = 90)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!ok())
            {
                // Unlike SyncUntil, a timeout here fails through an assertion. ok is polled once a
                // second and does no syncing of its own, so callers that need a sync do it inside
                // ok.
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(1000);
            }
        }

        static string FileText(Device d, CircleOfTwo c, JToken rec)
        {
            // Asks the device for the file's text by its FmapID, so the content is checked through
            // the device and not only on disk.
            return (string)Device.Json(d.Do($"filebytes {c.CircleId} {rec["FmapID"]}"))["Text"];
        }

        /// <summary>A blob of the circle's container in the storage host, read with the device's own SAS.</summary>
        static string Blob(Device d, CircleOfTwo c, string name)
        {
            // The SAS is read from CircleSAS.json in this device's folder for the circle, so every
            // read uses that device's own access.
            string sas = (string)JObject.Parse(File.ReadAllText(Path.Combine(d.FendadorFolder, c.CircleId, "CircleSAS.json")))["StorageSAS"];
            // For a SAS of the form base?query, parts[0] is the container address and parts[1] the
            // query, so a blob is read at base/name?query.
            string[] parts = sas.Split('?');
            using (var http = new HttpClient())
            {
                if (name == null)
                    return http.GetStringAsync(sas + "&restype=container&comp=list").Result;
                // The bytes are decoded as UTF-8 so callers can search them as text, even when the
                // blob holds encrypted data.
                return Encoding.UTF8.GetString(http.GetByteArrayAsync(parts[0] + "/" + name + "?" + parts[1]).Result);
            }
        }

        [Fact]
        public void J12_SharedFileGoesUpEncryptedAndTheOtherDeviceOpensTheSameBytes()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string text = "shared " + Guid.NewGuid(), diskText = "from disk " + Guid.NewGuid();
            // share and addfile both put a file into the topic. The addfile one is used at the end
            // of the test for the on-demand fetch.
            string shared = Put(c.A, c, "share", text);
            string fromDisk = Put(c.A, c, "addfile", diskText);

            // Waits on c.A itself until its record reports Uploaded, because the blob is read only
            // after that.
            JToken rec = SyncUntil(c.A, c, shared, r => r != null && (bool)r["Uploaded"]);
            Assert.True((bool)rec["Encrypted"]);
            string cloud = Blob(c.A, c, (string)rec["CloudFileName"]);
            Assert.NotEmpty(cloud);
            // The plaintext contains a fresh Guid, so its absence from a non-empty blob shows the
            // stored bytes are not the plain file content.
            Assert.DoesNotContain(text, cloud);
            // The device's profile id is part of the file map blob's name,
            // SYS.{id}.FMAP.CH.{topic}.
            string deviceA = (string)Device.Json(c.A.Do("status"))["DeviceProfileID"];
            // the file map goes up after the file it names
            WaitUntil(() => { c.A.Do("sync " + c.CircleId); return Blob(c.A, c, $"SYS.{deviceA}.FMAP.CH.{c.GeneralTopicId}").Contains((string)rec["FmapID"]); });

            JToken onB = SyncUntil(c.B, c, shared, r => r != null);
            // The record can arrive on c.B before the download does, so the local copy is awaited
            // before opening.
            WaitUntil(() => File.Exists(LocalCopy(c.B, c, onB)));
            JToken opened = Device.Json(c.B.Do($"open {c.CircleId} {onB["FmapID"]}"));
            // The open answer nests the command result under r and the file's text under Text.
            Assert.True((bool)opened["r"]["Result"]);
            Assert.Equal(text, (string)opened["Text"]);

            // a file not on the device is fetched on request
            JToken diskOnB = SyncUntil(c.B, c, fromDisk, r => r != null);
            WaitUntil(() => File.Exists(LocalCopy(c.B, c, diskOnB)));
            // Deleting the local copy makes the fetch go to the cloud. Its answer reports in
            // StringData1 that an on-demand sync started, and the file itself comes later.
            File.Delete(LocalCopy(c.B, c, diskOnB));
            Assert.Equal("FILE_NOT_ON_DISK_ONDEMAND_SYNC_INITIATED", (string)Device.Json(c.B.Do($"fetch {c.CircleId} {diskOnB["FmapID"]}"))["r"]["StringData1"]);
            // The copy must reappear on disk and hold the text written on c.A.
            WaitUntil(() => File.Exists(LocalCopy(c.B, c, diskOnB)));
            Assert.Equal(diskText, FileText(c.B, c, diskOnB));
        }

        [Fact]
        public void J13_CheckInRevertNewRevisionRenameAndDeleteReachTheOtherDevice()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string name = Put(c.A, c, "share", "v0");
            string id = (string)SyncUntil(c.B, c, name, r => r != null)["FmapID"];

            // checkout answers the path of the editable copy in StringData1, and that copy must
            // start with the current text.
            JToken co = Device.Json(c.A.Do($"checkout {c.CircleId} {id}"));
            Assert.True((bool)co["Result"], co.ToString());
            string edit = (string)co["StringData1"];
            Assert.Equal("v0", File.ReadAllText(edit));
            string deviceA = (string)Device.Json(c.A.Do("status"))["DeviceProfileID"];
            // The settings blob's name has a middle part the test does not know, so it is found in
            // the container listing. [^<] keeps the match inside one element of that listing.
            string settings = Regex.Match(Blob(c.A, c, null), @"SYS\.[^<]*\.SETG\.CH\." + c.GeneralTopicId).Value;
            // [^}]* allows no closing brace between the two fields, so both must sit in the same
            // object: the lock on this FmapID must name c.A's profile. The doubled }} in the
            // interpolated string is one literal brace.
            Assert.Matches($"\"FmapBaseRevisionID\": \"{id}\"[^}}]*\"LockedByDeviceProfileID\": \"{deviceA}\"", Blob(c.A, c, settings));

            File.WriteAllText(edit, "v1");
            Assert.True((bool)Device.Json(c.A.Do($"checkin {c.CircleId} {id} first edit"))["Result"]);
            // The first checkin shows up on c.B as revision 1 with its comment. The predicate
            // reads RevisionNumber without a null test because the record is already listed there.
            JToken rev1 = SyncUntil(c.B, c, name, r => (int)r["RevisionNumber"] == 1);
            Assert.Equal("first edit", (string)rev1["RevisionComment"]);
            WaitUntil(() => File.Exists(LocalCopy(c.B, c, rev1)));
            Assert.Equal("v1", FileText(c.B, c, rev1));

            // A second checkout, this time of revision 1, whose edit is then thrown away.
            edit = (string)Device.Json(c.A.Do($"checkout {c.CircleId} {rev1["FmapID"]}"))["StringData1"];
            File.WriteAllText(edit, "dropped");
            Assert.True((bool)Device.Json(c.A.Do($"revert {c.CircleId} {rev1["FmapID"]}"))["Result"]);
            // revert deletes the editable copy from disk.
            Assert.False(File.Exists(edit));

            string path = Path.Combine(Path.GetTempPath(), "rev" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "v2");
            // newrev builds a revision from a separate file, naming the base FmapID and a comment.
            // It answers the new FmapID, which the rename then targets.
            string id2 = (string)Device.Json(c.A.Do($"newrev {c.CircleId} {c.GeneralTopicId} {rev1["FmapID"]} {path} second"))["StringData1"];
            string newName = "renamed" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
            Assert.True((bool)Device.Json(c.A.Do($"rename {c.CircleId} {c.GeneralTopicId} {id2} {newName}"))["Result"]);
            JToken renamed = SyncUntil(c.B, c, newName, r => r != null);
            // The checkin, the new revision and the rename give 1, 2 and then 3 as seen on c.B,
            // while the reverted checkout adds none.
            Assert.Equal(3, (int)renamed["RevisionNumber"]);
            WaitUntil(() => File.Exists(LocalCopy(c.B, c, renamed)));
            Assert.Equal("v2", FileText(c.B, c, renamed));

            Assert.True((bool)Device.Json(c.A.Do($"deletefile {c.CircleId} {c.GeneralTopicId} {renamed["FmapID"]}"))["Result"]);
            // c.A's own listing drops the name at once, but c.B needs sync rounds until the record
            // is gone, so its predicate waits for null.
            Assert.DoesNotContain(newName, c.A.Do($"files {c.CircleId} {c.GeneralTopicId}"));
            SyncUntil(c.B, c, newName, r => r == null);
        }

        [Fact]
        public void J13_AFileCheckedOutOnOneDeviceCannotBeCheckedOutOnTheOther()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string name = Put(c.A, c, "share", "locked");
            string id = (string)SyncUntil(c.B, c, name, r => r != null)["FmapID"];

            Assert.True((bool)Device.Json(c.A.Do($"checkout {c.CircleId} {id}"))["Result"]);
            // While c.A holds the file, c.B is refused both checkout and revert, and the messages
            // are matched by fragment.
            JToken refused = Device.Json(c.B.Do($"checkout {c.CircleId} {id}"));
            Assert.False((bool)refused["Result"]);
            Assert.Contains("checked out by", (string)refused["MessageText"]);
            Assert.Contains("not checked out to this device", (string)Device.Json(c.B.Do($"revert {c.CircleId} {id}"))["MessageText"]);

            // Each revert releases the lock, so after c.A's revert c.B can check out, and c.B's
            // revert frees the file again.
            Assert.True((bool)Device.Json(c.A.Do($"revert {c.CircleId} {id}"))["Result"]);
            Assert.True((bool)Device.Json(c.B.Do($"checkout {c.CircleId} {id}"))["Result"]);
            Assert.True((bool)Device.Json(c.B.Do($"revert {c.CircleId} {id}"))["Result"]);

            // a copy left over from an earlier checkout gives way to the current revision
            File.WriteAllText((string)Device.Json(c.A.Do($"editpath {c.CircleId} {id}")), "stale");
            // editpath answers the bare path as a JSON string. The stale text written there is
            // replaced by the next checkout with the current revision's text.
            Assert.Equal("locked", File.ReadAllText((string)Device.Json(c.A.Do($"checkout {c.CircleId} {id}"))["StringData1"]));
        }

        [Fact]
        public void J14_KeepOnDeviceIsSavedAndTheSyncReportsItsProgress()
        {
            CircleOfTwo c = hosts.SharedCircle;
            string name = Put(c.A, c, "share", "kept");
            // keep is called with BaseRevisionID, and the test relies on that setting also
            // covering the next revision made later.
            string baseId = (string)SyncUntil(c.A, c, name, r => r != null && (bool)r["Uploaded"])["BaseRevisionID"];

            JToken keep = Device.Json(c.B.Do($"keep {c.CircleId} {baseId} EnsureNotKeptOnDevice"));
            // The answer is keyed by circle id and base id joined with a dash, and the test
            // expects 3 for this choice.
            Assert.Equal(3, (int)keep[$"{c.CircleId}-{baseId}"]["FileReplicationBehavior"]);
            // The choice is persisted in ClientSettings.json in c.B's folder.
            Assert.Contains(baseId, File.ReadAllText(Path.Combine(c.B.FendadorFolder, "ClientSettings.json")));
            // the change starts a sync of its own, which reports its state as it goes
            c.B.WaitFor("^SyncStatusChanged " + c.CircleId);

            // the next revision is left in the cloud, and comes down once the file is to be kept again
            JToken onB = SyncUntil(c.B, c, name, r => r != null);
            string path = Path.Combine(Path.GetTempPath(), "rev" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "next");
            Assert.True((bool)Device.Json(c.A.Do($"newrev {c.CircleId} {c.GeneralTopicId} {onB["FmapID"]} {path} next"))["Result"]);
            c.A.Do("sync " + c.CircleId);
            // c.B gets the new revision's record through sync while the content stays in the
            // cloud, so no local copy exists yet.
            JToken next = SyncUntil(c.B, c, name, r => (int)r["RevisionNumber"] == 1);
            c.B.Do("sync " + c.CircleId);
            Assert.False(File.Exists(LocalCopy(c.B, c, next)));
            c.B.Do($"keep {c.CircleId} {baseId} EnsureAvailableNowPossiblyGroomLater");
            // After switching back, each round syncs until the download lands.
            WaitUntil(() => { c.B.Do("sync " + c.CircleId); return File.Exists(LocalCopy(c.B, c, next)); });

            JToken stats = null;
            WaitUntil(() =>
            {
                stats = Device.Json(c.B.Do("syncstats " + c.CircleId));
                // The sync is done only when the 16 flag of SyncState is set and the downloaded
                // count has reached a total that is above zero.
                return ((int)stats["SyncState"] & 16) != 0 && (int)stats["PeerFileCountTotal"] > 0
                    && (int)stats["PeerFileCountDownloaded"] == (int)stats["PeerFileCountTotal"];
            });
        }
    }
}
