/*
 * Describes the package read from manifest.json: hourly genre slots, genres, albums and tracks,
 * plus media, pack and device details. GenreOrder turns the slots into a playback order of genre
 * slugs. Each Track caches a numeric id derived from its key, which the local media server puts
 * into its URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Calsalor.Core
{
    // =====================================================================
    // manifest.json — oynatıcının sunucuya bağımlı kalmadan çalmasını
    // sağlayan paket tanımı.
    // =====================================================================
    public sealed class Manifest
    {
        public List<Slot> Slots { get; set; } = new List<Slot>();
        public List<Genre> Genres { get; set; } = new List<Genre>();
        public List<Album> Albums { get; set; } = new List<Album>();
        public List<Track> Tracks { get; set; } = new List<Track>();
        public MediaInfo Media { get; set; } = new MediaInfo();

        public long ServerNow { get; set; }
        public PackInfo Pack { get; set; }
        public DeviceAlbums Device { get; set; }
        public string Version { get; set; } = "";

        // Tür sırası: verilen saatte başlamış son dilimden başlayıp dilimleri
        // saat sırasıyla dolaşır, ardından kalan türleri ekler.
        public List<string> GenreOrder(int istanbulHour)
        {
            // Example: slots at 6 (a), 12 (b) and 20 (c) with hour 13 give idx 1, so the order is
            // b, c, a; hour 3 gives idx -1, which becomes 2, so c, a, b.
            List<Slot> sorted = Slots.OrderBy(s => s.Hour).ToList();
            int idx = sorted.FindLastIndex(s => s.Hour <= istanbulHour);
            // With no slots, idx stays -1 here, Math.Max turns it into 0 below, and the result
            // holds only the genre slugs.
            if (idx < 0) idx = sorted.Count - 1; // bu saatten önce dilim yoksa dün gecenin son dilimi sürüyor
            return sorted.Skip(Math.Max(idx, 0)).Concat(sorted.Take(Math.Max(idx, 0)))
                .Select(g => g.Genre).Concat(Genres.Select(g => g.Slug)).Distinct().ToList();
        }

        public sealed class MediaInfo
        {
            public string Base { get; set; } = "";
            public string Token { get; set; } = "";
            public long ExpiresAt { get; set; }
            public ArchiveKey Archive { get; set; }
        }

        public sealed class Track
        {
            [JsonIgnore]
            public uint Id { get { return _id ?? (_id = AlbumContainer.TrackId(Key)).Value; } }
            [JsonIgnore]
            uint? _id;
            public string Key { get; set; } = "";
            public string Album { get; set; } = "";
            public string Genre { get; set; } = "";
            public string Title { get; set; } = "";
            public long DurationMs { get; set; }
            /// <summary>
            /// One duration in seconds per segment; the local server writes these as EXTINF values
            /// and uses the count to bound segment indexes.
            /// </summary>
            public List<double> Segments { get; set; } = new List<double>();

            /// <summary>
            /// Segment 3 of a track gives Key followed by /0003.ts.
            /// </summary>
            public string SegmentKey(int i) { return Key + "/" + i.ToString("0000") + ".ts"; }
        }

        public sealed class Slot
        {
            public int Hour { get; set; }
            public string Genre { get; set; } = "";
        }

        public sealed class Genre
        {
            public string Slug { get; set; } = "";
            public string Name { get; set; } = "";
            public CoverColors Cover { get; set; }
        }

        public sealed class CoverColors
        {
            public string From { get; set; } = "";
            public string To { get; set; } = "";
            public string Ink { get; set; } = "";
        }

        public sealed class Album
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string Genre { get; set; } = "";
            // Kapak yoksa null kalır
            public string CoverKey { get; set; }
        }

        public sealed class PackInfo
        {
            public long RotatedAt { get; set; }
            public long NextRotationAt { get; set; }
        }

        public sealed class DeviceAlbums
        {
            public List<string> Albums { get; set; } = new List<string>();
            public long? LastUpdateAt { get; set; }
        }

        public sealed class ArchiveKey
        {
            public string Id { get; set; } = "";
            public string Key { get; set; } = "";
        }
    }
}
