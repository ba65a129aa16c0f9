using System;
using System.Windows;
using Calsalor.Core;

namespace KurumsalMuzikPlayer.Ui
{
    // Konum + oran kilitli pencere ölçeği — kapatıp açınca aynı yerde, aynı oranla (1040×610 taban üzeri).
    internal static class WindowPlacement
    {
        private sealed class Saved
        {
            public double Left { get; set; }
            public double Top { get; set; }
            // Kayıtta yoksa 1.0.
            public double Scale { get; set; } = 1.0;
        }

        private static string FilePath => System.IO.Path.Combine(AppPaths.DataDir, "pencere.json");

        // Kaydedilen ölçek o andaki çalışma alanına göre sıkıştırılıp döner.
        public static double Restore(Window w)
        {
            var saved = JsonFile.Read<Saved>(FilePath);
            // A missing file or a zero or negative stored scale falls back to 1.0 before being
            // fitted to the current work area.
            var scale = WindowFrame.FitScale(saved?.Scale is { } s && s > 0 ? s : 1.0);
            if (saved is null) return scale;
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                  SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // Başlık çubuğundaki iki nokta ekranda mı? Değilse varsayılan konum kalır.
            if (screen.Contains(new Point(saved.Left + 40, saved.Top + 10))
                && screen.Contains(new Point(saved.Left + 200, saved.Top + 10)))
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = saved.Left;
                w.Top = saved.Top;
            }
            return scale;
        }

        // Pencere ekran dışında kaldıysa (ör. monitör kaldırıldı) çalışma alanında ortala.
        public static bool EnsureOnScreen(Window w)
        {
            // Maximised or minimised windows are not moved, since their Left and Top are not the
            // restored position.
            if (w.WindowState != WindowState.Normal) return false;
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                  SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (screen.Contains(new Point(w.Left + 40, w.Top + 10))
                && screen.Contains(new Point(w.Left + 200, w.Top + 10)))
                return false;
            var work = SystemParameters.WorkArea;
            w.Left = work.Left + Math.Max(0, (work.Width - w.ActualWidth) / 2);
            w.Top = work.Top + Math.Max(0, (work.Height - w.ActualHeight) / 2);
            return true;
        }

        public static void Save(Window w, double scale)
        {
            // Normal durumda değilse ya da ölçek geçersizse kaydı atla.
            if (w.WindowState != WindowState.Normal || double.IsNaN(scale) || scale <= 0) return;
            JsonFile.Write(FilePath, new Saved { Left = w.Left, Top = w.Top, Scale = scale });
        }
    }
}
