/*
 * Keeps the UI connected to the engine over a named pipe, from a background thread that reconnects
 * until Close is called. After a failed connect, if over 10 s have passed since the last
 * connection (or loop start) and over 30 s since the last launch attempt, it starts the current
 * executable with --ui-acik. Each connection sends a hello first, then publishes the channel for
 * Send, and blocks until the channel closes.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using Calsalor.Core;
using Newtonsoft.Json.Linq;

namespace KurumsalMuzikPlayer.Ui
{
    // Motor'a bağlanır; düşerse sessizce yeniden bağlanır ve motoru yeniden başlatır.
    sealed class EngineLink
    {
        const int StartEngineAfterMs = 10000;
        const int EngineStartCooldownMs = 30000;

        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts one cooldown in the past so the first launch is not held back by the cooldown.
        /// </summary>
        long _lastEngineStartMs = -EngineStartCooldownMs;

        LineChannel _channel;
        volatile bool _closing;
        readonly object _gate = new object();

        public event Action<JObject> MessageReceived;
        public event Action<bool> ConnectionChanged;

        public void Start()
        {
            new Thread(Loop) { IsBackground = true, Name = "motor-baglanti" }.Start();
        }

        void Loop()
        {
            // Counting from loop start means the engine is launched only after 10 s of failed
            // connects.
            long lastConnect = _clock.ElapsedMilliseconds;

            while (!_closing)
            {
                var pipe = new NamedPipeClientStream(".", Ipc.EnginePipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                LineChannel channel;
                ManualResetEventSlim gone;

                try
                {
                    // Waits up to 2 s; a timeout or error goes to the catch.
                    pipe.Connect(2000);
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    long now = _clock.ElapsedMilliseconds;
                    // With lastConnect 0 and now 12000, 12000 > 10000 passes; the next launch then
                    // needs now above 42000.
                    if (now - lastConnect > StartEngineAfterMs && now - _lastEngineStartMs > EngineStartCooldownMs && !_closing)
                    {
                        _lastEngineStartMs = now;
                        Log.Warn("Motor çalışmıyor; başlatılıyor");
                        try
                        {
                            var self = Process.GetCurrentProcess().MainModule.FileName;
                            var si = new ProcessStartInfo(self, "--ui-acik") { UseShellExecute = false };
                            Process.Start(si)?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Motor başlatılamadı", ex);
                        }
                    }
                    // Pauses so repeated failed connects do not spin.
                    Thread.Sleep(1000);
                    continue;
                }

                channel = new LineChannel(pipe);
                gone = new ManualResetEventSlim();
                channel.Received += m => MessageReceived?.Invoke(m);
                // Closing the channel sets gone, which releases the Wait below.
                channel.Closed += gone.Set;
                channel.Start("motor");

                channel.Send(new JObject { ["t"] = "hello", ["role"] = "ui", ["pid"] = Process.GetCurrentProcess().Id });
                // Published only after the hello is sent, so Send from other threads cannot go out
                // ahead of it. A Close that came before it found no channel, so it is closed here.
                lock (_gate)
                {
                    _channel = channel;
                    if (_closing) channel.Close();
                }
                Log.Info("Motora bağlandı");
                ConnectionChanged?.Invoke(true);

                gone.Wait();
                // Send sees null from here on and drops messages until the next connection.
                _channel = null;
                // Restarts the 10 s grace period so a dropped engine gets time to come back before
                // a launch.
                lastConnect = _clock.ElapsedMilliseconds;
                if (!_closing)
                {
                    Log.Warn("Motor bağlantısı koptu");
                    ConnectionChanged?.Invoke(false);
                }
            }
        }

        public void Send(JObject msg) => _channel?.Send(msg);

        public void Close()
        {
            // Setting the flag under the lock pairs with the publish block: either Loop sees
            // _closing and closes the new channel, or this line finds it in _channel.
            lock (_gate) _closing = true;
            _channel?.Close();
        }
    }
}
