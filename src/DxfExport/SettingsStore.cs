/*
 * Persists a LicenseRecord in an encrypted per-user cache file and keeps a separate marker file
 * beside it. Save serializes the record to JSON, encrypts it with AES-CBC under a PBKDF2 key
 * derived from the machine and user names, and writes a fresh 16-byte IV followed by the
 * ciphertext. Load reverses this, and deletes any file it cannot read, decrypt or parse, returning
 * null. The marker file records only its own presence and is independent of the cache contents.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace DxfExport
{
    public class SettingsStore
    {
        private static readonly byte[] _salt = Encoding.UTF8.GetBytes("Grasshopper_Landscape_Auth_v1");
        
        /// <summary>
        /// The key is derived once per process, on first use, because 100000 PBKDF2 rounds are
        /// costly. Since the key depends on the machine and user names, a cache file moved to
        /// another machine or account will normally fail to decrypt, and Load will delete it.
        /// </summary>
        private static readonly Lazy<byte[]> _key = new Lazy<byte[]>(() => 
            Rfc2898DeriveBytes.Pbkdf2(Environment.MachineName + "-lag-cache" + Environment.UserName, _salt, 100000, HashAlgorithmName.SHA256, 32));

        private static string GetCachePath()
        {
            // On macOS the cache goes under Library/Application Support in the user profile;
            // elsewhere it goes under the ApplicationData special folder.
            string appData = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) 
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "LandArchGrade", "auth_cache.dat");
        }

        #region 账号缓存

        public void Save(LicenseRecord data)
        {
            string path = GetCachePath();
            // The folder is created on the first save, and WriteAllBytes then replaces any earlier
            // cache.
            EnsureDir(path);

            string json = JsonSerializer.Serialize(data);
            byte[] plainBytes = Encoding.UTF8.GetBytes(json);

            byte[] key = _key.Value;
            // A new random IV on every save makes repeated saves of the same record produce
            // different bytes. The IV is stored in clear because Load needs it.
            byte[] iv = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] enc2 = enc.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    // File layout: bytes 0-15 hold the IV, and the rest holds ciphertext whose
                    // length is a multiple of 16 because of PKCS7 padding.
                    byte[] final = new byte[16 + enc2.Length];
                    Buffer.BlockCopy(iv, 0, final, 0, 16);
                    Buffer.BlockCopy(enc2, 0, final, 16, enc2.Length);
                    File.WriteAllBytes(path, final);
                }
            }
        }

        public LicenseRecord Load()
        {
            string path = GetCachePath();
            if (!File.Exists(path)) return null;

            try
            {
                byte[] fileBytes = File.ReadAllBytes(path);
                // A file of 16 bytes or fewer holds no ciphertext, so it is treated as corrupt and
                // removed.
                if (fileBytes.Length <= 16) { Delete(); return null; }

                byte[] iv = new byte[16];
                Buffer.BlockCopy(fileBytes, 0, iv, 0, 16);
                byte[] data = new byte[fileBytes.Length - 16];
                Buffer.BlockCopy(fileBytes, 16, data, 0, data.Length);

                byte[] key = _key.Value;
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var dec = aes.CreateDecryptor())
                    {
                        byte[] decrypted = dec.TransformFinalBlock(data, 0, data.Length);
                        string json = Encoding.UTF8.GetString(decrypted);
                        return JsonSerializer.Deserialize<LicenseRecord>(json);
                    }
                }
            }
            catch
            {
                // Any failure, whether reading, wrong key, bad padding or malformed JSON, removes
                // the cache file, so the next Load returns null straight away.
                Delete();
                return null;
            }
        }

        public void Delete()
        {
            string path = GetCachePath();
            // Errors from deleting are ignored, so a locked file simply stays in place.
            if (File.Exists(path)) { try { File.Delete(path); } catch { } }
        }

        #endregion

        #region 标记文件

        /// <summary>检查标记文件是否存在</summary>
        public bool FlagExists()
        {
            try
            {
                string markPath = GetMarkFilePath();
                return File.Exists(markPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>设置或清除标记文件</summary>
        public void SetFlag(bool setMark)
        {
            try
            {
                string markPath = GetMarkFilePath();
                if (setMark)
                {
                    EnsureDir(markPath);
                    // Only the marker's presence matters; this class never reads back the text
                    // written into it.
                    File.WriteAllText(markPath, "has_account");
                }
                else if (File.Exists(markPath))
                {
                    File.Delete(markPath);
                }
            }
            catch
            {
                // 静默失败
            }
        }

        /// <summary>标记文件与缓存文件位于同一目录</summary>
        private static string GetMarkFilePath() => Path.Combine(Path.GetDirectoryName(GetCachePath()), "has_account.mark");

        #endregion

        private static void EnsureDir(string path)
        {
            // The empty check skips directory creation when the path has no directory part.
            // CreateDirectory also builds any missing parent folders.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
    }
}
