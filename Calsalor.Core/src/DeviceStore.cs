/*
 * Saves and loads this computer's paired device record as JSON encrypted with Windows DPAPI in
 * current-user scope, so only the same Windows user can read it back. Every failure is logged and
 * swallowed: Load returns null, while Save and Clear simply return.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Calsalor.Core
{
    /// <summary>Bu bilgisayarın eşleştiği şube.</summary>
    public sealed class DeviceInfo
    {
        public string Token { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string BranchName { get; set; } = "";
        public string Code { get; set; } = "";
        public long ServiceEndsAt { get; set; }
    }

    /// <summary>Kayıtlı cihaz; Windows kullanıcısına özel DPAPI ile korunur.</summary>
    public static class DeviceStore
    {
        /// <summary>
        /// Extra entropy that Unprotect must be given again, so changing it makes existing files
        /// unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Kurumsal Müzik Player · cihaz");

        static string FilePath => Path.Combine(AppPaths.DataDir, "cihaz.bin");

        public static DeviceInfo Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<DeviceInfo>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception e)
            {
                // Only the exception type is logged, which keeps file content out of the log.
                Log.Warn("Kayıtlı cihaz açılamadı (" + e.GetType().Name + ")");
                return null;
            }
        }

        public static void Save(DeviceInfo device)
        {
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(device));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception e)
            {
                Log.Warn("Cihaz kaydedilemedi: " + e.Message);
            }
        }

        public static void Clear()
        {
            // File.Delete does not throw when the file is already gone.
            try { File.Delete(FilePath); }
            catch (Exception e) { Log.Warn("Cihaz kaydı silinemedi: " + e.Message); }
        }
    }
}
