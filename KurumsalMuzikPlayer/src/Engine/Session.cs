using System;
using System.Threading;
using Calsalor.Core;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Engine
{
    // Cihazın yaşam döngüsü: kayıtlı cihaz yoksa giriş ekranı, hizmet süresi dolduysa
    // bildirim; belirli aralıkla sunucu yoklanır.
    internal sealed partial class Session
    {
        public enum Screen { Login, Player, Expired }

        // Sunucu yoklama aralığı; CALSALOR_DURUM_SN (saniye) ile değiştirilebilir, varsayılan 15 dk.
        private static readonly int CheckEveryMs;

        private const string Unreachable = "Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edip tekrar deneyin.";

        private readonly object _gate = new object();
        private readonly SemaphoreSlim _checking = new SemaphoreSlim(1, 1);

        private DeviceInfo _device;
        private string _notice;           // giriş veya salt okunur ekranına gösterilen metin
        private bool _expired;
        private bool _online;
        private DateTime? _checkedAt;
        private long? _lastOk;            // son başarılı çevrim
        private Timer _timer;

        static Session()
        {
            int s;
            // A missing, non-numeric, zero or negative CALSALOR_DURUM_SN falls back to 900000 ms; for
            // example 60 gives 60000 ms.
            CheckEveryMs = int.TryParse(Environment.GetEnvironmentVariable("CALSALOR_DURUM_SN"), out s) && s > 0 ? s * 1000 : 900000;
        }

        public event Action<Screen> ScreenChanged;

        /// <summary>
        /// Login when there is no device; Expired only applies while a device is held.
        /// </summary>
        public Screen Current { get { lock (_gate) { return _device == null ? Screen.Login : _expired ? Screen.Expired : Screen.Player; } } }
        public string Token { get { lock (_gate) { return _device?.Token; } } }

        // Sunucu cihazı tanımadığında (401) oturumu ve yerel kaydı temizler: bir sonraki
        // açılışta giriş ekranı gelir.
        public void ReportRemoved(string message)
        {
            lock (_gate)
            {
                // Returns without raising ScreenChanged when already signed out, so a repeated 401
                // does not clear twice.
                if (_device == null) return;
                _device = null;
                _expired = false;
                _notice = message ?? "Bu cihaz panelden kaldırıldı. Yeniden giriş yapın.";
                DeviceStore.Clear();
                Clock.Reset();
            }
            Log.Warn("Sunucu cihazı tanımadı (401): " + message);
            // Raised outside the lock so handlers can read Current or Describe without deadlocking
            // on _gate.
            ScreenChanged?.Invoke(Current);
        }

        // Elle hesaptan çıkış: ReportRemoved ile aynı temizlik, ama günlüğe ayrı gerekçe yazılır.
        public void Logout()
        {
            DeviceInfo removed;
            lock (_gate)
            {
                removed = _device;
                if (removed == null) return;            // zaten kimlikli değil, iş yok
                _device = null;
                _expired = false;
                _notice = "Çıkış yapıldı. Yayının yeniden başlaması için giriş yapın.";
                DeviceStore.Clear();
                Clock.Reset();
            }
            Log.Info("Hesaptan çıkış: " + removed.AccountName + " · " + removed.BranchName + " (" + removed.Code + ")");
            ScreenChanged?.Invoke(Current);
        }

        public void Start()
        {
            DeviceInfo d = DeviceStore.Load();
            lock (_gate) _device = d;
            Log.Info(d == null ? "Kayıtlı şube yok; giriş bekleniyor" : "Şube: " + d.AccountName + " · " + d.BranchName + " (" + d.Code + ")");

            // Ticks at once and then every CheckEveryMs; LicenseSchedule decides whether a server
            // check is actually due.
            _timer = new Timer(_ =>
            {
                bool due;
                lock (_gate) due = LicenseSchedule.Due(Clock.Now(), Clock.ServiceEndsAt, _lastOk, _online);
                if (due) _ = CheckAsync();
            }, null, 0, CheckEveryMs);
        }

        public JObject Describe()
        {
            lock (_gate)
                return new JObject
                {
                    ["screen"] = Current.ToString().ToLowerInvariant(),
                    ["notice"] = _notice,
                    ["account"] = _device?.AccountName,
                    ["branch"] = _device?.BranchName,
                    ["code"] = _device?.Code,
                    ["serviceEnds"] = _device != null && _device.ServiceEndsAt > 0 ? Clock.Istanbul(_device.ServiceEndsAt - 1).ToString("dd.MM.yyyy") : null,
                    ["online"] = _online,
                    ["checkedAt"] = _checkedAt?.ToString("HH:mm"),
                    ["server"] = ServerApi.BaseUrl,
                };
        }
    }
}
