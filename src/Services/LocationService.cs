/*
 * Fetches the device's approximate latitude, longitude and city from the IP location service named
 * in the config, or null when none can be had. The single GetByIpAsync reads the service address
 * from ConfigService on each call, fetches the JSON through Downloader and keeps only numeric
 * coordinates.
 */
using System.Text.Json;
using EzanVakti.Util;

namespace EzanVakti.Services;

/// <summary>IP ile bulunan konum; şehir adı gelmeyebilir.</summary>
public sealed record IpLocation(double Latitude, double Longitude, string? City);

/// <summary>Cihazın yaklaşık konumu, bir IP konum servisinden (adresi config.json'da).</summary>
public sealed class LocationService
{
    private static readonly Lazy<LocationService> _instance = new(() => new LocationService());
    public static LocationService Instance => _instance.Value;

    private LocationService() { }

    /// <summary>
    /// Servisin cevabı: {"success": true, "latitude": …, "longitude": …, "city": …}. Servis
    /// ulaşılamazsa ya da koordinat vermezse null.
    /// </summary>
    public async Task<IpLocation?> GetByIpAsync()
    {
        try
        {
            var url = Downloader.RequireUrl(ConfigService.Instance.Config.IpLocationUrl, "Konum servisi");
            var root = await Downloader.GetJsonAsync(url).ConfigureAwait(false);
            // Only an explicit false "success" counts as a refusal; a reply with no "success"
            // field goes on to the coordinate checks.
            if (root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False) return null;
            if (!root.TryGetProperty("latitude", out var lat) || lat.ValueKind != JsonValueKind.Number ||
                !root.TryGetProperty("longitude", out var lon) || lon.ValueKind != JsonValueKind.Number)
                return null;
            // A city that is missing, not a string, empty or whitespace gives null, so City is
            // either a name or null.
            var city = root.TryGetProperty("city", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            return new IpLocation(lat.GetDouble(), lon.GetDouble(), string.IsNullOrWhiteSpace(city) ? null : city);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Only these exception kinds become null; any other exception reaches the caller.
            return null;
        }
    }
}
