using EzanVakti.Models;

namespace EzanVakti.Services;

/// <summary>Bir hesaplama yöntemi: İmsak/Yatsı açıları (ya da Yatsı için akşamdan sonra sabit dakika)
/// ve vakitlere eklenen temkin dakikaları (İmsak, Güneş, Öğle, İkindi, Akşam, Yatsı sırasıyla).</summary>
public sealed record CalculationMethod(string Name, double FajrAngle, double IshaAngle, double IshaMinutes, int[] Adjust);

/// <summary>
/// Namaz vakitlerini seçili yerin koordinatı ve saat dilimiyle hesaplar: Güneş'in eğimi ve zaman
/// denklemi üzerinden standart astronomik yöntem.
/// </summary>
public sealed class PrayerService
{
    private static readonly Lazy<PrayerService> _instance = new(() => new PrayerService());
    public static PrayerService Instance => _instance.Value;

    private static readonly int[] NoAdjust = [0, 0, 0, 0, 0, 0];
    public static readonly CalculationMethod Default = new("Müslüman Dünya Birliği", 18, 17, 0, NoAdjust);

    // Ülke kodu → yöntem; listede olmayan ülkeler ve çıplak koordinatlar Default'u kullanır.
    private static readonly Dictionary<string, CalculationMethod> Methods = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TR"] = new("Diyanet", 18, 17, 0, [0, -7, 5, 4, 7, 0]),
        ["SA"] = new("Ümmü'l-Kurâ", 18.5, 0, 90, NoAdjust),
        ["US"] = new("ISNA", 15, 15, 0, NoAdjust),
        ["CA"] = new("ISNA", 15, 15, 0, NoAdjust),
        ["EG"] = new("Mısır", 19.5, 17.5, 0, NoAdjust),
        ["PK"] = new("Karaçi", 18, 18, 0, NoAdjust),
    };

    public static CalculationMethod MethodFor(string? countryCode) =>
        countryCode != null && Methods.TryGetValue(countryCode, out var m) ? m : Default;

    private readonly object _lock = new();
    private readonly Dictionary<string, DateTime[]> _cache = new();

    private PrayerService() { }

    public void ClearCache()
    {
        lock (_lock) _cache.Clear();
    }

    public Task<PrayerTimes?> GetTodayPrayerTimesAsync()
    {
        var day = Day(DateOnly.FromDateTime(AppTime.Today));
        return Task.FromResult(day == null ? null : ToPrayerTimes(DateOnly.FromDateTime(AppTime.Today), day));
    }

    public Task<NextPrayerInfo?> GetNextPrayerAsync() => Task.FromResult(NextAfter(AppTime.Now));

    /// <summary>now'dan sonraki ilk vakit (Güneş dahil); Yatsıdan sonra yarının İmsak'ı.</summary>
    public NextPrayerInfo? NextAfter(DateTime now)
    {
        var date = DateOnly.FromDateTime(now);
        if (Day(date) == null) return null;
        // Yesterday's Yatsı can fall after midnight far north, so it is looked at first.
        for (int offset = -1; offset <= 1; offset++)
        {
            var times = Day(date.AddDays(offset))!;
            for (int i = 0; i < times.Length; i++)
                if (times[i] > now)
                    return new NextPrayerInfo
                    {
                        Prayer = (PrayerType)i, PrayerTime = times[i], IsNextDay = offset > 0, TimeRemaining = times[i] - now,
                    };
        }
        return null;
    }

    /// <summary>Kayıtlı yerin o günkü altı vakti; yer seçilmemişse null. Tarih ve yer başına saklanır.</summary>
    private DateTime[]? Day(DateOnly date)
    {
        var cfg = ConfigService.Instance.Config;
        if (cfg.Latitude is not double lat || cfg.Longitude is not double lon) return null;
        var zone = AppTime.Zone;
        var key = $"{date:yyyy-MM-dd}|{lat}|{lon}|{zone.Id}|{cfg.CountryCode}";
        lock (_lock)
        {
            if (!_cache.TryGetValue(key, out var times))
                _cache[key] = times = Calculate(date, lat, lon, zone, MethodFor(cfg.CountryCode));
            return times;
        }
    }

    private static PrayerTimes ToPrayerTimes(DateOnly date, DateTime[] t) => new(date,
        TimeOnly.FromDateTime(t[0]), TimeOnly.FromDateTime(t[1]), TimeOnly.FromDateTime(t[2]),
        TimeOnly.FromDateTime(t[3]), TimeOnly.FromDateTime(t[4]), TimeOnly.FromDateTime(t[5]));

    public static PrayerTimes Calculate(DateOnly date, double lat, double lon, TimeZoneInfo zone, string? countryCode) =>
        ToPrayerTimes(date, Calculate(date, lat, lon, zone, MethodFor(countryCode)));

    /// <summary>
    /// The six times of a local date as local clock times, rounded to the minute and always in
    /// order. Hours are computed in the zone's offset at local noon.
    /// </summary>
    private static DateTime[] Calculate(DateOnly date, double lat, double lon, TimeZoneInfo zone, CalculationMethod m)
    {
        var noon = date.ToDateTime(new TimeOnly(12, 0));
        double offset = zone.GetUtcOffset(noon).TotalHours;
        // Julian day of the date at 0h UT, moved to the place's own midnight.
        double jd = noon.ToOADate() + 2415018.5 - 0.5 - lon / 360.0;

        double Noon(double t) => Fix24(12 - Sun(jd + t / 24).EqT);
        double HourAngle(double angle, double t, bool before, double latitude)
        {
            var (decl, _) = Sun(jd + t / 24);
            double cos = (-Sin(angle) - Sin(decl) * Sin(latitude)) / (Cos(decl) * Cos(latitude));
            double h = Math.Acos(cos) * 180 / Math.PI / 15;
            return Noon(t) + (before ? -h : h);
        }
        double AsrAngle(double t, double latitude)
        {
            var (decl, _) = Sun(jd + t / 24);
            // Altitude at which a shadow is its noon length plus the object's length.
            return -Math.Atan(1 / (1 + Math.Tan(Math.Abs(latitude - decl) * Math.PI / 180))) * 180 / Math.PI;
        }

        // Where the sun never reaches the horizon or the Asr altitude (far north or south), those
        // times are taken at 65°, the nearest latitude where it always does.
        double Time(Func<double, double> angleAt, double guess, bool before)
        {
            var v = HourAngle(angleAt(lat), guess, before, lat);
            var near = Math.Clamp(lat, -65, 65);
            return double.IsNaN(v) ? HourAngle(angleAt(near), guess, before, near) : v;
        }

        // First guesses, then two passes with the sun's position at each time.
        double[] t = [5, 6, 12, 13, 18, 18];
        double[] r = new double[6];
        for (int pass = 0; pass < 2; pass++)
        {
            r[0] = HourAngle(m.FajrAngle, t[0], true, lat);
            r[1] = Time(_ => 0.833, t[1], true);
            r[2] = Noon(t[2]);
            r[3] = Time(l => AsrAngle(t[3], l), t[3], false);
            r[4] = Time(_ => 0.833, t[4], false);
            r[5] = m.IshaMinutes > 0 ? r[4] + m.IshaMinutes / 60 : HourAngle(m.IshaAngle, t[5], false, lat);
            Array.Copy(r, t, 6);
        }

        // High latitudes (angle-based rule): İmsak and Yatsı lie no further from sunrise and sunset
        // than angle/60 of the night, which also covers nights where the angle is never reached.
        double night = 24 - (r[4] - r[1]);
        double fajrMax = m.FajrAngle / 60 * night;
        if (double.IsNaN(r[0]) || r[1] - r[0] > fajrMax) r[0] = r[1] - fajrMax;
        if (m.IshaMinutes <= 0)
        {
            double ishaMax = m.IshaAngle / 60 * night;
            if (double.IsNaN(r[5]) || r[5] - r[4] > ishaMax) r[5] = r[4] + ishaMax;
        }

        // Local clock hours: solar hours plus the zone offset less the longitude's own offset. Öğle
        // is kept on the date and the others move with it, so a Yatsı after midnight stays after
        // Akşam.
        double shift = offset - lon / 15;
        shift -= 24 * Math.Floor((r[2] + shift) / 24);
        var times = new DateTime[6];
        for (int i = 0; i < 6; i++)
            times[i] = date.ToDateTime(TimeOnly.MinValue).AddMinutes(Math.Round((r[i] + shift) * 60 + m.Adjust[i]));
        return times;
    }

    /// <summary>Sun's declination (degrees) and equation of time (hours) at a Julian date.</summary>
    private static (double Decl, double EqT) Sun(double jd)
    {
        double d = jd - 2451545.0;
        double g = Fix360(357.529 + 0.98560028 * d);
        double q = Fix360(280.459 + 0.98564736 * d);
        double l = Fix360(q + 1.915 * Sin(g) + 0.020 * Sin(2 * g));
        double e = 23.439 - 0.00000036 * d;
        double ra = Math.Atan2(Cos(e) * Sin(l), Cos(l)) * 180 / Math.PI / 15;
        double decl = Math.Asin(Sin(e) * Sin(l)) * 180 / Math.PI;
        return (decl, q / 15 - Fix24(ra));
    }

    private static double Sin(double deg) => Math.Sin(deg * Math.PI / 180);
    private static double Cos(double deg) => Math.Cos(deg * Math.PI / 180);
    private static double Fix360(double a) => a - 360 * Math.Floor(a / 360);
    private static double Fix24(double h) => h - 24 * Math.Floor(h / 24);
}
