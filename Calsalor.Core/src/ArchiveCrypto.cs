/*
 * Encrypts or decrypts archive data with AES in counter mode; because counter mode only XORs a
 * keystream, the same call does both. The keystream comes from ECB-encrypting successive counter
 * blocks that start from a value derived from the object key, so each object gets its own stream
 * under one key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Calsalor.Core
{
    /// <summary>Arşiv dosyalarını AES sayaç kipinde şifreler ve çözer; sayaç nesne anahtarından türetilir.</summary>
    public static class ArchiveCrypto
    {
        public static byte[] Crypt(byte[] key, string objectKey, byte[] data, int count = -1)
        {
            // count limits the work to a prefix of data, and a negative or oversized value means
            // the whole array.
            if (count < 0 || count > data.Length) count = data.Length;
            byte[] iv = Counter(objectKey);
            var output = new byte[count];

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                using (var ecb = aes.CreateEncryptor())
                {
                    // Anahtar akışı 4 KiB'lık parçalar halinde üretilir.
                    const int BLOK = 4096;
                    var feed = new byte[BLOK]; int done = 0;
                    var stream = new byte[BLOK];
                    while (done < count)
                    {
                        // Counter blocks are filled for whole 16-byte blocks: a count of 5000
                        // gives a 4096-byte chunk, then n = 904 padded to 912. Full chunks are
                        // multiples of 16, so the counter stays aligned across chunks.
                        int n = Math.Min(BLOK, count - done), padded = (n + 15) / 16 * 16;
                        for (int i = 0; i < padded; i += 16)
                        {
                            Buffer.BlockCopy(iv, 0, feed, i, 16);
                            Increment(iv);
                        }
                        ecb.TransformBlock(feed, 0, padded, stream, 0);
                        for (int i = 0; i < n; i++)
                            output[done + i] = (byte)(data[done + i] ^ stream[i]);
                        done += n;
                    }
                    return output;
                }
            }
        }

        /// <summary>Başlangıç sayacı: "calsalor-iv." + nesne anahtarının SHA-256'sının ilk on iki baytı,
        /// son dört bayt sıfırdan başlayan sayaç.</summary>
        private static byte[] Counter(string objectKey)
        {
            using (var sha = new SHA256Managed())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("calsalor-iv." + objectKey));
                var iv = new byte[16];
                Buffer.BlockCopy(h, 0, iv, 0, 12);
                return iv;
            }
        }

        private static void Increment(byte[] c)
        {
            // A big-endian increment of the last four bytes only, wrapping within them without
            // touching the hash bytes.
            for (int i = 15; i >= 12; i--)
                if (++c[i] != 0) break;
        }
    }
}
