using System.Diagnostics;
using System.IO.Compression;
using EzanVakti.Util;

namespace EzanVakti.Services;

/// <summary>
/// Güncellemeler: güncelleme akışını (config.json'daki adres) okur; daha yeni sürümün zip'li
/// .app'ini indirip değiştireceği paketin yanına hazırlar; uygulanınca yerine koyup yeniden başlatır.
/// Akış: {"version": "1.2.0", "url": "…/EzanVakti-1.2.0.zip"}.
/// </summary>
public sealed class UpdateService
{
    private static readonly Lazy<UpdateService> _instance = new(() => new UpdateService());
    public static UpdateService Instance => _instance.Value;

    public static Version Current => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Değiştirilecek .app (test için); boşsa programın çalıştığı paket.</summary>
    public static string? BundlePathOverride { get; set; }

    public bool IsBusy { get; private set; }
    public string? StagedVersion { get; private set; }
    public string? StagedApp { get; private set; }
    public string? LastError { get; private set; }

    private UpdateService() { }

    /// <summary>Daha yeni sürüm varsa hazırlar ve sürümünü döndürür; yoksa (ya da hata olursa) null.</summary>
    public async Task<string?> CheckAndStageAsync()
    {
        if (IsBusy) return null;
        IsBusy = true;
        LastError = null;
        string? unpack = null;
        try
        {
            var feed = Downloader.RequireUrl(ConfigService.Instance.Config.UpdateFeedUrl, "Güncelleme akışı");
            var root = await Downloader.GetJsonAsync(feed).ConfigureAwait(false);
            var text = root.GetProperty("version").GetString() ?? "";
            if (Full(Version.Parse(text)) <= Full(Current)) return null;

            // Staged beside the bundle, so the swap is a rename on one disk. Outside a bundle it is
            // staged in a temporary folder, and applying it is refused.
            var bundle = BundlePath();
            var dir = bundle != null ? Path.GetDirectoryName(bundle)! : Path.Combine(Path.GetTempPath(), "EzanVakti-update");
            Directory.CreateDirectory(dir);
            var zip = Path.Combine(dir, $".update-{text}.zip");
            await Downloader.DownloadAsync(new Uri(feed, root.GetProperty("url").GetString()), zip, _ => { }, CancellationToken.None).ConfigureAwait(false);

            unpack = Path.Combine(dir, $".update-{text}");
            if (Directory.Exists(unpack)) Directory.Delete(unpack, true);
            // Extraction keeps the entries' Unix permissions, so the program stays executable.
            ZipFile.ExtractToDirectory(zip, unpack);
            File.Delete(zip);
            var app = Directory.GetDirectories(unpack, "*.app").FirstOrDefault()
                      ?? throw new InvalidDataException("Güncelleme paketinde .app yok");
            var name = Path.GetFileNameWithoutExtension(bundle ?? app);
            var staged = Path.Combine(dir, $"{name}-{text}.app");
            if (Directory.Exists(staged)) Directory.Delete(staged, true);
            Directory.Move(app, staged);

            StagedApp = staged;
            StagedVersion = text;
            return text;
        }
        catch (Exception e)
        {
            LastError = e switch
            {
                HttpRequestException or TaskCanceledException => "Güncelleme sunucusuna ulaşılamadı",
                InvalidOperationException or InvalidDataException => e.Message,
                _ => "Güncelleme alınamadı: " + e.Message,
            };
            return null;
        }
        finally
        {
            if (unpack != null && Directory.Exists(unpack)) try { Directory.Delete(unpack, true); } catch { }
            IsBusy = false;
        }
    }

    /// <summary>
    /// Hazır sürümü paketin yerine koyar ve başlatır; olmazsa false ve LastError. Uygulanamayan
    /// sürüm bırakılır, böylece her tikte yeniden denenmez; bir sonraki denetim onu yeniden hazırlar.
    /// </summary>
    public bool ApplyAndRestart()
    {
        if (StagedApp == null || !Directory.Exists(StagedApp))
        {
            LastError = "Hazır güncelleme yok";
            return false;
        }
        var bundle = BundlePath();
        if (bundle == null)
        {
            LastError = "Program bir .app paketinden çalışmıyor; güncelleme uygulanamadı";
            Discard();
            return false;
        }
        var old = bundle + ".old";
        try
        {
            if (Directory.Exists(old)) Directory.Delete(old, true);
            if (Directory.Exists(bundle)) Directory.Move(bundle, old);
            try { Directory.Move(StagedApp, bundle); }
            catch
            {
                // The old version goes back in place.
                if (Directory.Exists(old)) Directory.Move(old, bundle);
                throw;
            }
            try { Directory.Delete(old, true); } catch { }

            var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            psi.ArgumentList.Add("-n");
            psi.ArgumentList.Add(bundle);
            Process.Start(psi)?.Dispose();
            StagedApp = null;
            StagedVersion = null;
            return true;
        }
        catch (Exception e)
        {
            LastError = "Güncelleme uygulanamadı: " + e.Message;
            Discard();
            return false;
        }
    }

    private void Discard()
    {
        try { if (StagedApp != null && Directory.Exists(StagedApp)) Directory.Delete(StagedApp, true); } catch { }
        StagedApp = null;
        StagedVersion = null;
    }

    private static string? BundlePath()
    {
        if (!string.IsNullOrEmpty(BundlePathOverride)) return BundlePathOverride;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return dir.FullName;
        return null;
    }

    // 1.2 and 1.2.0.0 are the same version.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
