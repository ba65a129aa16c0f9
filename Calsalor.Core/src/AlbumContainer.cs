/*
 * Keeps an album's encrypted pieces as records appended to one file, with an in-memory index of
 * where each piece's bytes lie. Open rebuilds the index by scanning from offset zero and cuts the
 * file at the first torn record. Write appends a record, forces it to disk and only then indexes
 * it, and TryRead seeks straight to the indexed bytes. Every call shares one stream position, so
 * each one goes through the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Calsalor.Core
{
    // =====================================================================
    // Albüm kabı — bir albümün şifreli parçaları tek dosyada, art arda
    // kayıtlar halinde: [şarkı kimliği][parça no][uzunluk][veri][bitiş işareti].
    // Açılışta dosya taranır; çökme yüzünden yarım kalan kayıt kesilip atılır.
    // =====================================================================
    public sealed class AlbumContainer : IDisposable
    {
        /// <summary>
        /// The header holds three 4-byte fields in machine byte order: the track id at 0, the piece
        /// number at 4 and the data length at 8. The data follows, and the 4-byte end mark comes
        /// after the data.
        /// </summary>
        const int HeadSize = 12;
        const uint EndMark = 0xCA15A10Fu;

        readonly FileStream _file;
        /// <summary>
        /// Each value points just past the header, and when a key repeats, the later record is the
        /// one kept.
        /// </summary>
        readonly Dictionary<(uint, int), (long offset, int length)> _index = new Dictionary<(uint, int), (long, int)>();
        readonly object _gate = new object();

        AlbumContainer(FileStream file) { _file = file; }

        public static AlbumContainer Open(string path)
        {
            var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete);
            var c = new AlbumContainer(file);
            c.Scan();
            return c;
        }

        /// <summary>Şarkı anahtarından kalıcı 32 bit kimlik (FNV-1a).</summary>
        public static uint TrackId(string key)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(key))
                h = (h ^ b) * 16777619;
            return h;
        }

        public long Length { get { lock (_gate) return _file.Length; } }

        public bool Contains(uint id, int i) { lock (_gate) return _index.ContainsKey((id, i)); }

        public byte[] TryRead(uint id, int i)
        {
            lock (_gate)
            {
                if (!_index.TryGetValue((id, i), out var at)) return null;
                var buf = new byte[at.length];
                _file.Position = at.offset;
                // Loops because Read may return fewer bytes than asked, and a short file yields
                // null rather than a partly filled piece.
                int read = 0, n;
                while (read < buf.Length && (n = _file.Read(buf, read, buf.Length - read)) > 0) read += n;
                return read == buf.Length ? buf : null;
            }
        }

        /// <summary>Parçayı dosyanın sonuna ekler; yazılamazsa dosya eski boyuna döner ve hata fırlatılır.</summary>
        public void Write(uint id, int i, byte[] data)
        {
            lock (_gate)
            {
                // Example: 100 data bytes make a 116-byte record at the old end of the file,
                // indexed at start + 12.
                long start = _file.Length;
                var record = new byte[HeadSize + data.Length + 4];
                BitConverter.GetBytes(id).CopyTo(record, 0);
                BitConverter.GetBytes(i).CopyTo(record, 4);
                BitConverter.GetBytes(data.Length).CopyTo(record, 8);
                data.CopyTo(record, HeadSize);
                BitConverter.GetBytes(EndMark).CopyTo(record, HeadSize + data.Length);
                try
                {
                    _file.Position = start;
                    _file.Write(record, 0, record.Length);
                    _file.Flush(true);
                }
                catch
                {
                    // Cutting back to start keeps the next record and the next Scan on a clean
                    // boundary, and the index is left untouched.
                    try { _file.SetLength(start); } catch { }
                    throw;
                }
                _index[(id, i)] = (start + HeadSize, data.Length);
            }
        }

        void Scan()
        {
            var head = new byte[HeadSize];
            var mark = new byte[4];
            long pos = 0, size = _file.Length;
            _file.Position = 0;
            while (pos + HeadSize + 4 <= size)
            {
                _file.Position = pos;
                if (_file.Read(head, 0, HeadSize) != HeadSize) break;
                int length = BitConverter.ToInt32(head, 8);
                // With a size of 1000, a record at 900 claiming 200 bytes would need 1116, so the
                // scan stops here and the 100-byte tail is truncated below.
                if (length < 0 || pos + HeadSize + length + 4 > size) break;
                _file.Position = pos + HeadSize + length;
                // Nothing after the first bad record is indexed, even if later bytes look valid.
                if (_file.Read(mark, 0, 4) != 4 || BitConverter.ToUInt32(mark, 0) != EndMark) break;
                _index[(BitConverter.ToUInt32(head, 0), BitConverter.ToInt32(head, 4))] = (pos + HeadSize, length);
                pos += HeadSize + length + 4;
            }
            // Yarım kalan kuyruk atılır; sonraki kayıt temiz bir yerden başlar.
            if (pos < size)
            {
                Log.Warn("Arşiv dosyasında yarım kayıt atıldı: " + Path.GetFileName(_file.Name) + " (" + (size - pos) + " bayt)");
                _file.SetLength(pos);
            }
        }

        public void Dispose()
        {
            lock (_gate) _file.Dispose();
        }
    }
}
