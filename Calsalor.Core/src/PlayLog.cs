/*
 * Keeps a queue of play events, songs and on/off changes, in memory; it is read from a JSON file
 * in the data folder when the class is first used and written back five seconds after a change.
 * Each Add trims the queue to the last seven days and at most 5000 entries. StartSending sets up a
 * timer that calls Flush after 30 seconds and then every 15 minutes. Flush posts up to 2000 of the
 * oldest events with the current token and removes the ones it sent once the server answers 200,
 * 400 or 401. All queue access goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading;

namespace Calsalor.Core
{
    // =====================================================================
    // Yayın kaydı — çalınan parçalar ve açık/kapalı durumu diskteki bir
    // kuyruğa yazılıyor, belirli aralıklarla sunucuya gönderiliyor.
    // =====================================================================
    public static class PlayLog
    {
        public sealed class Event
        {
            /// <summary>
            /// Short JSON names keep each queued and posted record small; null song, album and
            /// genre fields are left out.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("t")] public long At { get; set; }
            [Newtonsoft.Json.JsonProperty("k")] public string Kind { get; set; } = "";
            [Newtonsoft.Json.JsonProperty("s", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public string Song { get; set; }
            [Newtonsoft.Json.JsonProperty("a", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public string Album { get; set; }
            [Newtonsoft.Json.JsonProperty("g", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public string Genre { get; set; }
        }

        const long KeepMs = 7L * 24 * 60 * 60 * 1000;
        const int Max = 5000;   // Sınırsız büyümesin diye
        const int Batch = 2000; // Tek istekte gönderilen en fazla kayıt

        static string FilePath { get { return Path.Combine(AppPaths.DataDir, "kayit-kuyrugu.json"); } }

        static readonly object Gate = new object();
        static List<Event> _queue = JsonFile.Read<List<Event>>(FilePath) ?? new List<Event>();

        // 15 dakikada bir gönderim
        const int SendEveryMs = 15 * 60 * 1000;

        static string _lastState;
        static Timer _saveTimer;
        static Timer _sendTimer;
        static Func<string> _token;
        static int _sending;

        /// <summary>
        /// Blank input gives null; otherwise the trimmed text, cut to n characters, e.g. Clip("
        /// abc  ", 2) gives ab.
        /// </summary>
        static string Clip(string s, int n)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= n ? s.Trim() : s.Trim().Substring(0, n);
        }

        static void Add(Event e)
        {
            lock (Gate)
            {
                _queue.Add(e);
                long cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - KeepMs;
                // Events are appended in time order, so with 5001 entries the filter keeps the
                // newest 5000; it also drops anything older than seven days.
                if (_queue.Count > Max || _queue[0].At < cutoff)
                    _queue = _queue.Where(x => x.At >= cutoff).Reverse().Take(Max).Reverse().ToList();
                // Her kayıtta diske yazmak yerine 5 sn sonra tek seferde kaydet.
                if (_saveTimer == null) _saveTimer = new Timer(_ => SaveNow(), null, 5000, Timeout.Infinite);
            }
        }

        public static void Song(string title, string album, string genre)
        {
            string t = Clip(title, 300);
            if (t != null) Add(new Event { At = Clock.Now(), Kind = "m", Song = t, Album = Clip(album, 300), Genre = Clip(genre, 200) });
        }

        public static void State(bool on)
        {
            string k = on ? "on" : "off";
            lock (Gate)
            {
                // Repeating the same state adds nothing; Clear resets this so the next State call
                // is recorded again.
                if (_lastState == k) return;
                _lastState = k;
            }
            Add(new Event { At = Clock.Now(), Kind = k });
        }

        public static void Flush()
        {
            string token = _token == null ? null : _token();
            // Without a token nothing is sent; the _sending flag keeps a timer call and a direct
            // call from posting at the same time.
            if (token == null) return;
            if (Interlocked.Exchange(ref _sending, 1) == 1) return;
            try
            {
                List<Event> batch;
                lock (Gate) batch = _queue.Take(Batch).ToList();
                if (batch.Count == 0) return;
                ServerApi.Result r = ServerApi.SendAsync(HttpMethod.Post, "/api/offline/log", token, new { e = batch }).GetAwaiter().GetResult();
                // 400 and 401 also remove the batch, so a rejected batch is not sent again; any
                // other status or exception leaves it queued for the next round.
                if (r.Status == 200 || r.Status == 400 || r.Status == 401)
                {
                    // Only the events that were sent are removed: meanwhile Add may have dropped
                    // old ones from the front, or Clear may have emptied the queue.
                    var sent = new HashSet<Event>(batch);
                    lock (Gate)
                        _queue.RemoveAll(sent.Contains);
                    SaveNow();
                    if (r.Status == 400) Log.Warn("Yayın kaydı reddedildi (bozuk kayıt atlandı)");
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _sending, 0); }
        }

        public static void SaveNow()
        {
            List<Event> snapshot;
            lock (Gate)
            {
                // Disposing the pending timer lets the next Add schedule a fresh five-second save;
                // the copy is taken under the lock and written outside it.
                if (_saveTimer != null) { _saveTimer.Dispose(); _saveTimer = null; }
                snapshot = _queue.ToList();
            }
            JsonFile.Write(FilePath, snapshot);
        }

        public static void StartSending(Func<string> token)
        {
            _token = token;
            if (_sendTimer != null) _sendTimer.Dispose();
            // Calling this again replaces the earlier timer and token.
            _sendTimer = new Timer(_ => Flush(), null, 30000, SendEveryMs);
        }

        public static void StopSending()
        {
            if (_sendTimer != null) { _sendTimer.Dispose(); _sendTimer = null; }
        }

        public static void Clear()
        {
            // Resetting _lastState lets the next on or off state be recorded even if it equals the
            // last one.
            lock (Gate) { _queue.Clear(); _lastState = null; }
            SaveNow();
        }
    }
}
