using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calsalor.Core
{
    // =====================================================================
    // Tek satır-JSON kanalı: boru üzerinden satır satır JSON okur ve yazar.
    //
    // Yazma tek thread'den geliyor (bir BlockingCollection), o yüzden boru
    // akışının kendisi thread-güvenli olmak zorunda değil; ama olaylar okuma
    // thread'inden geldiği için call yapan (UI) thread burada hiçbir zaman
    // beklemiyor, sadece kuyruğa atıyor — karşı taraf takılırsa UI donmasın.
    // =====================================================================
    public sealed class LineChannel : IDisposable
    {
        /// <summary>
        /// Send refuses new lines once this many are waiting, so a reader that has stopped reading
        /// costs at most 256 queued messages.
        /// </summary>
        const int MaxQueue = 256; // doluysa FALSE döner — UI hiçbir zaman bloklanmaz

        public event Action<JObject> Received;
        public event Action Closed;

        readonly PipeStream _pipe;
        /// <summary>
        /// A single writer thread drains this queue, so the pipe stream only ever sees one writer
        /// at a time.
        /// </summary>
        readonly BlockingCollection<string> _outbox = new BlockingCollection<string>(new ConcurrentQueue<string>());
        /// <summary>
        /// No byte-order mark, so the first line on the pipe starts directly with JSON.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        int _closed;

        public LineChannel(PipeStream pipe) { _pipe = pipe; }

        public bool IsOpen { get { return _closed == 0; } }

        public void Start(string name)
        {
            new Thread(ReadLoop) { IsBackground = true, Name = name + " okuma" }.Start();
            new Thread(WriteLoop) { IsBackground = true, Name = name + " yazma" }.Start();
        }

        void ReadLoop()
        {
            try
            {
                // leaveOpen keeps the pipe alive when the reader is disposed; the pipe is disposed
                // only in Close.
                using (var reader = new StreamReader(_pipe, Utf8, false, 4096, leaveOpen: true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines are skipped, and a line that fails to parse is dropped
                        // without closing the channel.
                        if (line.Length == 0) continue;
                        JObject msg;
                        try { msg = JObject.Parse(line); }
                        catch (JsonException) { continue; }
                        // Received runs on the read thread, so a slow handler delays every later
                        // message.
                        if (Received != null) Received(msg);
                    }
                }
            }
            catch (IOException) { /* karşı taraf kapattı */ }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Log.Error("Boru okuma", e); }
            // Reaching end of stream or any error here closes the whole channel, which also stops
            // the write loop.
            Close();
        }

        void WriteLoop()
        {
            try
            {
                var writer = new StreamWriter(_pipe, Utf8, 4096, leaveOpen: true)
                { NewLine = "\n", AutoFlush = true };
                // This blocks until a line is queued, and ends once CompleteAdding has been called
                // and the queue is empty.
                foreach (string line in _outbox.GetConsumingEnumerable())
                    writer.WriteLine(line);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException) { }
            catch (Exception e) { Log.Error("Boru yazma", e); }
            Close();
        }

        // Sıra doluysa false: karşı taraf okumuyorsa yığılmaktansa düşmek daha iyi.
        public bool Send(JObject msg)
        {
            // Checking Count first is not atomic with Add, so the queue can briefly hold slightly
            // more than MaxQueue.
            if (_closed != 0 || _outbox.Count >= MaxQueue) return false;
            // Add throws InvalidOperationException if Close has already called CompleteAdding in
            // the meantime.
            try { _outbox.Add(msg.ToString(Formatting.None)); return true; }
            catch (InvalidOperationException) { return false; }
        }

        public void Close()
        {
            // Whichever loop or caller gets here first does the work; every later call returns at
            // once, so Closed fires only once.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { _outbox.CompleteAdding(); } catch { }
            // Disposing the pipe unblocks a ReadLine that is still waiting in the read loop.
            try { _pipe.Dispose(); } catch { }
            if (Closed != null) Closed();
        }

        public void Dispose() { Close(); }
    }
}
