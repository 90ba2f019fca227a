using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace PAClient
{
    /// <summary>
    /// The platform app's part for a console: what the core asks of its IPlatformSpecific.
    /// </summary>
    public class ConsolePlatform : IPlatformSpecific
    {
        public ApplicationState State = ApplicationState.Awake;

        public ApplicationState CurrentState() { return State; }

        public bool GenerateRSAKeys(out string privateKey, out string publicKey)
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                privateKey = rsa.ToXmlString(true);
                publicKey = rsa.ToXmlString(false);
            }
            return true;
        }

        public DevicePlatform GetPlatform() { return DevicePlatform.PLATFORM_WINDOWS; }

        public string GetDeviceIdentifierOfSomeSort() { return Environment.MachineName; }

        /// <summary>Files can be left in the cloud and fetched on request (the keep-on-device setting).</summary>
        public PlatformCapability GetPlatformCapabilities() { return PlatformCapability.SelectiveDownloadAware; }

        public IEnumerable<string> FilesToDelete() { return new List<string>(); }

        public void ShowToastNotification(PaQueryResultEntry entry)
        {
            Console.WriteLine("[toast] {0} {1}: {2}", entry.paqre_SourceMsgID, entry.paqre_CircleName, entry.paqre_NotifEntryMessage);
        }

        public void HideToast(string msgID) { Console.WriteLine("[toast hidden] {0}", msgID); }

        public string EnhanceMarkup(string markupText) { return markupText; }

        public void MsgAffectedByAddUpdate(string msgAffected) { Console.WriteLine("[message changed] {0}", msgAffected); }

        public string GetFilePathForThumbnail(byte[] imageBytes, bool thumbnail)
        {
            if (imageBytes == null || imageBytes.Length == 0)
                return string.Empty;
            string path = Path.Combine(FendaDorConfig.BaseFolder, "images", Convert.ToHexString(MD5.HashData(imageBytes)) + (thumbnail ? ".thumb.png" : ".png"));
            Paths.EnsureFolderExists(Path.GetDirectoryName(path));
            if (!File.Exists(path))
                File.WriteAllBytes(path, imageBytes);
            return path;
        }

        public string GetThumbnailPlatformPathForImageFile(string imageFile, bool thumbnail) { return imageFile; }

        public string GetAvatarPathForMasterProfile(MasterProfileSettings master)
        {
            return GetFilePathForThumbnail(UserInterfaceShared.GetMasterProfileImageBytesSafe(master), true);
        }

        public string GetMD5ImagePath(string mpfID, FendaDorHost host)
        {
            return Path.Combine(FendaDorConfig.BaseFolder, "images", mpfID + ".png");
        }
    }

    /// <summary>
    /// Protects data with AES under a key kept in this device's data folder, so any instance on the
    /// device can read what another protected, after a restart too.
    /// </summary>
    public class FileKeyProtectData : IProtectData
    {
        static byte[] Key()
        {
            string keyFile = FendaDorConfig.DataFile("protect.key");
            lock ("protect.key")
            {
                if (!File.Exists(keyFile))
                    File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
                return File.ReadAllBytes(keyFile);
            }
        }

        public byte[] Protect(byte[] toProtect)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                byte[] iv = aes.IV;
                byte[] cipher = aes.EncryptCbc(toProtect, iv);
                byte[] result = new byte[iv.Length + cipher.Length];
                iv.CopyTo(result, 0);
                cipher.CopyTo(result, iv.Length);
                return result;
            }
        }

        public byte[] Unprotect(byte[] encrypted)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                return aes.DecryptCbc(encrypted.AsSpan(16).ToArray(), encrypted.AsSpan(0, 16).ToArray());
            }
        }
    }

    public class ConsoleDevice : IDeviceDependant
    {
        public static int MainThreadId;
        public static DateTime LastInput = DateTime.UtcNow;

        public uint SecondsSinceLastInput() { return (uint)(DateTime.UtcNow - LastInput).TotalSeconds; }

        public bool IsMainThread() { return Thread.CurrentThread.ManagedThreadId == MainThreadId; }
    }

    /// <summary>
    /// The application logger: the core's BaseSimplePaLogger, one instance per class name.
    /// </summary>
    public class ConsoleLogger : BaseSimplePaLogger
    {
        // names this device in UDP log lines
        static ConsoleLogger() { DeviceInfoText = Environment.MachineName; }

        public ConsoleLogger(string name) { LoggerName = name; }
    }
}
