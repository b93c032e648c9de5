using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using EzanVakti.Models;

namespace EzanVakti.Services;

/// <summary>Kullanıcı ayarları; AppPaths.Config'te JSON olarak saklanır.</summary>
public sealed class AppConfig
{
    // Seçili yer (şehir ya da çıplak koordinat)
    public string? CityName { get; set; }
    public string? CountryCode { get; set; }
    public string? CountryName { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>Şehrin saat dilimi; boşsa cihazınki (bkz. AppTime).</summary>
    public string? TimeZoneId { get; set; }

    public bool AdhanEnabled { get; set; } = true;
    public bool ReminderEnabled { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool DuaEnabled { get; set; } = true;
    public bool SabahDuasiEnabled { get; set; } = true;
    public bool AksamDuasiEnabled { get; set; } = true;
    public bool TesbihatEnabled { get; set; } = true;
    public int TesbihatDelayMinutes { get; set; } = 20;
    /// <summary>Vakit klasörü (örn. "1-Sabah") → seçilen dosyanın adı.</summary>
    public Dictionary<string, string> AdhanChoice { get; set; } = new();

    public bool ScreensaverEnabled { get; set; }
    public int ScreensaverIdleMinutes { get; set; } = 5;
    public int ScreensaverSlideSeconds { get; set; } = 8;
    public bool ScreensaverShuffle { get; set; }

    // Sunucu adresleri. Boş olanın işi açık bir hatayla durur.
    public string IpLocationUrl { get; set; } = "https://ipwho.is/";
    public string PackServerUrl { get; set; } = "";
    public string UpdateFeedUrl { get; set; } = "";
}

public sealed class ConfigService
{
    private static readonly Lazy<ConfigService> _instance = new(() => new ConfigService());
    public static ConfigService Instance => _instance.Value;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        // Turkish letters are written as they are, so the file stays readable.
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>
    /// İlk erişimde diskten okunur, böylece LoadAsync'ten önce çalışan kod da (ör. --update-test)
    /// kayıtlı ayarları görür.
    /// </summary>
    public AppConfig Config { get; private set; }

    private ConfigService() => Config = Read(File.Exists(AppPaths.Config) ? File.ReadAllText(AppPaths.Config) : null);

    public async Task LoadAsync()
    {
        var text = File.Exists(AppPaths.Config) ? await File.ReadAllTextAsync(AppPaths.Config).ConfigureAwait(false) : null;
        Config = Read(text);
    }

    private static AppConfig Read(string? text)
    {
        // A missing or unreadable file gives the defaults.
        if (string.IsNullOrWhiteSpace(text)) return new AppConfig();
        try { return JsonSerializer.Deserialize<AppConfig>(text, Json) ?? new AppConfig(); }
        catch (JsonException) { return new AppConfig(); }
    }

    public async Task SaveAsync()
    {
        // Nothing here needs the UI thread, so a save never waits for it.
        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Written beside and then moved over, so a crash mid-write leaves the old file whole.
            var tmp = AppPaths.Config + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(Config, Json)).ConfigureAwait(false);
            File.Move(tmp, AppPaths.Config, overwrite: true);
        }
        finally { _saveGate.Release(); }
    }

    public bool HasLocation => Config.Latitude is not null && Config.Longitude is not null;

    /// <summary>"İstanbul, Türkiye"; şehrin saati cihazınkinden farklıysa farkıyla.</summary>
    public string GetLocationDisplay()
    {
        if (!HasLocation) return "Şehir seçilmedi";
        var text = string.IsNullOrEmpty(Config.CountryName)
            ? Config.CityName ?? "Konum"
            : $"{Config.CityName}, {Config.CountryName}";
        return AppTime.DiffersFromLocal ? $"{text}  ({AppTime.OffsetText})" : text;
    }

    public void UpdateCity(CityInfo city)
    {
        Config.CityName = city.Name;
        Config.CountryCode = city.CountryCode;
        Config.CountryName = city.CountryName;
        Config.Latitude = city.Latitude;
        Config.Longitude = city.Longitude;
        Config.TimeZoneId = city.TimeZoneId;
    }

    /// <summary>Listede olmayan bir yer: cihazın saat dilimi ve varsayılan yöntem kullanılır.</summary>
    public void UpdateCoordinates(double latitude, double longitude, string name)
    {
        Config.CityName = name;
        Config.CountryCode = null;
        Config.CountryName = null;
        Config.Latitude = latitude;
        Config.Longitude = longitude;
        Config.TimeZoneId = null;
    }
}
