/*
 * Holds the scheduling rules for announcements: which plans fire at a given minute of the day,
 * when the next firing comes, and what a break contains. Interval plans fire on multiples of their
 * minutes and play one announcement per break, rotating through a bag of assignment ids already
 * played. The timed plan plays every announcement listed for that minute. ComposeBreak works on
 * copies of the bags and returns the updated ones, so the caller must store them back to keep the
 * rotation going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Calsalor.Core
{
    // =====================================================================
    // Anons kuralları — planlar, hangi dakikada kuşak olduğu, torbadaki sıra.
    // Aralıklı planlar dakika başında sabit aralıkla (15, 30, 60 dk) çalar;
    // saatli planın her anonsu kendi dakikalarında çalar.
    // =====================================================================
    public static class Announce
    {
        public sealed class Item
        {
            public string AnnouncementId { get; set; } = "";
            public string AssignmentId { get; set; } = "";
            public string Title { get; set; } = "";
            public string Plan { get; set; } = "";
            public string Url { get; set; } = "";
            public long StartsAt { get; set; }
            // Son günün ertesi gününün başı; süresizse null.
            public long? EndsAt { get; set; }
            // Saatli planda günün dakikaları (ör. 570 = 09:30).
            public List<int> Times { get; set; } = new List<int>();
        }

        /// <summary>Bir planın torbası: bu turda çalınmış atamalar. Hepsi çalınınca tur baştan.</summary>
        public sealed class Bag
        {
            public List<string> Played { get; set; } = new List<string>();
        }

        public sealed class Plan
        {
            public string Code { get; set; } = "";
            public int EveryMinutes { get; set; }   // 0 = saatli
            public string Label { get; set; } = "";
        }

        public sealed class Planned
        {
            public Item Item { get; set; }
            public string Plan { get; set; } = "";
        }

        public sealed class Composition
        {
            public List<Planned> Items { get; set; } = new List<Planned>();
            public Dictionary<string, Bag> Bags { get; set; } = new Dictionary<string, Bag>();
        }

        public static readonly Dictionary<string, Plan> PlanInfo = new Dictionary<string, Plan>
        {
            ["every15"] = new Plan { Code = "A", EveryMinutes = 15, Label = "15 dakikada bir" },
            ["every30"] = new Plan { Code = "B", EveryMinutes = 30, Label = "30 dakikada bir" },
            ["every60"] = new Plan { Code = "C", EveryMinutes = 60, Label = "saat başı" },
            ["timed"] = new Plan { Code = "D", EveryMinutes = 0, Label = "belirli saatlerde" },
        };

        /// <summary>Kuşakta çalma sırası.</summary>
        public static readonly List<string> Plans = PlanInfo.Keys.ToList();

        public static bool IsKnown(string plan) => plan != null && PlanInfo.ContainsKey(plan);

        public static bool IsTimed(string plan) => IsKnown(plan) && PlanInfo[plan].EveryMinutes == 0;

        /// <summary>
        /// Throws for a plan missing from PlanInfo, so callers check IsKnown first.
        /// </summary>
        public static string PlanLabel(string plan) => "Plan " + PlanInfo[plan].Code + " · " + PlanInfo[plan].Label;

        /// <summary>
        /// Wraps past midnight: 1510 gives 25 % 24 = 1 hour and 10 minutes, so "01:10".
        /// </summary>
        public static string MinuteLabel(int minute) => (minute / 60 % 24).ToString("00") + ":" + (minute % 60).ToString("00");

        public static string FormatTimes(IEnumerable<int> times) =>
            string.Join(", ", (times ?? Enumerable.Empty<int>()).OrderBy(m => m).Select(MinuteLabel));

        /// <summary>
        /// The start is inclusive and EndsAt is exclusive, and a null EndsAt never expires.
        /// </summary>
        public static bool IsActive(Item item, long now) => item.StartsAt <= now && (item.EndsAt == null || now < item.EndsAt.Value);

        /// <summary>Plan bu dakikada kuşak açar mı (o planın anonslarıyla).</summary>
        public static bool Triggers(string plan, int minute, IEnumerable<Item> items)
        {
            if (!IsKnown(plan)) return false;
            int every = PlanInfo[plan].EveryMinutes;
            // Example: minute 570 fires every15 and every30, since it is a multiple of both, but
            // not every60; it fires only if the plan has at least one item.
            if (every > 0) return minute % every == 0 && items.Any();
            return items.Any(i => i.Times != null && i.Times.Contains(minute));
        }

        /// <summary>Bu dakikadan sonraki ilk kuşak dakikası (gece yarısından sonra da); yoksa null.</summary>
        public static int? NextTriggerMinute(IEnumerable<string> plans, int minute, IEnumerable<Item> items)
        {
            var list = items.ToList();
            // Items whose plan is not in plans are ignored.
            var byPlan = plans.ToDictionary(p => p, p => list.Where(i => i.Plan == p).ToList());
            // Steps run from 1 to 1440, so the last step checks the same minute tomorrow; from
            // 1435, step 5 wraps to minute 0. The result is null only when no plan fires at any
            // minute, for example when there are no items.
            for (int step = 1; step <= 24 * 60; step++)
            {
                int m = (minute + step) % (24 * 60);
                if (byPlan.Any(p => Triggers(p.Key, m, p.Value))) return m;
            }
            return null;
        }

        /// <summary>Bu dakikanın kuşağı: aralıklı her plandan torbadaki sıradaki anons,
        /// saatli plandan bu dakikaya yazılmış her anons.</summary>
        public static Composition ComposeBreak(Dictionary<string, List<Item>> byPlan, long now, int minute, Dictionary<string, Bag> bags)
        {
            // The bags are copied so the caller's dictionary is never changed, and a null bag or
            // Played list becomes empty.
            var result = new Composition
            {
                Bags = (bags ?? new Dictionary<string, Bag>()).ToDictionary(kv => kv.Key, kv => new Bag { Played = kv.Value?.Played?.ToList() ?? new List<string>() })
            };
            foreach (string plan in Plans)
            {
                if (!byPlan.TryGetValue(plan, out var all)) continue;
                // Sorting by start, title and assignment id keeps the rotation order the same from
                // one call to the next.
                var active = all.Where(i => IsActive(i, now)).OrderBy(i => i.StartsAt).ThenBy(i => i.Title).ThenBy(i => i.AssignmentId).ToList();
                if (!Triggers(plan, minute, active)) continue;
                if (IsTimed(plan))
                {
                    result.Items.AddRange(active.Where(i => i.Times.Contains(minute)).Select(i => new Planned { Item = i, Plan = plan }));
                    continue;
                }
                if (!result.Bags.TryGetValue(plan, out var bag)) result.Bags[plan] = bag = new Bag();
                // Drops ids that are no longer active so they cannot keep a round from ending.
                // With active a, b, c and Played a, x, only a remains, so b plays next.
                bag.Played.RemoveAll(id => active.All(i => i.AssignmentId != id));
                var next = active.FirstOrDefault(i => !bag.Played.Contains(i.AssignmentId));
                if (next == null)
                {
                    bag.Played.Clear();   // herkes çaldı: yeni tur
                    // active is non-empty here because Triggers requires an item for interval
                    // plans.
                    next = active[0];
                }
                bag.Played.Add(next.AssignmentId);
                result.Items.Add(new Planned { Item = next, Plan = plan });
            }
            return result;
        }
    }
}
