/*
 * Runs one mpv process with fixed audio-only options and exchanges JSON lines with it over a named
 * pipe through a LineChannel. Start launches the process and polls until the pipe connects. It
 * then routes every incoming line through OnMessage: property changes and other events are raised,
 * and replies are matched to waiting callbacks by request_id. Commands, requests, observations,
 * property sets and GetAsync all go through Send, which numbers each message and does nothing
 * until Start has set up the channel. Stop sets a flag first so the exit it causes is not reported
 * as a crash, then asks mpv to quit and kills it if needed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Calsalor.Core
{
    // =====================================================================
    // Bir mpv örneği ve IPC kanalı — hata durumları yalnızca olay olarak
    // yukarı gönderiliyor, yeniden başlatma çağıranın işi.
    // =====================================================================
    public sealed class MpvClient : IDisposable
    {
        public string Name { get; private set; }
        readonly string _exe;
        readonly string _pipeName;
        Process _proc;
        LineChannel _channel;
        int _requestId;
        volatile bool _stopping;

        readonly ConcurrentDictionary<int, Action<JToken>> _pending = new ConcurrentDictionary<int, Action<JToken>>();

        public event Action<string, JToken> PropertyChanged; // (name, value)
        public event Action<string, JObject> Event;          // (event name, tam mesaj)
        public event Action Crashed;                          // beklenmedik çıkış

        public MpvClient(string exe, string name)
        {
            _exe = exe;
            Name = name;
            // The name and this process's id are both part of the pipe name, so several players,
            // and several app instances, get distinct pipes.
            _pipeName = "calsalor-mpv-" + name + "-" + Process.GetCurrentProcess().Id;
        }

        public bool IsRunning
        {
            // Fields are copied into locals so a concurrent Stop nulling them cannot break the
            // checks halfway.
            get { Process p = _proc; LineChannel c = _channel; return p != null && !p.HasExited && c != null && c.IsOpen; }
        }

        // extraArgs: oynatma seçenekleri — sabit seçeneklerin ardına eklenir.
        public void Start(IEnumerable<string> extraArgs)
        {
            _stopping = false;
            var args = new List<string>
            {
                "--no-config", "--idle=yes", "--no-video", "--audio-display=no",
                "--no-terminal", "--force-window=no", "--cache=yes", "--cache-secs=60",
                "--demuxer-readahead-secs=60", "--msg-level=all=warn",
                "--input-ipc-server=\\\\.\\pipe\\" + _pipeName
            };
            // Caller options go after the fixed list above.
            args.AddRange(extraArgs);

            // Arguments are joined into one command line, and Quote wraps any that contain spaces
            // or quotes.
            var psi = new ProcessStartInfo(_exe, string.Join(" ", args.Select(a => Quote(a))))
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(_exe)
            };
            Process proc = Process.Start(psi) ?? throw new IOException("mpv başlatılamadı");
            ChildProcessJob.Add(proc);
            try { proc.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
            proc.EnableRaisingEvents = true;
            // This handler fires on every exit; _stopping separates a requested shutdown from a
            // crash.
            proc.Exited += (_, __) =>
            {
                if (_stopping) return;
                Log.Warn("mpv (" + Name + ") kapandı, çıkış kodu " + SafeExitCode(proc));
                if (Crashed != null) Crashed();
            };
            _proc = proc;

            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // mpv IPC sunucusunu başladıktan kısa süre sonra açıyor — süreç ölürse
            // ya da 10 sn içinde bağlanılamazsa vazgeçilir.
            var sw = Stopwatch.StartNew();
            bool connected = false;
            do
            {
                // A 500 ms connect timeout retries at once and an IOException waits 100 ms first;
                // the loop ends on success, when the process exits, or after about 10 seconds.
                try { pipe.Connect(500); connected = true; break; }
                catch (TimeoutException) { }
                catch (IOException) { Thread.Sleep(100); }
            } while (!proc.HasExited && sw.Elapsed <= TimeSpan.FromSeconds(10));
            if (!connected)
            {
                pipe.Dispose();
                throw new IOException("mpv (" + Name + ") bağlantısı kurulamadı");
            }
            // Received is subscribed before the channel starts reading, so no early message is
            // missed.
            var ch = new LineChannel(pipe);
            ch.Received += OnMessage;
            ch.Start("mpv-" + Name);
            _channel = ch;
            Log.Info("mpv (" + Name + ") başladı, pid " + proc.Id + ", " + sw.ElapsedMilliseconds + " ms");
        }

        void OnMessage(JObject msg)
        {
            // Messages with an event field are events, so only the ones without one are matched
            // against pending requests below.
            string ev = (string)msg["event"];
            if (ev == "property-change")
            {
                if (PropertyChanged != null) PropertyChanged((string)msg["name"] ?? "", msg["data"]);
                return;
            }
            if (ev != null)
            {
                if (Event != null) Event(ev, msg);
                return;
            }
            int? rid = (int?)msg["request_id"];
            if (rid != null)
            {
                Action<JToken> cb;
                // The callback gets data only when error is success, otherwise null; removing it
                // first means each callback runs at most once.
                if (_pending.TryRemove(rid.Value, out cb)) cb((string)msg["error"] == "success" ? msg["data"] : null);
            }
        }

        // ---- komutlar --------------------------------------------------
        public void Command(params object[] args) { Send(args, null); }

        public void Request(Action<JToken> callback, params object[] args) { Send(args, callback); }

        public void Observe(int id, string property) { Command("observe_property", id, property); }

        public void Set(string property, object value) { Command("set_property", property, value); }

        // Asılı kalma ihtimaline karşı sınırlı — UI thread'i burada asla bekletme.
        public Task<JToken> GetAsync(string property, int timeoutMs = 3000)
        {
            var tcs = new TaskCompletionSource<JToken>();
            // Whichever comes first wins: the reply or the timeout, which completes the task with
            // null; the later TrySetResult is ignored.
            Request(v => tcs.TrySetResult(v), "get_property", property);
            Task.Delay(timeoutMs).ContinueWith(_ => tcs.TrySetResult(null));
            return tcs.Task;
        }

        void Send(object[] args, Action<JToken> callback)
        {
            LineChannel ch = _channel;
            if (ch == null) return;
            // Every message gets an id, even plain commands; their replies find no pending entry
            // and are dropped in OnMessage.
            int id = Interlocked.Increment(ref _requestId);
            if (callback != null)
            {
                _pending[id] = callback;
                // Clearing drops the waiting callbacks, which then never run; GetAsync callers
                // still get null through their timeout.
                if (_pending.Count > 200) _pending.Clear(); // yanıtsız istekler sınırsız birikmesin
            }
            // The wire form is {"command":[...],"request_id":n}; the channel's bool result is not
            // checked, so a message it refuses leaves its callback pending.
            ch.Send(new JObject { ["command"] = JArray.FromObject(args), ["request_id"] = id });
        }

        public void Stop()
        {
            _stopping = true;
            Process p = _proc;
            // mpv gets the quit command and two seconds to exit before it is killed; errors in
            // either step are ignored.
            try { Command("quit"); } catch { }
            try { if (p != null && !p.WaitForExit(2000)) p.Kill(); } catch { }
            if (_channel != null) _channel.Close();
            _channel = null;
            _proc = null;
        }

        public void Dispose() { Stop(); }

        static string Quote(string a)
        {
            // An argument such as a b becomes "a b", and inner double quotes are escaped with a
            // backslash.
            return a.IndexOfAny(new[] { ' ', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\"";
        }

        static string SafeExitCode(Process p) { try { return p.ExitCode.ToString(); } catch { return "?"; } }

        // Önceki oturumdan kalan, aynı exe'den çalışan mpv süreçlerini kapatır.
        public static void KillOrphans(string exe)
        {
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                try
                {
                    // Only processes whose main module path equals exe, ignoring case, are killed;
                    // processes that cannot be inspected throw, are skipped, and every Process
                    // object is disposed.
                    if (string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Warn("Sahipsiz mpv kapatılıyor, pid " + p.Id);
                        p.Kill();
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
    }
}
