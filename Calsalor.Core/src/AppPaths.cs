/*
 * Decides where all program data lives and gives a per-user key. The root is CALSALOR_DATA_DIR
 * when that variable is set and non-empty, otherwise a folder under local application data, and it
 * is read only once. DataDir and LogDir create their directory on every access, while
 * TestArchiveDir only builds a path.
 */
using System;
using System.IO;
using System.Security.Principal;

namespace Calsalor.Core
{
    /// <summary>Tüm dosyalarımız LocalAppData altında durur.</summary>
    public static class AppPaths
    {
        public const string ProductName = "Kurumsal Müzik Player";

        // Portabl izolasyon: CALSALOR_DATA_DIR set iken ayarlar/günlük/geçmiş/önbellek tümü bu dizine düşer (gerçek dizin bozulmaz).
        private static readonly string Root = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALSALOR_DATA_DIR"))
            ? Environment.GetEnvironmentVariable("CALSALOR_DATA_DIR")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Kurumsal Muzik Player");

        public static string DataDir => Ensure(Root);
        public static string LogDir => Ensure(Path.Combine(Root, "gunluk"));
        public static string TestArchiveDir => Path.Combine(Root, "deneme-arsiv");
        /// <summary>
        /// Because it goes through DataDir, getting this path also creates the root folder, but not
        /// the file.
        /// </summary>
        public static string SettingsFile => Path.Combine(DataDir, "ayarlar.json");

        /// <summary>Kullanıcının SID'i; alınamazsa kullanıcı adı.</summary>
        public static string UserKey { get; } = Sid() ?? Environment.UserName;

        private static string Sid()
        {
            // Any exception, or an identity with no user SID, returns null, so UserKey falls back
            // to the user name.
            try { return WindowsIdentity.GetCurrent().User?.Value; }
            catch (Exception) { return null; }
        }

        private static string Ensure(string path)
        {
            // This does not fail when the directory already exists, so calling it on every access
            // is harmless.
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
