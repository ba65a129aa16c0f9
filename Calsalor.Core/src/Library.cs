/*
 * Keeps an encrypted local archive of a music package. FetchManifest gets the package description
 * from the server, and Download fetches one track segment and encrypts it with a 32-byte key made
 * on this computer. Segments are stored in per-album containers under a folder named for the key
 * id, and ReadSegment decrypts a segment in memory for playback. LoadLocal must run first:
 * Container returns null while no key id is set, so nothing can be read, counted or downloaded
 * before it. Containers, skip set, counters, state text and device settings are guarded by _gate,
 * while _manifest and _stop are volatile and read without it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calsalor.Core;

/// <summary>
/// Arşiv çekirdeği — tüm müzik, kullanıcının bilgisayarında, bu bilgisayara özel anahtarla şifreli.
/// Her albüm tek şifreli dosyada; çalarken parça bellekte çözülür, diske yazılmaz.
/// </summary>
public sealed partial class Library : IDisposable
{
    /// <summary>
    /// 3,600,000 ms is one hour; 30,000 and 600,000 ms are 30 seconds and 10 minutes.
    /// </summary>
    const int ManifestEveryMs = 3_600_000;
    const int RetryMinMs = 30_000, RetryMaxMs = 600_000;

    /// <summary>İndirme hız sınırı (kb/s); varsayılan 6000.</summary>
    static readonly int SpeedKbps = int.TryParse(Environment.GetEnvironmentVariable("CALSALOR_HIZ_KBPS"), out var v) && v > 0 ? v : 6000;

    /// <summary>
    /// Passed to both ProtectedData.Protect and Unprotect, so the key file opens only with these
    /// exact bytes. If they change, LoadLocal fails to read the file and makes a new key, and the
    /// old archive can then no longer be read.
    /// </summary>
    static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("Kurumsal Müzik Player · arşiv");

    /// <summary>Bu bilgisayarda üretilen arşiv anahtarının kimliği.</summary>
    const string LocalKeyId = "c1";

    /// <summary>
    /// FetchManifest calls this on every attempt and returns without a request while it yields
    /// null.
    /// </summary>
    readonly Func<string> _token;
    /// <summary>
    /// Called with the server's error text after a 401 manifest reply, once _stop has been set.
    /// </summary>
    readonly Action<string> _onRemoved;
    readonly object _gate = new();
    /// <summary>
    /// Opened containers by album id, filled lazily by Container; Stop, UseKey and Cleanup dispose
    /// them.
    /// </summary>
    readonly Dictionary<string, AlbumContainer> _containers = new();
    /// <summary>
    /// Keyed by Track.Key and emptied whenever FetchManifest stores a manifest; Next skips listed
    /// tracks.
    /// </summary>
    readonly HashSet<string> _skipTracks = new(); // hâlâ verilmiyor, gereksiz 404'lerden çabuk vazgeçilir
    /// <summary>
    /// Set by Stop and RefreshSoon; because it auto-resets, each Set cuts short a single Nap.
    /// </summary>
    readonly AutoResetEvent _poke = new(false);
    /// <summary>
    /// Monotonic time base for _lastManifestMs, so wall-clock changes do not affect it.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();
    Thread? _thread;
    volatile bool _stop;
    /// <summary>
    /// Readers copy it into a local first, so one call works on a single manifest even if a fetch
    /// replaces it.
    /// </summary>
    volatile Manifest? _manifest;
    byte[]? _key;
    string? _keyId;
    string? _cleanedFor;
    bool _coversDone;
    string? _message;
    DateTime? _checkedAt;
    int _total, _done;
    DeviceState _device = new();
    /// <summary>
    /// Far in the past, so the first check sees a fetch as long overdue. Using -(2^62) instead of
    /// long.MinValue keeps _clock.ElapsedMilliseconds minus this value inside long range.
    /// </summary>
    long _lastManifestMs = -(1L << 62);
    /// <summary>
    /// One millisecond more than ten minutes (600,000 ms) before the clock's zero; FetchManifest
    /// restores it when a new version arrives.
    /// </summary>
    long _coversTriedMs = -600_001;

    /// <summary>
    /// Changed only through SetState and reported by Describe.
    /// </summary>
    string _state = "starting";

    /// <summary>
    /// Saved to DeviceFile and sent as the body of every manifest request. Albums and LastUpdateAt
    /// are overwritten from the server's reply, while Updates is only set locally and defaults to
    /// on.
    /// </summary>
    sealed class DeviceState
    {
        public List<string>? Albums { get; set; }
        public long? LastUpdateAt { get; set; }
        public bool Updates { get; set; } = true;
    }

    /// <summary>
    /// Does no I/O; the work starts with Start.
    /// </summary>
    public Library(Func<string> token, Action<string> onRemoved)
    {
        _token = token;
        _onRemoved = onRemoved;
    }

    /// <summary>
    /// Containers live at ArchiveRoot/&lt;key id&gt;/&lt;album id&gt;.calsalor, so a new key id
    /// means a new, empty folder.
    /// </summary>
    static string ArchiveRoot => Path.Combine(AppPaths.DataDir, "arsiv");
    static string ManifestFile => Path.Combine(AppPaths.DataDir, "paket.json");
    static string DeviceFile => Path.Combine(AppPaths.DataDir, "cihaz-paket.json");
    static string KeyFile => Path.Combine(AppPaths.DataDir, "arsiv-anahtari.bin");
    static string CoverDir => Path.Combine(AppPaths.DataDir, "kapak");

    public void Start()
    {
        // A background thread does not keep the process alive, and below-normal priority keeps it
        // from competing with playback.
        _thread = new Thread(Run) { IsBackground = true, Name = "arsiv", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public void Stop()
    {
        // _stop is set and _poke signalled before joining, so a worker sleeping in Nap wakes up
        // and sees the flag.
        _stop = true;
        _poke.Set();
        // Joining from the worker itself would wait on its own end, so that case skips the join.
        if (Thread.CurrentThread != _thread)
        {
            // Returns after at most five seconds, and the containers below are disposed whether or
            // not the worker has finished.
            _thread?.Join(5000);
        }
        lock (_gate)
        {
            foreach (var c in _containers.Values)
            {
                c.Dispose();
            }
            _containers.Clear();
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Akış düzenlendikten sonra paketi birkaç kez (2, 5, 10 ve 20 dakika sonra) yeniden sorar.
    /// </summary>
    public void RefreshAfterFlowEdit()
    {
        // Each delay counts from this call, not from the previous one: a call at 12:00 asks again
        // at 12:02, 12:05, 12:10 and 12:20. _stop is checked when each timer fires.
        foreach (var wait in new[] { 2, 5, 10, 20 })
        {
            Task.Delay(TimeSpan.FromMinutes(wait)).ContinueWith(_ =>
            {
                if (!_stop)
                {
                    RefreshSoon();
                }
            });
        }
    }

    /// <summary>Aylık yeni müziği açar ya da kapatır; ayar diske yazılır ve paket yeniden sorulur.</summary>
    public void SetUpdates(bool on)
    {
        // Only the compare-and-set is locked. An unchanged value returns early, so nothing is
        // written and nothing is refetched.
        lock (_gate)
        {
            if (_device.Updates == on)
            {
                return;
            }
            _device.Updates = on;
        }
        WriteJson(DeviceFile, _device);
        Log.Info("Aylık yeni müzik: " + (on ? "açık" : "kapalı"));
        RefreshSoon();
    }

    public void RefreshSoon()
    {
        // Moving the last fetch time far into the past makes the next due check fetch; the Set
        // wakes a pending Nap so that happens at once.
        _lastManifestMs = -(1L << 62);
        _poke.Set();
    }

    /// <summary>
    /// Raised by FetchManifest, on its thread, only when the manifest version differs from the
    /// previous one.
    /// </summary>
    public event Action? Changed;

    public Manifest? Current => _manifest;

    /// <summary>Çalınabilir şarkılar (tamamı inmiş olanlar).</summary>
    public List<Manifest.Track> ReadyTracks(string? genre = null)
    {
        var m = _manifest;
        // Without a key no container can be opened, so the answer is empty.
        if (m == null || _key == null)
        {
            return new List<Manifest.Track>();
        }
        return m.Tracks.Where(t => (genre == null || t.Genre == genre) && IsComplete(t)).ToList();
    }

    /// <summary>
    /// Çalma: arşivin içindeki şifreli parçayı çöz, ham parçayı ver — hiçbir şey diske yazılmaz.
    /// </summary>
    public byte[]? ReadSegment(Manifest.Track track, int i)
    {
        var key = _key;          // okuma sürerken anahtar değişebilir
        // create is false, so playback never creates an album file; a missing album gives null.
        var container = Container(track.Album, false);
        var buf = container?.TryRead(track.Id, i);
        if (buf == null || key == null)
        {
            return null;
        }
        // Download encrypts with the same call and arguments, so Crypt is its own inverse here.
        return ArchiveCrypto.Crypt(key, track.SegmentKey(i), buf, -1);
    }

    /// <summary>Kapağın diskteki dosyası.</summary>
    public string? CoverFile(string albumId)
    {
        try
        {
            // Matches the album id with any extension but leaves out the .part files that
            // SyncCovers writes while downloading. Any I/O error, such as a missing cover folder,
            // gives null.
            return Directory.GetFiles(CoverDir, albumId + ".*").FirstOrDefault(f => !f.EndsWith(".part"));
        }
        catch
        {
            return null;
        }
    }

    public DateTime IstanbulNow() => Clock.Istanbul().DateTime;

    /// <summary>
    /// Genres with no tracks are left out, and ready counts are zero while no key is loaded. The
    /// byte total only covers containers currently open in _containers.
    /// </summary>
    public JObject DescribeGenres()
    {
        var m = _manifest;
        var list = new JArray();
        if (m != null)
        {
            foreach (var g in m.Genres)
            {
                var tracks = m.Tracks.Count(t => t.Genre == g.Slug);
                if (tracks == 0)
                {
                    continue;
                }
                list.Add(new JObject
                {
                    ["name"] = g.Name,
                    ["ready"] = ReadyTracks(g.Slug).Count,
                    ["total"] = tracks,
                    ["from"] = g.Cover?.From,
                    ["to"] = g.Cover?.To,
                });
            }
        }
        long bytes;
        lock (_gate)
        {
            bytes = _containers.Values.Sum(c => c.Length);
        }
        return new JObject
        {
            ["genres"] = list,
            ["bytes"] = bytes,
            ["albums"] = m?.Albums.Count ?? 0,
            ["tracks"] = m?.Tracks.Count ?? 0,
        };
    }

    public JObject Describe()
    {
        lock (_gate)
        {
            // nextUpdate is 2,592,000,000 ms (thirty days) after LastUpdateAt, shown as an
            // Istanbul date. It is null when updates are off or no update time is known.
            return new JObject
            {
                ["state"] = _state,
                ["message"] = _message,
                ["total"] = _total,
                ["done"] = _done,
                ["checkedAt"] = _checkedAt?.ToString("HH:mm"),
                ["speedKbps"] = SpeedKbps,
                ["updates"] = _device.Updates,

                ["nextUpdate"] = _device.Updates && _device.LastUpdateAt is long at
                    ? Clock.Istanbul(at + 2_592_000_000L).ToString("dd.MM.yyyy")
                    : null,
            };
        }
    }

    // ----- İş döngüsü -----

    void Nap(int ms) => _poke.WaitOne(Math.Max(0, ms));

    /// <summary>
    /// False without a manifest; for example, with ExpiresAt at 1,000,000 it turns true once NowMs
    /// passes 940,000.
    /// </summary>
    bool TokenExpiring() => _manifest is { } m && NowMs() > m.Media.ExpiresAt - 60_000;

    static long NowMs() => Clock.Now();

    /// <summary>
    /// Sıradaki eksik parça: saate göre tür sırasıyla, her türün şarkılarında ilk inmemiş parça.
    /// </summary>
    (Manifest.Track, int)? Next(Manifest m)
    {
        // The Istanbul hour picks the genre order. Within each genre, tracks are tried in manifest
        // order.
        var hour = IstanbulNow().Hour;
        foreach (var slug in m.GenreOrder(hour))
        {
            foreach (var t in m.Tracks)
            {
                if (t.Genre != slug)
                {
                    continue;
                }
                // The lock is held only for the skip check, not while Container opens a file.
                lock (_gate)
                {
                    if (_skipTracks.Contains(t.Key))
                    {
                        continue;
                    }
                }
                var container = Container(t.Album, false);
                for (var i = 0; i < t.Segments.Count; i++)
                {
                    // A track whose album file does not exist yet returns segment 0 at once.
                    if (container == null || !container.Contains(t.Id, i))
                    {
                        return (t, i);
                    }
                }
            }
        }
        // Null once every segment of every listed genre is present or its track is skipped.
        return null;
    }

    bool IsComplete(Manifest.Track t)
    {
        var c = Container(t.Album, false);
        // A track with no segments never counts as complete, so it never shows as ready.
        if (c == null || t.Segments.Count == 0)
        {
            return false;
        }
        for (var i = 0; i < t.Segments.Count; i++)
        {
            if (!c.Contains(t.Id, i))
            {
                return false;
            }
        }
        return true;
    }

    // ----- Kap -----

    AlbumContainer? Container(string albumId, bool create)
    {
        // Until a key is loaded, nothing can be opened. IsSafeName keeps separators and dots out
        // of the file path.
        if (_keyId == null || !IsSafeName(albumId))
        {
            return null;
        }
        lock (_gate)
        {
            if (_containers.TryGetValue(albumId, out var c))
            {
                return c;
            }
            var path = Path.Combine(ArchiveRoot, _keyId, albumId + ".calsalor");
            // With create false, a missing file gives null and no folder is created; with create
            // true, the folder is made first.
            if (!create && !File.Exists(path))
            {
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            c = AlbumContainer.Open(path);
            _containers[albumId] = c;
            return c;
        }
    }

    /// <summary>
    /// Accepts 1 to 79 characters, each a letter, digit or '-'; for example "a1-b" passes and
    /// "../x" fails. char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    static bool IsSafeName(string s) => s.Length is > 0 and < 80 && s.All(ch => char.IsLetterOrDigit(ch) || ch == '-');

    /// <summary>
    /// Escapes each path segment but keeps the '/' separators, so "a b/c" becomes "a%20b/c".
    /// </summary>
    static string EncodeKey(string key) =>
        string.Join("/", key.Split('/').Select(Uri.EscapeDataString));

    // ----- Ağ -----

    /// <summary>
    /// Tek parçayı medya sunucusundan indirir ve arşiv anahtarıyla şifreler.
    /// 401/403 → MediaDenied, 404 → MediaMissing.
    /// </summary>
    byte[] Download(Manifest m, Manifest.Track t, int i)
    {
        // The segment index is padded to four digits, so i = 7 requests 0007.ts.
        var url = $"{m.Media.Base}/m/{EncodeKey(t.Key)}/{i:0000}.ts?t={Uri.EscapeDataString(m.Media.Token)}";
        // ResponseContentRead buffers the whole body, and the call blocks the calling thread.
        using var response = ServerApi.Media.GetAsync(url, HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult();
        var status = (int)response.StatusCode;
        if (status is 401 or 403)
        {
            throw new MediaDenied();
        }
        if (status == 404)
        {
            throw new MediaMissing();
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"medya sunucusu {status}");
        }
        // The check below also requires at least 188 bytes, the size of one MPEG-TS packet.
        var buf = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // MPEG-TS parçası 0x47 eşitleme baytıyla başlar; değilse bozuk veri diske yazılmaz
        if (buf.Length < 188 || buf[0] != 0x47)
        {
            throw new InvalidDataException("bozuk parça");
        }
        return ArchiveCrypto.Crypt(_key!, t.SegmentKey(i), buf, -1);
    }

    /// <summary>
    /// Marker types that let a caller tell a denied (401/403) or missing (404) segment apart from
    /// other failures.
    /// </summary>
    sealed class MediaDenied : Exception;
    sealed class MediaMissing : Exception;

    static string Explain(Exception e)
    {
        // An HttpRequestException usually wraps the real cause, so its inner exception supplies
        // the message text. The cancellation test still looks at the outer exception.
        var inner = e is HttpRequestException && e.InnerException != null ? e.InnerException : e;
        var what = inner.Message;
        if (e is TaskCanceledException)
        {
            return $"İnternet yavaş ya da bağlantı koptu ({what}).";
        }
        if (inner is WebException w)
        {
            return w.Status switch
            {
                WebExceptionStatus.NameResolutionFailure => $"Sunucu adı çözülemedi ({what}). İnternet ya da DNS ayarını kontrol edin.",
                WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure => $"Güvenli bağlantı kurulamadı ({what}). Bilgisayarın tarih/saatini kontrol edin.",
                WebExceptionStatus.ProxyNameResolutionFailure => $"Proxy hatası ({what}).",
                _ => $"İnternet yok ya da bağlantı koptu ({what}).",
            };
        }
        return "İndirme hatası: " + what;
    }

    /// <summary>Paketi sunucudan ister, kaydeder ve sayaçları günceller.</summary>
    void FetchManifest()
    {
        // Recorded before the token check and the request, so a tokenless or failed attempt still
        // counts as the latest fetch.
        _lastManifestMs = _clock.ElapsedMilliseconds;
        var token = _token();
        if (token == null)
        {
            return; // daha eşleşmedi; eşleşince döngü buraya gelecek
        }
        ServerApi.Result r;
        try
        {
            var body = new
            {
                albums = _device.Albums,
                lastUpdateAt = _device.LastUpdateAt,
                updates = _device.Updates,
            };
            r = ServerApi.SendAsync(HttpMethod.Post, "/api/offline/manifest", token, body).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            // Network failures are only logged; state and message stay as they were.
            Log.Warn("Paket bilgisi alınamadı: " + (e.InnerException?.Message ?? e.Message));
            return;
        }
        lock (_gate)
        {
            // Set only once the server has answered, whatever the status.
            _checkedAt = DateTime.Now;
        }
        if (r.Status == 401)
        {
            Log.Warn("Paket: cihaz anahtarı geçersiz (401) " + r.Error);
            // A 401 means this device is no longer accepted, so work stops for good and the owner
            // is told.
            _stop = true;
            _onRemoved(r.Error);
            return;
        }
        if (r.Status != 200)
        {
            Log.Warn($"Paket bilgisi hatası: {r.Status} {r.Error}");
            // Keeps the current state and only replaces the message.
            SetState(_state, r.Error ?? "Paket bilgisi alınamadı; tekrar denenecek.");
            return;
        }
        var m = r.Body!.ToObject<Manifest>()!;
        Clock.ServerSeen(m.ServerNow);
        m.Media.Archive = null; // anahtar hiçbir zaman diske düşmez
        // The server's device data replaces Albums and LastUpdateAt, but the local Updates setting
        // is kept.
        if (m.Device != null)
        {
            _device.Albums = m.Device.Albums;
            _device.LastUpdateAt = m.Device.LastUpdateAt;
            WriteJson(DeviceFile, _device);
        }
        // Compared before replacing. The first manifest counts as changed unless its Version is
        // null.
        var changed = m.Version != _manifest?.Version;
        _manifest = m;
        lock (_gate)
        {
            _skipTracks.Clear(); // yeni pakette eksik parçalar yeniden denenir
        }
        WriteJson(ManifestFile, m);
        // Recount runs after the new manifest is in place, so the counters follow its track list.
        Recount();
        if (changed)
        {
            Log.Info($"Yeni paket: {m.Version}, {m.Albums.Count} albüm, {m.Tracks.Count} şarkı");
            // Clearing these makes covers sync again for the new version.
            _coversDone = false;
            _coversTriedMs = -600_001;
            Changed?.Invoke();
        }
    }

    // ----- Anahtar ve yerel paket -----

    void UseKey(string id, byte[] key, bool save)
    {
        // An unusable id or a key that is not 32 bytes is ignored without a message. The same id
        // and key return early, keeping open containers.
        if (!IsSafeName(id) || key.Length != 32)
        {
            return;
        }
        if (_keyId == id && _key != null && _key.SequenceEqual(key))
        {
            return;
        }
        if (_keyId != null && _keyId != id)
        {
            Log.Warn("Arşiv anahtarı değişti (" + _keyId + " → " + id + "); arşiv yeniden inecek");
        }
        // Open containers belong to the old key folder, so they are closed before the key and id
        // switch.
        lock (_gate)
        {
            foreach (var c in _containers.Values)
            {
                c.Dispose();
            }
            _containers.Clear();
        }
        _key = key;
        _keyId = id;
        if (save)
        {
            var blob = JsonConvert.SerializeObject(new StoredKey { Id = id, Key = Convert.ToBase64String(key) });
            // DataProtectionScope.CurrentUser means only the same Windows user on this computer
            // can unprotect the file.
            File.WriteAllBytes(KeyFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(blob), KeyEntropy, DataProtectionScope.CurrentUser));
        }
    }

    sealed class StoredKey
    {
        public string Id { get; set; } = "";
        public string Key { get; set; } = "";
    }

    /// <summary>
    /// Reads the device settings, then the key, makes a key if none loaded, then reads the
    /// manifest, then recounts. The count needs the key to find containers, and each step has its
    /// own try so one failure does not stop the others.
    /// </summary>
    void LoadLocal()
    {
        try
        {
            if (File.Exists(DeviceFile))
            {
                _device = JsonConvert.DeserializeObject<DeviceState>(File.ReadAllText(DeviceFile)) ?? new();
            }
        }
        catch (Exception e)
        {
            Log.Warn("cihaz-paket.json okunamadı: " + e.Message);
        }
        try
        {
            if (File.Exists(KeyFile))
            {
                var blob = JsonConvert.DeserializeObject<StoredKey>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), KeyEntropy, DataProtectionScope.CurrentUser)));
                // A stored key with any other id is not used; a new key is then made and saved
                // over the file.
                if (blob?.Id == LocalKeyId)
                {
                    UseKey(blob.Id, Convert.FromBase64String(blob.Key), save: false);
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("Arşiv anahtarı açılamadı (" + e.GetType().Name + ")");
        }
        if (_key == null)
        {
            // 32 bytes from the cryptographic random generator; UseKey rejects any other length.
            var key = new byte[32];
            using (var r = RandomNumberGenerator.Create())
            {
                r.GetBytes(key);
            }
            UseKey(LocalKeyId, key, save: true);
            Log.Info("Bu bilgisayara özel arşiv anahtarı üretildi; arşiv (varsa eskisi silinerek) baştan iner");
        }
        try
        {
            if (File.Exists(ManifestFile))
            {
                // May leave _manifest null if the file holds JSON null.
                _manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(ManifestFile, Encoding.UTF8));
            }
        }
        catch (Exception e)
        {
            Log.Warn("paket.json okunamadı: " + e.Message);
        }
        Recount();
        if (_manifest != null)
        {
            Log.Info($"Kayıtlı paket: {_manifest.Version}, {_manifest.Tracks.Count} şarkı, %" + Percent() + " inmiş");
        }
    }

    // ----- Yardımcılar -----

    internal static void WriteJson(string file, object data)
    {
        try
        {
            // Writing to a temporary file first means the target holds either the old or the new
            // full content. The text is UTF-8 without a BOM, and failures are only logged.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(data), new UTF8Encoding(false));
            if (File.Exists(file))
            {
                File.Replace(tmp, file, null);
            }
            else
            {
                File.Move(tmp, file);
            }
        }
        catch (Exception e)
        {
            Log.Warn(Path.GetFileName(file) + " yazılamadı: " + e.Message);
        }
    }

    /// <summary>
    /// Counts every segment of every track in total and the stored ones in done. It works outside
    /// the lock and publishes both numbers together under it, so Describe never sees a mismatched
    /// pair.
    /// </summary>
    void Recount()
    {
        var m = _manifest;
        var total = 0;
        var done = 0;
        if (m != null)
        {
            foreach (var t in m.Tracks)
            {
                var c = Container(t.Album, false);
                for (var i = 0; i < t.Segments.Count; i++)
                {
                    total++;
                    if (c != null && c.Contains(t.Id, i))
                    {
                        done++;
                    }
                }
            }
        }
        lock (_gate)
        {
            _total = total;
            _done = done;
        }
    }

    int Percent()
    {
        lock (_gate)
        {
            // 100L keeps the product from overflowing int, and integer division rounds down: 2
            // done of 3 gives 66. No segments gives 0.
            return _total == 0 ? 0 : (int)(100L * _done / _total);
        }
    }

    void SetState(string state, string? message)
    {
        lock (_gate)
        {
            if (_state != state)
            {
                // Logs only when the state itself changes; the message is replaced either way.
                Log.Info("Arşiv: " + state + (message != null ? " · " + message : ""));
            }
            _state = state;
            _message = message;
        }
    }

    /// <summary>
    /// Pakette olmayan albümlerin ve eski anahtarlı arşivlerin dosyalarını siler.
    /// </summary>
    void Cleanup(Manifest m)
    {
        // In the current key folder, files for albums still in the manifest are kept and others
        // deleted. Every .calsalor file in other key folders is deleted. Ids match without regard
        // to case.
        try
        {
            if (!Directory.Exists(ArchiveRoot))
            {
                return;
            }
            var live = new HashSet<string>(m.Albums.Select(a => a.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var dir in Directory.GetDirectories(ArchiveRoot))
            {
                var isCurrent = string.Equals(Path.GetFileName(dir), _keyId, StringComparison.OrdinalIgnoreCase);
                foreach (var file in Directory.GetFiles(dir, "*.calsalor"))
                {
                    if (_stop)
                    {
                        return;
                    }
                    var id = Path.GetFileNameWithoutExtension(file);
                    if (isCurrent && live.Contains(id))
                    {
                        continue;
                    }
                    lock (_gate)
                    {
                        // Only current-key containers are in the dictionary, so they are closed
                        // before their file is deleted.
                        if (isCurrent && _containers.TryGetValue(id, out var c))
                        {
                            c.Dispose();
                            _containers.Remove(id);
                        }
                    }
                    File.Delete(file);
                    Log.Info("Arşivden silindi: " + Path.GetFileName(dir) + "/" + id);
                    // The pause spreads out the deletions; a Stop cuts it short, and the next
                    // iteration returns.
                    Nap(500);
                }
                // Eski anahtarın boşalan klasörü de silinir.
                if (!isCurrent && Directory.GetFiles(dir).Length == 0)
                {
                    // Any remaining file of any kind keeps the folder.
                    Directory.Delete(dir);
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("Arşiv temizliği: " + e.Message);
        }
    }

    /// <summary>Eski anahtarlı arşiv klasörlerini siler.</summary>
    void RemoveOtherKeyFolders()
    {
        try
        {
            if (!Directory.Exists(ArchiveRoot))
            {
                return;
            }
            foreach (var dir in Directory.GetDirectories(ArchiveRoot))
            {
                // Every folder not named for the current key is emptied, with a 200 ms pause per
                // file. A stop returns mid-folder and leaves that folder in place.
                if (!string.Equals(Path.GetFileName(dir), _keyId, StringComparison.OrdinalIgnoreCase))
                {
                    var files = Directory.GetFiles(dir);
                    foreach (var f in files)
                    {
                        if (_stop)
                        {
                            return;
                        }
                        File.Delete(f);
                        Nap(200);
                    }
                    Directory.Delete(dir);
                    Log.Info($"Eski anahtarlı arşiv silindi: {Path.GetFileName(dir)} ({files.Length} dosya)");
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("Eski arşiv silinemedi: " + e.Message);
        }
    }

    /// <summary>
    /// Eksik albüm kapaklarını indirir, pakette olmayanları ve yarım kalanları siler.
    /// Hepsi sorunsuz bittiyse true döner.
    /// </summary>
    bool SyncCovers(Manifest m)
    {
        var allOk = true;
        try
        {
            Directory.CreateDirectory(CoverDir);
            foreach (var a in m.Albums)
            {
                if (_stop)
                {
                    break;
                }
                // Albums without a cover key, with an unsafe id, or with a finished cover file are
                // skipped.
                if (a.CoverKey == null || !IsSafeName(a.Id) || CoverFile(a.Id) != null)
                {
                    continue;
                }
                var original = Path.GetExtension(a.CoverKey).ToLowerInvariant();
                // Only .png and .webp keep their extension; anything else, such as .JPEG, is
                // stored as .jpg.
                var ext = original is ".png" or ".webp" ? original : ".jpg";
                var dest = Path.Combine(CoverDir, a.Id + ext);
                try
                {
                    var url = m.Media.Base + "/m/" + EncodeKey(a.CoverKey) + "?t=" + Uri.EscapeDataString(m.Media.Token);
                    var bytes = ServerApi.Media.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    // The file gets its final name only when complete, so CoverFile never returns
                    // a partly written cover.
                    File.WriteAllBytes(dest + ".part", bytes);
                    File.Move(dest + ".part", dest);
                }
                catch (Exception e)
                {
                    allOk = false;
                    Log.Warn($"Kapak inmedi ({a.Title}): {e.InnerException?.Message ?? e.Message}");
                }
            }
            var keep = new HashSet<string>(m.Albums.Select(a => a.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(CoverDir))
            {
                // The album id is the name up to the first dot. Covers of albums no longer in the
                // manifest and leftover .part files are removed, even after a stop.
                var id = Path.GetFileName(f).Split('.')[0];
                if (!keep.Contains(id) || f.EndsWith(".part"))
                {
                    File.Delete(f);
                }
            }
        }
        catch (Exception e)
        {
            allOk = false;
            Log.Warn("Kapaklar: " + e.Message);
        }
        // False if any cover or folder step failed. A loop ended by _stop still returns true when
        // nothing failed before it.
        return allOk;
    }
}
