using System;
using System.IO;
using System.Text;

namespace Calsalor.Core
{
    // =====================================================================
    // Düz metin günlük — her süreç kendi etiketiyle ayrı dosyaya yazıyor,
    // her gün için yeni dosya. Yedi günden eskisi silinir.
    // =====================================================================
    public static class Log
    {
        static readonly object Gate = new object();
        static string _tag = "motor";

        public static void Init(string tag)
        {
            // Old files are deleted no matter which tag wrote them, since the match is on "*.txt".
            _tag = tag;
            try
            {
                foreach (string f in Directory.GetFiles(AppPaths.LogDir, "*.txt"))
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-KeepDays)) File.Delete(f);
            }
            catch { }
        }

        public static void Info(string msg) { Write("", msg); }
        public static void Warn(string msg) { Write("UYARI", msg); }
        public static void Error(string msg, Exception e = null) { Write("HATA", e == null ? msg : msg + ": " + e); }

        // Log hiçbir zaman uygulamayı düşürmemeli: günlük dosyaya yazılamazsa
        // (disk dolu, izin, klasör silinmiş) satır sessizce atlanır.
        static void Write(string level, string msg)
        {
            DateTime now = DateTime.Now;
            // "fff" gives milliseconds; the level is padded to 5 characters so the columns line
            // up.
            string line = now.ToString("HH:mm:ss.fff") + " " + level.PadRight(5) + " " + msg + Environment.NewLine;
            // The lock only orders threads inside this process; other processes write to files
            // with their own tag.
            lock (Gate)
            {
                try
                {
                    // The file name changes at midnight local time, for example
                    // "motor-2024-01-31.txt".
                    File.AppendAllText(Path.Combine(AppPaths.LogDir, _tag + "-" + now.ToString("yyyy-MM-dd") + ".txt"), line, Encoding.UTF8);
                }
                catch { }
            }
        }

        const int KeepDays = 7;
    }
}
