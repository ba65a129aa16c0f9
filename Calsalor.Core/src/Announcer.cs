/*
 * Keeps the announcement list, the audio files and the play reports in step with the server, and
 * starts breaks on time. The constructor restores the list, the bags and unsent plays from JSON
 * files. Start runs Refresh at once and then every 15 minutes, and runs Tick every second. Refresh
 * replaces the list, downloads missing audio and sends pending plays. Tick composes a break once
 * per minute from items whose file is present and raises Break. The player must call Played for
 * each announcement and BreakEnded afterwards, because InBreak blocks further breaks until then.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace Calsalor.Core
{
    /// <summary>Anonslar: listeyi sunucudan alır, dosyaları indirir, dakika başında kuşak oluşturur
    /// ve çalınanları sunucuya bildirir.</summary>
    public sealed class Announcer : IDisposable
    {
        private const int RefreshMs = 15 * 60 * 1000;

        private readonly Func<string> _token;
        private readonly Action<string> _onRemoved;

        private List<Announce.Item> _items;
        private Dictionary<string, Announce.Bag> _bags;
        /// <summary>
        /// Unsent play reports, oldest first.
        /// </summary>
        private List<Play> _pending;

        private Timer _refreshTimer, _tickTimer, _flushTimer;
        private volatile bool _stop;
        /// <summary>
        /// These 0/1 flags are set with Interlocked so that a refresh or a flush never overlaps
        /// itself.
        /// </summary>
        private int _refreshing, _flushing;
        private readonly object _gate = new object();

        /// <summary>Kuşak başlarken çalınacak anonslarla çağrılır.</summary>
        public event Action<List<Announce.Item>> Break;

        /// <summary>
        /// Ready gates Tick from outside, while InBreak is set by Tick and cleared only by
        /// BreakEnded.
        /// </summary>
        public volatile bool Ready, InBreak;

        private static string Dir => Path.Combine(AppPaths.DataDir, "anons");
        private static string ListFile => Path.Combine(AppPaths.DataDir, "anonslar.json");
        private static string BagsFile => Path.Combine(AppPaths.DataDir, "anons-torba.json");
        private static string PlaysFile => Path.Combine(AppPaths.DataDir, "anons-gonderilecek.json");

        public Announcer(Func<string> token, Action<string> onRemoved)
        {
            _token = token;
            _onRemoved = onRemoved;
            // Items with an unknown plan are dropped here and in Refresh, so the stored list holds
            // only plans found in PlanInfo.
            _items = (JsonFile.Read<Stored>(ListFile)?.Items ?? new List<Announce.Item>())
                .Where(i => Announce.IsKnown(i.Plan)).ToList();
            _bags = JsonFile.Read<Dictionary<string, Announce.Bag>>(BagsFile)
                    ?? new Dictionary<string, Announce.Bag>();
            _pending = JsonFile.Read<List<Play>>(PlaysFile) ?? new List<Play>();
        }

        public void Start()
        {
            _refreshTimer = new Timer(_ => Refresh(), null, 0, RefreshMs);
            _tickTimer = new Timer(_ => Tick(), null, 1000, 1000);
        }

        public void Dispose()
        {
            // Set first so that a callback already running stops at its next check.
            _stop = true;
            _refreshTimer?.Dispose();
            _tickTimer?.Dispose();
            _flushTimer?.Dispose();
        }

        /// <summary>Çalınacak dosya; henüz inmediyse null.</summary>
        public static string FileOf(Announce.Item it)
        {
            // GetFileName keeps the path inside the announcement folder. A file counts only once
            // its final name exists, not while it is still a .part download.
            string p = Path.Combine(Dir, Path.GetFileName(it.AnnouncementId) + ".mp3");
            return File.Exists(p) ? p : null;
        }

        /// <summary>Çaldı kaydını yerele alır; etkinlik geçmişine yazar.</summary>
        public void Played(Announce.Item it)
        {
            History.Add("anons", it.Title, Announce.IsKnown(it.Plan) ? Announce.PlanLabel(it.Plan) : "");
            lock (_gate)
            {
                _pending.Add(new Play { AssignmentId = it.AssignmentId, PlayedAt = Clock.Now() });
                // Written at once so that plays survive a restart before they are sent.
                JsonFile.Write(PlaysFile, _pending);
                if (_flushTimer == null)
                    _flushTimer = new Timer(_ =>
                    {
                        // The one-shot timer clears itself under the gate. Plays arriving within
                        // the 10 seconds therefore share one send, and the next Played arms a new
                        // timer.
                        lock (_gate) { _flushTimer?.Dispose(); _flushTimer = null; }
                        FlushPlays();
                    }, null, 10_000, Timeout.Infinite);
            }
        }

        public void BreakEnded() => InBreak = false;

        private void Refresh()
        {
            string token = _token();
            // Skipped when there is no token, while stopping, or while another refresh is still
            // running.
            if (_stop || token == null || Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            try
            {
                var r = ServerApi.SendAsync(HttpMethod.Get, "/api/offline/announcements", token).GetAwaiter().GetResult();
                // On a 401 the old list is kept and _onRemoved receives the server's error, while
                // any other failure keeps the old list silently.
                if (r.Status == 401) { _onRemoved(r.Error); return; }
                if (r.Status != 200) return;

                var s = r.Body.ToObject<Stored>() ?? new Stored();
                Clock.ServerSeen(s.ServerNow);
                var items = s.Items.Where(i => Announce.IsKnown(i.Plan)).ToList();
                lock (_gate) _items = items;
                JsonFile.Write(ListFile, new Stored { ServerNow = s.ServerNow, Items = items });
                SyncFiles(items);
                FlushPlays(); // önbellekte kalanları gönder
            }
            catch (Exception ex) { Log.Warn("Anons listesi alınamadı: " + (ex.InnerException?.Message ?? ex.Message)); }
            finally { Interlocked.Exchange(ref _refreshing, 0); }
        }

        /// <summary>Listedeki dosyaları indirir, dışarı düşenleri siler.</summary>
        private void SyncFiles(List<Announce.Item> items)
        {
            Directory.CreateDirectory(Dir);
            // Keyed by file name so that several assignments of one announcement share a single
            // download, using the first item's Url.
            var wanted = items.GroupBy(i => Path.GetFileName(i.AnnouncementId))
                              .ToDictionary(g => g.Key, g => g.First().Url);
            foreach (var kv in wanted)
            {
                if (_stop) return;
                string dest = Path.Combine(Dir, kv.Key + ".mp3");
                if (File.Exists(dest)) continue;
                try
                {
                    var bytes = ServerApi.Media.GetByteArrayAsync(kv.Value).GetAwaiter().GetResult();
                    // Writing to .part and then renaming means a crash mid-download never leaves a
                    // partial .mp3, and leftover .part files are deleted below.
                    File.WriteAllBytes(dest + ".part", bytes);
                    File.Move(dest + ".part", dest);
                    Log.Info("Anons indi: " + items.First(i => Path.GetFileName(i.AnnouncementId) == kv.Key).Title);
                }
                catch (Exception ex) { Log.Warn("Anons inmedi: " + (ex.InnerException?.Message ?? ex.Message)); }
            }
            foreach (string file in Directory.GetFiles(Dir))
            {
                // The name is the text before the first dot, so abc.mp3.part maps to abc but is
                // still deleted because of its suffix.
                string name = Path.GetFileName(file).Split('.')[0];
                if (!wanted.ContainsKey(name) || file.EndsWith(".part"))
                    try { File.Delete(file); } catch { }
            }
        }

        /// <summary>Önbellekteki çaldı kayıtlarını iletir; sunucu kabul etmez ya da reddetmezse önbellekte kalır.</summary>
        private void FlushPlays()
        {
            string token = _token();
            // Tazeleme ile gecikmeli gönderim aynı anda gelirse ikincisi atlanır: aynı kayıtlar
            // iki kez gönderilmez, ikinci silme de yeni kayıtlara dokunmaz.
            if (token == null || Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                List<Play> batch;
                // At most 2000 plays go in one request, and the rest wait for the next flush.
                lock (_gate) batch = _pending.Take(2000).ToList();
                if (batch.Count == 0) return;
                var r = ServerApi.SendAsync(HttpMethod.Post, "/api/offline/announcements/played", token, new { plays = batch }).GetAwaiter().GetResult();
                if (r.Status == 400) Log.Warn("Anons çalma kayıtları reddedildi (400): " + r.Error);
                // A 400 also drops the batch, so rejected records cannot block later ones. Any
                // other status, or an exception, keeps the batch for a retry.
                if (r.Status == 200 || r.Status == 400)
                    lock (_gate)
                    {
                        // Removing from the front is exact because plays added meanwhile were
                        // appended after the batch.
                        _pending.RemoveRange(0, Math.Min(batch.Count, _pending.Count));
                        JsonFile.Write(PlaysFile, _pending);
                    }
            }
            catch { }
            finally { Interlocked.Exchange(ref _flushing, 0); }
        }

        private void Tick()
        {
            if (_stop || !Ready || InBreak || !Clock.PlayGate(out _)) return;
            long now = Clock.Now();
            var d = Clock.Istanbul(now);
            string key = d.ToString("yyyy-MM-dd HH:mm");
            if (key == _lastMinuteKey) return;
            // Stored before the lateness check so that a skipped minute is not retried on the next
            // tick.
            _lastMinuteKey = key;
            if (d.Second > 30) return; // fazla geç geldik, o dakikayı geç

            Dictionary<string, List<Announce.Item>> byPlan;
            lock (_gate)
                byPlan = _items.Where(i => FileOf(i) != null)
                               .GroupBy(i => i.Plan).ToDictionary(g => g.Key, g => g.ToList());

            var res = Announce.ComposeBreak(byPlan, now, Clock.DayMinute(d), _bags);
            _bags = res.Bags;
            // Saved for every minute processed, even when there is no break, because pruning and
            // rotation can change the bags.
            JsonFile.Write(BagsFile, _bags);
            if (res.Items.Count == 0) return;

            // Set before Break fires and held until BreakEnded, so later minutes are skipped while
            // the break plays.
            InBreak = true;
            Log.Info("Anons kuşağı: " + string.Join(", ", res.Items.Select(b => b.Item.Title)));
            Break?.Invoke(res.Items.Select(b => b.Item).ToList());
        }

        private sealed class Stored
        {
            public long ServerNow { get; set; }
            public List<Announce.Item> Items { get; set; } = new List<Announce.Item>();
        }

        private sealed class Play
        {
            [JsonProperty("assignmentId")] public string AssignmentId { get; set; } = "";
            [JsonProperty("playedAt")] public long PlayedAt { get; set; }
        }

        private string _lastMinuteKey = "";

        /// <summary>Yayın listesi, bu sesi çalan bilgisayarın gözünden.</summary>
        public JObject Schedule()
        {
            long now = Clock.Now();
            var d = Clock.Istanbul(now);
            List<Announce.Item> items;
            lock (_gate) items = _items.ToList();
            var all = items.Where(i => Announce.IsActive(i, now)).ToList();

            // Only plans with active items appear, and they appear in Plans order.
            var inUse = Announce.Plans.Where(p => all.Any(i => i.Plan == p)).ToList();
            int? nextM = Announce.NextTriggerMinute(inUse, Clock.DayMinute(d), all);
            string next = nextM == null ? null : Announce.MinuteLabel(nextM.Value);
            var nextPlans = nextM == null ? new List<string>()
                : inUse.Where(p => Announce.Triggers(p, nextM.Value, all.Where(i => i.Plan == p))).ToList();

            // Each item's end subtracts one day from EndsAt, which is the start of the day after
            // the last day, so the last day itself is shown. The upcoming list takes items not yet
            // started from the full list, not from the active ones.
            return new JObject
            {
                ["next"] = next,
                ["nextWhat"] = string.Join(" · ", nextPlans.Select(p => "Plan " + Announce.PlanInfo[p].Code)),
                ["plans"] = new JArray(inUse.Select(p => new JObject
                {
                    ["label"] = Announce.PlanLabel(p),
                    ["items"] = new JArray(all.Where(i => i.Plan == p).OrderBy(i => i.StartsAt).ThenBy(i => i.Title).Select(i => new JObject
                    {
                        ["title"] = Announce.IsTimed(p) ? i.Title + " · " + Announce.FormatTimes(i.Times) : i.Title,
                        ["ends"] = i.EndsAt == null ? null : Clock.Istanbul(i.EndsAt.Value).AddDays(-1).ToString("dd.MM.yyyy"),
                        ["ready"] = FileOf(i) != null
                    }))
                })),
                ["upcoming"] = new JArray(items.Where(i => i.StartsAt > now).OrderBy(i => i.StartsAt).Select(i => new JObject
                {
                    ["title"] = i.Title,
                    ["plan"] = Announce.PlanLabel(i.Plan),
                    ["starts"] = Clock.Istanbul(i.StartsAt).ToString("dd.MM.yyyy")
                }))
            };
        }
    }
}
