/*
 * Locks the window to its 1040×610 design aspect ratio during user resizing by hooking WM_SIZING
 * and rewriting the proposed rectangle, after removing the maximize button and asking DWM for a
 * dark title bar. Attach reads the native handle, so it needs the window's native window to exist
 * already. The scale is clamped between a minimum and a cap derived from the work area, with the
 * minimum lowered to the cap when the screen is too small for it. FitScale applies similar
 * clamping to a starting scale, and Repaint forces an immediate native redraw.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace KurumsalMuzikPlayer.Ui
{
    // Oran kilitli boyutlandırma — pencere tasarım oranını korur (WM_SIZING ile),
    // büyüt düğmesi kapatılır.
    //
    // Ölçek sınırları:
    //   asgari %72 · azami %160 (çalışma alanını aşmadan)
    internal static class WindowFrame
    {
        public const double DesignWidth = 1040, DesignHeight = 610;
        public const double MinScale = 0.72, MaxScale = 1.60;
        private const int  WM_SIZING     = 0x0214;
        private const int  GWL_STYLE     = -16;
        private const int  WS_MAXIMIZEBOX = 0x00010000;
        private const int  WMSZ_LEFT = 1, WMSZ_RIGHT = 2, WMSZ_TOP = 3;
        private const int  WMSZ_TOPLEFT = 4, WMSZ_TOPRIGHT = 5, WMSZ_BOTTOM = 6;
        private const int  WMSZ_BOTTOMLEFT = 7, WMSZ_BOTTOMRIGHT = 8;
        private const uint RDW_INVALIDATE = 0x0001, RDW_ERASE = 0x0004, RDW_ALLCHILDREN = 0x0080;
        private const uint RDW_UPDATENOW = 0x0100, RDW_FRAME = 0x0400;

        [DllImport("user32.dll")] private static extern int  GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int  SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        public static void Attach(Window w)
        {
            // The handle is zero until the native window exists, so Attach must run after that
            // point for the style change and hook to take effect.
            var hwnd = new WindowInteropHelper(w).Handle;
            // Büyüt düğmesini kapat — pencere yalnızca oran kilidiyle boyutlanır.
            var style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX);

            // Koyu başlık çubuğu — DWMWA_USE_IMMERSIVE_DARK_MODE (20, eski sürümlerde 19).
            TryDarkTitleBar(hwnd);

            // The hook returns zero and leaves handled false, so normal processing of WM_SIZING
            // continues after the rectangle has been edited in place.
            HwndSource.FromHwnd(hwnd)?.AddHook((IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_SIZING) Constrain(w, h, wParam.ToInt32(), lParam);
                return IntPtr.Zero;
            });
        }

        private static void Constrain(Window w, IntPtr hwnd, int edge, IntPtr lParam)
        {
            // lParam points at the proposed drag rectangle in screen pixels; whatever is written
            // back to it is the size Windows applies.
            var r = (RECT)Marshal.PtrToStructure(lParam, typeof(RECT))!;
            _ = GetWindowRect(hwnd, out var win);
            _ = GetClientRect(hwnd, out var client);

            // chrome and chromeH are the border and title-bar sizes, measured as window size minus
            // client size, so the ratio is applied to the content area only.
            var chrome = (win.Right - win.Left) - (client.Right - client.Left);
            var chromeH = (win.Bottom - win.Top) - (client.Bottom - client.Top);
            // DPI her seferinde okunur — pencere başka monitöre taşınmış olabilir.
            var dpi = VisualTreeHelper.GetDpi(w).DpiScaleX;
            // Azami: monitör çalışma alanı - çerçeve.
            var work = SystemParameters.WorkArea;
            // The cap is the smaller of the width and height fits of the work area, minus chrome,
            // against the design size, and never above 1.6. Multiplying by dpi converts the
            // device-independent work area to the rectangle's pixels. Example at dpi 1 with a
            // 1920×1040 work area, chrome 16 and chromeH 39: 1904/1040≈1.83 and 1001/610≈1.64, so
            // the cap is 1.6.
            var capW = Math.Min(MaxScale, Math.Min((work.Width * dpi - chrome) / (DesignWidth * dpi), (work.Height * dpi - chromeH) / (DesignHeight * dpi)));
            // Asgari %72 — ama ekrandan büyükse azamiyi aşmasın.
            var minS = Math.Min(MinScale, capW);
            var wWant = r.Right - r.Left - chrome;
            var hWant = r.Bottom - r.Top - chromeH;
            // Ölçek içerik alanından okunur: dikey kenarda yükseklik, diğerlerinde genişlik esas.
            var vertical = edge is WMSZ_TOP or WMSZ_BOTTOM;
            // Dragging the top or bottom edge takes the scale from height; side and corner drags
            // take it from width.
            var scale = vertical ? hWant / (DesignHeight * dpi) : wWant / (DesignWidth * dpi);
            scale = Math.Max(minS, Math.Min(capW, scale));
            // Example at dpi 1 and scale 0.8: content becomes 832×488, and the chrome is then
            // added back.
            var wIdeal = (int)Math.Round(DesignWidth * dpi * scale) + chrome;
            var hIdeal = (int)Math.Round(DesignHeight * dpi * scale) + chromeH;

            // Tutulan kenar sabit kalsın, diğeri oranı korusun.
            if (edge is WMSZ_LEFT or WMSZ_TOPLEFT or WMSZ_BOTTOMLEFT) r.Left = r.Right - wIdeal; else r.Right = r.Left + wIdeal;
            if (edge is WMSZ_TOP or WMSZ_TOPLEFT or WMSZ_TOPRIGHT) r.Top = r.Bottom - hIdeal; else r.Bottom = r.Top + hIdeal;
            // Copies the adjusted rectangle back into the message buffer; false because the
            // previous contents hold nothing that needs freeing.
            Marshal.StructureToPtr(r, lParam, false);
        }

        // Başlangıç ölçeğini ana monitörün çalışma alanına sığdır.
        public static double FitScale(double wanted)
        {
            var work = SystemParameters.WorkArea;
            // Works in device-independent units with fixed 24 and 48 margins instead of measured
            // chrome. Example: a 1280×680 work area gives min(1256/1040≈1.21, 632/610≈1.04), so a
            // wanted 1.2 is reduced to about 1.04.
            var capW = Math.Min((work.Width - 24) / DesignWidth, (work.Height - 48) / DesignHeight);
            // Dar/kısa ekranda 0.72 bile taşıyorsa asgari de ekrana göre küçülür.
            var minS = Math.Min(MinScale, capW);
            return Math.Max(minS, Math.Min(Math.Min(MaxScale, capW), wanted));
        }

        // Pencereyi ve çocuklarını hemen yeniden çiz.
        public static void Repaint(Window w)
        {
            var h = new WindowInteropHelper(w).Handle;
            if (h == IntPtr.Zero) return;
            (w.Content as UIElement)?.InvalidateVisual();
            // Invalidates and erases the whole window, including the frame and child windows, and
            // UPDATENOW paints it before the call returns.
            RedrawWindow(h, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME);
        }

        private static void TryDarkTitleBar(IntPtr hwnd)
        {
            try
            {
                // 1 = koyu. 20 özniteliği Windows 10 20H1+/Windows 11'de, 19 eskilerde.
                var enable = 1;
                // A nonzero HRESULT for attribute 20 leads to a second attempt with attribute 19;
                // the second attempt's result is not checked.
                if (DwmSetWindowAttribute(hwnd, 20, ref enable, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref enable, sizeof(int));
            }
            catch (DllNotFoundException) { /* eski sistem — sessizce geç */ }
            catch (EntryPointNotFoundException) { }
        }
    }
}
