/*
 * Supplies shared, frozen brushes and images for the UI: a tiled noise grain texture, solid and
 * diagonal gradient brushes parsed from color strings, and decoded cover images. Covers are
 * decoded once per key and kept in in-memory dictionaries that are emptied all at once when they
 * pass a fixed size, which bounds memory without per-entry eviction. The ambient variant shrinks a
 * cover to a 6×6 grid and enlarges it again with bilinear blending to get a blurred color field.
 * Freezing the results lets the same objects be reused across the UI.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace KurumsalMuzikPlayer.Ui
{
    // Ortak görsel parçalar: doku, renkler ve kapak görselleri.
    internal static class Visuals
    {
        // İnce gren dokusu — yarı saydam gri gürültü, döşenerek kullanılır.
        public static readonly Brush Grain = CreateGrain();

        private static Brush CreateGrain()
        {
            // The fixed seed makes the grain pattern identical on every run.
            var rnd = new Random(7);
            var pixels = new byte[128 * 128 * 4];
            for (var i = 0; i < 128 * 128; i++)
            {
                // Each pixel gets one random gray level for its blue, green and red bytes, and an
                // alpha from 20 to 69, so the texture stays faint over whatever lies beneath.
                byte v = (byte)rnd.Next(256);
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = v;
                pixels[i * 4 + 3] = (byte)rnd.Next(20, 70);
            }
            var bmp = BitmapSource.Create(128, 128, 96, 96, PixelFormats.Bgra32, null, pixels, 128 * 4);
            bmp.Freeze();
            // An absolute 128×128 viewport tiles the bitmap at its own pixel size instead of
            // stretching it over the target.
            var brush = new ImageBrush(bmp) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 128, 128), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
            brush.Freeze();
            return brush;
        }

        public static Color? ParseColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            // Any string the converter cannot parse is caught and turned into null instead of an
            // exception.
            try { return (Color)ColorConverter.ConvertFromString(hex)!; }
            catch { return null; }
        }

        public static Brush? Solid(string? hex)
        {
            if (ParseColor(hex) is not { } c) return null;
            return Frozen(new SolidColorBrush(c));
        }

        public static Brush? Gradient(string? from, string? to)
        {
            // A missing or unparsable start color falls back to a fixed dark color, and a missing
            // end color repeats the start, giving a flat fill.
            var a = ParseColor(from) ?? Color.FromRgb(42, 38, 35);
            var b = ParseColor(to) ?? a;
            return Frozen(new LinearGradientBrush(a, b, new Point(0, 0), new Point(1, 1)));
        }

        private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

        private static readonly System.Collections.Generic.Dictionary<string, ImageSource> Cache = new();
        private static readonly System.Collections.Generic.Dictionary<string, ImageSource?> AmbientCache = new();

        // Kapağı çözümle ve önbelleğe al (decode zaman alır, tekrarlama).
        public static ImageSource? Image(string? path, int decodeWidth)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            // The key combines path and decode width, so the same file requested at two widths is
            // cached twice.
            var key = path + "|" + decodeWidth;
            if (Cache.TryGetValue(key, out var cached)) return cached;
            ImageSource? img = null;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.DecodePixelWidth = decodeWidth;
                bi.UriSource = new Uri(path);
                bi.EndInit();
                bi.Freeze();
                img = bi;
            }
            catch { }
            // Past 200 entries the whole cache is dropped; later calls simply decode again. A
            // failed decode is stored as null as well, so it is not retried until the next clear.
            if (Cache.Count > 200) Cache.Clear();
            Cache[key] = img;
            return img;
        }

        // Atmosfer arka planı: kapağı 6×6'ya küçültüp çift doğrusal
        // interpolasyonla 48×48'e büyütürüz — yumuşak, bulanık bir renk alanı çıkar.
        public static ImageSource? Ambient(string? path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            if (AmbientCache.TryGetValue(path, out var cached)) return cached;
            ImageSource? shot = null;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                // Setting both width and height forces a 6×6 decode regardless of the cover's
                // aspect ratio.
                bi.DecodePixelWidth = 6;
                bi.DecodePixelHeight = 6;
                bi.UriSource = new Uri(path);
                bi.EndInit();

                // Converting to Bgra32 fixes the layout at four bytes per pixel, which the index
                // math below relies on; stride 24 is 6 pixels × 4 bytes.
                var src = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
                var small = new byte[6 * 6 * 4]; src.CopyPixels(small, 24, 0);
                const int R = 48;
                var big = new byte[R * R * 4];
                for (var oy = 0; oy < R; oy++)
                    for (var ox = 0; ox < R; ox++)
                    {
                        // Maps each output pixel center back to source pixel centers. Example:
                        // ox=24 gives sx=24.5×0.125−0.5=2.5625, so x0=2, x1=3 and fx=0.5625.
                        double sx = (ox + 0.5) * 6.0 / R - 0.5, sy = (oy + 0.5) * 6.0 / R - 0.5;
                        // At the left edge ox=0 gives sx=−0.4375; x0 clamps to 0 and fx to 0, so
                        // the border pixel is repeated.
                        int x0 = Math.Max(0, (int)Math.Floor(sx)), y0 = Math.Max(0, (int)Math.Floor(sy));
                        // At the right edge ox=47 gives sx=5.4375, x0=5, and x1 clamps to 5, so
                        // both samples are the same border pixel.
                        int x1 = Math.Min(5, x0 + 1), y1 = Math.Min(5, y0 + 1);
                        double fx = Math.Max(0, Math.Min(1, sx - x0)), fy = Math.Max(0, Math.Min(1, sy - y0));
                        for (var c = 0; c < 3; c++)
                        {
                            double p00 = small[(y0 * 6 + x0) * 4 + c], p10 = small[(y0 * 6 + x1) * 4 + c];
                            double p01 = small[(y1 * 6 + x0) * 4 + c], p11 = small[(y1 * 6 + x1) * 4 + c];
                            // Blends the four neighbors horizontally by fx and then vertically by
                            // fy, for the three color bytes only.
                            big[(oy * R + ox) * 4 + c] = (byte)((p00 * (1 - fx) + p10 * fx) * (1 - fy) + (p01 * (1 - fx) + p11 * fx) * fy);
                        }
                        // Alpha is set to fully opaque whatever the cover's own transparency.
                        big[(oy * R + ox) * 4 + 3] = 255;
                    }
                shot = BitmapSource.Create(R, R, 96, 96, PixelFormats.Bgra32, null, big, R * 4);
                shot.Freeze();
            }
            catch { }
            if (AmbientCache.Count > 100) AmbientCache.Clear();
            AmbientCache[path] = shot;
            return shot;
        }

        // Büyük harf ve harf aralığı elle (harfler arasına ince boşluk).
        public static string Upper(string? s) => (s ?? "").ToUpperInvariant();
        /// <summary>
        /// Puts a hair space between every character to widen letter spacing; null yields an empty
        /// string.
        /// </summary>
        public static string Tracked(string? s) => string.Join("\u200A", (s ?? "").Select(c => c.ToString()));
    }
}
