/*
 * Runs the engine for its whole lifetime as a WinForms application context. The constructor wires
 * up the tray icon, session, music player and UI supervisor, starts logging of system events, and
 * launches the timers and a watchdog thread. Session screen changes drive the library stack: the
 * Player screen builds the library, local media server and announcer under _libraryGate, while
 * Login and Expired tear them down. UI commands call into FlowPlayer, Session or the current
 * Library. SendState pushes a combined snapshot to the UI every second and after changes. Shutdown
 * runs once, then leaves the message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Calsalor.Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Engine
{
    // Motorun ana işi: tepsi simgesi, oturum, müzik, kütüphane ve
    // arayüz görevlisi.
    internal sealed class EngineHost : ApplicationContext
    {
        /// <summary>
        /// A gap between heartbeats longer than this many milliseconds counts as a stall of the
        /// main message loop in StallWatch.
        /// </summary>
        private const int StallWarnMs = 3000;

        private readonly NotifyIcon _tray;
        private readonly Session _session = new Session();
        private readonly FlowPlayer _music;
        /// <summary>
        /// Guards _library, _media and _announcer as one set, so timer, worker and player threads
        /// see a consistent trio while StartLibrary or StopLibrary swaps them.
        /// </summary>
        private readonly object _libraryGate = new object();
        private Library _library;
        private LocalMediaServer _media;
        private Announcer _announcer;
        private readonly UiSupervisor _ui;
        /// <summary>
        /// Hidden control whose handle belongs to the constructing thread; OnMainThread queues work
        /// onto that thread's message loop through it.
        /// </summary>
        private readonly Control _mainThread = new Control();
        private readonly ArchiveExperiment _experiment;
        private readonly Settings _settings;

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly System.Windows.Forms.Timer _heartbeat;
        private readonly System.Threading.Timer _stateTimer;
        private readonly System.Threading.Timer _reportTimer;
        /// <summary>
        /// Clock time of the last heartbeat. It is written on the UI thread and read by the
        /// watchdog, so both sides use Interlocked to keep the 64-bit value from tearing.
        /// </summary>
        private long _lastBeatMs;
        private long _maxStallMs;
        private int _stalls;
        /// <summary>
        /// Holds 0 or 1. Shutdown flips it once, so repeated calls from the menu, UI quit and
        /// session ending do nothing.
        /// </summary>
        private int _shuttingDown;
        /// <summary>
        /// Counts library-present SendState calls so the genre archive is rebuilt only every fifth
        /// time; _archive caches the last result in between.
        /// </summary>
        private int _archiveTick;
        private JObject _archive;

        [DllImport("kernel32.dll", EntryPoint = "RegisterApplicationRestart", CharSet = CharSet.Unicode)]
        private static extern int RegisterApplicationRestart(string commandLine, int flags);

        public EngineHost(Args args)
        {
            Log.Info("Motor başladı: " + AppInfo.Describe());

            string exe = System.Windows.Forms.Application.ExecutablePath;
            string mpvExe = Path.Combine(Path.GetDirectoryName(exe), "mpv", "mpv.exe");
            // Kills leftover mpv processes for this executable path before FlowPlayer starts its
            // own.
            MpvClient.KillOrphans(mpvExe);

            _settings = Settings.Load();
            _ui = new UiSupervisor(exe);

            // Creates the handle now, on this thread, so later BeginInvoke calls land on this
            // thread's message loop.
            _mainThread.CreateControl();

            // Asks Windows to relaunch the process with --gizli if it ends unexpectedly. A nonzero
            // HRESULT is only logged, and startup continues.
            int restartResult = RegisterApplicationRestart("--gizli", 0);
            if (restartResult != 0)
            {
                Log.Warn("Çökünce yeniden başlatma kaydı yapılamadı (0x" +
                         restartResult.ToString("X") + ")");
            }

            _tray = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? SystemIcons.Application,
                Text = "Kurumsal Müzik Player",
                Visible = true,
                ContextMenuStrip = BuildMenu()
            };
            _tray.DoubleClick += delegate { _ui.Show(false); };

            // The two delegates read the library and media server under the gate on every call,
            // because StartLibrary and StopLibrary replace them while the player lives on.
            _music = new FlowPlayer(
                mpvExe,
                _settings.Volume,
                () => { lock (_libraryGate) { return _library; } },
                () => { lock (_libraryGate) { return _media; } });
            _ui.CommandReceived += OnUiCommand;
            _ui.ShowRequested += () => _ui.Show(false);
            // The quit request is queued onto the main thread, where the tray icon and the
            // WinForms timer were created.
            _ui.QuitRequested += delegate { OnMainThread(Shutdown); };
            _ui.Start();

            _session.ScreenChanged += OnScreenChanged;
            _session.Start();
            // Handles the starting screen directly, so the right setup happens even if no change
            // event fires.
            OnScreenChanged(_session.Current);

            if (!args.Has("--ui-acik"))
            {
                // With --ui-acik the window is not shown here. Otherwise the argument is true only
                // when started with --gizli on an already logged-in Player screen.
                _ui.Show(args.Has("--gizli") && _session.Current == Session.Screen.Player);
            }

            if (args.Has("--deneme-arsiv"))
            {
                // Any --desen value other than "dosya" selects the Blob pattern; --gb and --mbps
                // default to 6.
                ArchiveExperiment.Pattern pattern =
                    args.Value("--desen") == "dosya"
                        ? ArchiveExperiment.Pattern.Files
                        : ArchiveExperiment.Pattern.Blob;
                _experiment = new ArchiveExperiment(
                    AppPaths.TestArchiveDir,
                    args.Number("--gb", 6),
                    pattern,
                    args.Number("--mbps", 6));
                _experiment.Start();
            }

            _lastBeatMs = _clock.ElapsedMilliseconds;
            _heartbeat = new System.Windows.Forms.Timer { Interval = 500 };
            // Ticks on the UI message loop every 500 ms. If the loop blocks, _lastBeatMs stops
            // advancing and the watchdog sees the gap grow.
            _heartbeat.Tick += delegate { Interlocked.Exchange(ref _lastBeatMs, _clock.ElapsedMilliseconds); };
            _heartbeat.Start();
            // A background thread, so it does not keep the process alive after ExitThread.
            var watch = new Thread(StallWatch)
            {
                IsBackground = true,
                Name = "motor-bekci"
            };
            watch.Start();

            Updater.Start();

            // The first state push comes after 500 ms and then every second on a thread-pool
            // thread. The status report is logged every 600000 ms (10 minutes).
            _stateTimer = new System.Threading.Timer(delegate { SendState(); }, null, 500, 1000);
            _reportTimer = new System.Threading.Timer(
                delegate { Log.Info("Durum: " + Report()); }, null, 600000, 600000);

            SystemEvents.PowerModeChanged += delegate(object _, PowerModeChangedEventArgs e)
            {
                Log.Info("Güç: " + e.Mode);
            };
            SystemEvents.SessionSwitch += delegate(object _, SessionSwitchEventArgs e)
            {
                Log.Info("Oturum: " + e.Reason);
            };
            SystemEvents.DisplaySettingsChanged += delegate
            {
                Log.Info(string.Format("Ekran ayarı değişti: {0}×{1}",
                    System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width,
                    System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Height));
            };
            // Windows logoff or shutdown runs the same once-only Shutdown, queued to the main
            // thread.
            SystemEvents.SessionEnding += delegate(object _, SessionEndingEventArgs e)
            {
                Log.Info("Windows oturumu kapanıyor (" + e.Reason + ")");
                OnMainThread(Shutdown);
            };
        }

        private ContextMenuStrip BuildMenu()
        {
            // Menu clicks already run on the main thread, so Exit calls Shutdown directly.
            return new ContextMenuStrip
            {
                Items =
                {
                    { "Pencereyi aç", null, delegate { _ui.Show(false); } },
                    { "Günlük klasörünü aç", null, delegate { OpenFolder(AppPaths.LogDir); } },
                    new ToolStripSeparator(),
                    { "Çıkış", null, delegate { Shutdown(); } },
                }
            };
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // Quoting keeps a path with spaces as one argument; the returned process handle is
                // disposed at once.
                Process.Start("explorer.exe", "\"" + path + "\"")?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn("Klasör açılamadı: " + ex.Message);
            }
        }

        private void OnMainThread(Action action)
        {
            // BeginInvoke queues without waiting. If it throws, for example because the handle is
            // gone, the error is logged instead of propagated.
            try { _mainThread.BeginInvoke(action); }
            catch (Exception ex) { Log.Error("Ana iş parçacığına iletilemedi", ex); }
        }

        private void OnScreenChanged(Session.Screen screen)
        {
            Log.Info("Ekran: " + screen);
            switch (screen)
            {
                // The library stack is built before playback starts, so FlowPlayer's delegates
                // find a library. Login and Expired stop music first, then tear down the library
                // and show the window.
                case Session.Screen.Player:
                    StartLibrary();
                    _music.Start();
                    break;
                case Session.Screen.Login:
                    _music.Stop();
                    StopLibrary();
                    _ui.Show(false);
                    break;
                case Session.Screen.Expired:
                    _music.Stop();
                    StopLibrary();
                    _ui.Show(false);
                    break;
            }
            // Runs after every screen change, whatever the value, so the UI reflects the new
            // screen at once.
            SendState();
        }

        private void StartLibrary()
        {
            lock (_libraryGate)
            {
                // A repeated Player event while the library is running does nothing.
                if (_library != null) return;
                // Removal reports go to Session on a pool task, so the library's callback returns
                // without waiting for it.
                _library = new Library(
                    () => _session.Token,
                    msg => System.Threading.Tasks.Task.Run(delegate { _session.ReportRemoved(msg); }));
                _media = new LocalMediaServer(_library);
                _media.Start();
                _library.Start();

                _announcer = new Announcer(
                    () => _session.Token,
                    msg => System.Threading.Tasks.Task.Run(delegate { _session.ReportRemoved(msg); }));
                // Break items play on a pool thread, so the announcer's event handler returns
                // without waiting for playback.
                _announcer.Break += items => System.Threading.Tasks.Task.Run(() => _music.PlayBreak(items));
                _music.Announcer = _announcer;
                _announcer.Start();
                PlayLog.StartSending(() => _session.Token);
            }
        }

        private Library CurrentLibrary()
        {
            lock (_libraryGate) { return _library; }
        }

        private void StopLibrary()
        {
            Library library;
            LocalMediaServer media;
            Announcer announcer;
            // The three objects are detached under the lock and stopped outside it. Readers then
            // see null rather than a half-stopped object, and threads waiting on the gate are not
            // held up by teardown.
            lock (_libraryGate)
            {
                library = _library;
                media = _media;
                announcer = _announcer;
                _library = null;
                _media = null;
                _announcer = null;
            }

            // The player drops its reference before the announcer is disposed.
            _music.Announcer = null;
            announcer?.Dispose();
            PlayLog.StopSending();
            library?.Stop();
            media?.Dispose();
        }

        private void OnUiCommand(JObject m)
        {
            switch ((string)m["t"])
            {
                case "login":
                    // Missing fields become empty strings rather than null.
                    string username = (string)m["username"] ?? "";
                    string password = (string)m["password"] ?? "";
                    string branch = (string)m["branch"] ?? "";
                    // Runs however login ends. A faulted or canceled task becomes ok=false with a
                    // generic message, so the UI always gets a login-result.
                    _session.LoginAsync(username, password, branch).ContinueWith(delegate(System.Threading.Tasks.Task<JObject> login)
                    {
                        var result = login.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                            ? login.Result
                            : new JObject { ["ok"] = false, ["error"] = "Giriş yapılamadı." };
                        result["t"] = "login-result";
                        _ui.Send(result);
                        SendState();
                    });
                    break;

                case "volume":
                    int? value = (int?)m["v"];
                    if (value != null)
                    {
                        _music.SetVolume(value.Value);
                        // Saves the player's resulting Volume, not the requested number, so the
                        // stored setting matches what SetVolume applied.
                        _settings.Volume = _music.Volume;
                        _settings.Save();
                    }
                    break;

                case "next":
                    _music.Skip();
                    break;

                case "pause":
                    // A missing "on" field means pause.
                    _music.SetPaused((bool?)m["on"] ?? true);
                    SendState();
                    break;

                case "logout":
                    // Runs on a pool thread in this order: music stops, then the play log is
                    // flushed and cleared, then the session logs out.
                    System.Threading.Tasks.Task.Run(delegate
                    {
                        _music.Stop();
                        PlayLog.Flush();
                        PlayLog.Clear();
                        _session.Logout();
                    });
                    break;

                case "flow-edit":
                    Log.Info("Akışı düzenle açıldı; paket birkaç kez erken sorulacak");
                    CurrentLibrary()?.RefreshAfterFlowEdit();
                    break;

                case "updates":
                    // A missing "on" field turns updates on.
                    CurrentLibrary()?.SetUpdates((bool?)m["on"] ?? true);
                    break;
            }
        }

        private void SendState()
        {
            try
            {
                // Starts from the player snapshot and merges the session fields into it. Library,
                // updater, schedule, history, archive and experiment data are added on top.
                JObject state = _music.Snapshot();
                state.Merge(_session.Describe());
                Library lib;
                Announcer announcer;
                // Both references are copied once under the gate, so the rest uses one consistent
                // pair even if StopLibrary runs meanwhile.
                lock (_libraryGate) { lib = _library; announcer = _announcer; }
                state["library"] = lib?.Describe();
                state["updateReady"] = Updater.ReadyVersion();
                state["schedule"] = announcer?.Schedule();

                // Takes the 40 most recent entries, with times converted to Istanbul and formatted
                // as "dd.MM HH:mm". The cover is null when there is no album id or no library.
                state["history"] = new JArray(History.Recent(40).Select(h => new JObject
                {
                    ["at"] = Clock.Istanbul(h.At).ToString("dd.MM HH:mm"),
                    ["kind"] = h.Kind,
                    ["title"] = h.Title,
                    ["sub"] = h.Sub,
                    ["cover"] = h.AlbumId == null ? null : lib?.CoverFile(h.AlbumId),
                }));

                // With a library present, counts 0, 5, 10 and so on trigger a rebuild; at one call
                // per second that is roughly every five seconds.
                if (lib != null && _archiveTick++ % 5 == 0)
                {
                    _archive = lib.DescribeGenres();
                }
                // The cached value is kept but hidden while there is no library.
                state["archive"] = lib != null ? _archive : null;
                state["t"] = "state";
                state["exp"] = _experiment?.Summary();

                _ui.SendState(state);
            }
            catch (Exception ex)
            {
                Log.Error("Durum gönderilemedi", ex);
            }
        }

        /// <summary>
        /// Polls once a second. A stall starts on the first gap above 3000 ms and ends on the first
        /// poll under it. Example: the loop blocks for 7 s after a beat at 0; polls at 4000–7000 ms
        /// see gaps above 3000, one warning is logged, and recovery logs "7.0" and adds one stall.
        /// </summary>
        private void StallWatch()
        {
            bool inStall = false;
            long worst = 0;
            while (true)
            {
                Thread.Sleep(1000);
                long gap = _clock.ElapsedMilliseconds - Interlocked.Read(ref _lastBeatMs);
                if (gap > StallWarnMs)
                {
                    if (!inStall) Log.Warn("Motor ana döngüsü yanıt vermiyor");
                    inStall = true;
                    worst = Math.Max(worst, gap);
                }
                else if (inStall)
                {
                    inStall = false;
                    _stalls++;
                    _maxStallMs = Math.Max(_maxStallMs, worst);
                    Log.Warn("Motor ana döngüsü " + (worst / 1000.0).ToString("0.0") +
                             " sn takıldı, düzeldi");
                    worst = 0;
                }
            }
        }

        private string Report()
        {
            // Formats uptime as days.hours:minutes, e.g. "1.03:25".
            return "çalışma " + _clock.Elapsed.ToString(@"d\.hh\:mm") +
                ", motor takılması " + _stalls +
                " (en uzun " + (_maxStallMs / 1000.0).ToString("0.0") + " sn), " +
                "pencere en geç yanıt " + _ui.MaxPongMs + " ms, " +
                "pencere yeniden açma " + _ui.Restarts + ", " +
                "mpv yeniden başlatma " + _music.Restarts +
                (_experiment != null ? " · deney: " + _experiment.Summary() : "");
        }

        private void Shutdown()
        {
            // Only the first caller gets past this point.
            if (Interlocked.Exchange(ref _shuttingDown, 1) != 0) return;
            Log.Info("Kapanıyor. Son durum: " + Report());

            // Timers stop first, so no new state pushes or reports start while components are torn
            // down.
            _heartbeat.Stop();
            _stateTimer.Dispose();
            _reportTimer.Dispose();

            // Music stops before the library so playback is not using a library being stopped. The
            // play log and history are saved after everything has stopped.
            _ui.CloseUi();
            _experiment?.Stop();
            _music.Stop();
            StopLibrary();
            // Oynanan süreleri kapanmadan son olarak yaz.
            PlayLog.SaveNow();
            History.Save();

            _tray.Visible = false;
            _tray.Dispose();
            // Ends the Application.Run call in EngineProgram.
            ExitThread();
        }
    }
}
