/*
 * Starts the window process as a single instance guarded by a named mutex, builds a WPF
 * application with explicit shutdown, and runs its message loop until the main window closes.
 * Errors on the UI dispatcher are logged and marked handled so the window keeps running, while
 * other unhandled exceptions are only logged. When started minimized, the window gets a native
 * handle without being shown.
 */
using System;
using System.Threading;
using System.Windows;
using Calsalor.Core;
namespace KurumsalMuzikPlayer.Ui
{
    // Pencere süreci — asıl çalan ses motorundan ayrı.
    internal static class UiProgram
    {
        public static int Run(bool minimized)
        {
            Log.Init("pencere");
            // The mutex is created already owned; isFirst is false when another window process
            // holds the same name, and the using block keeps it held until the message loop
            // returns.
            using (var mutex = new Mutex(true, Ipc.UiMutex, out var isFirst))
            {
                if (!isFirst) return 0;

                AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Pencere çöktü", e.ExceptionObject as Exception);
                // Tüm süreçte yazılım çizimi.
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                // OnExplicitShutdown keeps the app alive while the window is hidden in the tray;
                // only the Closed handler below ends it.
                var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.DispatcherUnhandledException += (_, e) => { Log.Error("Pencere hatası", e.Exception); e.Handled = true; };

                var window = new MainWindow();
                window.Closed += (_, _) => app.Shutdown();
                app.SessionEnding += (_, _) => window.Quit();
                if (minimized)
                {
                    // Pencere işleyicilerini başlat ama ekrana basma — açıkken de tepsiyi kullanabilsin.
                    new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
                    Log.Info("Pencere arka planda açıldı (tepside)");
                }
                else
                {
                    window.Show();
                    Log.Info("Pencere açıldı");
                }
                app.Run();
                Log.Info("Pencere kapandı");
                return 0;
            }
        }
    }
}
