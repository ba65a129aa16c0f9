/*
 * Keeps a recent activity log of played songs and announcements in a static list, loaded from JSON
 * when the class is first used. Add appends an entry, drops entries older than seven days and
 * saves a copy, and Recent reads newest first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calsalor.Core
{
    // =====================================================================
    // Etkinlik geçmişi — çalan şarkılar ve anonslar; son 7 gün tutulur.
    // =====================================================================
    public static class History
    {
        public sealed class Entry
        {
            public long At { get; set; }
            public string Kind { get; set; } = "";
            public string Title { get; set; } = "";
            public string Sub { get; set; } = "";
            public string AlbumId { get; set; }
        }

        /// <summary>
        /// Seven days in milliseconds, which is 604,800,000.
        /// </summary>
        const long KeepMs = 7L * 24 * 60 * 60 * 1000;

        static readonly object Gate = new object();
        static string FilePath => Path.Combine(AppPaths.DataDir, "gecmis.json");
        static List<Entry> _entries = JsonFile.Read<List<Entry>>(FilePath) ?? new List<Entry>();

        public static void Add(string kind, string title, string sub, string albumId = null)
        {
            lock (Gate)
            {
                long now = Clock.Now();
                _entries.Add(new Entry { At = now, Kind = kind, Title = title ?? "", Sub = sub ?? "", AlbumId = albumId });
                // Pruning is measured from the new entry's time, so old entries are removed only
                // when something is added.
                _entries = _entries.Where(e => e.At >= now - KeepMs).ToList();
            }
            Save();
        }

        /// <summary>En yeni başta.</summary>
        public static List<Entry> Recent(int n)
        {
            // Reversing first matters because OrderByDescending is stable, so entries with equal
            // At come out newest-added first.
            lock (Gate) return Enumerable.Reverse(_entries).OrderByDescending(e => e.At).Take(n).ToList();
        }

        public static void Save()
        {
            List<Entry> snapshot;
            lock (Gate) snapshot = _entries.ToList();
            JsonFile.Write(FilePath, snapshot);
        }
    }
}
