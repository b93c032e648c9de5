namespace EzanVakti.Models;

/// <summary>Sıradaki vakit; PrayerTime seçili şehrin yerel saatidir.</summary>
public sealed class NextPrayerInfo
{
    public required PrayerType Prayer { get; init; }
    public string PrayerName => Prayer.GetDisplayName();
    public required DateTime PrayerTime { get; init; }
    /// <summary>Yatsıdan sonra: yarının İmsak'ı.</summary>
    public bool IsNextDay { get; init; }
    /// <summary>Her tikte yenilenir.</summary>
    public TimeSpan TimeRemaining { get; set; }

    /// <summary>Büyük geri sayımlar için, örn. "01:05:09".</summary>
    public string FormattedTimeRemaining
    {
        get
        {
            var r = TimeRemaining < TimeSpan.Zero ? TimeSpan.Zero : TimeRemaining;
            return $"{(int)r.TotalHours:D2}:{r.Minutes:D2}:{r.Seconds:D2}";
        }
    }
}
