namespace EzanVakti.Services;

/// <summary>
/// Hazır ezan paketleri: her dosya kendi vakit klasörüne (örn. "1-Sabah/...") gider, ama yalnızca
/// henüz ses dosyası olmayan klasörlere; kullanıcının kendi ezanlarına dokunulmaz.
/// </summary>
public sealed class AdhanPackService
{
    private static readonly Lazy<AdhanPackService> _instance = new(() => new AdhanPackService());
    public static AdhanPackService Instance => _instance.Value;

    private AdhanPackService() { }

    public Task<List<DownloadPack>> GetPacksAsync() =>
        DownloadPack.LoadAsync(PackKind.Adhan, "ezan", (_, file) => Path.Combine(AppPaths.Adhans, file));

    /// <summary>Kurar; (kurulan vakit, zaten dolu olduğu için atlanan vakit) sayısını döndürür.</summary>
    public async Task<(int Placed, int Existing)> InstallAsync(DownloadPack pack, Action<string, double?> report, CancellationToken token)
    {
        // A folder is judged before anything is downloaded, so this pack's own first file does not
        // make its folder count as full.
        var empty = pack.Files.Where(f => AdhanService.Instance.FindExtraFile(Folder(f)) == null).ToList();
        await DownloadPack.InstallFilesAsync(empty, report, token).ConfigureAwait(false);
        return (empty.Count, pack.Count - empty.Count);
    }

    private static string Folder(PackFile f) => Path.GetFileName(Path.GetDirectoryName(f.Target)!);
}
