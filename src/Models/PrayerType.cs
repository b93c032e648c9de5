namespace EzanVakti.Models;

/// <summary>Günün altı vakti, gün içindeki sırasıyla.</summary>
public enum PrayerType
{
    Fajr,
    Sunrise,
    Dhuhr,
    Asr,
    Maghrib,
    Isha,
}

public static class PrayerTypeExtensions
{
    public static string GetDisplayName(this PrayerType prayer) => prayer switch
    {
        PrayerType.Fajr => "İmsak",
        PrayerType.Sunrise => "Güneş",
        PrayerType.Dhuhr => "Öğle",
        PrayerType.Asr => "İkindi",
        PrayerType.Maghrib => "Akşam",
        PrayerType.Isha => "Yatsı",
        _ => prayer.ToString(),
    };
}
