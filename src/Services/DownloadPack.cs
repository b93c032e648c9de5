using EzanVakti.Util;

namespace EzanVakti.Services;

public enum PackKind
{
    Image,
    Adhan,
}

/// <summary>Paketteki bir dosya: indirme adresi, kurulacağı yer ve boyutu.</summary>
public sealed record PackFile(Uri Url, string Target, long Size);

/// <summary>Paket sunucusunun kataloğundaki bir paket.</summary>
public sealed class DownloadPack
{
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public required IReadOnlyList<PackFile> Files { get; init; }
    public int Count => Files.Count;
    public int InstalledCount => Files.Count(f => File.Exists(f.Target));
    public bool IsFullyInstalled => Count > 0 && InstalledCount == Count;

    /// <summary>
    /// The catalogue of one kind from the pack server: {"packs":[{"name", "files":[{"path", "url",
    /// "size"}]}]}, each path starting with its pack's folder. target maps a pack's name and a
    /// file's path inside the pack to where it is installed.
    /// </summary>
    internal static async Task<List<DownloadPack>> LoadAsync(PackKind kind, string unit, Func<string, string, string> target)
    {
        var server = Downloader.RequireUrl(ConfigService.Instance.Config.PackServerUrl, "Paket sunucusu");
        var catalogue = new Uri(server.AbsoluteUri.TrimEnd('/') + (kind == PackKind.Image ? "/image.json" : "/adhan.json"));
        var root = await Downloader.GetJsonAsync(catalogue).ConfigureAwait(false);
        var packs = new List<DownloadPack>();
        foreach (var p in root.GetProperty("packs").EnumerateArray())
        {
            var name = p.GetProperty("name").GetString() ?? "";
            var files = p.GetProperty("files").EnumerateArray().Select(f =>
            {
                var path = f.GetProperty("path").GetString() ?? "";
                var inPack = path.Contains('/') ? path[(path.IndexOf('/') + 1)..] : path;
                return new PackFile(new Uri(catalogue, f.GetProperty("url").GetString()), target(name, inPack), f.GetProperty("size").GetInt64());
            }).ToList();
            var mb = files.Sum(f => f.Size) / 1024.0 / 1024.0;
            packs.Add(new DownloadPack { Name = name, Files = files, Detail = $"{files.Count} {unit} · {mb:0.0} MB" });
        }
        return packs;
    }

    /// <summary>
    /// Downloads the files in order with progress over their total size; the callers pass only
    /// files not yet in place. Cancelling keeps the half-done file, which the next install resumes.
    /// Progress is reported at each file's start and then at most ten times a second.
    /// </summary>
    internal static async Task InstallFilesAsync(IReadOnlyList<PackFile> files, Action<string, double?> report, CancellationToken token)
    {
        long total = Math.Max(1, files.Sum(f => f.Size)), done = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(f.Target)!);
            var text = (Downloader.PartialLength(f.Target) > 0 ? "Kaldığı yerden sürüyor" : "İndiriliyor")
                       + $" {i + 1}/{files.Count}: {Path.GetFileName(f.Target)}";
            report(text, done / (double)total);
            clock.Restart();
            await Downloader.DownloadAsync(f.Url, f.Target, got =>
            {
                if (clock.ElapsedMilliseconds < 100) return;
                clock.Restart();
                report(text, (done + got) / (double)total);
            }, token).ConfigureAwait(false);
            done += f.Size;
        }
    }
}
