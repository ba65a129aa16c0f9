using System;
using System.Net.Http;
using System.Threading.Tasks;
using Calsalor.Core;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Engine
{
    // Oturumun sunucuyla konuşan yarısı: giriş ve durum yoklaması.
    internal sealed partial class Session
    {
        public async Task<JObject> LoginAsync(string username, string password, string branch)
        {
            ServerApi.Result r;
            try
            {
                r = await ServerApi.SendAsync(HttpMethod.Post, "/api/offline/login", null,
                    new { username, password, branch }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn("Giriş: sunucuya ulaşılamadı: " + (e.InnerException?.Message ?? e.Message));
                return new JObject { ["ok"] = false, ["error"] = Unreachable };
            }
            if (r.Status != 200 || !(r.Body is JObject b))
            {
                Log.Warn("Giriş reddedildi: " + r.Status + " " + r.Error);
                return new JObject { ["ok"] = false, ["error"] = r.Error ?? "Giriş yapılamadı." };
            }
            var device = new DeviceInfo
            {
                Token = (string)b["token"] ?? "",
                AccountName = (string)b["account"] ?? "",
                BranchName = (string)b["branch"] ?? "",
                Code = (string)b["code"] ?? "",
                ServiceEndsAt = (long?)b["serviceEndsAt"] ?? 0,
            };
            DeviceStore.Save(device);
            Clock.ServerSeen((long?)b["serverNow"] ?? 0);
            Clock.ServiceEndsAt = device.ServiceEndsAt;
            lock (_gate)
            {
                _device = device;
                _online = true;
                _checkedAt = DateTime.Now;
                _lastOk = Clock.Now();
                _expired = Clock.Now() >= device.ServiceEndsAt;
                _notice = null;
            }
            Log.Info("Giriş yapıldı: " + device.AccountName + " · " + device.BranchName + " (" + device.Code + ")");
            ScreenChanged?.Invoke(Current);
            return new JObject { ["ok"] = true };
        }

        public async Task CheckAsync()
        {
            if (!await _checking.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                string token = Token;
                if (token == null) return;
                ServerApi.Result r;
                try
                {
                    r = await ServerApi.SendAsync(HttpMethod.Get, "/api/offline/status", token).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    bool was;
                    lock (_gate) { was = _online; _online = false; }
                    if (was) Log.Warn("Durum yoklaması: sunucuya ulaşılamadı: " + (e.InnerException?.Message ?? e.Message));
                    return;
                }
                if (r.Status == 401) { ReportRemoved(r.Error); return; }
                if (r.Status != 200 || !(r.Body is JObject b))
                {
                    Log.Warn("Durum yoklaması: " + r.Status + " " + r.Error);
                    return;
                }
                Screen before, after;
                long ends = (long?)b["serviceEndsAt"] ?? 0;
                lock (_gate)
                {
                    if (_device == null || _device.Token != token) return;   // bu arada çıkış yapıldı
                    Clock.ServerSeen((long?)b["serverNow"] ?? 0);
                    Clock.ServiceEndsAt = ends;
                    before = Current;
                    _device.AccountName = (string)b["account"] ?? _device.AccountName;
                    _device.BranchName = (string)b["branch"] ?? _device.BranchName;
                    _device.Code = (string)b["code"] ?? _device.Code;
                    _device.ServiceEndsAt = ends;
                    DeviceStore.Save(_device);
                    _online = true;
                    _checkedAt = DateTime.Now;
                    _lastOk = Clock.Now();
                    _expired = Clock.Now() >= ends;
                    after = Current;
                }
                if (before != after) ScreenChanged?.Invoke(after);
            }
            finally { _checking.Release(); }
        }
    }
}
