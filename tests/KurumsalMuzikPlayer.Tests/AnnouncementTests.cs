/*
 * Tests the announcement rules in the Announce helpers, then the Announcer and FlowPlayer working
 * against the downloaded test library. The rule tests feed plans, day minutes and items into pure
 * functions and check which plans fire, the next minute one fires, and which items a break takes.
 * The integration tests edit katalog.json on disk, start the real components, and poll files,
 * schedules, history and the test server until the expected effect shows. Each integration test
 * saves the catalogue text first and writes it back in its finally block, so later tests see the
 * unedited catalogue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calsalor.Core;
using KurumsalMuzikPlayer.Engine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Calsalor.Core.Announce;

namespace KurumsalMuzikPlayer.Tests
{
    public class AnnouncementRuleTests
    {
        /// <summary>
        /// One day in milliseconds, the unit the tests use for StartsAt and EndsAt.
        /// </summary>
        const long Day = 24L * 60 * 60 * 1000;
        /// <summary>
        /// Builds an Item whose AssignmentId is the id and plan joined by a dash, such as
        /// "kapanis-timed"; any extra ints become its day-minute Times.
        /// </summary>
        static Item It(string id, string plan, long starts = 0, long? ends = null, params int[] times) =>
            new Item { AnnouncementId = id, AssignmentId = id + "-" + plan, Title = id, Plan = plan, StartsAt = starts, EndsAt = ends, Times = times.ToList() };

        [Fact]
        public void Plans_fire_on_their_minutes_and_label_themselves()
        {
            // Minutes are counted from midnight: 9 * 60 + 45 is 585, on a 15-minute step, while
            // 584 is not.
            var one = new[] { It("a", "every15") };
            Assert.True(Triggers("every15", 9 * 60 + 45, one));
            Assert.False(Triggers("every15", 9 * 60 + 44, one));
            Assert.True(Triggers("every30", 10 * 60 + 30, one));
            Assert.False(Triggers("every60", 10 * 60 + 30, one));
            Assert.True(Triggers("every60", 0, one));
            // A plan with no items never fires, even on one of its minutes.
            Assert.False(Triggers("every15", 15, new Item[0]));
            Assert.True(Triggers("timed", 600, new[] { It("t", "timed", 0, null, 600, 900) }));
            Assert.False(Triggers("timed", 601, new[] { It("t", "timed", 0, null, 600, 900) }));
            Assert.False(IsKnown("every5"));

            Assert.Equal("Plan A · 15 dakikada bir", PlanLabel("every15"));
            Assert.Equal("D", PlanInfo["timed"].Code);
            Assert.True(IsTimed("timed"));
            Assert.False(IsTimed("every30"));
            Assert.Equal("09:05", MinuteLabel(545));
            // Times are sorted before formatting: 1260 and 540 give "09:00, 21:00".
            Assert.Equal("09:00, 21:00", FormatTimes(new[] { 1260, 540 }));
        }

        [Fact]
        public void Next_trigger_looks_past_midnight_and_over_inactive_plans()
        {
            // From 23:30 the next hourly slot wraps to minute 0 of the next day.
            Assert.Equal(0, NextTriggerMinute(new[] { "every60" }, 23 * 60 + 30, new[] { It("a", "every60") }));
            Assert.Equal(480, NextTriggerMinute(new[] { "timed" }, 1000, new[] { It("t", "timed", 0, null, 480) }));
            // At 10:05 the quarter-hour plan wins with 10:15 over the hourly 11:00.
            Assert.Equal(10 * 60 + 15, NextTriggerMinute(new[] { "every15", "every60" }, 10 * 60 + 5, new[] { It("a", "every15"), It("b", "every60") }));
            // Null is returned when none of the given plans has an item.
            Assert.Null(NextTriggerMinute(new[] { "every15" }, 0, new Item[0]));
        }

        [Fact]
        public void A_break_takes_each_interval_plan_in_turn_and_every_timed_item_due()
        {
            // "later" has not started yet and "over" ended before now, so neither may be chosen.
            long now = 100 * Day;
            var byPlan = new Dictionary<string, List<Item>>
            {
                ["every15"] = new List<Item> { It("b", "every15", now - 2), It("a", "every15", now - 3), It("c", "every15", now - 1),
                                               It("later", "every15", now + Day), It("over", "every15", now - Day, now - 1) },
                ["every60"] = new List<Item> { It("h", "every60") },
                ["timed"] = new List<Item> { It("t1", "timed", 0, null, 600), It("t2", "timed", 0, null, 600, 615), It("t3", "timed", 0, null, 601) },
            };
            // Bags carry the rotation state of each plan from one break to the next.
            var bags = new Dictionary<string, Bag>();
            var seen = new List<string>();
            foreach (var minute in new[] { 600, 615, 630, 645 })
            {
                var b = ComposeBreak(byPlan, now, minute, bags);
                // the bags go to anons-torba.json and come back from it
                bags = JsonConvert.DeserializeObject<Dictionary<string, Bag>>(JsonConvert.SerializeObject(b.Bags));
                seen.Add(string.Join(",", b.Items.Select(x => x.Item.Title)));
            }
            // Each interval plan gives one item per break, so every15 goes a, b, c and then starts
            // over with a; the hourly plan only adds h at 600; every timed item whose times hold
            // the minute is added, so t2 plays at both 600 and 615.
            Assert.Equal(new[] { "a,h,t1,t2", "b,t2", "c", "a" }, seen);
        }
    }

    /// <summary>
    /// The fixture gives all tests in the class one shared library, media set and token.
    /// </summary>
    public class AnnouncerTests : IClassFixture<DownloadedLibrary>
    {
        readonly DownloadedLibrary _d;
        public AnnouncerTests(DownloadedLibrary d) { _d = d; }

        static string Catalogue => Path.Combine(TestData.Content, "katalog.json");
        static string AnnDir => Path.Combine(TestData.DataDir, "anons");

        /// <summary>
        /// Read, change and write back the whole catalogue JSON.
        /// </summary>
        static void EditCatalogue(Action<JObject> edit)
        {
            var c = JObject.Parse(File.ReadAllText(Catalogue));
            edit(c);
            File.WriteAllText(Catalogue, c.ToString());
        }

        [Fact]
        public void A_due_break_pauses_the_music_plays_the_ready_items_and_reports_them()
        {
            var original = File.ReadAllText(Catalogue);
            // The next minute of the Istanbul day, wrapped so 23:59 leads to 0.
            int minute = (Clock.DayMinute(Clock.Istanbul()) + 1) % (24 * 60);
            EditCatalogue(c =>
            {
                // Points the first timed announcement at that minute and adds "eksik" with a file
                // path and the same minute.
                c["announcements"].First(a => (string)a["plan"] == "timed")["times"] = new JArray(minute);
                ((JArray)c["announcements"]).Add(JObject.FromObject(new { id = "eksik", title = "Eksik anons", plan = "timed", file = "anons/yok.mp3", startsInDays = -1, times = new[] { minute } }));
            });
            var lib = _d.Library;
            var media = _d.Media;
            var player = new FlowPlayer(Path.Combine(TestData.Repo, "stubs", "mpv", "mpv.exe"), 70, () => lib, () => media);
            var ann = new Announcer(() => _d.Token, _ => { });
            // The break runs on a pool task, so the announcer's event call returns without waiting
            // for playback.
            ann.Break += items => System.Threading.Tasks.Task.Run(() => player.PlayBreak(items));
            player.Announcer = ann;
            var server = TestData.Server();
            // Only reports sent after this count are inspected.
            int plays = server.Plays.Count;
            string breakTitle = null;
            try
            {
                player.Start();
                ann.Start();
                // Waits until the schedule names Plan D as next and the kapanis file is on disk.
                Assert.True(TestData.WaitFor(() => ((string)ann.Schedule()["nextWhat"]).Contains("Plan D"), 10000));
                Assert.True(TestData.WaitFor(() => File.Exists(Path.Combine(AnnDir, "kapanis.mp3")), 10000));
                var schedule = ann.Schedule();
                Assert.Equal(Announce.MinuteLabel(minute), (string)schedule["next"]);
                Assert.Contains(schedule["upcoming"], u => (string)u["title"] == "Yılbaşı indirimi");

                // Allows up to 75 seconds because the break falls within the next minute.
                Assert.True(TestData.WaitFor(() => (breakTitle = (string)player.Snapshot()["breakTitle"]) != null, 75000));
                Assert.True(TestData.WaitFor(() => History.Recent(10).Any(h => h.Kind == "anons" && h.Title == "Kapanış anonsu"), 10000));
                Assert.True(TestData.WaitFor(() => (string)player.Snapshot()["breakTitle"] == null, 10000));
                Assert.True(TestData.WaitFor(() => server.Plays.Count > plays, 15000));
                // Each report holds a list of plays; they are flattened to their assignment ids.
                var played = server.Plays.Skip(plays).SelectMany(p => p).Select(p => (string)p["assignmentId"]).ToList();
                Assert.Contains("kapanis-timed", played);
                // The "eksik" announcement shares the due minute but must not be among the
                // reported plays.
                Assert.DoesNotContain("eksik-timed", played);
            }
            finally
            {
                ann.Dispose();
                player.Stop();
                File.WriteAllText(Catalogue, original);
            }
        }

        [Fact]
        public void A_refreshed_list_without_an_item_deletes_its_file()
        {
            var original = File.ReadAllText(Catalogue);
            var first = new Announcer(() => _d.Token, _ => { });
            first.Start();
            var file = Path.Combine(AnnDir, "duyuru.mp3");
            try
            {
                Assert.True(TestData.WaitFor(() => File.Exists(file), 10000));
                // The first announcer is disposed before the catalogue changes, so only the second
                // sees the shorter list.
                first.Dispose();
                EditCatalogue(c => c["announcements"].First(a => (string)a["id"] == "duyuru").Remove());
                var second = new Announcer(() => _d.Token, _ => { });
                second.Start();
                Assert.True(TestData.WaitFor(() => !File.Exists(file), 10000));
                // Files of items still listed stay on disk.
                Assert.True(File.Exists(Path.Combine(AnnDir, "kampanya.mp3")));
                second.Dispose();
            }
            finally { first.Dispose(); File.WriteAllText(Catalogue, original); }
        }
    }
}
