/*
 * Checks city search ranking and accent folding, that every city's time zone id is known to the
 * system, the config's save and load round trip, the defaults when the file cannot be parsed, and
 * the location text with its offset from the device. The search tests read only the city list,
 * while the config tests call TestEnv.Reset first, because ConfigService and CityService are
 * shared singletons.
 */
using EzanVakti.Models;
using EzanVakti.Services;
using Xunit;

namespace EzanVakti.Tests;

public class CityAndConfigTests
{
    /// <summary>
    /// Names in the order Search ranks them.
    /// </summary>
    private static string[] Names(string query) => CityService.Instance.Search(query).Select(c => c.Name).ToArray();

    [Fact]
    public void SearchFoldsAccentsAndRanksWholeWordsFirst()
    {
        Assert.Equal("İstanbul", Names("istanbul")[0]);
        Assert.Equal("İstanbul", Names("İSTANBUL")[0]);
        Assert.Equal("São Paulo", Names("sao")[0]);
        // Case, dotted İ and marks such as ã, ö, Ł and ź all fold away, so a plain ASCII query
        // finds the city.
        Assert.Equal(["Malmö"], Names("malmo"));
        Assert.Equal(["Łódź"], Names("LODZ"));
        // "van" as a whole word, then as a prefix, then inside a name.
        var van = Names("van");
        Assert.Equal(["Van", "Vancouver"], van[..2]);
        Assert.Contains("Diyarbakır", Names("bakir"));
        // An empty query lists the first cities of the list.
        Assert.Equal(CityService.Instance.All.Take(60).Select(c => c.Name), Names(""));
        Assert.Empty(Names("xyzzy"));
    }

    [Fact]
    public void EveryCityHasAKnownTimeZone()
    {
        // FindSystemTimeZoneById throws TimeZoneNotFoundException for an unknown id, so the loop
        // fails on the first city whose zone the system lacks.
        Assert.True(CityService.Instance.All.Count >= 100);
        foreach (var c in CityService.Instance.All)
            Assert.NotNull(TimeZoneInfo.FindSystemTimeZoneById(c.TimeZoneId!));
    }

    [Fact]
    public async Task ConfigRoundTripsAndABrokenFileGivesDefaults()
    {
        TestEnv.Reset();
        var cfg = ConfigService.Instance.Config;
        ConfigService.Instance.UpdateCity(CityService.Instance.GetByName("Kigali")!);
        cfg.TesbihatDelayMinutes = 45;
        cfg.AdhanChoice["1-Sabah"] = "ş.mp3";
        await ConfigService.Instance.SaveAsync();
        // Changed after saving, so a 45 after loading can only have come from the file.
        cfg.TesbihatDelayMinutes = 5;

        await ConfigService.Instance.LoadAsync();
        var loaded = ConfigService.Instance.Config;
        Assert.Equal(("Kigali", "Africa/Kigali", 45, "ş.mp3"),
            (loaded.CityName, loaded.TimeZoneId, loaded.TesbihatDelayMinutes, loaded.AdhanChoice["1-Sabah"]));

        // Unparsable JSON must make LoadAsync fall back to defaults: no location, adhan on and a
        // 20-minute tesbihat delay.
        await File.WriteAllTextAsync(AppPaths.Config, "{ not json");
        await ConfigService.Instance.LoadAsync();
        Assert.False(ConfigService.Instance.HasLocation);
        Assert.True(ConfigService.Instance.Config.AdhanEnabled);
        Assert.Equal(20, ConfigService.Instance.Config.TesbihatDelayMinutes);
    }

    [Fact]
    public void LocationDisplayShowsThePlaceAndAnOffsetFromTheDevice()
    {
        TestEnv.Reset();
        Assert.Equal("Şehir seçilmedi", ConfigService.Instance.GetLocationDisplay());

        // A city in the device's own zone shows no offset suffix.
        var here = new CityInfo("Burada", 10, 10, "", "TR", "Türkiye", TimeZoneInfo.Local.Id);
        ConfigService.Instance.UpdateCity(here);
        Assert.Equal("Burada, Türkiye", ConfigService.Instance.GetLocationDisplay());

        // Kiritimati is UTC+14, an offset no device here has.
        ConfigService.Instance.UpdateCity(CityService.Instance.GetByName("Kiritimati")!);
        // The device's offset is taken now, as a whole number of hours; a device at UTC+3 gives
        // "(+11 sa)".
        var expected = $"{14 - TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours:0} sa";
        Assert.Equal($"Kiritimati, Kiribati  (+{expected})", ConfigService.Instance.GetLocationDisplay());

        // Coordinates with a label replace the city, and the label alone is shown.
        ConfigService.Instance.UpdateCoordinates(1.5, 2.5, "IP Konum");
        Assert.Equal("IP Konum", ConfigService.Instance.GetLocationDisplay());
    }
}
