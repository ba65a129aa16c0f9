/*
 * Plays scheduled background music through one mpv process and announcement breaks through a
 * second one. A 2-second timer runs Tick, which asks Decide for the genre due at the current
 * Istanbul hour and, when that choice changes, has Load queue the genre's ready tracks as a
 * looping playlist. mpv's playlist-pos, idle and end-file events return through OnTrack, OnIdle
 * and OnPlayError, and a 10-second Watchdog repairs playback that is idle, unexpectedly paused or
 * frozen. The fields _loadedKey, _current, _breakTitle, _paused and _retryAtMs are shared by every
 * path and decide whether each step may act, while _gate guards the running flag, client swaps and
 * the playlist copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsalor.Core;
using static Calsalor.Core.Announce;
using static Calsalor.Core.Manifest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Engine
{
    /// <summary>
    /// Çalar motoru (Akış modu): saate göre türü seçer, indirilmiş şarkıları mpv'de sıraya koyar,
    /// liste bitince baştan başlar. Müzik ve anons ayrı mpv örneğinde çalar; anons kuşağında
    /// müzik duraklatılır.
    /// </summary>
    internal sealed class FlowPlayer
    {
        /// <summary>
        /// Read by Ready in Decide: a genre qualifies with at least 3 ready tracks, or with fewer
        /// when every track the manifest lists for it is ready (2 of 2 qualifies, 2 of 5 does not).
        /// </summary>
        private const int MinReady = 3;         // bir planda seçilmek için asgari şarkı
        /// <summary>
        /// _lastSkip starts at minus this value, so the first skip is allowed at once: SkipWaitMs
        /// gives 10000 - (0 - (-10000)) = 0, clamped to 0.
        /// </summary>
        private const int SkipCooldownMs = 10000;
        private const int BreakGapMs = 400;
        private const int ErrorStreakLimit = 3; // art arda bu kadar şarkı çalınamayınca frene bas
        /// <summary>
        /// Length of the hold written to _retryAtMs; Tick, OnTrack, OnIdle and the delayed task in
        /// OnTrack all stand back while NowMs is below it.
        /// </summary>
        private const int RetryAfterErrorsMs = 30000;
        /// <summary>
        /// The delayed task in OnTrack only counts the track as played if it is still _current once
        /// this delay has passed.
        /// </summary>
        private const int PlayedAfterMs = 1500; // şarkı başladıktan sonra "hata sayacı" sıfırlanır

        private readonly string _mpvExe;
        /// <summary>
        /// Both factories are called on every use, so each step sees whatever instance they return
        /// at that moment; a null result makes Decide and Load do nothing.
        /// </summary>
        private readonly Func<Library> _library;
        private readonly Func<LocalMediaServer> _media;

        private MpvClient _music;
        private MpvClient _ann;
        private System.Threading.Timer _tick;
        private System.Threading.Timer _watchdog;
        private Decision _decision;
        private Track _current;
        /// <summary>
        /// Set only by the reply to Snapshot's time-pos request and reset to 0 by OnTrack;
        /// OnCrashed uses it as the resume point.
        /// </summary>
        private double _pos;            // son bilinen şarkı konumu (saniye)
        /// <summary>
        /// Decision.Key of the playlist currently in mpv; an empty string means nothing is loaded,
        /// which makes Tick load again and makes StopMusic, OnIdle and Watchdog stand back.
        /// </summary>
        private string _loadedKey = "";
        /// <summary>
        /// Tracks in mpv playlist order, so a playlist-pos index maps straight to a Track; the
        /// reference is replaced under _gate.
        /// </summary>
        private List<Track> _list = new List<Track>();
        private string _gateReason;
        /// <summary>
        /// Non-null while a break is playing; that state blocks loading, skipping, pausing and the
        /// watchdog's repairs.
        /// </summary>
        private string _breakTitle;
        /// <summary>
        /// A 0/1 flag flipped with Interlocked.Exchange so only one Load runs at a time; OnIdle and
        /// Watchdog also back off while it is 1.
        /// </summary>
        private int _reloading;
        private volatile bool _running;
        private volatile bool _paused;
        private int _volume;
        private long _lastSkip = -SkipCooldownMs;
        private int _restarts;
        private int _errorStreak;
        /// <summary>
        /// NowMs deadline for the retry hold after an error streak; it starts at 0, so there is no
        /// hold at first.
        /// </summary>
        private long _retryAtMs;
        /// <summary>
        /// Last time-pos the watchdog read; -1 means no reading is held.
        /// </summary>
        private double _watchPos = -1;
        private int _stuckChecks;
        private readonly object _gate = new object();
        /// <summary>
        /// User-facing message from the last error streak; it is cleared once a track has kept
        /// playing for PlayedAfterMs.
        /// </summary>
        private volatile string _audioIssue;

        /// <summary>
        /// A single monotonic clock shared by all instances; cooldowns and retry deadlines are
        /// measured on it, so changes to the wall clock do not shift them.
        /// </summary>
        private static readonly Stopwatch Sw = Stopwatch.StartNew();
        private static long NowMs() => Sw.ElapsedMilliseconds;

        public Announcer Announcer { get; set; }
        public int Restarts { get { return _restarts; } }

        public FlowPlayer(string mpvExe, int volume, Func<Library> library, Func<LocalMediaServer> media)
        {
            _mpvExe = mpvExe;
            _volume = volume;
            _library = library;
            _media = media;
        }

        public void Start()
        {
            // Start does nothing when already running; the mpv processes are launched on a pool
            // thread so the caller does not block.
            lock (_gate)
            {
                if (_running) return;
                _running = true;
            }
            Task.Run(delegate
            {
                StartMpv(true);
                StartMpv(false);
                // Decisions run every 2 s starting now. The watchdog waits 10 s first so mpv has
                // time to start. A Stop that came meanwhile found no timers, so none are made.
                lock (_gate)
                {
                    if (!_running) return;
                    _tick = new System.Threading.Timer(delegate { Tick(); }, null, 0, 2000);
                    _watchdog = new System.Threading.Timer(delegate { _ = Watchdog(); }, null, 10000, 10000);
                }
            });
        }

        public void Stop()
        {
            // The flag is cleared under the lock first, so StartMpv and the timer callbacks that
            // are already in flight see it and bail out; the reset that follows lets a later Start
            // begin with nothing loaded.
            lock (_gate)
            {
                if (!_running) return;
                _running = false;
            }
            if (_tick != null) _tick.Dispose();
            if (_watchdog != null) _watchdog.Dispose();
            if (_music != null) _music.Stop();
            if (_ann != null) _ann.Stop();
            _music = _ann = null;
            _paused = false;
            _loadedKey = "";
            _current = null;
            _breakTitle = null;
            if (Announcer != null) Announcer.Ready = false;
            PlayLog.State(false);
        }

        private void StartMpv(bool music)
        {
            // A failure is only logged and leaves the client field null, which Load, PlayBreak,
            // Skip and Watchdog all treat as having no player.
            if (!_running) return;
            try
            {
                if (!File.Exists(_mpvExe)) throw new FileNotFoundException("mpv.exe bulunamadı", _mpvExe);
                string role = music ? "muzik" : "anons";
                var args = new List<string>
                {
                    "--audio-buffer=2",     // yayın ses yolu aksamasın
                    "--volume=" + _volume,
                    music ? "--gapless-audio=weak" : "--gapless-audio=no",
                };
                // The output device is optional; when the variable is unset or empty no device
                // argument is passed and mpv uses its default.
                string dev = Environment.GetEnvironmentVariable("CALSALOR_SES_AYGITI");
                if (!string.IsNullOrEmpty(dev)) args.Add("--audio-device=" + dev);

                var c = new MpvClient(_mpvExe, role);
                c.Crashed += delegate { OnCrashed(music); };
                if (music)
                {
                    c.PropertyChanged += delegate(string prop, JToken value)
                    {
                        if (prop == "playlist-pos" && value != null && value.Type == JTokenType.Integer)
                            OnTrack((int)value);
                    };
                    c.Event += delegate(string ev, JObject msg)
                    {
                        if (ev == "idle") OnIdle();
                        else if (ev == "end-file" && (string)msg["reason"] == "error")
                            OnPlayError((string)msg["file_error"]);
                    };
                }
                c.Start(args);
                // Changes to playlist-pos, observed under id 1, drive OnTrack.
                if (music) c.Observe(1, "playlist-pos");
                // A Stop that came while mpv was starting found no client to stop, so it is
                // stopped here.
                bool keep;
                lock (_gate) { keep = _running; if (keep) { if (music) _music = c; else _ann = c; } }
                if (!keep) { c.Stop(); return; }
                // Clearing the key makes the next Tick load a playlist into the new process.
                if (music) _loadedKey = "";
            }
            catch (Exception ex)
            {
                Log.Error("Ses motoru başlatılamadı (" + (music ? "müzik" : "anons") + ")", ex);
            }
        }

        private void OnCrashed(bool music)
        {
            // Each crash adds to the restart count and drops the dead client, and a new process is
            // started 2 s later; with the clearing in StartMpv, Tick then reloads unless the
            // resume below has already done so.
            if (!_running) return;
            Interlocked.Increment(ref _restarts);
            lock (_gate)
            {
                if (music) _music = null; else _ann = null;
            }
            // Track and position are captured before the delay, because OnTrack and Snapshot may
            // change them in the meantime.
            var track = _current;
            double pos = _pos;
            Task.Delay(2000).ContinueWith(delegate
            {
                StartMpv(music);
                // Resuming happens only if the decision still names the crashed track's genre;
                // Load then starts at that track and at the whole-second position.
                if (music && track != null && _decision != null && _decision.Genre == track.Genre)
                    Load(_decision, false, track, pos);
            });
        }

        // ------------------------------------------------------------------
        private Decision Decide()
        {
            // Returns null when there is no library, no manifest or no slots, so Tick stops the
            // music.
            var lib = _library();
            var m = lib?.Current;
            if (lib == null || m == null || m.Slots.Count == 0) return null;
            int hour = Clock.Istanbul().Hour;

            string GenreName(string slug) => m.Genres.FirstOrDefault(g => g.Slug == slug)?.Name ?? slug;

            // Bir türde çalınmaya değer kadar şarkı var mı.
            bool Ready(string slug)
            {
                int n = lib.ReadyTracks(slug).Count;
                int have = m.Tracks.Count(t => t.Genre == slug);
                return n > 0 && (n >= MinReady || n == have);   // az şarkılı tür: o türün tamamı hazırsa olur
            }

            var sorted = m.Slots.OrderBy(s => s.Hour).ToList();
            // The latest slot whose hour is not after now is chosen; before the day's first slot
            // it wraps to the last one. With slots at 8, 14 and 20, hour 6 picks 20 and hour 15
            // picks 14.
            var slot = sorted.LastOrDefault(s => s.Hour <= hour) ?? sorted.Last();
            var d = new Decision { SlotHour = slot.Hour, Genre = slot.Genre, GenreName = GenreName(slot.Genre) };
            if (!Ready(slot.Genre))
            {
                d.WaitingFor = GenreName(slot.Genre);
                // The fallback is the first genre, in the order the manifest gives for this hour,
                // that passes Ready; WaitingFor keeps the name of the scheduled genre for the
                // status line.
                string fallback = m.GenreOrder(hour).FirstOrDefault(Ready);
                if (fallback == null)          // hiçbir türün indirilmiş şarkısı yok
                {
                    d.Genre = null;
                    // A null Genre with its own key means nothing can play; Tick stops the music
                    // rather than loading.
                    d.Key = "none|" + slot.Hour;
                    return d;
                }
                d.Genre = fallback;
                d.GenreName = GenreName(fallback);
            }
            // The key joins slot hour and genre, for example "14|" plus the slug, so a new slot or
            // a fallback switch triggers a reload while the same pair keeps the current playlist
            // running.
            d.Key = slot.Hour + "|" + d.Genre;
            return d;
        }

        private void Tick()
        {
            // Tick loads only when the key has changed and no break, staff pause or retry hold is
            // active; exceptions are logged so the timer keeps firing.
            try
            {
                if (!_running) return;
                string reason;
                if (!Clock.PlayGate(out reason))
                {
                    _gateReason = reason;
                    _decision = null;
                    StopMusic();
                    return;
                }
                _gateReason = null;
                var d = Decide();
                _decision = d;
                if (d == null || d.Genre == null)
                {
                    StopMusic();
                    return;
                }
                if (d.Key != _loadedKey && _breakTitle == null && !_paused && NowMs() >= _retryAtMs)
                    Load(d, false);
            }
            catch (Exception ex)
            {
                Log.Error("Çalar kararı", ex);
            }
        }

        private void StopMusic()
        {
            // When nothing is loaded this is a no-op, so repeated Ticks while the gate is closed
            // do not keep sending stop.
            if (_loadedKey == "") return;
            _loadedKey = "";
            _current = null;
            var m = _music;
            if (m != null) m.Command("stop");
            if (Announcer != null) Announcer.Ready = false;
            PlayLog.State(false);
        }

        /// <summary>İstenen türün listesini kur. fromTop=true: listenin başından başla,
        /// aksi halde rastgele bir şarkıdan. resume: motor yeniden başlatılınca kalınan
        /// şarkıdan ve konumdan devam et.</summary>
        private void Load(Decision d, bool fromTop, Track resume = null, double resumePos = 0)
        {
            // The ready list is rotated so playback starts at the chosen index and wraps around:
            // with 5 tracks and start 3 the order is 3, 4, 0, 1, 2. When the resume track is no
            // longer ready, FindIndex gives -1 and Max turns it into 0.
            var lib = _library();
            var media = _media();
            var m = _music;
            if (lib == null || media == null || m == null || d.Genre == null) return;
            if (Interlocked.Exchange(ref _reloading, 1) == 1) return;   // zaten yükleniyor
            try
            {
                var ready = lib.ReadyTracks(d.Genre);
                // Returns without setting _loadedKey, so the next Tick tries again.
                if (ready.Count == 0) return;
                int start = resume != null ? Math.Max(0, ready.FindIndex(t => t.Key == resume.Key))
                          : fromTop ? 0 : new Random().Next(ready.Count);
                var ordered = ready.Skip(start).Concat(ready.Take(start)).ToList();
                // _list is swapped before any loadfile command, so the playlist-pos events those
                // commands cause map to the new order.
                lock (_gate) _list = ordered;
                _loadedKey = d.Key;
                // The start position is truncated to whole seconds; a position of 1 s or less
                // restarts the track from 0.
                if (resume != null && resumePos > 1) m.Command("loadfile", media.TrackUrl(ordered[0]), "replace", "start=" + (int)resumePos);
                else m.Command("loadfile", media.TrackUrl(ordered[0]), "replace");
                foreach (var t in ordered.Skip(1))
                    m.Command("loadfile", media.TrackUrl(t), "append");
                // After loading, mpv's pause property is set to match _paused, so a staff pause
                // survives a reload.
                m.Set("pause", _paused);
                if (_audioIssue == null)
                    Log.Info("Çalınıyor: " + d.GenreName + ", " + ordered.Count + " şarkı" + (d.WaitingFor != null ? " (" + d.WaitingFor + " iniyor)" : ""));
            }
            catch (Exception ex)
            {
                Log.Error("Liste yüklenemedi", ex);
                // Clearing the key after a failure makes the next Tick retry.
                _loadedKey = "";
            }
            finally { Interlocked.Exchange(ref _reloading, 0); }
        }

        /// <summary>Şarkı başlayınca: geçmişe ve günlüğe yaz, anonsları hazır işaretle.</summary>
        private void OnTrack(int pos)
        {
            // Positions outside _list, including -1 when mpv has no entry, are ignored. During a
            // retry hold _current is cleared, so Skip and SetPaused refuse and the status shows
            // the audio issue.
            Track t;
            lock (_gate) t = pos >= 0 && pos < _list.Count ? _list[pos] : null;
            if (t == null) return;
            if (NowMs() < _retryAtMs) { _current = null; return; }
            _current = t;
            _pos = 0;

            // The genre name is captured when the track starts, so the history line names the
            // genre it started under.
            string genre = _decision == null ? "" : _decision.GenreName;
            Task.Delay(PlayedAfterMs).ContinueWith(delegate
            {
                // If the track was skipped, failed or replaced within 1.5 s, or a retry hold
                // began, it is neither logged nor counted, and the error streak is not reset.
                if (_current != t || !_running || NowMs() < _retryAtMs) return;
                _errorStreak = 0;
                if (_audioIssue != null) { _audioIssue = null; Log.Info("Ses çıkışı yeniden çalışıyor"); }
                var lib = _library();
                string alb = lib?.Current?.Albums.FirstOrDefault(x => x.Id == t.Album)?.Title ?? "";
                Log.Info("Çalıyor: " + t.Title + " · " + alb);
                History.Add("music", t.Title, alb + " · " + genre, t.Album);
                PlayLog.State(!_paused);
                PlayLog.Song(t.Title, alb, genre);
                if (Announcer != null) Announcer.Ready = !_paused && _breakTitle == null;
            });
        }

        /// <summary>mpv "end-file" reason=error. Tek hata sayılır; art arda ErrorStreakLimit
        /// hatada çalma durur ve 30 sn sonra yeniden denenir.</summary>
        private void OnPlayError(string error)
        {
            // Worked case: a third consecutive failure resets the streak, sets the hold to now +
            // 30000 and calls StopMusic, which clears the key; 30 s later Tick sees the changed
            // key and reloads. Only the first failure of each streak is logged.
            if (!_running) return;
            int n = Interlocked.Increment(ref _errorStreak);
            if (n == 1) Log.Warn("Şarkı çalınamadı: " + (error ?? "bilinmeyen hata"));
            if (n < ErrorStreakLimit) return;
            _errorStreak = 0;
            _retryAtMs = NowMs() + RetryAfterErrorsMs;
            // The message depends on whether mpv's error text mentions audio output, compared
            // case-insensitively.
            string issue = error != null && error.IndexOf("audio output", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Ses çıkışı açılamadı: hoparlör ya da ses aygıtı bulunamadı. 30 sn'de bir yeniden deneniyor."
                : "Şarkılar çalınamıyor; 30 sn'de bir yeniden deneniyor.";
            if (_audioIssue == null)   // yalnızca ilk kez
                Log.Warn("Art arda " + ErrorStreakLimit + " şarkı çalınamadı (" + error + "); çalma durdu, 30 sn'de bir yeniden denenecek");
            _audioIssue = issue;
            StopMusic();
        }

        /// <summary>Liste bitti: baştan başla.</summary>
        private async Task OnIdle()
        {
            // The guard skips a reload during breaks, loads, pauses, retry holds or when nothing
            // is loaded; after 300 ms idle-active is queried again, so only a player that is still
            // idle is restarted from the top.
            if (_breakTitle != null || _reloading == 1 || _decision == null || _decision.Genre == null || _paused || NowMs() < _retryAtMs || _loadedKey == "") return;
            await Task.Delay(300).ConfigureAwait(false);
            var m = _music;
            if (m == null) return;
            var now = await m.GetAsync("idle-active", 3000).ConfigureAwait(false);
            if (now != null && now.Type == JTokenType.Boolean && (bool)now && _decision != null && _decision.Genre != null)
                Load(_decision, true);
        }

        /// <summary>10 sn'de bir: müzik boşta kalmış, kendiliğinden duraklamış ya da
        /// 30 sn boyunca ilerlememişse düzelt.</summary>
        private async Task Watchdog()
        {
            // Outside normal playback the frozen-check counters are reset; otherwise the checks
            // run in order: an idle player is reloaded at a random track, an unrequested pause is
            // undone, and a stalled position leads to a skip.
            var m = _music;
            if (!_running || _paused || _breakTitle != null || _reloading == 1 || _decision == null || _decision.Genre == null || m == null || _loadedKey == "")
            {
                _stuckChecks = 0; _watchPos = -1;
                return;
            }
            var idle = await m.GetAsync("idle-active", 3000).ConfigureAwait(false);
            if (idle != null && idle.Type == JTokenType.Boolean && (bool)idle)
            {
                Log.Warn("Müzik boşta kalmış; yeniden başlatılıyor");
                _stuckChecks = 0;
                Load(_decision, false);
                return;
            }
            var paused = await m.GetAsync("pause", 3000).ConfigureAwait(false);
            if (paused != null && paused.Type == JTokenType.Boolean && (bool)paused)
            {
                // bizim istemediğimiz duraklama — aç; yanıt beklenirken kuşak ya da personel
                // duraklatması başladıysa dokunma
                if (!_paused && _breakTitle == null) m.Set("pause", false);
                return;
            }
            var pos = await m.GetAsync("time-pos", 3000).ConfigureAwait(false);
            double p = (pos != null && (pos.Type == JTokenType.Float || pos.Type == JTokenType.Integer)) ? (double)pos : -1;
            // An unreadable position counts as frozen, as does movement under 0.5 s between checks
            // (42.1 then 42.3). Three such checks in a row, about 30 s, force the next track.
            bool looksFrozen = p < 0 || Math.Abs(p - _watchPos) < 0.5;
            _watchPos = p;
            if (!looksFrozen || _breakTitle != null || _paused)
            {
                _stuckChecks = 0;          // kuşak çalarken de takılabilir — sayaç kuşak bitince haksız birikmesin
                return;
            }
            if (++_stuckChecks < 3) return;   // 3 × 10 sn
            _stuckChecks = 0;
            Log.Warn("Şarkı 30 sn ilerlemedi (" + (_current == null ? "?" : _current.Title) + "); sonrakine geçiliyor");
            m.Command("playlist-next", "force");
        }

        /// <summary>
        /// The cooldown that remains: 4000 ms after a skip this returns 6000.
        /// </summary>
        public int SkipWaitMs() { return (int)Math.Max(0, SkipCooldownMs - (NowMs() - _lastSkip)); }

        /// <summary>Sonraki şarkı — atla (10 sn bekleme ile)</summary>
        public bool Skip()
        {
            // A skip is refused during a break, while paused, during the cooldown or when no track
            // is current; the cooldown starts only for skips that are accepted.
            if (_breakTitle != null || _paused || SkipWaitMs() > 0 || _current == null) return false;
            _lastSkip = NowMs();
            var m = _music;
            if (m != null) m.Command("playlist-next", "force");
            return true;
        }

        public int Volume { get { return _volume; } }

        public bool SetPaused(bool paused)
        {
            // Asking for the state that is already set returns true; a pause is refused during a
            // break or when no track is current.
            if (paused == _paused) return true;
            if (paused && (_breakTitle != null || _current == null)) return false;    // kuşakta/şarkı yokken duraklatılmasın
            _paused = paused;
            if (paused)
            {
                if (Announcer != null) Announcer.Ready = false;
                var m = _music;
                if (m != null) m.Set("pause", true);
                PlayLog.State(false);
                Log.Info("Duraklatıldı");
            }
            else
            {
                var m = _music;
                if (m != null) m.Set("pause", false);
                if (_current != null) { PlayLog.State(true); if (Announcer != null) Announcer.Ready = true; }
                Log.Info("Devam ediyor");
                // While paused, Tick never loads, so on resume it runs at once to apply any slot
                // change it missed.
                Task.Run(Tick);
            }
            return true;
        }

        public void SetVolume(int v)
        {
            // The value is clamped to 0–100 (130 becomes 100) and sent to both players; processes
            // started later get it through --volume.
            _volume = Math.Max(0, Math.Min(100, v));
            var m = _music;
            if (m != null) m.Set("volume", _volume);
            var a = _ann;
            if (a != null) a.Set("volume", _volume);
        }

        /// <summary>
        /// Anons/haber kuşağı: müziği duraklat, kuyruktakileri ayrı mpv örneğinde sırayla çal,
        /// sonra kaldığı yerden devam.</summary>
        public async Task PlayBreak(List<Item> items)
        {
            // BreakEnded runs exactly once, either on the early return or in finally. Items
            // without a file are skipped; an empty list throws at items[0] inside the try, so it
            // is logged and the finally still restores the music.
            var m = _music;
            var ann = _ann;
            Announcer announcer = Announcer;
            if (m == null || ann == null || _current == null || _breakTitle != null)
            {
                if (announcer != null) announcer.BreakEnded();
                return;
            }
            try
            {
                if (announcer != null) announcer.Ready = false;
                _breakTitle = items[0].Title;
                m.Set("pause", true);           // müziği duraklat
                foreach (Item it in items)
                {
                    string file = Announcer.FileOf(it);
                    if (file == null) continue;
                    _breakTitle = it.Title;
                    if (await PlayAnnouncement(ann, file).ConfigureAwait(false))
                    {
                        if (announcer != null) announcer.Played(it);
                    }
                    else
                        Log.Warn("Anons çalınamadı: " + it.Title);
                }
                await Task.Delay(BreakGapMs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("Anons kuşağı", ex);
            }
            finally
            {
                _breakTitle = null;
                var music = _music;
                // Restores the staff pause state instead of always resuming.
                if (music != null) music.Set("pause", _paused);        // kaldığı yer
                if (announcer != null) announcer.Ready = _current != null && !_paused;
                if (announcer != null) announcer.BreakEnded();
            }
        }

        /// <summary>Bir anonsu çalıp bitmesini bekler (en çok 10 dk): false = oynatılamadı/kesildi.</summary>
        private static async Task<bool> PlayAnnouncement(MpvClient ann, string file)
        {
            // Success needs a playback-restart before end-file and an end reason other than error.
            // The handler is detached in finally; on the 10-minute timeout the method returns
            // false without stopping the file.
            var started = false;
            var done = new TaskCompletionSource<bool>();
            Action<string, JObject> h = delegate(string ev, JObject e)
            {
                if (ev == "playback-restart") started = true;
                else if (ev == "end-file") done.TrySetResult(started && (string)e["reason"] != "error");
            };
            ann.Event += h;
            try
            {
                ann.Command("loadfile", file, "replace");
                return await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(10))).ConfigureAwait(false) == done.Task
                    && done.Task.Result;
            }
            finally { ann.Event -= h; }
        }

        /// <summary>Ekran için durum özeti</summary>
        public JObject Snapshot()
        {
            // The time-pos request is asynchronous, so the pos returned here is the value from an
            // earlier reply.
            var m = _music;
            if (m != null)
                m.Request(delegate(JToken v) { if (v != null && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)) _pos = (double)v; }, "get_property", "time-pos");
            var lib = _library();
            var manifest = lib == null ? null : lib.Current;
            var d = _decision;
            var t = _current;
            var g = d == null || d.Genre == null || manifest == null
                  ? null : manifest.Genres.FirstOrDefault(x => x.Slug == d.Genre);
            var album = t == null || manifest == null
                      ? null : manifest.Albums.FirstOrDefault(a => a.Id == t.Album);

            string status;
            // Status priority: closed gate, then no package, nothing playable, paused, audio issue
            // with no track, fallback genre, playing.
            if (_gateReason != null) status = _gateReason;
            else if (d == null) status = "Paket bekleniyor";
            else if (d.Genre == null) status = d.WaitingFor + " iniyor; ilk şarkılar inince yayın başlar";
            else if (_paused) status = "Duraklatıldı";
            else if (_audioIssue != null && _current == null) status = _audioIssue;
            else if (d.WaitingFor != null) status = d.WaitingFor + " iniyor; o inene kadar " + d.GenreName + " çalıyor";
            else status = "Çalıyor";

            return new JObject
            {
                ["genre"] = d == null ? null : d.GenreName,
                ["genreColors"] = g == null || g.Cover == null ? null : new JObject
                {
                    ["from"] = g.Cover.From, ["to"] = g.Cover.To, ["ink"] = g.Cover.Ink,
                },
                ["slotHour"] = d == null ? null : (int?)d.SlotHour,
                ["title"] = t != null ? t.Title : (d == null || d.Genre == null ? "Yayın hazırlanıyor" : "—"),
                ["sub"] = album != null ? album.Title : "",
                ["cover"] = t != null && lib != null ? lib.CoverFile(t.Album) : null,
                ["pos"] = _pos,
                ["dur"] = t != null ? t.DurationMs / 1000.0 : 0,
                ["vol"] = _volume,
                ["status"] = status,
                ["gate"] = _gateReason,
                ["breakTitle"] = _breakTitle,
                ["paused"] = _paused,
                ["audioIssue"] = _current == null ? _audioIssue : null,
                ["skipWaitMs"] = SkipWaitMs(),
                ["offlineDaysLeft"] = Clock.OfflineDaysLeft(),
                ["slots"] = manifest == null ? null : new JArray(manifest.Slots
                    .OrderBy(s => s.Hour)
                    .Select(s =>
                    {
                        var gg = manifest.Genres.FirstOrDefault(x => x.Slug == s.Genre);
                        return new JObject
                        {
                            ["hour"] = s.Hour,
                            ["name"] = gg == null ? s.Genre : gg.Name,
                            ["from"] = gg == null ? null : (gg.Cover == null ? null : gg.Cover.From),
                            ["to"] = gg == null ? null : (gg.Cover == null ? null : gg.Cover.To),
                            ["ink"] = gg == null ? null : (gg.Cover == null ? null : gg.Cover.Ink),
                        };
                    })),
                ["minute"] = Clock.DayMinute(Clock.Istanbul()),
            };
        }

        /// <summary>
        /// Genre is null when nothing is playable; WaitingFor is set when the scheduled genre is
        /// not ready and a fallback (or nothing) was chosen instead.
        /// </summary>
        private sealed class Decision
        {
            public string Key = "";
            public string Genre;
            public string GenreName = "";
            public string WaitingFor;
            public int SlotHour;
        }
    }
}
