/*
 * Supervises the window process from the engine side: it accepts window connections on a named
 * pipe, keeps the most recent window that says hello with role ui as the current channel, and
 * drops or closes older ones. A watchdog thread pings that channel, records the round-trip times
 * of replies, and kills and relaunches a window that stops replying. Show reuses a live window and
 * otherwise launches one, throttled so duplicates are not spawned. All shared window state is read
 * and written under _gate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Calsalor.Core;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Engine
{
    // Çekirdeğin, görünen pencereyi denet altında tutan parçası.
    //
    // Pencere ile çekirdek ayrı süreçlerdir; pencere çekirdeğe boru üzerinden bağlanır.
    // Durum her PingEveryMs'de yoklanır; HangAfterMs boyunca yanıt vermeyen pencere
    // süreci öldürülüp yeniden açılır.
    internal sealed class UiSupervisor
    {
        private const int PingEveryMs = 2000;
        private const int HangAfterMs = 15000;
        private const int SlowPongMs = 2000;

        private readonly string _exe;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly object _gate = new object();
        /// <summary>
        /// Starts a full minute in the past so the first Show launches at once: at clock 0 the gap
        /// is 60000 ms, above the 10000 ms throttle.
        /// </summary>
        private long _launchedAtMs = -60000;

        private LineChannel _ui;
        private int _uiPid;
        private long _lastPongMs;
        private long _pingSentMs;
        private int _pingN;
        private bool _uiMinimized;
        private volatile bool _closing;

        public event Action<JObject> CommandReceived;
        public event Action ShowRequested;
        public event Action QuitRequested;

        public int Restarts { get; private set; }
        public long MaxPongMs { get; private set; }

        public UiSupervisor(string exe) { _exe = exe; }

        public void Start()
        {
            new Thread(AcceptLoop) { IsBackground = true, Name = "pencere-boru" }.Start();
            new Thread(WatchLoop) { IsBackground = true, Name = "pencere-bekci" }.Start();
        }

        private void AcceptLoop()
        {
            while (!_closing)
            {
                NamedPipeServerStream server;
                // Up to four pipe instances may exist; creation failures are retried after a
                // one-second pause instead of ending the loop.
                try { server = new NamedPipeServerStream(Ipc.EnginePipe, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
                catch (IOException ex) { Log.Warn("Pencere borusu açılamadı: " + ex.Message); Thread.Sleep(1000); continue; }
                try { server.WaitForConnection(); }
                catch (Exception ex) { Log.Warn("Pencere bağlantısı beklenirken: " + ex.Message); server.Dispose(); continue; }
                // Each connection gets its own channel, and the loop goes straight back to waiting
                // for the next client.
                var ch = new LineChannel(server);
                ch.Received += m => OnMessage(ch, m);
                ch.Start("pencere-baglanti");
            }
        }

        private void OnMessage(LineChannel ch, JObject m)
        {
            switch ((string)m["t"])
            {
                case "hello":
                    // Show and quit clients are one-shot: their channel is closed right away, and
                    // only the event is raised.
                    if ((string)m["role"] == "show") { ch.Close(); ShowRequested?.Invoke(); return; }
                    if ((string)m["role"] == "quit") { ch.Close(); QuitRequested?.Invoke(); return; }
                    if ((string)m["role"] == "ui")
                    {
                        LineChannel prev;
                        // A new ui window replaces the previous one, refreshes the pong time so
                        // the watchdog does not count it as hung, and clears the launch throttle.
                        lock (_gate) { prev = _ui; _ui = ch; _uiPid = (int?)m["pid"] ?? 0; _lastPongMs = _clock.ElapsedMilliseconds; _launchedAtMs = -60000; }
                        if (prev != null && prev != ch) prev.Close();
                        // The closed handler clears _ui only while this channel is still current,
                        // so a replaced window closing late cannot unset its successor.
                        ch.Closed += () => { lock (_gate) { if (_ui != ch) return; _ui = null; } Log.Info("Pencere kapandı"); };
                        Log.Info("Pencere bağlandı, pid " + _uiPid);
                        return;
                    }
                    break;
                case "pong":
                    lock (_gate)
                    {
                        // Pongs from a channel that is no longer current are ignored.
                        if (ch != _ui) return;
                        long now = _clock.ElapsedMilliseconds;
                        _lastPongMs = now;
                        _uiMinimized = (bool?)m["min"] ?? false;
                        var n = (int?)m["n"];
                        // Round-trip time is measured only for the latest ping; a late reply to an
                        // earlier number still refreshes liveness but is not timed. Example: ping
                        // sent at 40000 ms, pong at 42500 ms gives 2500 ms, which raises MaxPongMs
                        // and logs a warning because it exceeds 2000.
                        if (n == _pingN)
                        {
                            long rtt = now - _pingSentMs;
                            if (rtt > MaxPongMs) MaxPongMs = rtt;
                            if (rtt > SlowPongMs) Log.Warn($"Pencere {rtt} ms geç yanıt verdi");
                        }
                    }
                    return;
            }
            CommandReceived?.Invoke(m);
        }

        private void WatchLoop()
        {
            while (!_closing)
            {
                Thread.Sleep(PingEveryMs);
                LineChannel ch;
                int pid;
                bool minimized;
                lock (_gate)
                {
                    ch = _ui;
                    pid = _uiPid;
                    minimized = _uiMinimized;
                    if (ch == null) continue;
                    // Example: last pong at 10000 ms; at 25002 ms the gap of 15002 exceeds 15000,
                    // so the window is treated as hung instead of pinged again.
                    if (_clock.ElapsedMilliseconds - _lastPongMs <= HangAfterMs)
                    { _pingN++; _pingSentMs = _clock.ElapsedMilliseconds; ch.Send(new JObject { ["t"] = "ping", ["n"] = _pingN }); continue; }
                    _ui = null;  // kopmuş sayılır; süreç yeniden açılacak
                }
                Restarts++;
                Log.Warn($"Pencere {HangAfterMs / 1000} sn'dir yanıt vermiyor (pid {pid}); kapatılıp yeniden açılıyor");
                ch.Close();
                try { using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } }
                catch (Exception ex) { Log.Warn("Donan pencere kapatılamadı: " + ex.Message); }
                // The replacement keeps the minimized state last reported by the hung window.
                Launch(minimized);
            }
        }

        // Pencere göster isteği taze sürecin doğmasını bekletmemelidir.
        public void Show(bool minimized = false)
        {
            LineChannel ch; lock (_gate) ch = _ui;
            if (ch != null && ch.Send(new JObject { ["t"] = "show" })) return;
            // A launch within the last 10 seconds suppresses another, so repeated Show calls while
            // a window starts up do not spawn duplicates.
            lock (_gate) { if (_clock.ElapsedMilliseconds - _launchedAtMs < 10000) return; }
            Launch(minimized);
        }

        private void Launch(bool minimized)
        {
            lock (_gate) _launchedAtMs = _clock.ElapsedMilliseconds;
            try
            {
                var psi = new ProcessStartInfo(_exe, minimized ? "--ui --gizli" : "--ui") { UseShellExecute = false };
                // Only the process handle is released; the launched window keeps running.
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex) { Log.Error("Pencere açılamadı", ex); }
        }

        public void Send(JObject msg) => SendState(msg);

        public void SendState(JObject state)
        {
            LineChannel ui; lock (_gate) ui = _ui;
            // Without a connected window the message is dropped.
            ui?.Send(state);
        }

        public void CloseUi()
        {
            // The flag is only checked at the top of each loop iteration, so both threads stop
            // only when they next loop.
            _closing = true;
            LineChannel ch; lock (_gate) ch = _ui;
            if (ch == null) return;
            ch.Send(new JObject { ["t"] = "close" });
            // The pause gives the window time to read the close message before the channel is
            // shut.
            Thread.Sleep(300);
            ch.Close();
        }
    }
}
