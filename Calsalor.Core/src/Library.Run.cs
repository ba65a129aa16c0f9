/*
 * Runs the archive download loop until _stop is set. After loading local state, it refreshes the
 * manifest when due, cleans up once per manifest version, retries covers, and downloads the next
 * missing piece into its album container. Failures back off by doubling the delay from RetryMinMs
 * up to RetryMaxMs, and a successful piece resets the delay.
 */
using System;
using System.IO;

namespace Calsalor.Core;

/// <summary>
/// Arşiv çekirdeğinin iş döngüsü: paketi sorar, eski dosyaları temizler, kapakları ve eksik
/// parçaları sırayla indirir; hata olursa bekleyip yeniden dener.
/// </summary>
public sealed partial class Library
{
    void Run()
    {
        LoadLocal();
        RemoveOtherKeyFolders();
        var retryMs = RetryMinMs;
        long rateStartMs = _clock.ElapsedMilliseconds, rateBytes = 0;
        while (!_stop)
        {
            Manifest.Track? track = null;
            try
            {
                if (_clock.ElapsedMilliseconds - _lastManifestMs >= ManifestEveryMs || TokenExpiring())
                {
                    FetchManifest();
                }
                var m = _manifest;
                if (_stop)
                {
                    break;
                }
                if (m == null)
                {
                    // Paket hiç alınamadı: beklemeden sonra yeniden sorulur.
                    SetState("offline", "Paket bilgisi alınamadı; tekrar denenecek.");
                    Nap(retryMs);
                    retryMs = Math.Min(retryMs * 2, RetryMaxMs);
                    // Setting the last fetch time far in the past forces a fetch on the next pass.
                    _lastManifestMs = -(1L << 62);
                    continue;
                }
                if (_cleanedFor != m.Version)
                {
                    Cleanup(m);
                    _cleanedFor = m.Version;
                }
                // Covers are retried at most once every 600,000 ms (10 minutes) until SyncCovers
                // reports success.
                if (!_coversDone && _clock.ElapsedMilliseconds - _coversTriedMs >= 600_000)
                {
                    _coversTriedMs = _clock.ElapsedMilliseconds;
                    _coversDone = SyncCovers(m);
                }
                var next = Next(m);
                if (next == null)
                {
                    SetState("ready", null);
                    rateBytes = 0;
                    var untilManifest = ManifestEveryMs - (_clock.ElapsedMilliseconds - _lastManifestMs);
                    var untilToken = m.Media.ExpiresAt - 60_000 - NowMs();
                    // Sleeps until the next manifest is due or until 60 s before the media token
                    // expires, whichever comes sooner, but always for at least one second.
                    Nap((int)Math.Max(1000, Math.Min(untilManifest, untilToken)));
                    // Restarting the rate window after idling keeps idle time from counting as
                    // download credit.
                    rateStartMs = _clock.ElapsedMilliseconds;
                    continue;
                }
                var (t, i) = next.Value;
                track = t;
                SetState("downloading", null);
                var data = Download(m, t, i);
                Container(t.Album, true)!.Write(t.Id, i, data);
                lock (_gate)
                {
                    _done++;
                }
                retryMs = RetryMinMs;
                // Hız sınırı: kb/s = bit/ms; ortalama SpeedKbps altında kalsın.
                rateBytes += data.Length;
                // The target time is bits / SpeedKbps ms. For example, 500,000 bytes at 1000 kb/s
                // take 4,000 ms, so after 1,500 ms it naps for 2,500 ms.
                Nap((int)Math.Min(int.MaxValue, rateBytes * 8 / SpeedKbps - (_clock.ElapsedMilliseconds - rateStartMs)));
            }
            catch (MediaMissing)
            {
                Log.Warn("Parça sunucuda yok (404), şarkı bir sonraki pakete kadar atlanıyor: " + track?.Title);
                lock (_gate)
                {
                    // The key is recorded in _skipTracks, and the loop moves on without backing
                    // off.
                    _skipTracks.Add(track!.Key);
                }
            }
            catch (MediaDenied)
            {
                Log.Warn("Medya izni reddedildi; paket yeniden soruluyor");
                // Forces a manifest refetch on the next pass, without backing off.
                _lastManifestMs = -(1L << 62);
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) is 0x70 or 0x27)
            {
                // The low 16 bits of HResult hold the Win32 error code. These two codes are
                // handled as a full disk and retried with backoff.
                SetState("disk-full", "Diskte yer kalmadı; arşiv inemiyor. Yer açılınca kendiliğinden devam eder.");
                Nap(retryMs);
                retryMs = Math.Min(retryMs * 2, RetryMaxMs);
            }
            catch (Exception e)
            {
                // An error during shutdown ends the loop instead of being reported.
                if (_stop)
                {
                    break;
                }
                SetState("offline", Explain(e));
                Nap(retryMs);
                retryMs = Math.Min(retryMs * 2, RetryMaxMs);
            }
        }
    }
}
