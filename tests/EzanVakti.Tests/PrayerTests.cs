/*
 * Checks the prayer-time calculation and the next-prayer lookup against published tables and fixed
 * rules. `PrayerService.Calculate` is called directly with a date, coordinates, a time zone and a
 * country code, and the country code picks the method. The `NextAfter` tests go through the shared
 * singletons instead: `Next` resets the config, then sets a city, then asks. `Near` allows two
 * minutes of rounding on every time compared.
 */
using EzanVakti.Models;
using EzanVakti.Services;
using Xunit;

namespace EzanVakti.Tests;

public class PrayerTests
{
    private static readonly TimeZoneInfo Istanbul = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");

    /// <summary>
    /// `TimeOnly` subtraction counts forward around the clock, so minutes is in [0, 1440); taking
    /// the smaller of it and 1440 minus it gives the distance either way. Expected 23:59 and actual
    /// 00:01 is 2 minutes, not 1438.
    /// </summary>
    private static void Near(string expected, TimeOnly actual)
    {
        var minutes = (actual - TimeOnly.Parse(expected)).TotalMinutes;
        Assert.True(Math.Min(minutes, 1440 - minutes) <= 2, $"{actual:HH:mm} is not {expected}");
    }

    [Fact]
    public void IstanbulAgreesWithDiyanetsTimetable()
    {
        // Diyanet's published times for Istanbul on 19 February 2026.
        var t = PrayerService.Calculate(new DateOnly(2026, 2, 19), 41.0082, 28.9784, Istanbul, "TR");
        string[] published = ["06:22", "07:47", "13:23", "16:20", "18:49", "20:09"];
        // Pairs each calculated time with the published one in order, İmsak first and Yatsı last.
        Assert.All(t.GetAllPrayers().Zip(published), p => Near(p.Second, p.First.Value));
    }

    [Fact]
    public void SunriseAndSunsetFollowTheZoneAndTheAlmanac()
    {
        // Almanac for London on 21 June 2026: sunrise 04:43, sunset 21:21 (BST).
        var london = TimeZoneInfo.FindSystemTimeZoneById("Europe/London");
        var t = PrayerService.Calculate(new DateOnly(2026, 6, 21), 51.5074, -0.1278, london, "GB");
        Near("04:43", t.Sunrise);
        Near("21:21", t.Maghrib);
        // The same place in UTC is an hour earlier.
        var utc = PrayerService.Calculate(new DateOnly(2026, 6, 21), 51.5074, -0.1278, TimeZoneInfo.Utc, "GB");
        // In June London keeps UTC+1, so the same instant reads one hour later on the local clock.
        Assert.Equal(TimeSpan.FromHours(1), t.Dhuhr - utc.Dhuhr);
    }

    [Fact]
    public void TheMethodFollowsTheCountry()
    {
        Assert.Equal("Diyanet", CityService.Instance.GetByName("Ankara")!.Method);
        Assert.Equal(PrayerService.Default.Name, CityService.Instance.GetByName("Berlin")!.Method);
        var mecca = CityService.Instance.GetByName("Mekke")!;
        var t = PrayerService.Calculate(new DateOnly(2026, 2, 19), mecca.Latitude, mecca.Longitude, Istanbul, mecca.CountryCode);
        // Mecca's country code selects a method whose Yatsı is a fixed 90 minutes after Akşam.
        Assert.Equal(TimeSpan.FromMinutes(90), t.Isha - t.Maghrib);
        // Diyanet's times carry its own minutes: its Öğle is 5 minutes after the default method's.
        var tr = PrayerService.Calculate(new DateOnly(2026, 2, 19), 41.01, 28.98, Istanbul, "TR");
        // A null country code falls back to the default method.
        var other = PrayerService.Calculate(new DateOnly(2026, 2, 19), 41.01, 28.98, Istanbul, null);
        Assert.Equal(TimeSpan.FromMinutes(5), tr.Dhuhr - other.Dhuhr);
    }

    private static NextPrayerInfo Next(string city, DateTime now)
    {
        // Reset comes first because it overwrites every config property, the city included, and
        // clears cached times.
        TestEnv.Reset();
        ConfigService.Instance.UpdateCity(CityService.Instance.GetByName(city)!);
        return PrayerService.Instance.NextAfter(now)!;
    }

    [Theory]
    [InlineData("İstanbul", 2026, 12, 14)]
    [InlineData("Tromsø", 2026, 6, 21)]
    [InlineData("Tromsø", 2026, 12, 21)]
    [InlineData("Kiritimati", 2026, 3, 1)]
    public void EveryDayHasSixTimesInOrder(string city, int y, int m, int d)
    {
        var next = Next(city, new DateTime(y, m, d));
        // Twelve steps are two full cycles of six prayers, so the wrap past midnight is crossed at
        // least once.
        for (int i = 0; i < 12; i++)
        {
            var after = PrayerService.Instance.NextAfter(next.PrayerTime)!;
            // The modulo wraps the last prayer back to the first, so each step must advance
            // exactly one prayer.
            Assert.Equal(((int)next.Prayer + 1) % 6, (int)after.Prayer);
            Assert.True(after.PrayerTime > next.PrayerTime);
            next = after;
        }
    }

    [Fact]
    public void AfterYatsiComesTomorrowsImsak()
    {
        var now = new DateTime(2026, 2, 19, 23, 0, 0);
        var next = Next("İstanbul", now);
        Assert.Equal((PrayerType.Fajr, true, new DateTime(2026, 2, 20)), (next.Prayer, next.IsNextDay, next.PrayerTime.Date));
        Near("06:22", TimeOnly.FromDateTime(next.PrayerTime));
        Assert.Equal(next.PrayerTime - now, next.TimeRemaining);
        // From 23:00 to about 06:22 is 7 h 22 min, so the countdown reads 07:2x:00.
        Assert.Matches(@"^07:2\d:00$", next.FormattedTimeRemaining);
        // Far north in June Yatsı falls after midnight; it is still the next prayer then.
        var tromso = Next("Tromsø", new DateTime(2026, 6, 22, 0, 1, 0));
        Assert.Equal((PrayerType.Isha, false), (tromso.Prayer, tromso.IsNextDay));
    }

    [Fact]
    public async Task WithoutAPlaceThereAreNoTimes()
    {
        // Reset leaves no city, so both calls return null.
        TestEnv.Reset();
        Assert.Null(await PrayerService.Instance.GetTodayPrayerTimesAsync());
        Assert.Null(await PrayerService.Instance.GetNextPrayerAsync());
    }
}
