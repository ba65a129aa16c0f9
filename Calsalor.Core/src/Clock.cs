using System;
using System.IO;

namespace Calsalor.Core
{
    // =====================================================================
    // Saat — sunucunun saatine göre düzeltilmiş şimdi, İstanbul saati ve
    // yayın kapısı (hizmet süresi ve internetsiz çalma hakkı).
    // Durum DataDir'de tutulur; yeniden açılışta kaybolmaz.
    // =====================================================================
    public static class Clock
    {
        /// <summary>Sunucuya ulaşılmadan çalmaya devam edilebilecek gün sayısı.</summary>
        public const int OfflineDays = 7;
        const long DayMs = 24L * 60 * 60 * 1000;
        static readonly TimeSpan IstanbulOffset = TimeSpan.FromHours(3);

        sealed class State
        {
            public long Offset { get; set; }          // sunucu saati − yerel saat (ms)
            public long? LastServerAt { get; set; }   // son sunucu teması (düzeltilmiş ms)
            public long? ServiceEndsAt { get; set; }
        }

        static readonly object Gate = new object();
        static string FilePath => Path.Combine(AppPaths.DataDir, "saat.json");
        static State _state = JsonFile.Read<State>(FilePath) ?? new State();

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _state.Offset;

        public static DateTimeOffset Istanbul() => Istanbul(Now());

        public static DateTimeOffset Istanbul(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToOffset(IstanbulOffset);

        public static int DayMinute(DateTimeOffset d) => d.Hour * 60 + d.Minute;

        /// <summary>Sunucudan gelen saat: farkı düzeltir, son temas zamanını yazar.</summary>
        public static void ServerSeen(long serverNow)
        {
            if (serverNow <= 0) return;
            lock (Gate)
            {
                _state.Offset = serverNow - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _state.LastServerAt = serverNow;
                Save();
            }
        }

        public static long? ServiceEndsAt
        {
            get { return _state.ServiceEndsAt; }
            set { lock (Gate) { _state.ServiceEndsAt = value; Save(); } }
        }

        /// <summary>Çıkışta ya da cihaz kaldırılınca: saat bilgisi baştan.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                _state = new State();
                try { File.Delete(FilePath); } catch { }
            }
        }

        /// <summary>İnternetsiz kaç gün daha çalınabilir (sunucuya hiç ulaşılmadıysa 0).</summary>
        public static int OfflineDaysLeft()
        {
            long? last = _state.LastServerAt;
            if (last == null) return 0;
            long left = last.Value + OfflineDays * DayMs - Now();
            return left <= 0 ? 0 : (int)Math.Ceiling(left / (double)DayMs);
        }

        /// <summary>Yayın açık mı; değilse pencerede gösterilen gerekçe.</summary>
        public static bool PlayGate(out string reason)
        {
            long now = Now();
            long? ends = _state.ServiceEndsAt, last = _state.LastServerAt;
            if (ends != null && now >= ends.Value)
                reason = "Hizmet süresi " + Istanbul(ends.Value - 1).ToString("dd.MM.yyyy") + " tarihinde doldu; yayın durdu.";
            else if (last == null || now - last.Value > OfflineDays * DayMs)
                reason = OfflineDays + " gündür sunucuya ulaşılamadı; yayın durdu. İnternet bağlantısını kontrol edin.";
            else
                reason = null;
            return reason == null;
        }

        static void Save() { JsonFile.Write(FilePath, _state); }
    }
}
