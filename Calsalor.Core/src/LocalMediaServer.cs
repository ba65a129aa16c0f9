/*
 * Serves the tracks of the library's current manifest to a player over plain HTTP on the loopback
 * interface. A URL from TrackUrl leads to an HLS playlist built from the track's segment
 * durations, and each playlist entry leads to a segment read through the library. Start binds the
 * listener and runs an accept thread, which hands each connection to a thread-pool worker. That
 * worker reads requests one after another on the same connection and answers each. Every path must
 * begin with a random per-instance secret, so a request that knows only the port gets 404.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using static Calsalor.Core.Manifest;

namespace Calsalor.Core
{
    // =====================================================================
    // Parçaları loopback üzerinden MPV'ye veren yerel HLS sunucusu
    // =====================================================================
    public sealed class LocalMediaServer : IDisposable
    {
        readonly Library _library;
        readonly TcpListener _listener;
        readonly string _secret; // Aynı makinedeki başka süreçler bu oynatma listesini okuyamaz
        volatile bool _stop;

        public LocalMediaServer(Library library)
        {
            _library = library;
            // Sixteen random bytes become 32 lowercase hex characters once the dashes BitConverter
            // inserts are removed; this string must be the first path segment of every request.
            var bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            _secret = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            _listener = new TcpListener(IPAddress.Loopback, 0); // rastgele boş port
        }

        /// <summary>
        /// The listener asks for port 0, so the system picks the real port when it starts; read
        /// this after Start, as TrackUrl and the startup log line do.
        /// </summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "yerel-medya" }.Start();
            Log.Info("Yerel medya adresi hazır (127.0.0.1:" + Port + ")");
        }

        // Parça oynatıcıya BU adresle verilir — port her açılışta değişir,
        // depoda olmayan bir parçaya gelen istek 404 ile yanıtlanır.
        public string TrackUrl(Manifest.Track t)
        {
            // The id is written as eight lowercase hex digits (255 becomes 000000ff), the form
            // Handle parses back with NumberStyles.HexNumber.
            return "http://127.0.0.1:" + Port + "/" + _secret + "/" + t.Id.ToString("x8", CultureInfo.InvariantCulture) + "/liste.m3u8";
        }

        void AcceptLoop()
        {
            while (!_stop)
            {
                TcpClient client;
                // Dispose stops the listener, so a blocked accept throws; with _stop set the loop
                // ends, otherwise the error is ignored and accepting resumes.
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { if (_stop) break; continue; }
                // Each connection runs on a pool thread, so a slow client never holds up new
                // accepts.
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        // Tek bağlantı üzerinden art arda birden çok istek gelebilir — bu yüzden
        // keep-alive: bağlantı her yanıttan sonra kapatılmıyor.
        void Serve(TcpClient client)
        {
            using (client)
            try
            {
                // A keep-alive connection that stays idle past the read timeout makes ReadHeader
                // throw an IOException, which ends Serve quietly and disposes the client.
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 30000;
                NetworkStream stream = client.GetStream();
                while (!_stop)
                {
                    string request = ReadHeader(stream);
                    if (request == null) return; // bağlantı kapandı
                    string[] parts = request.Split(' ');
                    // Only GET and HEAD are answered; anything else, or a request line without a
                    // path, gets 405 and the connection is closed.
                    if (parts.Length < 2 || (parts[0] != "GET" && parts[0] != "HEAD"))
                    {
                        Respond(stream, 405, "text/plain", null, false); return;
                    }
                    var (status, type, body) = Handle(parts[1]);
                    // HEAD gets the same headers, including the body's Content-Length, but no
                    // body.
                    Respond(stream, status, type, body, parts[0] == "HEAD");
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Log.Warn("Yerel medya: " + e.Message); }
        }

        (int status, string type, byte[] body) Handle(string path)
        {
            // /<secret>/<tid hex>/ (liste.m3u8 | NNNN.ts)
            string[] segs = path.Split('?')[0].Trim('/').Split('/');
            // A path such as /<secret>/000000ff/0003.ts?x=1 loses its query and outer slashes and
            // splits into exactly three parts; any other count or a wrong secret gives 404.
            if (segs.Length != 3 || segs[0] != _secret)
                return (404, "text/plain", null);
            uint id;
            if (!uint.TryParse(segs[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id))
                return (404, "text/plain", null);
            // Only tracks of the library's current manifest are found; with no manifest loaded, or
            // an id not in it, the answer is 404.
            Track t = _library.Current == null ? null
                : _library.Current.Tracks.FirstOrDefault(x => x.Id == id);
            if (t == null) return (404, "text/plain", null);

            if (segs[2] == "liste.m3u8")
                return (200, "application/vnd.apple.mpegurl", Encoding.UTF8.GetBytes(Playlist(t)));

            int segIndex;
            // A segment name must be exactly four digits plus .ts: 0003.ts gives index 3 and is
            // served only when the track lists at least four segment durations.
            if (segs[2].Length == 7 && segs[2].EndsWith(".ts") &&
                int.TryParse(segs[2].Substring(0, 4), out segIndex) && segIndex < t.Segments.Count)
            {
                // A null result from the library becomes 404 rather than an empty 200.
                byte[] content = _library.ReadSegment(t, segIndex);
                return content == null ? (404, "text/plain", null) : (200, "video/mp2t", content);
            }
            return (404, "text/plain", null);
        }

        // VOD oynatma listesi: her dilim için bir EXTINF satırı.
        static string Playlist(Track t)
        {
            var sb = new StringBuilder();
            sb.Append("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-PLAYLIST-TYPE:VOD\n#EXT-X-MEDIA-SEQUENCE:0\n");
            // The target duration is the longest segment rounded up (6.0 and 6.4 give 7); a track
            // with no segments gets 10.
            sb.Append("#EXT-X-TARGETDURATION:" + Math.Ceiling(t.Segments.DefaultIfEmpty(10).Max()).ToString(CultureInfo.InvariantCulture) + "\n");
            // Each entry has a duration with three decimals and a NNNN.ts name, the exact form
            // Handle accepts back.
            for (int i = 0; i < t.Segments.Count; i++)
                sb.Append("#EXTINF:").Append(t.Segments[i].ToString("0.000", CultureInfo.InvariantCulture))
                  .Append(",\n").Append(string.Format("{0:0000}.ts", i)).Append('\n');
            sb.Append("#EXT-X-ENDLIST\n");
            return sb.ToString();
        }

        static string ReadHeader(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            // Reading one byte at a time stops exactly at the blank line, so no bytes of the next
            // keep-alive request are consumed.
            while ((b = s.ReadByte()) >= 0)
            {
                // Headers longer than 8192 characters give null, which Serve treats as a closed
                // connection.
                if (sb.Length >= 8192) return null;
                sb.Append((char)b);
                int n = sb.Length;
                if (n >= 4 && sb[n - 4] == '\r' && sb[n - 3] == '\n' && sb[n - 2] == '\r' && sb[n - 1] == '\n')
                {
                    string header = sb.ToString();
                    int end = header.IndexOf("\r\n", StringComparison.Ordinal);
                    // Only the request line is returned; a header block whose first line is empty
                    // gives null.
                    return end <= 0 ? null : header.Substring(0, end);
                }
            }
            return null;
        }

        static void Respond(Stream s, int status, string type, byte[] body, bool headOnly)
        {
            // These are the three statuses this server produces.
            string reason = status == 200 ? "OK" : (status == 404 ? "Not Found" : "Method Not Allowed");
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                "Content-Type: " + type + "\r\n" +
                "Content-Length: " + (body == null ? 0 : body.Length) + "\r\n" +
                "Cache-Control: no-store\r\nConnection: keep-alive\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            s.Write(headBytes, 0, headBytes.Length);
            if (body != null && !headOnly) s.Write(body, 0, body.Length);
            s.Flush();
        }

        public void Dispose()
        {
            // The flag is set before the listener stops, so the exception thrown in AcceptLoop
            // ends the loop instead of being retried.
            _stop = true;
            try { _listener.Stop(); } catch { }
        }
    }
}
