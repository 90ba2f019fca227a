/*
 * Encrypts and decrypts circle content with per-channel AES keys. Operations first resolve a key
 * file path: the circle-wide circle.aes for no channel, the default channel or a public topic
 * whose version is above zero, and otherwise the channel folder's topic.aes. GetKeyAndIVForFile
 * unprotects that file into a key and IV, rereading it on each call, and EncryptionCore does the
 * cipher work on files, byte arrays, base64 strings or message fields. Reads of encrypted blob
 * files first take a named PaMutex on the blob path and skip the read when it isn't acquired. Most
 * failures are caught, logged and reported as a dtoResult, false or null.
 */
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MessagesPCL;
using System.Reflection;

namespace PAClientShared
{
    public class FendaDorEncryption
    {
        static IPALog m_log;

        /// <summary>
        /// Created on first use and shared by every caller of this static class.
        /// </summary>
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger("");
                }

                return m_log;
            }
        }

        /// <summary>
        /// Produces a readable copy of a record's file at tempFile: encrypted records are decrypted
        /// with their topic's key, others are copied as they are. Result is only ever set true on
        /// the decrypt path, never reset, so the caller's initial value stands when decryption
        /// fails.
        /// </summary>
        internal static void GetCircleFileToLocalFile(dtoResult ret, FendaDorHost host, FileRecord fileRec, string tempFile, bool makeDestinationReadOnly)
        {
            try
            {
                // Existence of the source isn't checked here; a missing file surfaces as a
                // decryption or copy failure, or as a caught exception.
                string sourceFile = fileRec.GetLocalFullPath(host);

                if (fileRec.Encrypted)
                {
                    if (DecryptAESFileToFileEasyOnMemory(host, fileRec.TopicID, sourceFile, tempFile))
                    {
                        if (makeDestinationReadOnly)
                        {
                            // Applied only after a successful decryption; the plain copy branch
                            // ignores makeDestinationReadOnly.
                            Paths.MakeReadOnly(tempFile);
                        }
                        ret.Result = true;
                    }
                    else
                    {
                        Logging.LogSetErrorMessage(log, ret, "There was a problem decrypting the file '{0}'.", fileRec.FileName);
                    }
                }
                else
                {
                    ret.Result = Paths.SafeCopy(sourceFile, tempFile, true);
                    if (!ret.Result)
                    {
                        Logging.LogSetErrorMessage(log, ret, "Unable to copy file to '{0}'", tempFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogExceptionSetErrorMessage(log, ret, ex, "Unable to prepare file for viewing: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the whole plaintext of a record's file in ObjectData1, using a fresh dtoResult
        /// that EnsureFileAvailableLocally fills first.
        /// </summary>
        internal static dtoResult DecryptCircleFileToByteStream(FendaDorHost host, FileRecord fileRec)
        {
            dtoResult ret = new dtoResult();
            try
            {
                string localBlobFullPath = fileRec.GetLocalFullPath(host);                

                // Availability can succeed while only starting an on-demand sync, flagged by this
                // StringData1 marker; then nothing is read and ret is returned as
                // EnsureFileAvailableLocally left it, with no ObjectData1.
                if (host.EnsureFileAvailableLocally(ret, fileRec, true) && (ret.StringData1 != "FILE_NOT_ON_DISK_ONDEMAND_SYNC_INITIATED"))
                {
                    if (fileRec.Encrypted)
                    {
                        DecryptAESFileToByteArray(ret, host, fileRec.TopicID, localBlobFullPath);
                    }
                    else
                    {
                        // Unencrypted files are read whole without taking the blob mutex.
                        var buf = File.ReadAllBytes(localBlobFullPath);
                        ret.ObjectData1 = buf;
                        ret.Result = true;                        
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogExceptionSetErrorMessage(log, ret, ex, "Unable to prepare file for viewing: {0}", ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Fills ret through EncryptionCore and copies the bytes into ObjectData1 only when it
        /// reports success. When no key file is found, ret is left untouched; an exception forces
        /// Result false with a message naming the path.
        /// </summary>
        private static void DecryptAESFileToByteArray(dtoResult ret, FendaDorHost host, string channelID, string localBlobFullPath)
        {
            byte[] key, iv;
            try
            {                 

                if (GetKeyAndIVForFile(GetAESFileByTopicID(host, channelID), out key, out iv))
                {
                    using (PaMutex mutex = new PaMutex(localBlobFullPath, PaConstants.Threading.MUTEX_MEDIUM_WAIT, false))  //IMPORTANT THAT WE CHECK FOR LOCKED FILE, AND BAIL - IF AN UP STREAM AGENT IS REWRITING THE FILE IT MUST FINISH DOING ITS THING BEFORE READ CAN OCCUR AND USE, NO PARTIAL CONTENTS
                    {
                        if (mutex.OwnsMutex)
                        {
                            byte[] decryptedBytes = null;
                            EncryptionCore.DecryptFileToByteArray(ret, localBlobFullPath, ref decryptedBytes, key, iv);
                            if (ret.Result)
                            {
                                ret.ObjectData1 = decryptedBytes;
                            }
                        }
                        else
                        {
                            // A lock timeout only logs a warning and leaves ret as it was.
                            log.WarnFormat("{0} could not get a lock on =>{1}<= within {2} ms. The decryption operation has failed. #1072 Subsequent read requests should work.", new StackFrame().GetMethod().Name, mutex.MutexNameLegal, mutex.TimeToWait.TotalMilliseconds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => host, false), ReflectionHelper.PrintNameVal(() => channelID, false), ReflectionHelper.PrintNameVal(() => localBlobFullPath, false) });

                ret.Result = false;
                ret.MessageText = string.Format("There was a problem decrypting the file '{0}'.", localBlobFullPath);
            }
        }

        /// <summary>
        /// Example: a public topic whose Version is null reads as 0, which is not above 0, so it
        /// uses its own topic.aes rather than circle.aes.
        /// </summary>
        internal static string GetAESFileByTopicID(FendaDorHost host, TopicMergedSettings topicSettings)
        {
            string returnStr = "";

            if (topicSettings == null)
            {
                returnStr = GetCircleAESPathForCircleID(host.AppID);
            }
            else if (topicSettings.PublicSettings.IsDefaultChannel.GetValueOrDefault() || (topicSettings.PublicSettings.IsPublicTopic.GetValueOrDefault() && topicSettings.PublicSettings.Version.GetValueOrDefault() > 0))
            {
                returnStr = GetCircleAESPathForCircleID(host.AppID);
            }
            else
            {
                // Returns an empty string when the channel folder has no topic.aes.
                returnStr = GetTopicAESFile(host.GetChannelOrCircleFolder(topicSettings.ID));
            }

            return returnStr;
        }

        /// <summary>
        /// Same rules as the settings overload, but looks the settings up by ID. A null or empty ID
        /// means the circle key; settings that can't be found are logged and give an empty path,
        /// which later makes GetKeyAndIVForFile fail.
        /// </summary>
        internal static string GetAESFileByTopicID(FendaDorHost host, string channelID)
        {
            string returnStr = "";

            if (channelID.IsNullEmpty())
            {
                returnStr = GetCircleAESPathForCircleID(host.AppID);
            }
            else
            {
                var topicSettings = host.GetMergedTopicByID(channelID);
                if (topicSettings == null)
                {
                    log.ErrorFormat("{0} couldn't get the Channel Settings for ->{1}", new StackFrame().GetMethod().Name, channelID);
                }
                else if ((topicSettings.PublicSettings.IsDefaultChannel.GetValueOrDefault()) || (topicSettings.PublicSettings.IsPublicTopic.GetValueOrDefault() && topicSettings.PublicSettings.Version.GetValueOrDefault() > 0))
                {
                    returnStr = GetCircleAESPathForCircleID(host.AppID);
                }
                else
                {
                    returnStr = GetTopicAESFile(host.GetChannelOrCircleFolder(channelID));
                }
            }

            return returnStr;
        }

        /// <summary>
        /// Builds the path without checking that the file exists, unlike GetTopicAESFile.
        /// </summary>
        internal static string GetCircleAESPathForCircleID(string circleID)
        {
            return Path.Combine(FendaDorConfig.FendaDorFolder(circleID), "circle.aes");
        }

        /// <summary>
        /// Decrypts a message in place. An unencrypted message returns true unchanged, and a
        /// non-member of the channel returns false. MarkupText, Base64Data and AdditionalDataJson
        /// are decrypted in that order, each written back as soon as it succeeds, so a later
        /// failure leaves earlier fields replaced while Encrypted stays true.
        /// </summary>
        internal static bool DecryptMessageWithUserID(FendaDorHost host, MessageWithUserID msg)
        {
            bool success = false;
            try
            {
                if (!msg.Encrypted)
                {
                    return true;
                }

                if (!host.SoMgr.IsCurrentMemberOfTopic(msg.ChannelID))
                {
                    return false;
                }

                var channelID = msg.ChannelID;

                var aesFile = GetAESFileByTopicID(host, channelID);
                // An empty path means no key could be resolved; the method then returns false
                // without logging here.
                if (aesFile.NotNullEmpty())
                {
                    if (!File.Exists(aesFile))
                    {
                        EH.StdLog("Cannot decrypt message for channel no AES key. Not member or channel not replicated yet.", log, 40000, null, false, 5, ReflectionHelper.PrintNameVal(() => aesFile, false), ReflectionHelper.PrintNameVal(() => channelID, false));
                    }
                    else
                    {
                        // Each field goes through DecryptAESBase64ToString separately, so the key
                        // file is read and unprotected three times.
                        var markupTxt = DecryptAESBase64ToString(aesFile, msg.MarkupText, host);
                        if (markupTxt != null)
                        {
                            msg.MarkupText = markupTxt;

                            var base64 = DecryptAESBase64ToString(aesFile, msg.Base64Data, host);

                            if (base64 != null)
                            {
                                msg.Base64Data = base64;

                                var additionalData = DecryptAESBase64ToString(aesFile, msg.AdditionalDataJson, host);

                                if (additionalData != null)
                                {
                                    msg.AdditionalDataJson = additionalData;

                                    msg.Encrypted = false;
                                    success = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex);
            }
            return success;
        }

        /// <summary>
        /// Loads the channel key, then holds the source file's mutex while EncryptionCore writes
        /// the decrypted content to toFile.
        /// </summary>
        internal static bool DecryptAESFileToFileEasyOnMemory(FendaDorHost host, string channelID, string fromFile, string toFile)  // decrypt file to file with byte[]
        {
            bool retVal = false;
            try
            {
                byte[] key, iv;
                retVal = GetKeyAndIVForFile(GetAESFileByTopicID(host, channelID), out key, out iv);

                if (retVal)
                {
                    using (PaMutex mutex = new PaMutex(fromFile, PaConstants.Threading.MUTEX_MEDIUM_WAIT, false))  //IMPORTANT THAT WE CHECK FOR LOCKED FILE, AND BAIL - IF AN UP STREAM AGENT IS REWRITING THE FILE IT MUST FINISH DOING ITS THING BEFORE READ CAN OCCUR AND USE, NO PARTIAL CONTENTS
                    {
                        if (mutex.OwnsMutex)
                        {
                            // The outcome of the decryption replaces the earlier key-lookup result
                            // as the return value.
                            retVal = EncryptionCore.DecryptFileToFileEasyOnMemory(fromFile, toFile, key, iv);
                        }
                        else
                        {
                            log.WarnFormat("{0} could not get a lock on =>{1}<= within {2} ms. The decryption operation has failed. #1072 Subsequent read requests should work.", new StackFrame().GetMethod().Name, mutex.MutexNameLegal, mutex.TimeToWait.TotalMilliseconds);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => host, false), ReflectionHelper.PrintNameVal(() => channelID, false), ReflectionHelper.PrintNameVal(() => fromFile, false), ReflectionHelper.PrintNameVal(() => toFile, false) });
            }
            return retVal;
        }

        /// <summary>
        /// Returns false when the key can't be loaded or an exception is logged. Unlike decryption,
        /// no mutex is taken on the source.
        /// </summary>
        internal static bool EncryptAESFileToFileEasyOnMemory(FendaDorHost host, string channelID, string fromFile, string toFile)  // encrypt file to file with byte[]
        {
            try
            {
                byte[] key, iv;
                if (!GetKeyAndIVForFile(GetAESFileByTopicID(host, channelID), out key, out iv))
                {
                    return false;
                }

                return EncryptionCore.EncryptFileToFileEasyOnMemory(fromFile, toFile, key, iv);
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => host, false), ReflectionHelper.PrintNameVal(() => channelID, false), ReflectionHelper.PrintNameVal(() => fromFile, false), ReflectionHelper.PrintNameVal(() => toFile, false) });
            }

            return false;
        }

        /// <summary>
        /// Base64 text is decoded to bytes, decrypted, and read back as UTF-8. A key or decryption
        /// failure is logged and gives null; input that isn't valid base64 makes
        /// Convert.FromBase64String throw, and that isn't caught here.
        /// </summary>
        internal static string DecryptAESBase64ToString(string aesFile, string strData, FendaDorHost host)
        {
            var encBuf = Convert.FromBase64String(strData);
            var decBuf = DecryptAESBytesToBytes(aesFile, encBuf, host);

            if (decBuf == null)
            {
                EH.StdLog("Failed to decrypt buffer", log, 70000, null, true, null, ReflectionHelper.PrintNameVal(() => strData, false), ReflectionHelper.PrintNameVal(() => aesFile, false));
                return null;
            }
            return System.Text.Encoding.UTF8.GetString(decBuf);
        }

        internal static string DecryptWithAES(FendaDorHost host, string channelID, string strData)
        {
            string returnStr = null;

            // Exceptions from the decode or key lookup propagate to the caller.
            returnStr = DecryptAESBase64ToString(GetAESFileByTopicID(host, channelID), strData, host);

            return returnStr;
        }

        /// <summary>
        /// Used to encrypt a string with the AES key of the given channel, returned as base64
        /// </summary>
        /// <param name="host"></param>
        /// <param name="channelID"></param>
        /// <param name="strData"></param>
        /// <returns></returns>
        internal static string EncryptAESStringToBase64(FendaDorHost host, string channelID, string strData)
        {
            string retStr = null;

            try
            {
                byte[] key, iv;
                if (GetKeyAndIVForFile(GetAESFileByTopicID(host, channelID), out key, out iv))
                {
                    // The string is encrypted as its UTF-8 bytes; a null from EncryptionCore, a
                    // missing key or a logged exception all leave the null return.
                    var encData = EncryptionCore.Encrypt(System.Text.Encoding.UTF8.GetBytes(strData), key, iv, host);
                    if (encData != null)
                    {
                        retStr = Convert.ToBase64String(encData);
                    }
                }
            }
            catch (Exception ex)
            {
                EH.StdLogException(log, ex, new object[] { ReflectionHelper.PrintNameVal(() => host.AppID, false), ReflectionHelper.PrintNameVal(() => channelID, false) });
            }

            return retStr;
        }

        /// <summary>
        /// Gives null when the channel has no readable key file; exceptions are not caught.
        /// </summary>
        private static byte[] EncryptAESBytesToBytes(FendaDorHost host, string channelID, byte[] Data)
        {
            byte[] key, iv;
            if (!GetKeyAndIVForFile(GetAESFileByTopicID(host, channelID), out key, out iv))
            {
                return null;
            }

            return EncryptionCore.Encrypt(Data, key, iv, host);
        }

        private static byte[] DecryptAESBytesToBytes(string aesFile, byte[] encryptedBuf, FendaDorHost host)
        {
            byte[] key, iv;
            // The caller passes the key file path directly, so no channel lookup happens here.
            if (!GetKeyAndIVForFile(aesFile, out key, out iv))
            {
                return null;
            }

            return EncryptionCore.Decrypt(encryptedBuf, key, iv, host);
        }


        /// <summary>
        /// Reads the protected key file and unprotects it with a new instance of
        /// ClientShared.Instance.ProtectDataType. The first 32 bytes become the key and bytes 32 to
        /// 47 the IV; anything after is ignored. Unprotected data shorter than 48 bytes makes
        /// Buffer.BlockCopy throw. On false, key and iv stay null.
        /// </summary>
        private static bool GetKeyAndIVForFile(string aesFile, out byte[] key, out byte[] iv)
        {
            bool retVal = false;
            key = null;
            iv = null;
            // An empty path from the key lookup fails here as a missing file and is logged.
            if (File.Exists(aesFile))
            {
                var protectedData = File.ReadAllBytes(aesFile);
                var keyData = ((MessagesPCL.IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType)).Unprotect(protectedData);
                key = new byte[32];
                iv = new byte[16];
                Buffer.BlockCopy(keyData, 0, key, 0, 32);
                Buffer.BlockCopy(keyData, 32, iv, 0, 16);

                retVal = true;
            }
            else
            {
                EH.StdLog("aesFile does not exist", log, 60000, null, true, 5, ReflectionHelper.PrintNameVal(() => aesFile, false));
            }
            return retVal;
        }

        /// <summary>
        /// An empty string, not a missing path, signals that the channel has no topic key.
        /// </summary>
        private static string GetTopicAESFile(string aesFolder)
        {
            string filePath = Path.Combine(aesFolder, "topic.aes");

            if (!File.Exists(filePath))
            {
                return string.Empty;
            }
            else
            {
                return filePath;
            }
        }
    }
}
