namespace Calsalor.Core;

/// <summary>
/// Lisansın ne zaman yeniden doğrulanacağını hesaplar; sunucuya gitmez.
/// </summary>
public static class LicenseSchedule
{
    public static readonly TimeSpan PlayingEvery = TimeSpan.FromHours(24);
    public static readonly TimeSpan StoppedEvery = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan StoppedFor = TimeSpan.FromDays(7);

    /// <summary>
    /// One minute of slack lets a check that ticks slightly early still count as due.
    /// </summary>
    static readonly TimeSpan TickSlack = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Doğrulama zamanı geldiyse true. Hizmet sürerken günde bir, bittikten sonra yedi gün
    /// boyunca yarım saatte bir; sonra hiç.
    /// </summary>
    public static bool Due(long now, long? serviceEndsAt, long? lastOk, bool online)
    {
        // With no successful check yet, or while offline, a check is always due.
        if (lastOk == null || !online)
        {
            return true;
        }
        var since = TimeSpan.FromMilliseconds(now - lastOk.Value);
        if (serviceEndsAt is { } end && now >= end)
        {
            // After service ends, checks run every 30 minutes for 7 days and then stop entirely.
            return TimeSpan.FromMilliseconds(now - end) < StoppedFor
                ? since >= StoppedEvery - TickSlack
                : false;
        }
        return since >= PlayingEvery - TickSlack;
    }
}
