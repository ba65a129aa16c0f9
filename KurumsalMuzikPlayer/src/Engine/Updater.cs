using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Calsalor.Core;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Engine
{
    // Güncelleme: arka planda yeni sürüm sorulur, kurulum dosyası indirilir; program bir
    // sonraki açılışta onu sessizce kurar.
    internal static class Updater
    {
        private const int FirstCheckMs = 15000;
        private const int CheckEveryMs = 6 * 60 * 60 * 1000;

        private sealed class Pending
        {
            public string Version { get; set; } = "";
            public int Build { get; set; }
        }

        private static Timer _timer;
        private static int _checking;

        private static string Dir => Path.Combine(AppPaths.DataDir, "guncelleme");
        private static string InstallerFile => Path.Combine(Dir, "kurulum.exe");
        private static string PendingFile => Path.Combine(Dir, "surum.json");

        public static void Start()
        {
            _timer = new Timer(_ => Check(), null, FirstCheckMs, CheckEveryMs);
        }

        /// <summary>İnmiş ve çalışandan yeni sürüm; yoksa null.</summary>
        public static string ReadyVersion()
        {
            var p = JsonFile.Read<Pending>(PendingFile);
            return p != null && p.Build > AppInfo.Build && File.Exists(InstallerFile) ? p.Version : null;
        }

        /// <summary>İnmiş kurulum varsa sessizce başlatır (true: bu süreç çıkmalı).</summary>
        public static bool TryInstallPending()
        {
            var p = JsonFile.Read<Pending>(PendingFile);
            if (p == null || !File.Exists(InstallerFile)) return false;
            if (p.Build <= AppInfo.Build)
            {
                Log.Info("Eski kurulum dosyası siliniyor (" + p.Version + ")");
                try { File.Delete(InstallerFile); File.Delete(PendingFile); } catch { }
                return false;
            }
            try
            {
                Process.Start(new ProcessStartInfo(InstallerFile, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false })?.Dispose();
                Log.Info("Güncelleme kuruluyor: " + p.Version + " (yapı " + p.Build + ")");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Güncelleme başlatılamadı", e);
                return false;
            }
        }

        private static void Check()
        {
            if (Interlocked.Exchange(ref _checking, 1) == 1) return;
            try
            {
                var r = ServerApi.SendAsync(HttpMethod.Get, "/api/offline/update?build=" + AppInfo.Build, null).GetAwaiter().GetResult();
                if (r.Status != 200 || !(r.Body is JObject b)) return;
                var offer = new Pending { Version = (string)b["version"] ?? "", Build = (int?)b["build"] ?? 0 };
                string url = (string)b["url"];
                var have = JsonFile.Read<Pending>(PendingFile);
                if (offer.Build <= AppInfo.Build || url == null || (have?.Build == offer.Build && File.Exists(InstallerFile))) return;
                Log.Info("Yeni sürüm indiriliyor: " + offer.Version);
                Directory.CreateDirectory(Dir);
                byte[] bytes = ServerApi.Media.GetByteArrayAsync(url).GetAwaiter().GetResult();
                File.Delete(InstallerFile);
                File.WriteAllBytes(InstallerFile + ".part", bytes);
                File.Move(InstallerFile + ".part", InstallerFile);
                JsonFile.Write(PendingFile, offer);
                Log.Info("Yeni sürüm hazır: " + offer.Version + "; program yeniden açılınca kurulur");
            }
            catch (Exception e)
            {
                Log.Warn("Güncelleme denetlenemedi: " + (e.InnerException?.Message ?? e.Message));
            }
            finally { Interlocked.Exchange(ref _checking, 0); }
        }
    }
}
