/*
 * Derives symmetric keys from a fixed prefix plus an optional caller password and runs Blowfish
 * through Rebex FileEncryption over in-memory streams, with string overloads that carry ciphertext
 * as dash-separated hex. Password hashing produces salt text followed by an HMAC-SHA512 digest,
 * and verification splits that salt back off to recompute the digest and compare. Secure
 * containers are AES-256 encrypted ZIP archives holding one payload entry. The writer and the
 * reader must append the same suffix to the container password and use the same entry name.
 */
using Rebex.IO.Compression;
using Rebex.Security;
using Rebex.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TaltaBex
{
    /// <summary>
    /// Poskytuje možnosti šifrování a vytváření bezpečných kontejnerů
    /// </summary>
    public class RoyalSecurityInterface : RoyalSecurityInterfaceBase
    {
        /// <summary>
        /// Sets the Rebex license once per process, before any instance touches the Rebex cipher,
        /// hashing or ZIP types.
        /// </summary>
        static RoyalSecurityInterface()
        {
            Rebex.Licensing.Key = "YOUR_REBEX_LICENSE_KEY";
        }

        /// <summary>
        /// Appended to the container password by both the container writer and the reader, so
        /// changing it makes existing containers unreadable.
        /// </summary>
        private readonly string cConnectionStringExtension = "CS_EXT";

        /// <summary>
        /// Prefix of every Blowfish key built by GetDBEncryptionKey; changing it changes all
        /// derived keys and breaks decryption of stored data.
        /// </summary>
        private readonly string cConnectionStringExtensionPassword = "CS_EXT";

        /// <summary>
        /// Name of the single ZIP entry that holds the container payload; the reader only picks up
        /// entries with this name.
        /// </summary>
        private readonly string cConnectionStringExtensionPayload = "CS_PAYLOAD";

        /// <summary>
        /// The local flag wins over any custom password. With local true the key is just the
        /// prefix, and with local false and "abc" it is the prefix followed by "abc". With local
        /// false and null it is empty, which CheckEncryptionKey then rejects.
        /// </summary>
        private string GetDBEncryptionKey(bool localEncryptionKey, string customEncryptionPassword)
        {
            string key = string.Empty;
            if (localEncryptionKey)
            {
                key = cConnectionStringExtensionPassword;
            }
            else if (customEncryptionPassword != null)
            {
                key = cConnectionStringExtensionPassword + customEncryptionPassword;
            }
            return key;
        }

        /// <summary>
        /// Null or empty text returns an empty string without checking the key. Otherwise UTF-8
        /// bytes are encrypted and BitConverter.ToString renders them as uppercase hex pairs joined
        /// by dashes: bytes 0x1F,0xA0 become "1F-A0", the form Decrypt(string) parses back.
        /// </summary>
        public override string Encrypt(string data, bool localEncryptionKey, string customEncryptionPassword)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            string key = GetDBEncryptionKey(localEncryptionKey, customEncryptionPassword);
            CheckEncryptionKey(key);

            // pouziji blowfish sifrovani
            string encrypted = string.Empty;
            using (MemoryStream source = new MemoryStream(System.Text.UTF8Encoding.UTF8.GetBytes(data)))
            using (MemoryStream destination = new MemoryStream())
            {
                FileEncryption profile = new FileEncryption { Algorithm = FileEncryptionAlgorithm.Blowfish };
                // Algorithm and key derivation must match the decrypt overloads exactly, or
                // decryption yields wrong bytes or fails.
                profile.SetKey(key, KeyDerivationAlgorithm.MD5);
                profile.Encrypt(source, destination);
                byte[] buffer = destination.ToArray();
                int count = buffer.Length;
                encrypted = BitConverter.ToString(buffer, 0, count);
            }
            return encrypted;
        }

        /// <summary>
        /// Null or empty input is returned as is, so null stays null; the ciphertext comes back as
        /// raw bytes, with no hex encoding.
        /// </summary>
        public override byte[] Encrypt(byte[] data, bool localEncryptionKey, string customEncryptionPassword)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }
            string key = GetDBEncryptionKey(localEncryptionKey, customEncryptionPassword);
            CheckEncryptionKey(key);

            byte[] encrypted = null;

            // pouziji blowfish sifrovani
            using (MemoryStream source = new MemoryStream(data))
            using (MemoryStream destination = new MemoryStream())
            {
                FileEncryption profile = new FileEncryption { Algorithm = FileEncryptionAlgorithm.Blowfish };
                profile.SetKey(key, KeyDerivationAlgorithm.MD5);
                profile.Encrypt(source, destination);
                encrypted = destination.ToArray();
            }
            return encrypted;
        }

        /// <summary>
        /// Reverses Encrypt(string): the hex text is turned back into bytes, decrypted with the
        /// same derived key and decoded as UTF-8.
        /// </summary>
        public override string Decrypt(string data, bool localEncryptionKey, string customEncryptionPassword)
        {
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            string key = GetDBEncryptionKey(localEncryptionKey, customEncryptionPassword);
            CheckEncryptionKey(key);

            // pouziji blowfish odsifrovani
            byte[] data_byte = StringToByteArray(data);
            string decrypted = string.Empty;
            using (MemoryStream source = new MemoryStream(data_byte))
            using (MemoryStream destination = new MemoryStream())
            {
                FileEncryption profile = new FileEncryption { Algorithm = FileEncryptionAlgorithm.Blowfish };
                profile.SetKey(key, KeyDerivationAlgorithm.MD5);
                profile.Decrypt(source, destination);
                byte[] buffer = destination.ToArray();
                int count = buffer.Length;
                decrypted = System.Text.Encoding.UTF8.GetString(buffer, 0, count);
            }
            return decrypted;
        }

        /// <summary>
        /// Null or empty input comes back unchanged; the key rules are the same as for encryption.
        /// </summary>
        public override byte[] Decrypt(byte[] data, bool localEncryptionKey, string customEncryptionPassword)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }

            string key = GetDBEncryptionKey(localEncryptionKey, customEncryptionPassword);
            CheckEncryptionKey(key);

            byte[] decrypted = null;

            // pouziji blowfish odsifrovani
            using (MemoryStream source = new MemoryStream(data))
            using (MemoryStream destination = new MemoryStream())
            {
                FileEncryption profile = new FileEncryption { Algorithm = FileEncryptionAlgorithm.Blowfish };
                profile.SetKey(key, KeyDerivationAlgorithm.MD5);
                profile.Decrypt(source, destination);
                decrypted = destination.ToArray();
            }
            return decrypted;
        }

        /// <summary>
        /// Returns the salt text directly followed by the formatted digest, so one stored string
        /// carries both. A null password hashes like an empty one.
        /// </summary>
        public override string GetPasswordHash(string pswd, string salt = "")
        {
            if (pswd == null)
            {
                pswd = string.Empty;
            }

            byte[] pswdBytes = System.Text.UTF8Encoding.UTF8.GetBytes(pswd);

            // nastavim algoritmus na HMAC-SHA512
            HashingAlgorithm alg = new HashingAlgorithm(HashingAlgorithmId.HMAC_SHA512) { Mode = HashingAlgorithmKeyMode.Salted };

            // pokud nebyl predany hash salt, vygeneruji novy
            string realSalt = DallaRexUtilities.CoalesceString(salt);

            byte[] saltBytes = null;
            if (!string.IsNullOrEmpty(realSalt))
            {
                saltBytes = UnformatBytes(realSalt);
            }
            // When no salt was given, or decoding it gave null, a fresh random 64-byte salt is
            // used, and its formatted text becomes the prefix of the result in place of any salt
            // passed in.
            if (saltBytes == null)
            {
                // pokud se salt nepodarilo dekodovat, vygeneruji novy
                saltBytes = Rebex.Security.Cryptography.RandomNumberGenerator.GetBytes(64);
                realSalt = FormatBytes(saltBytes);
                // Newlines are stripped from the formatted salt and digest so the stored value is
                // a single line that GetSaltFromHash can slice.
                realSalt = realSalt.Replace(Environment.NewLine, "");
            }

            alg.SetSalt(saltBytes);
            byte[] hashBytes = alg.ComputeHash(pswdBytes);
            string hashrow = FormatBytes(hashBytes);
            hashrow = hashrow.Replace(Environment.NewLine, string.Empty);
            return realSalt + hashrow;
        }

        /// <summary>
        /// Reads the salt back as the first 128 characters of a value built by GetPasswordHash.
        /// Null or empty input yields an empty salt, which makes GetPasswordHash generate a new
        /// one.
        /// </summary>
        private static string GetSaltFromHash(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return string.Empty;
            }

            return hash.Substring(0, 128);
        }

        /// <summary>
        /// Strips the dashes written by BitConverter.ToString, then parses each two-character pair
        /// at an even offset as a base-16 byte: "1F-A0" becomes "1FA0" and then 0x1F, 0xA0. After
        /// the dashes are gone, the input must hold an even number of hex digits.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            hex = hex.Replace("-", string.Empty);
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        /// <summary>
        /// Gets the stored hash for the document from the base class and checks the entered
        /// password against it.
        /// </summary>
        public override bool VerifyPassword(DallaRex document, string entry)
        {
            string hash = GetDocumentPasswordToCompare(document);
            return VerifyPassword(hash, entry);
        }

        /// <summary>
        /// Rehashes the candidate with the salt taken from the stored value and compares the whole
        /// salt-plus-digest strings.
        /// </summary>
        public override bool VerifyPassword(string hash, string password)
        {
            // znovu vytvorim hash se stejnym solem nad heslem, ktere user zadal
            string checkedHash = GetPasswordHash(password, GetSaltFromHash(hash));
            return DallaRexUtilities.StringsEqual(hash, checkedHash);
        }

        /// <summary>
        /// Writes only the first Data item into the archive, under the payload name; later Data
        /// items and items of other types are skipped.
        /// </summary>
        public override byte[] GetSecureContainerContent(SecureContainerConfiguration config)
        {
            byte[] result = null;
            using (MemoryStream streamTarget = new MemoryStream())
            {
                // LeaveOpen keeps the memory stream usable after the archive is disposed, so
                // ToArray can read the finished archive.
                using (ZipArchive zipArchive = new ZipArchive(streamTarget, ArchiveStreamCloseMode.LeaveOpen))
                {
                    bool contentDone = false;
                    // Delayed mode holds back writing until the explicit Save call below.
                    zipArchive.SaveMode = ArchiveSaveMode.Delayed;
                    zipArchive.DefaultCompressionLevel = 9;
                    zipArchive.CompressionMethod = CompressionMethod.Deflate64;
                    zipArchive.EncryptionAlgorithm = EncryptionAlgorithm.Aes256;
                    zipArchive.Password = config.ContainerPassword + cConnectionStringExtension;
                    foreach (var content in config.Items)
                    {
                        if (content.ItemType == SecureContainerItemTypes.Data && !contentDone)
                        {
                            contentDone = true;
                            using (MemoryStream streamContent = new MemoryStream(content.Data))
                            {
                                zipArchive.AddFile(streamContent, cConnectionStringExtensionPayload);
                            }
                        }
                    }
                    zipArchive.Save(ArchiveSaveAction.Auto);
                }
                result = streamTarget.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Opens the archive with the same password suffix as the writer and returns every file
        /// entry named like the payload as a Data item. An archive without such an entry yields an
        /// empty Items list, not an error.
        /// </summary>
        public override SecureContainerConfiguration GetSecureContainerFromRawData(byte[] rawData, string containerPassword)
        {
            SecureContainerConfiguration result = new SecureContainerConfiguration() { Items = new List<SecureContainerItem>() };
            using (MemoryStream source = new MemoryStream(rawData))
            using (ZipArchive zipArchive = new ZipArchive(source, ArchiveStreamCloseMode.LeaveOpen))
            {
                zipArchive.Password = containerPassword + cConnectionStringExtension;
                foreach (ZipItem file in zipArchive.Items)
                {
                    if (file.IsFile && DallaRexUtilities.StringsEqual(file.Name, cConnectionStringExtensionPayload))
                    {
                        result.Items.Add(new SecureContainerItem() { ItemType = SecureContainerItemTypes.Data, Data = file.Data });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the first 8 bytes into a new array; a source shorter than 8 bytes throws
        /// IndexOutOfRangeException.
        /// </summary>
        private byte[] GetFirst8Bytes(byte[] bytes)
        {
            byte[] result = new byte[8];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = bytes[i];
            }
            return result;
        }

        /// <summary>
        /// Decodes the key from Base64 and throws if it has fewer than 8 bytes; Convert throws
        /// FormatException on invalid Base64.
        /// </summary>
        private byte[] GetCryptKeyBytes(string encryptionKey)
        {
            byte[] keyBytes = Convert.FromBase64String(encryptionKey);
            if (keyBytes.Length < 8)
            {
                throw new Exception("Expected at least 8 bytes.");
            }
            return keyBytes;
        }

        /// <summary>
        /// All four cipher methods call this after deriving the key, so a missing key throws before
        /// any stream or cipher is created.
        /// </summary>
        private void CheckEncryptionKey(string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptionKey))
            {
                throw new Exception("Encryption key cannot be empty.");
            }
        }
    }
}
