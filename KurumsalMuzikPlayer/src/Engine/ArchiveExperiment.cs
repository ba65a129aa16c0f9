using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Calsalor.Core;

namespace KurumsalMuzikPlayer.Engine
{
    // Arşiv deneyi: verilen hızda, verilen boyda veri yazar; arşivin inmesi motoru ve
    // çalmayı aksatıyor mu, mağazada görülsün diye. Blob: tek büyüyen dosya (albüm kabı
    // gibi), Files: parça boyunda çok dosya.
    internal sealed class ArchiveExperiment
    {
        public enum Pattern { Blob, Files }

        private const int ChunkBytes = 192 * 1024;   // bir HLS parçası kadar

        private readonly string _dir;
        private readonly long _targetBytes;
        private readonly Pattern _pattern;
        private readonly double _mbps;
        private Thread _thread;
        private volatile bool _stop, _finished;
        private long _written;

        public ArchiveExperiment(string dir, double gb, Pattern pattern, double mbps)
        {
            _dir = dir;
            _targetBytes = (long)(gb * 1024 * 1024 * 1024);
            _pattern = pattern;
            _mbps = mbps > 0 ? mbps : 6;
        }

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "deneme-arsiv", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            _thread?.Join(5000);
        }

        public string Summary()
        {
            return (_pattern == Pattern.Blob ? "tek dosya" : "çok dosya") + ", " +
                   (Interlocked.Read(ref _written) / 1073741824.0).ToString("0.00") + "/" +
                   (_targetBytes / 1073741824.0).ToString("0.00") + " GB, " + _mbps.ToString("0.#") + " Mbps, " +
                   (_finished ? "bitti" : "sürüyor");
        }

        private void Run()
        {
            try
            {
                Directory.CreateDirectory(_dir);
                Log.Info("Arşiv deneyi başladı: " + Summary() + " → " + _dir);
                var chunk = new byte[ChunkBytes];
                new Random().NextBytes(chunk);
                var sw = Stopwatch.StartNew();
                FileStream blob = _pattern == Pattern.Blob ? new FileStream(Path.Combine(_dir, "deneme.calsalor"), FileMode.Create, FileAccess.Write, FileShare.Read) : null;
                using (blob)
                {
                    for (int n = 0; !_stop && _written < _targetBytes; n++)
                    {
                        int size = (int)Math.Min(ChunkBytes, _targetBytes - _written);
                        if (blob != null) { blob.Write(chunk, 0, size); blob.Flush(true); }
                        else using (var f = File.Create(Path.Combine(_dir, n.ToString("000000") + ".ts"))) f.Write(chunk, 0, size);
                        Interlocked.Add(ref _written, size);
                        // Mbps: yazılan bit / hız = olması gereken süre (ms).
                        long dueMs = (long)(_written * 8 / (_mbps * 1000));
                        long wait = dueMs - sw.ElapsedMilliseconds;
                        if (wait > 0) Thread.Sleep((int)Math.Min(wait, int.MaxValue));
                    }
                }
                _finished = !_stop;
                Log.Info("Arşiv deneyi " + (_finished ? "bitti: " : "durdu: ") + Summary());
            }
            catch (Exception e)
            {
                Log.Error("Arşiv deneyi", e);
            }
        }
    }
}
