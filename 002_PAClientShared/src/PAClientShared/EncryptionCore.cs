/*
 * Wraps symmetric and RSA encryption. Encrypt and Decrypt transform whole byte arrays with a
 * caller's key and IV, and switch to a CircleTempfile from 1 MiB up. The file-to-file methods
 * stream their data. Encrypt2k and Decrypt2k apply RSA to short inputs. EncryptGenAES and
 * DecryptGenAES pair a fresh, RSA-wrapped AES key with the AES ciphertext in one string, and
 * BuildAES writes a protected random key file. Each Rijndael-based method gets its algorithm from
 * CreateRijndaelStdPadding, so both directions use PKCS7. Most methods log failures and return
 * null, false or an error on dtoResult; Encrypt2k and Decrypt2kToBytes let exceptions through.
 */
using MessagesPCL;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PAClientShared
{
    public class EncryptionCore
    {
        /// <summary>
        /// Cached logger, created on first access through the log property below; use log rather
        /// than this field, which starts out null.
        /// </summary>
        private static IPALog m_log;
        private static IPALog log
        {
            get
            {
                if (m_log == null)
                {
                    m_log = Logging.GetClassLogger(nameof(EncryptionCore));
                }
                return m_log;
            }
        }

        /// <summary>
        /// Encrypts Data with the caller's key and IV and returns the ciphertext, or null on any
        /// failure, including a null Data, which throws inside the try. Inputs under 1,048,576
        /// bytes are encrypted in memory. At exactly 1,048,576 bytes or more the ciphertext goes
        /// through a CircleTempfile and is then read back whole, so the result is still a single
        /// array. Decrypt undoes this given the same key and IV.
        /// </summary>
        internal static byte[] Encrypt(byte[] Data, byte[] Key, byte[] IV, FendaDorHost host)
        {
            // Lengths are captured before the try so the catch can log input sizes without logging
            // key material and without failing on null arguments.
            string dataLength = (Data == null ? "null" : Data.Length.ToString());
            string keyLength = (Key == null ? "null" : Key.Length.ToString());
            string IVLength = (IV == null ? "null" : IV.Length.ToString());

            byte[] result = null;
            try
            {
                using (Rijndael Alg = CreateRijndaelStdPadding())
                {
                    // Encrypt the data to an array of bytes.
                    if (Data.Length < (1024 * 1024 * 1))
                    {
                        // in memory
                        using (MemoryStream msEncrypt = new MemoryStream())
                        {
                            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, Alg.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                            {
                                csEncrypt.Write(Data, 0, Data.Length);
                            }
                            // ToArray must come after the CryptoStream is disposed, because
                            // disposal writes the final PKCS7-padded block; reading inside the
                            // inner using would lose it. Example: 20 bytes of input become 32
                            // bytes of ciphertext with the 16-byte block.
                            result = msEncrypt.ToArray();
                        }
                    }
                    else
                    {   // tempfile.
                        using (CircleTempfile tempfile = new CircleTempfile(host))
                        {
                            using (FileStream outsrm = new FileStream(tempfile.FilePath, FileMode.Create, FileAccess.Write))
                            {
                                using (CryptoStream csEncrypt1 = new CryptoStream(outsrm, Alg.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                                {
                                    csEncrypt1.Write(Data, 0, Data.Length);
                                }
                            }
                            // The file is read only after the FileStream has closed, so every
                            // ciphertext byte, including the final block, is on disk; the read
                            // also happens before the CircleTempfile is disposed.
                            result = File.ReadAllBytes(tempfile.FilePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e,
                    ReflectionHelper.PrintNameVal(() => dataLength, false),
                    ReflectionHelper.PrintNameVal(() => keyLength, false),
                    ReflectionHelper.PrintNameVal(() => IVLength, false));
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Reverses Encrypt: the ciphertext is read through a decrypting CryptoStream and collected
        /// in memory, or, from 1 MiB of ciphertext up, in a CircleTempfile that is then read back
        /// whole. A wrong key or corrupt data that breaks the PKCS7 padding throws, and like any
        /// other failure it yields null.
        /// </summary>
        internal static byte[] Decrypt(byte[] Data, byte[] Key, byte[] IV, FendaDorHost host)
        {
            string dataLength = (Data == null ? "null" : Data.Length.ToString());
            string keyLength = (Key == null ? "null" : Key.Length.ToString());
            string IVLength = (IV == null ? "null" : IV.Length.ToString());

            byte[] result = null;
            try
            {
                using (Rijndael Alg = CreateRijndaelStdPadding())
                {
                    if (Data.Length < (1024 * 1024 * 1))
                    {   // in memory
                        using (MemoryStream dataMs = new MemoryStream())
                        {
                            using (MemoryStream msDecrypt = new MemoryStream(Data))
                            {
                                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, Alg.CreateDecryptor(Key, IV), CryptoStreamMode.Read))
                                {
                                    csDecrypt.CopyTo(dataMs);
                                }
                                result = dataMs.ToArray();
                            }
                        }
                    }
                    else
                    {   // tempfile
                        using (CircleTempfile tempfile = new CircleTempfile(host))
                        {
                            using (FileStream outsrm = new FileStream(tempfile.FilePath, FileMode.Create, FileAccess.Write))
                            {
                                using (MemoryStream msDecrypt = new MemoryStream(Data))
                                {
                                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, Alg.CreateDecryptor(Key, IV), CryptoStreamMode.Read))
                                    {
                                        csDecrypt.CopyTo(outsrm);
                                    }
                                }
                            }
                            // The output FileStream is already closed here, so the file holds the
                            // complete plaintext.
                            result = File.ReadAllBytes(tempfile.FilePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e,
                    ReflectionHelper.PrintNameVal(() => dataLength, false),
                    ReflectionHelper.PrintNameVal(() => keyLength, false),
                    ReflectionHelper.PrintNameVal(() => IVLength, false));
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Streams inFile into an encrypted outFile in 1 MiB chunks, so memory use stays bounded
        /// whatever the file size. Returns true on success and false after logging on failure.
        /// outFile is created or truncated before inFile is opened, so a missing input or a later
        /// error can leave an empty or partial output file.
        /// </summary>
        internal static bool EncryptFileToFileEasyOnMemory(string inFile, string outFile, byte[] Key, byte[] IV)
        {
            string keyLength = (Key == null ? "null" : Key.Length.ToString());
            string IVLength = (IV == null ? "null" : IV.Length.ToString());

            try
            {
                using (Rijndael Alg = CreateRijndaelStdPadding())
                {
                    // open files
                    using (FileStream outsrm = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        // Nesting order matters: the CryptoStream is disposed before outsrm, so
                        // its final padded block is written into the file before the file closes.
                        using (CryptoStream csEncrypt = new CryptoStream(outsrm, Alg.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                        {
                            using (FileStream srm = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // encrypt.
                                byte[] buffer = new byte[1048576];
                                int bytesRead = srm.Read(buffer, 0, buffer.Length);
                                // Read may return fewer bytes than the buffer holds, so only
                                // bytesRead bytes are written on each pass; a result of 0 marks
                                // the end of the file.
                                while (bytesRead > 0)
                                {
                                    csEncrypt.Write(buffer, 0, bytesRead);
                                    bytesRead = srm.Read(buffer, 0, buffer.Length);
                                }
                                // Flush does not emit the final block; that happens when csEncrypt
                                // is disposed at the end of its using.
                                csEncrypt.Flush();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e,
                    ReflectionHelper.PrintNameVal(() => inFile, false),
                    ReflectionHelper.PrintNameVal(() => outFile, false),
                    ReflectionHelper.PrintNameVal(() => keyLength, false),
                    ReflectionHelper.PrintNameVal(() => IVLength, false));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decrypts the whole file at localBlobFullPath into memory, returns the plaintext through
        /// byteArray and sets ret.Result to true. On failure it logs and records an error message
        /// on ret instead. byteArray then keeps whatever the caller passed in, because it is
        /// assigned only after decryption completes.
        /// </summary>
        internal static void DecryptFileToByteArray(dtoResult ret, string localBlobFullPath, ref byte[] byteArray, byte[] Key, byte[] IV)
        {
            string keyLength = (Key == null ? "null" : Key.Length.ToString());
            string IVLength = (IV == null ? "null" : IV.Length.ToString());
            try
            {
                using (Rijndael Alg = CreateRijndaelStdPadding())
                {
                    using (MemoryStream outms = new MemoryStream())
                    {
                        using (FileStream srm = new FileStream(localBlobFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (CryptoStream cs = new CryptoStream(srm, Alg.CreateDecryptor(Key, IV), CryptoStreamMode.Read))
                            {
                                cs.CopyTo(outms);
                            }
                        }
                        byteArray = outms.ToArray();
                    }
                }
                ret.Result = true;
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e,
                    ReflectionHelper.PrintNameVal(() => localBlobFullPath, false));
                Logging.LogSetErrorMessage(log, ret,
                    "There was a problem decrypting the file '{0}'.", localBlobFullPath);
            }
        }

        /// <summary>
        /// Streams the decrypted content of inFile into outFile and returns true on success. A
        /// CryptographicException whose message contains "padding is invalid" (case-insensitive)
        /// counts as a badly encrypted input and goes through EH.LogOnce; any other exception gets
        /// the standard exception log. Either way the result is false. outFile is created before
        /// decryption starts, so it may be left empty or partial.
        /// </summary>
        internal static bool DecryptFileToFileEasyOnMemory(string inFile, string outFile, byte[] Key, byte[] IV)
        {
            bool result = false;
            string keyLength = (Key == null ? "null" : Key.Length.ToString());
            string IVLength = (IV == null ? "null" : IV.Length.ToString());
            try
            {
                using (Rijndael Alg = CreateRijndaelStdPadding())
                {
                    // open files
                    using (FileStream outsrm = new FileStream(outFile, FileMode.Create, FileAccess.Write))
                    {
                        using (FileStream srm = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (CryptoStream cs = new CryptoStream(srm, Alg.CreateDecryptor(Key, IV), CryptoStreamMode.Read))
                            {
                                cs.CopyTo(outsrm);
                            }
                        }
                    }
                }
                result = true;
            }
            catch (Exception e)
            {
                if (e is System.Security.Cryptography.CryptographicException &&
                    e.Message.ContainsInsensitive("padding is invalid"))
                {
                    EH.LogOnce(log, 15, false, 60000,
                        "Badly encrypted file, will be ignored: {0}", inFile);
                }
                else
                {
                    EH.StdLogException(log, e,
                        ReflectionHelper.PrintNameVal(() => inFile, false),
                        ReflectionHelper.PrintNameVal(() => outFile, false),
                        ReflectionHelper.PrintNameVal(() => keyLength, false),
                        ReflectionHelper.PrintNameVal(() => IVLength, false));
                }
            }
            return result;
        }

        /// <summary>
        /// Size passed to the RSA provider constructors; FromXmlString then imports the supplied
        /// key, whose modulus sets the actual key size.
        /// </summary>
        private const int TWO_K_KEY = 2048;
        /// <summary>
        /// RSA-encrypts the UTF-8 bytes of a short string with PKCS#1 v1.5 padding (fOAEP false)
        /// and returns Base64. Strings longer than 100 characters are logged and give null; the
        /// limit counts characters, not UTF-8 bytes. A 2048-bit key gives 256 ciphertext bytes,
        /// which is 344 Base64 characters. Exceptions from key import or encryption are not caught
        /// here.
        /// </summary>
        internal static string Encrypt2k(string publicKey, string dataToEncrypt)
        {
            if (dataToEncrypt.Length > 100)
            {
                string dataLength = dataToEncrypt.Length.ToString();
                EH.StdLog("Cannot excrypt large strings!", log, 70000, null, true, null,
                    ReflectionHelper.PrintNameVal(() => publicKey, false),
                    ReflectionHelper.PrintNameVal(() => dataLength, false));
                return null;
            }
            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(TWO_K_KEY))
            {
                RSA.FromXmlString(publicKey);
                byte[] e = System.Text.Encoding.UTF8.GetBytes(dataToEncrypt);
                return Convert.ToBase64String(RSA.Encrypt(e, false));
            }
        }

        /// <summary>
        /// Byte-array form of the method above: the same limit of 100, here counted in bytes, the
        /// same PKCS#1 v1.5 padding and Base64 output, and exceptions likewise reach the caller.
        /// </summary>
        internal static string Encrypt2k(string publicKey, byte[] data)
        {
            if (data.Length > 100)
            {
                string dataLength = (data == null ? null : data.Length.ToString());
                EH.StdLog("Cannot encrypt large byte[]!", log, 70000, null, true, null,
                    ReflectionHelper.PrintNameVal(() => publicKey, false),
                    ReflectionHelper.PrintNameVal(() => dataLength, false));
                return null;
            }
            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(TWO_K_KEY))
            {
                RSA.FromXmlString(publicKey);
                return Convert.ToBase64String(RSA.Encrypt(data, false));
            }
        }

        /// <summary>
        /// Decodes the Base64 text and RSA-decrypts it with the private key given in XML form,
        /// returning raw bytes. Unlike Decrypt2k it has no try, so bad Base64 (FormatException) or
        /// a wrong key (CryptographicException) propagates to the caller.
        /// </summary>
        internal static byte[] Decrypt2kToBytes(string privateKeyStr, string dataToDecrypt)
        {
            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(TWO_K_KEY))
            {
                RSA.FromXmlString(privateKeyStr);
                byte[] e = Convert.FromBase64String(dataToDecrypt);
                return RSA.Decrypt(e, false);
            }
        }

        /// <summary>
        /// Decrypts Base64 RSA ciphertext into a UTF-8 string, the counterpart of the string form
        /// of Encrypt2k. Returns true with decryptedText set on success. On any failure it returns
        /// false and decryptedText stays string.Empty.
        /// </summary>
        internal static bool Decrypt2k(string privateKeyStr, string dataToDecrypt, out string decryptedText)
        {
            bool result = false;
            decryptedText = string.Empty;
            try
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(TWO_K_KEY))
                {
                    RSA.FromXmlString(privateKeyStr);
                    byte[] e = Convert.FromBase64String(dataToDecrypt);
                    byte[] decryptedBytes = RSA.Decrypt(e, false);
                    decryptedText = System.Text.Encoding.UTF8.GetString(decryptedBytes);
                }
                result = true;
            }
            catch (Exception e)
            {
                // The input goes through TruncateWithMessageInMiddle with a limit of 256 before
                // logging, rather than being logged as given.
                string dataToDecryptForLog = dataToDecrypt.TruncateWithMessageInMiddle(256, "_[truncated]_");
                EH.StdLogException(log, e,
                    ReflectionHelper.PrintNameVal(() => dataToDecryptForLog, false));
            }

            return result;
        }

        /// <summary>
        /// Hybrid encryption for text of any length: a fresh AES key and IV encrypt the text, and
        /// only their Base64 form is RSA-encrypted. The output is Base64(RSA(key|IV)) + "|" +
        /// Base64(AES ciphertext). Base64 never contains '|', which lets DecryptGenAES split on it.
        /// Returns string.Empty on failure.
        /// </summary>
        public static string EncryptGenAES(string publicKey, string dataToEncrypt)
        {
            try
            {
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(TWO_K_KEY))
                {
                    RSA.FromXmlString(publicKey);
                    string keyAndIV = "";
                    string data = "";

                    using (AesCryptoServiceProvider myAES = new AesCryptoServiceProvider())
                    {
                        //Gen Key and IV
                        string keyStr = Convert.ToBase64String(myAES.Key);
                        string ivStr = Convert.ToBase64String(myAES.IV);
                        // With the provider's default 256-bit key and 16-byte IV this is 44 + 1 +
                        // 24 = 69 characters. Encoded as UTF-16 below, that is 138 bytes, under
                        // the 245 bytes one PKCS#1 v1.5 block of a 2048-bit key can hold.
                        keyAndIV = keyStr + "|" + ivStr;

                        ICryptoTransform encryptorT = myAES.CreateEncryptor();
                        //encrypted the data with aes
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (CryptoStream cs = new CryptoStream(ms, encryptorT, CryptoStreamMode.Write))
                            {
                                using (StreamWriter sw = new StreamWriter(cs))
                                {
                                    sw.Write(dataToEncrypt);
                                }
                                // ms is read after the StreamWriter is disposed; disposal closes
                                // the CryptoStream, which writes the final block, and
                                // MemoryStream.ToArray still works on a closed stream.
                                data = Convert.ToBase64String(ms.ToArray());
                            }
                        }
                    }

                    //Encrypt the key and iv with RSA
                    byte[] secMsg = System.Text.Encoding.Unicode.GetBytes(keyAndIV);
                    // Encoding.Unicode here must match the decoding in DecryptGenAES.
                    return Convert.ToBase64String(RSA.Encrypt(secMsg, false)) + "|" + data;
                }
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reverses EncryptGenAES: it RSA-decrypts the part before the first '|' to recover the
        /// UTF-16 "key|IV" text, then AES-decrypts the second part with that key and IV. Input
        /// without a '|', bad Base64 or the wrong private key throws inside the try and returns
        /// null, whereas EncryptGenAES returns string.Empty on failure.
        /// </summary>
        public static string DecryptGenAES(string privateKey, string dataToDecrypt)
        {
            try
            {
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(TWO_K_KEY);
                RSA.FromXmlString(privateKey);

                string[] parts = dataToDecrypt.Split('|');

                string keyAndIVEncrypted = parts[0];
                string dataEncrypted = parts[1];

                //deecrypt the key and  IV
                byte[] secMsg = Convert.FromBase64String(keyAndIVEncrypted);
                byte[] key = RSA.Decrypt(secMsg, false);
                string keyAndIV = Encoding.Unicode.GetString(key);
                string[] parts1 = keyAndIV.Split('|');

                //Decrypte the data with AES
                byte[] myKeyU = Convert.FromBase64String(parts1[0]);
                byte[] myIVU = Convert.FromBase64String(parts1[1]);
                string decryptedData = "";
                using (AesCryptoServiceProvider myAES = new AesCryptoServiceProvider())
                {
                    //initialate aes
                    myAES.Key = myKeyU;
                    myAES.IV = myIVU;
                    ICryptoTransform decryptorT = myAES.CreateDecryptor();
                    using (MemoryStream fsDecrypt = new MemoryStream(Convert.FromBase64String(dataEncrypted)))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(fsDecrypt, decryptorT, CryptoStreamMode.Read))
                        {
                            //use streamreader for big string
                            using (StreamReader mss = new StreamReader(csDecrypt))
                            {
                                // StreamReader decodes as UTF-8 by default, matching the default
                                // encoding of the StreamWriter used in EncryptGenAES.
                                decryptedData = mss.ReadToEnd();
                            }
                        }
                    }
                }
                return decryptedData;
            }
            catch (Exception e)
            {
                EH.StdLogException(log, e);
            }
            return null;
        }

        /// <summary>
        /// Creates a random key and IV and stores them, protected, in aesFile. An existing file is
        /// left untouched, so the stored key survives repeated calls. Failures are logged, not
        /// thrown.
        /// </summary>
        internal static void BuildAES(string aesFile)
        {
            if (!File.Exists(aesFile))
            {
                try
                {
                    using (Rijndael Alg = CreateRijndaelStdPadding())
                    {
                        // The layout is the key followed by the IV. With Rijndael's default
                        // 256-bit key and 128-bit block that is 32 + 16 = 48 bytes, so a reader
                        // must split at the key length.
                        byte[] All = new byte[Alg.Key.Length + Alg.IV.Length];
                        Buffer.BlockCopy(Alg.Key, 0, All, 0, Alg.Key.Length);
                        Buffer.BlockCopy(Alg.IV, 0, All, Alg.Key.Length, Alg.IV.Length);
                        // The combined bytes pass through Protect on a new instance of
                        // ClientShared.Instance.ProtectDataType, cast to IProtectData, and only
                        // that output is written to disk.
                        byte[] AlgPro = ((IProtectData)Activator.CreateInstance(ClientShared.Instance.ProtectDataType)).Protect(All);
                        File.WriteAllBytes(aesFile, AlgPro);
                    }
                }
                catch (Exception e)
                {
                    EH.StdLogException(log, e,
                        ReflectionHelper.PrintNameVal(() => aesFile, false));
                }
            }
        }

        /// <summary>
        /// The Standard Padding for AES etc. is broken in .NET, you need to explicitly set
        /// it on everything which constructs this Rijndael.
        /// </summary>
        private static Rijndael CreateRijndaelStdPadding()
        {
            var res = Rijndael.Create();
            res.Padding = PaddingMode.PKCS7;
            return res;
        }
    }
} // end of namespace PAClientShared
