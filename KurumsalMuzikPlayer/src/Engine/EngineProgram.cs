/*
 * Starts the engine process. With --kapat it asks a running engine to quit and waits for it;
 * otherwise a named mutex keeps the engine to one instance, and a second start just asks the first
 * to show its window. The first instance may install a pending update and exit. If not, it hooks
 * up exception logging and runs EngineHost until the message loop ends. Messages to a running
 * engine go over a named pipe as one newline-terminated JSON line.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Calsalor.Core;

namespace KurumsalMuzikPlayer.Engine
{
    internal static class EngineProgram
    {
        public static int Run(Args args)
        {
            Log.Init("motor");

            if (args.Has("--kapat"))
            {
                return QuitRunningEngine();
            }

            bool created;
            // The mutex is requested as initially owned. created is false when another process
            // already holds the name.
            var mutex = new Mutex(true, Ipc.EngineMutex, out created);
            try
            {
                if (!created)
                {
                    SendHello("show");
                    return 0;
                }

                // If a pending update was installed, this process exits instead of starting;
                // --guncelleme-yok skips the check.
                if (!args.Has("--guncelleme-yok") && Updater.TryInstallPending())
                {
                    return 0;
                }

                AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e)
                {
                    Log.Error("Motor çöktü", e.ExceptionObject as Exception);
                };
                System.Windows.Forms.Application.ThreadException += delegate(object _, ThreadExceptionEventArgs e)
                {
                    Log.Error("Motor ana iş parçacığı hatası", e.Exception);
                };
                // Routes UI-thread exceptions to ThreadException, so they are logged instead of
                // ending the process.
                System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    // Blocks until EngineHost calls ExitThread. The exit code is 0 then, or 1 if
                    // Run throws.
                    System.Windows.Forms.Application.Run(new EngineHost(args));
                }
                catch (Exception ex)
                {
                    Log.Error("Motor durdu", ex);
                    return 1;
                }
                Log.Info("Motor kapandı");
                return 0;
            }
            finally
            {
                // Keeping the mutex until Run returns holds the single-instance name for the
                // engine's whole life.
                mutex?.Dispose();
            }
        }

        private static int QuitRunningEngine()
        {
            // The wait and kill below run even if the pipe could not be reached.
            if (SendHello("quit"))
            {
                Log.Info("Kurulum için motor kapatılıyor");
            }
            int self = Process.GetCurrentProcess().Id;
            // Up to 100 polls, 100 ms apart, about 10 s in all. On the 61st poll (about 6 s)
            // remaining processes are killed. Returns 1 if any still remain after the last poll.
            for (int i = 0; i < 100; i++)
            {
                // Matches every other process with this name, not only the one that got the quit
                // message.
                var others = Process.GetProcessesByName("KurumsalMuzikPlayer")
                    .Where(p => p.Id != self)
                    .ToList();
                if (others.Count == 0)
                {
                    return 0;
                }
                if (i == 60)
                {
                    // Altı saniyede çıkmayanın kaldığı yer normal çıkış değil;
                    // yarı kapanmış süreç dosya kilidi tutar, kurulum da takılır.
                    foreach (var p in others)
                    {
                        try { p.Kill(); } catch { /* çıkan süreç */ }
                    }
                }
                Thread.Sleep(100);
            }
            return 1;
        }

        private static bool SendHello(string role)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", Ipc.EnginePipe, PipeDirection.Out))
                {
                    // Waits up to 3000 ms for the pipe server. A timeout or any other failure is
                    // logged and returns false. The role text is inserted into the JSON without
                    // escaping.
                    pipe.Connect(3000);
                    var bytes = new UTF8Encoding(false).GetBytes(
                        "{\"t\":\"hello\",\"role\":\"" + role + "\"}\n");
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Çalışan motora ulaşılamadı: " + ex.Message);
                return false;
            }
        }
    }
}
