namespace EzanVakti.Services;

/// <summary>
/// Seçilen ülkenin/şehrin KENDİ yerel saati. Cihazın saat dilimi farklı olsa
/// bile (ör. Polonya'daki bir VPS'te iken) vakitler, durumlar, geri sayım ve
/// ezan tetikleyicisi seçilen yerin saatine göre hesaplanır. Bilinmeyen bir
/// zaman dilimi varsa cihazın kendi saatine düşülür (eski davranış).
/// </summary>
public static class AppTime
{
    private static string? _cachedId;
    private static TimeZoneInfo? _cachedZone;
    private static readonly object _lock = new();

    public static TimeZoneInfo Zone
    {
        get
        {
            var id = ConfigService.Instance.Config.TimeZoneId;
            // Without a chosen zone the device zone is used, and nothing is cached.
            if (string.IsNullOrWhiteSpace(id))
                return TimeZoneInfo.Local;

            lock (_lock)
            {
                // The cache is keyed by id, so a changed setting takes effect on the next read
                // even without Invalidate.
                if (_cachedZone != null && _cachedId == id)
                    return _cachedZone;
                try { _cachedZone = TimeZoneInfo.FindSystemTimeZoneById(id); }
                catch { _cachedZone = TimeZoneInfo.Local; }
                _cachedId = id;
                return _cachedZone;
            }
        }
    }

    /// <summary>Seçili şehrin şu anki yerel saati.</summary>
    public static DateTime Now =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.Now, Zone).DateTime;

    public static DateTime Today => Now.Date;

    /// <summary>
    /// Seçili saat diliminin UTC farkı, cihazınkinden farklı mı? (Farklıysa
    /// arayüzde uzak şehrin yerel saati gösterilir.)
    /// </summary>
    public static bool DiffersFromLocal =>
        Zone.Id != TimeZoneInfo.Local.Id &&
        Zone.GetUtcOffset(DateTimeOffset.Now) != TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);

    /// <summary>Örn. "+11" veya "−3:30" (farkı göstermek için).</summary>
    public static string OffsetText
    {
        get
        {
            var diff = Zone.GetUtcOffset(DateTimeOffset.Now) - TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);
            if (diff == TimeSpan.Zero) return "";
            var sign = diff < TimeSpan.Zero ? "−" : "+";
            var a = diff.Duration();
            // Example: a difference of 5:30 gives "+5:30", and −3 hours gives "−3 sa"; the sign is
            // the Unicode minus.
            return a.Minutes == 0 ? $"{sign}{a.Hours} sa" : $"{sign}{a.Hours}:{a.Minutes:D2}";
        }
    }

    public static void Invalidate()
    {
        lock (_lock)
        {
            _cachedId = null;
            _cachedZone = null;
        }
    }
}
