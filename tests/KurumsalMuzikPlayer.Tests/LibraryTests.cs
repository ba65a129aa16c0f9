/*
 * Integration tests of Library and LocalMediaServer against the test server that TestData runs.
 * They cover a full encrypted download into a fresh data folder, a restart that rewrites nothing,
 * a segment the server cannot serve, loss and return of the server, and a catalogue change picked
 * up after updates are turned off. AlbumContainer's recovery from a record cut short is also
 * tested. Each library test starts from TestData.Fresh with a token from Token. It stops the
 * library and disposes the media server in finally, so no background work outlives it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Calsalor.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KurumsalMuzikPlayer.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// One archive file per album, named &lt;album id&gt;.calsalor; covers lie one per album
        /// under kapak.
        /// </summary>
        static string Archive => Path.Combine(TestData.DataDir, "arsiv", "c1");
        static string Covers => Path.Combine(TestData.DataDir, "kapak");

        /// <summary>A device token from the stand-in (behind the service check, which it refuses).</summary>
        internal static string Token()
        {
            // Server() makes sure the test server is running before the login request, whose body
            // carries the token.
            TestData.Server();
            var r = ServerApi.SendAsync(HttpMethod.Post, "/api/offline/login", null,
                new { username = "magaza", password = "sifre123", branch = "Kadıköy" }).Result;
            return (string)r.Body["token"];
        }

        /// <summary>Library and its media server, joined as EngineHost joins them.</summary>
        internal static (Library, LocalMediaServer) Start(string token)
        {
            // The token is handed over as a delegate, so Library reads it whenever it needs it.
            // The media server starts before the library.
            var lib = new Library(() => token, _ => { });
            var media = new LocalMediaServer(lib);
            media.Start();
            lib.Start();
            return (lib, media);
        }

        /// <summary>
        /// Polls Describe until the library reports the ready state, or gives up after ms.
        /// </summary>
        internal static bool Ready(Library lib, int ms = 20000) =>
            TestData.WaitFor(() => (string)lib.Describe()["state"] == "ready", ms);

        /// <summary>
        /// The plain segment as the server holds it: &lt;track key&gt;/&lt;index as four
        /// digits&gt;.ts, so index 1 reads 0001.ts.
        /// </summary>
        static byte[] Served(Manifest.Track t, int i) => File.ReadAllBytes(Path.Combine(TestData.Content, t.Key, i.ToString("0000") + ".ts"));

        [Fact]
        public void A_fresh_folder_downloads_the_whole_catalogue_encrypted()
        {
            TestData.Fresh();
            var (lib, media) = Start(Token());
            try
            {
                Assert.True(Ready(lib));
                var d = lib.Describe();
                Assert.Equal((int)d["total"], (int)d["done"]);
                Assert.True((int)d["total"] > 0);
                foreach (var g in lib.DescribeGenres()["genres"])
                    Assert.Equal((int)g["total"], (int)g["ready"]);
                // Exactly one cover file per album.
                Assert.Equal(lib.Current.Albums.Count, Directory.GetFiles(Covers).Length);
                foreach (var t in lib.Current.Tracks)
                {
                    var file = File.ReadAllBytes(Path.Combine(Archive, t.Album + ".calsalor"));
                    for (int i = 0; i < t.Segments.Count; i++)
                    {
                        var plain = Served(t, i);
                        // ReadSegment must give back the server's plain bytes.
                        Assert.Equal(plain, lib.ReadSegment(t, i));
                        var probe = plain.Take(64).ToArray();
                        // The first 64 plain bytes must appear nowhere in the album file, showing
                        // segments are stored transformed. The probe[0] check skips most offsets
                        // cheaply before the full comparison.
                        Assert.DoesNotContain(Enumerable.Range(0, file.Length - 64), o => file[o] == probe[0] && file.Skip(o).Take(64).SequenceEqual(probe));
                    }
                }
            }
            finally { lib.Stop(); media.Dispose(); }

            // Restarted on the same folder: everything is ready and nothing is written again.
            var sizes = Directory.GetFiles(Archive).ToDictionary(f => f, f => new FileInfo(f).Length);
            // Sizes are taken before the restart. The second library must reach ready with every
            // track ready and leave every archive file at its size.
            var (again, media2) = Start(Token());
            try
            {
                Assert.True(Ready(again));
                Assert.Equal(again.Current.Tracks.Count, again.ReadyTracks().Count);
                Assert.All(sizes, kv => Assert.Equal(kv.Value, new FileInfo(kv.Key).Length));
            }
            finally { again.Stop(); media2.Dispose(); }
        }

        [Fact]
        public void A_segment_the_server_lacks_skips_only_its_track()
        {
            TestData.Fresh();
            // Segment 0001 of track muzik/pop-1/02 is renamed so the server cannot serve it, and
            // restored in finally for later tests.
            var seg = Path.Combine(TestData.Content, "muzik", "pop-1", "02", "0001.ts");
            File.Move(seg, seg + ".yok");
            var (lib, media) = Start(Token());
            try
            {
                Assert.True(Ready(lib));
                var ready = lib.ReadyTracks().Select(t => t.Key).ToList();
                // Exactly one track fewer is ready, so the rest of that album still completed.
                Assert.Equal(lib.Current.Tracks.Count - 1, ready.Count);
                Assert.DoesNotContain("muzik/pop-1/02", ready);
            }
            finally { lib.Stop(); media.Dispose(); File.Move(seg + ".yok", seg); }
        }

        [Fact]
        public void The_server_out_of_reach_means_offline_until_it_is_back()
        {
            TestData.Fresh();
            var token = Token();
            // The token is fetched first, because login needs the server. The library then starts
            // with the server down, so its first fetch fails.
            var server = TestData.Server();
            server.Stop();
            var (lib, media) = Start(token);
            try
            {
                Assert.True(TestData.WaitFor(() => (string)lib.Describe()["state"] == "offline", 10000));
                Assert.Contains("alınamadı", (string)lib.Describe()["message"]);
                server.Start();
                // Once the server is back the library recovers by itself, and the long wait allows
                // for its retry interval.
                Assert.True(Ready(lib, 60000));
            }
            finally { lib.Stop(); media.Dispose(); server.Start(); }
        }

        [Fact]
        public void Turning_updates_off_asks_again_and_a_dropped_album_leaves_the_archive()
        {
            TestData.Fresh();
            var catalogue = Path.Combine(TestData.Content, "katalog.json");
            // The original catalogue is kept so finally can restore it.
            var original = File.ReadAllText(catalogue);
            var (lib, media) = Start(Token());
            try
            {
                Assert.True(Ready(lib));
                var version = lib.Current.Version;
                var cat = JObject.Parse(original);
                foreach (var a in cat["albums"].Where(a => (string)a["id"] == "pop-1").ToList()) a.Remove();
                File.WriteAllText(catalogue, cat.ToString());
                // SetUpdates(false) is written to cihaz-paket.json as Updates false. The library
                // then fetches the edited catalogue, whose new version no longer has pop-1. The
                // pop-1 archive and cover must go, while caz-1 stays.
                lib.SetUpdates(false);
                Assert.False((bool)JObject.Parse(File.ReadAllText(Path.Combine(TestData.DataDir, "cihaz-paket.json")))["Updates"]);
                Assert.True(TestData.WaitFor(() => lib.Current.Version != version, 10000));
                Assert.True(TestData.WaitFor(() => !File.Exists(Path.Combine(Archive, "pop-1.calsalor")), 10000));
                Assert.True(TestData.WaitFor(() => !File.Exists(Path.Combine(Covers, "pop-1.png")), 10000));
                Assert.True(File.Exists(Path.Combine(Archive, "caz-1.calsalor")));
            }
            finally { lib.Stop(); media.Dispose(); File.WriteAllText(catalogue, original); }
        }

        [Fact]
        public void AlbumContainer_reopens_what_was_written_and_drops_a_record_cut_short()
        {
            // A unique file name, so runs never share a container.
            var path = Path.Combine(TestData.Root, "kap-" + Guid.NewGuid().ToString("N") + ".calsalor");
            // TrackId gives the same id for the same key every time.
            uint id = AlbumContainer.TrackId("muzik/caz-1/01");
            Assert.Equal(id, AlbumContainer.TrackId("muzik/caz-1/01"));
            using (var c = AlbumContainer.Open(path))
            {
                // Records are keyed by track id and segment index.
                c.Write(id, 0, new byte[] { 1, 2, 3 });
                c.Write(id, 1, new byte[] { 4, 5 });
            }
            using (var c = AlbumContainer.Open(path))
            {
                Assert.Equal(new byte[] { 4, 5 }, c.TryRead(id, 1));
                // An absent index answers false and an unknown id answers null.
                Assert.False(c.Contains(id, 2));
                Assert.Null(c.TryRead(id + 1, 0));
            }
            // Cutting 3 bytes leaves the last record incomplete. Open must drop only that record
            // and keep the one before it.
            using (var f = new FileStream(path, FileMode.Open)) f.SetLength(f.Length - 3);   // crash mid-record
            using (var c = AlbumContainer.Open(path))
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, c.TryRead(id, 0));
                Assert.False(c.Contains(id, 1));
                c.Write(id, 1, new byte[] { 6 });
                // The new record is written where the valid data ends, so the container's Length
                // and the file length agree with no torn bytes left.
                Assert.Equal(c.Length, new FileInfo(path).Length);
            }
            using (var c = AlbumContainer.Open(path))
                Assert.Equal(new byte[] { 6 }, c.TryRead(id, 1));
        }
    }
}
