/*
 * Unit tests for the pure rules in Calsalor.Core: Clock's play gate and offline allowance, when
 * LicenseSchedule asks the server again, how Manifest orders genres by the hour, History's
 * seven-day window, and ArchiveCrypto's keyed transform. Clock and History keep static state. The
 * tests therefore reach into private fields by reflection to age timestamps instead of waiting,
 * and the clock test starts and ends with Clock.Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Calsalor.Core;
using Xunit;

namespace KurumsalMuzikPlayer.Tests
{
    public class CoreRulesTests
    {
        const long Day = 24L * 60 * 60 * 1000;

        // Moves the clock's last server contact back by the given time (the clock keeps no other writer).
        static void LastContactAgo(long ms)
        {
            // Reflection ties this helper to a private static field named _state whose object has
            // a nullable long LastServerAt. Renaming either one fails here at run time, not at
            // compile time.
            var state = typeof(Clock).GetField("_state", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            state.GetType().GetProperty("LastServerAt").SetValue(state, (long?)(Clock.Now() - ms));
        }

        [Fact]
        public void Clock_gate_closes_after_service_end_and_after_seven_days_offline()
        {
            Clock.Reset();
            // After Reset there has been no server contact at all, so the gate is closed and no
            // offline days remain.
            Assert.False(Clock.PlayGate(out var reason));             // never reached the server
            Assert.Equal(0, Clock.OfflineDaysLeft());

            Clock.ServerSeen(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000);
            Assert.True(Clock.PlayGate(out reason));
            Assert.Null(reason);
            // A fresh contact grants the full seven days.
            Assert.Equal(7, Clock.OfflineDaysLeft());

            LastContactAgo(3 * Day + 1000);
            // The allowance counts whole days, so being offline 3 days and 1 s still leaves 4.
            Assert.Equal(4, Clock.OfflineDaysLeft());
            Assert.True(Clock.PlayGate(out _));

            LastContactAgo(7 * Day + 1000);
            // Past seven days the count stops at 0 and the gate closes with the unreachable-server
            // reason, not the service-end one.
            Assert.Equal(0, Clock.OfflineDaysLeft());
            Assert.False(Clock.PlayGate(out reason));
            Assert.Contains("sunucuya ulaşılamadı", reason);

            // Contact is renewed first so that only the service end can close the gate in the next
            // check.
            Clock.ServerSeen(Clock.Now());
            Clock.ServiceEndsAt = Clock.Now() - 1000;
            Assert.False(Clock.PlayGate(out reason));
            Assert.Contains("Hizmet süresi", reason);
            Clock.ServiceEndsAt = Clock.Now() + Day;
            Assert.True(Clock.PlayGate(out _));
            // Reset also clears ServiceEndsAt, not just the contact time.
            Clock.Reset();
            Assert.Null(Clock.ServiceEndsAt);
        }

        [Fact]
        public void LicenseSchedule_checks_daily_then_half_hourly_for_a_week_after_the_end()
        {
            // Now is set at day 100 so that subtracting up to 8 days stays positive.
            long now = 100 * Day;
            // Traced from these cases: with no end time and no previous check, a check is always
            // due. With the end a day away, a check 1 s old is due only when the last argument is
            // false. When it is true, 23 h is not due but 24 h minus 30 s already is.
            Assert.True(LicenseSchedule.Due(now, null, null, true));
            Assert.True(LicenseSchedule.Due(now, now + Day, now - 1000, false));
            Assert.False(LicenseSchedule.Due(now, now + Day, now - 23 * 3600_000L, true));
            Assert.True(LicenseSchedule.Due(now, now + Day, now - 24 * 3600_000L + 30_000, true));
            // One day after the end the interval drops to half an hour: 20 min is not due, 29 min
            // plus 1 ms already is. Eight days after the end, even a day-old check is not due.
            Assert.False(LicenseSchedule.Due(now, now - Day, now - 20 * 60_000, true));
            Assert.True(LicenseSchedule.Due(now, now - Day, now - 29 * 60_000 - 1, true));
            Assert.False(LicenseSchedule.Due(now, now - 8 * Day, now - Day, true));
        }

        [Fact]
        public void GenreOrder_starts_at_the_running_slot_and_wraps_over_midnight()
        {
            // Slots are listed out of hour order, and rock has no slot. At 15 the running slot is
            // pop (14), then lounge (20), then wrap to caz (8), with slotless genres last. At 3
            // the running slot is the previous night's lounge, and at exactly 8 the caz slot
            // counts as running.
            var m = new Manifest
            {
                Slots = { new Manifest.Slot { Hour = 8, Genre = "caz" }, new Manifest.Slot { Hour = 20, Genre = "lounge" }, new Manifest.Slot { Hour = 14, Genre = "pop" } },
                Genres = { new Manifest.Genre { Slug = "pop" }, new Manifest.Genre { Slug = "rock" }, new Manifest.Genre { Slug = "caz" } },
            };
            Assert.Equal(new[] { "pop", "lounge", "caz", "rock" }, m.GenreOrder(15));
            Assert.Equal(new[] { "lounge", "caz", "pop", "rock" }, m.GenreOrder(3));
            Assert.Equal(new[] { "caz", "pop", "lounge", "rock" }, m.GenreOrder(8));
        }

        [Fact]
        public void History_keeps_seven_days_newest_first()
        {
            History.Add("music", "eski", "x");
            var entries = (List<History.Entry>)typeof(History).GetField("_entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The entry is backdated eight days through the private list, so Recent must leave it
            // out.
            entries.Last().At = Clock.Now() - 8 * Day;
            History.Add("music", "dün", "x", "caz-1");
            History.Add("anons", "şimdi", "Plan A");
            // Recent returns newest first, capped at the given count.
            var recent = History.Recent(10);
            Assert.DoesNotContain(recent, e => e.Title == "eski");
            Assert.Equal(new[] { "şimdi", "dün" }, recent.Take(2).Select(e => e.Title));
            Assert.Equal("caz-1", recent[1].AlbumId);
            Assert.Single(History.Recent(1));
        }

        [Fact]
        public void ArchiveCrypto_round_trips_and_depends_on_the_object_key()
        {
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var data = Encoding.UTF8.GetBytes(new string('x', 10000));
            var sealedA = ArchiveCrypto.Crypt(key, "muzik/a/0000.ts", data);
            Assert.NotEqual(data, sealedA);
            Assert.Equal(data, ArchiveCrypto.Crypt(key, "muzik/a/0000.ts", sealedA));
            Assert.NotEqual(sealedA, ArchiveCrypto.Crypt(key, "muzik/a/0001.ts", data));
            Assert.Equal(data.Take(100), ArchiveCrypto.Crypt(key, "muzik/a/0000.ts", sealedA, 100));
        }
    }
}
