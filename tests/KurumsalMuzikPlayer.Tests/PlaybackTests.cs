/*
 * Integration tests of FlowPlayer, PlayLog and LocalMediaServer against one downloaded library
 * shared through the DownloadedLibrary class fixture. Players run the mpv executable from the
 * repository's stubs folder and are watched through Snapshot's fields (title, status, genre, pos,
 * vol, skipWaitMs). Several tests read private fields by reflection (FlowPlayer._music,
 * MpvClient._proc, PlayLog._queue, DealerServer._gate), so renaming those fails here at run time.
 * A test that stops the shared library or the server starts it again in finally, because the
 * fixture outlives each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Calsalor.Core;
using KurumsalMuzikPlayer.Engine;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KurumsalMuzikPlayer.Tests
{
    /// <summary>The stand-in's catalogue downloaded once, behind the service check, for every playback test.</summary>
    public sealed class DownloadedLibrary : IDisposable
    {
        public readonly string Token;
        public readonly Library Library;
        public readonly LocalMediaServer Media;

        /// <summary>
        /// Built once for the whole class: clock state is reset, and the catalogue must be fully
        /// ready before any test runs.
        /// </summary>
        public DownloadedLibrary()
        {
            TestData.Fresh();
            Clock.Reset();
            Token = LibraryTests.Token();
            (Library, Media) = LibraryTests.Start(Token);
            Assert.True(LibraryTests.Ready(Library));
        }

        public void Dispose() { Library.Stop(); Media.Dispose(); }
    }

    public class PlaybackTests : IClassFixture<DownloadedLibrary>
    {
        static readonly string Mpv = Path.Combine(TestData.Repo, "stubs", "mpv", "mpv.exe");
        readonly DownloadedLibrary _d;

        public PlaybackTests(DownloadedLibrary d) { _d = d; }

        /// <summary>
        /// The library and media server reach the player through delegates. The caller must Stop
        /// every player it gets.
        /// </summary>
        FlowPlayer Player(int volume = 70)
        {
            var lib = _d.Library;
            var media = _d.Media;
            var p = new FlowPlayer(Mpv, volume, () => lib, () => media);
            p.Start();
            return p;
        }

        /// <summary>
        /// True once a real title shows (neither "—" nor "Yayın hazırlanıyor") and pos has passed
        /// fromPos; Playing(p, held + 0.5) thus needs half a second beyond held.
        /// </summary>
        static bool Playing(FlowPlayer p, double fromPos = 0.3, int ms = 20000) =>
            TestData.WaitFor(() => { var s = p.Snapshot(); return (string)s["title"] != "—" && (string)s["title"] != "Yayın hazırlanıyor" && (double)s["pos"] > fromPos; }, ms);

        [Fact]
        public void Start_plays_the_hour_genre_and_records_the_song()
        {
            var p = Player();
            try
            {
                Assert.True(Playing(p));
                var s = p.Snapshot();
                // The expected genre comes from the last slot whose hour is at or before the
                // current Istanbul hour.
                var slotGenre = _d.Library.Current.Slots.OrderBy(x => x.Hour).Last(x => x.Hour <= Clock.Istanbul().Hour).Genre;
                Assert.Equal("Çalıyor", (string)s["status"]);
                Assert.Equal(_d.Library.Current.Genres.First(g => g.Slug == slotGenre).Name, (string)s["genre"]);
                Assert.True(TestData.WaitFor(() => History.Recent(1).FirstOrDefault()?.Title == (string)p.Snapshot()["title"], 5000));
                // PlayLog keeps its pending events in a private static list, read here by
                // reflection.
                var queue = (List<PlayLog.Event>)typeof(PlayLog).GetField("_queue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // the song goes to the play log just after the history row is written
                Assert.True(TestData.WaitFor(() => queue.ToArray().Any(e => e.Kind == "m" && e.Song == (string)s["title"]), 3000));
            }
            finally { p.Stop(); }
        }

        [Fact]
        public void A_slot_genre_still_downloading_gives_way_to_a_ready_one()
        {
            var m = _d.Library.Current;
            int hour = Clock.Istanbul().Hour;
            var slot = m.Slots.OrderBy(x => x.Hour).Last(x => x.Hour <= hour);
            var waiting = m.Genres.First(g => g.Slug == slot.Genre).Name;
            // The album file <slot genre>-1 is moved aside, so the running slot's genre counts as
            // still downloading. The shared library is stopped before the move and started again
            // in finally.
            var file = Path.Combine(TestData.DataDir, "arsiv", "c1", slot.Genre + "-1.calsalor");
            _d.Library.Stop();
            File.Move(file, file + ".bekle");
            var (lib, media) = LibraryTests.Start(_d.Token);
            var p = new FlowPlayer(Mpv, 70, () => lib, () => media);
            try
            {
                TestData.Server().Stop();   // so the moved album does not download again meanwhile
                p.Start();
                // The status must name the waiting genre as downloading while another, ready genre
                // plays.
                Assert.True(TestData.WaitFor(() => ((string)p.Snapshot()["status"]).StartsWith(waiting + " iniyor; o inene kadar "), 15000));
                Assert.NotEqual(waiting, (string)p.Snapshot()["genre"]);
            }
            finally
            {
                p.Stop(); lib.Stop(); media.Dispose();
                File.Move(file + ".bekle", file);
                TestData.Server().Start();
                _d.Library.Start();
            }
        }

        [Fact]
        public void Skip_moves_on_and_a_second_skip_waits_ten_seconds()
        {
            var p = Player();
            try
            {
                Assert.True(Playing(p));
                var first = (string)p.Snapshot()["title"];
                // The first skip is accepted. A second within ten seconds is refused, and
                // skipWaitMs, between 1 and 10000, counts down, as the 300 ms sleep shows.
                Assert.True(p.Skip());
                Assert.True(TestData.WaitFor(() => (string)p.Snapshot()["title"] != first, 10000));
                Assert.False(p.Skip());
                var wait = (int)p.Snapshot()["skipWaitMs"];
                Assert.InRange(wait, 1, 10000);
                System.Threading.Thread.Sleep(300);
                Assert.True((int)p.Snapshot()["skipWaitMs"] < wait);
            }
            finally { p.Stop(); }
        }

        [Fact]
        public void Pause_holds_the_position_and_resume_goes_on_from_there()
        {
            var p = Player(volume: 40);
            try
            {
                Assert.True(Playing(p, 0.5));
                Assert.True(p.SetPaused(true));
                // The first sleep lets the pause settle before the held position is sampled. The
                // position must then stay within 0.05 s for 1.5 s.
                System.Threading.Thread.Sleep(800);
                var held = (double)p.Snapshot()["pos"];
                System.Threading.Thread.Sleep(1500);
                var s = p.Snapshot();
                Assert.Equal("Duraklatıldı", (string)s["status"]);
                Assert.InRange((double)p.Snapshot()["pos"], held - 0.05, held + 0.05);
                Assert.True(p.SetPaused(false));
                Assert.True(Playing(p, held + 0.5, 5000));

                // Volume is clamped to 100, both in Volume and in the snapshot.
                p.SetVolume(150);
                Assert.Equal(100, p.Volume);
                Assert.Equal(100, (int)p.Snapshot()["vol"]);
            }
            finally { p.Stop(); }
        }

        [Fact]
        public void A_killed_music_mpv_is_started_again_on_the_same_track()
        {
            var p = Player();
            try
            {
                Assert.True(Playing(p, 1.0));
                var title = (string)p.Snapshot()["title"];
                // The music player's mpv process is killed directly. The player must count one
                // restart, hold a new MpvClient, and play the same title past 1 s again.
                var music = (MpvClient)typeof(FlowPlayer).GetField("_music", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
                var proc = (System.Diagnostics.Process)typeof(MpvClient).GetField("_proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(music);
                proc.Kill();
                Assert.True(TestData.WaitFor(() => p.Restarts == 1, 5000));
                var restarted = TestData.WaitFor(() =>
                {
                    var m = typeof(FlowPlayer).GetField("_music", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
                    return m != null && m != music && (double)p.Snapshot()["pos"] > 1.0;
                }, 15000);
                Assert.True(restarted);
                Assert.Equal(title, (string)p.Snapshot()["title"]);
            }
            finally { p.Stop(); }
        }

        [Fact]
        public void PlayLog_sends_its_queue_and_a_refused_batch_is_dropped()
        {
            var server = TestData.Server();
            var queue = (List<PlayLog.Event>)typeof(PlayLog).GetField("_queue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Flush sends the queue as one batch: server.Logs grows by one entry holding the song,
            // and the queue empties.
            PlayLog.StartSending(() => _d.Token);
            PlayLog.Song("Deneme Şarkı", "Albüm", "Caz");
            int before = server.Logs.Count;
            PlayLog.Flush();
            Assert.Equal(before + 1, server.Logs.Count);
            Assert.Contains(server.Logs.Last(), e => (string)e["s"] == "Deneme Şarkı");
            Assert.Empty(queue);

            // An event of unknown kind makes the server refuse the batch. Nothing is logged, yet
            // Flush still empties the queue.
            lock (queue) queue.Add(new PlayLog.Event { At = Clock.Now(), Kind = "?" });
            PlayLog.Flush();
            Assert.Equal(before + 1, server.Logs.Count);
            Assert.Empty(queue);

            // A logout's Clear and a new song while a send waits at the server: only what was sent goes.
            PlayLog.Song("Gönderilen", "Albüm", "Caz");
            // Holding the server's _gate lock stalls the request, so Flush waits mid-send. The 1 s
            // sleep lets it take its batch before Clear and the new song arrive.
            var gate = typeof(DealerServer).GetField("_gate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            System.Threading.Tasks.Task send;
            lock (gate)
            {
                send = System.Threading.Tasks.Task.Run(PlayLog.Flush);
                System.Threading.Thread.Sleep(1000);
                PlayLog.Clear();
                PlayLog.Song("Yeni Şarkı", "Albüm", "Caz");
            }
            send.Wait();
            // Only the batch already taken is sent, and the song added during the wait stays
            // queued instead of being lost.
            Assert.Contains(server.Logs.Last(), e => (string)e["s"] == "Gönderilen");
            Assert.Contains(queue, e => e.Song == "Yeni Şarkı");
            // Stops the sender so it cannot run into later tests.
            PlayLog.StopSending();
        }

        [Fact]
        public void LocalMediaServer_serves_playlists_and_segments_only_under_its_secret()
        {
            var t = _d.Library.ReadyTracks()[0];
            // TrackUrl ends in liste.m3u8; segments are fetched by swapping that name for a
            // four-digit .ts name.
            var url = _d.Media.TrackUrl(t);
            using (var http = new HttpClient())
            {
                var list = http.GetStringAsync(url).Result;
                Assert.StartsWith("#EXTM3U", list);
                // One EXTINF line per segment, and ENDLIST marks the playlist as complete.
                Assert.Equal(t.Segments.Count, list.Split('\n').Count(l => l.StartsWith("#EXTINF:")));
                Assert.Contains("#EXT-X-ENDLIST", list);
                var seg = http.GetByteArrayAsync(url.Replace("liste.m3u8", "0001.ts")).Result;
                Assert.Equal(_d.Library.ReadSegment(t, 1), seg);
                // An index equal to Segments.Count is one past the last segment, so it is not
                // found.
                Assert.Equal(404, (int)http.GetAsync(url.Replace("liste.m3u8", t.Segments.Count.ToString("0000") + ".ts")).Result.StatusCode);
                // The secret is the URL's second path segment. Replacing it with zeros of the same
                // length, or the track's eight-hex-digit id with zeros, must both answer 404.
                var secret = new Uri(url).Segments[1].TrimEnd('/');
                Assert.Equal(404, (int)http.GetAsync(url.Replace(secret, new string('0', secret.Length))).Result.StatusCode);
                Assert.Equal(404, (int)http.GetAsync(url.Replace(t.Id.ToString("x8"), "00000000")).Result.StatusCode);
            }
        }
    }
}
