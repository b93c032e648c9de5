using System.Diagnostics;
using EzanVakti.Models;

namespace EzanVakti.Services;

/// <summary>
/// Vakit çıkış uyarısı: o anki vaktin süresi bitmeden sabit bir süre önce, vakit başına günde bir
/// kez macOS bildirimi.
/// </summary>
public sealed class ReminderService
{
    private static readonly Lazy<ReminderService> _instance = new(() => new ReminderService());
    public static ReminderService Instance => _instance.Value;

    public static readonly TimeSpan Lead = TimeSpan.FromMinutes(15);

    private string? _lastKey;

    private ReminderService() { }

    /// <summary>Her tikte sıradaki vakit ve ona kalan süreyle çağrılır.</summary>
    public void OnTick(PrayerType next, TimeSpan remaining)
    {
        if (!ConfigService.Instance.Config.ReminderEnabled) return;
        if (remaining <= TimeSpan.Zero || remaining > Lead) return;
        // The next prayer's coming ends the one before it; Öğle ends no prayer's time.
        var ending = next switch
        {
            PrayerType.Sunrise => "Sabah",
            PrayerType.Asr => "Öğle",
            PrayerType.Maghrib => "İkindi",
            PrayerType.Isha => "Akşam",
            PrayerType.Fajr => "Yatsı",
            _ => null,
        };
        if (ending == null) return;
        var key = $"{AppTime.Today:yyyy-MM-dd}_{next}";
        if (_lastKey == key) return;
        _lastKey = key;
        Notify("Vakit çıkıyor", $"{ending} namazının vakti {(int)Math.Ceiling(remaining.TotalMinutes)} dakika içinde çıkıyor.");
    }

    private static void Notify(string title, string text)
    {
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add($"display notification {Quote(text)} with title {Quote(title)}");
            Process.Start(psi)?.Dispose();
        }
        catch { }
    }
}
