namespace EzanVakti.Services;

/// <summary>Ekran koruyucu görsel paketleri: AppPaths.Slides'a kurulur.</summary>
public sealed class ImagePackService
{
    private static readonly Lazy<ImagePackService> _instance = new(() => new ImagePackService());
    public static ImagePackService Instance => _instance.Value;

    private ImagePackService() { }

    // Prefixed with the pack's name, so two packs' "1.jpg" do not meet.
    public Task<List<DownloadPack>> GetPacksAsync() =>
        DownloadPack.LoadAsync(PackKind.Image, "görsel", (pack, file) => Path.Combine(AppPaths.Slides, $"{pack}-{file.Replace('/', '-')}"));

    /// <summary>Paketi kurar; yeni kurulan görsel sayısını döndürür.</summary>
    public async Task<int> InstallAsync(DownloadPack pack, Action<string, double?> report, CancellationToken token)
    {
        var missing = pack.Files.Where(f => !File.Exists(f.Target)).ToList();
        await DownloadPack.InstallFilesAsync(missing, report, token).ConfigureAwait(false);
        return missing.Count;
    }
}
