namespace EzanVakti.Models;

/// <summary>Bir günün altı vakti, seçili şehrin yerel saatiyle.</summary>
public sealed record PrayerTimes(
    DateOnly Date,
    TimeOnly Fajr,
    TimeOnly Sunrise,
    TimeOnly Dhuhr,
    TimeOnly Asr,
    TimeOnly Maghrib,
    TimeOnly Isha)
{
    /// <summary>Altı vakit, gün içindeki sırasıyla (İmsak → Yatsı).</summary>
    public IReadOnlyDictionary<PrayerType, TimeOnly> GetAllPrayers() => new Dictionary<PrayerType, TimeOnly>
    {
        [PrayerType.Fajr] = Fajr,
        [PrayerType.Sunrise] = Sunrise,
        [PrayerType.Dhuhr] = Dhuhr,
        [PrayerType.Asr] = Asr,
        [PrayerType.Maghrib] = Maghrib,
        [PrayerType.Isha] = Isha,
    };
}
