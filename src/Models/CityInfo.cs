using EzanVakti.Services;

namespace EzanVakti.Models;

/// <summary>Paketli listedeki bir şehir (bkz. Data/cities.json).</summary>
public sealed record CityInfo(
    string Name,
    double Latitude,
    double Longitude,
    string Province,
    string CountryCode,
    string CountryName,
    string? TimeZoneId)
{
    /// <summary>Bu ülkenin vakitlerinde kullanılan hesaplama yöntemi.</summary>
    public string Method => PrayerService.MethodFor(CountryCode).Name;
}
