using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EzanVakti.Util;

/// <summary>
/// Paket ve güncelleme servislerinin ortak indirme kodu. Yarım kalan dosya "&lt;hedef&gt;.part" olarak
/// durur; bir sonraki indirme Range isteğiyle kaldığı yerden sürer.
/// </summary>
public static class Downloader
{
    // The timeout covers a request up to its headers; file bodies are read as streams after that.
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Adresi boş bir ayar için açık bir hata verir.</summary>
    public static Uri RequireUrl(string? url, string what) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri
            : throw new InvalidOperationException($"{what} adresi ayarlı değil (config.json)");

    // The awaits here and in the services need no UI thread: ConfigureAwait(false) keeps file and
    // zip work off it.
    public static async Task<JsonElement> GetJsonAsync(Uri uri, CancellationToken token = default)
    {
        using var response = await Client.GetAsync(uri, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        return doc.RootElement.Clone();
    }

    /// <summary>Yarım bir indirmenin boyutu (yoksa 0).</summary>
    public static long PartialLength(string dest) =>
        File.Exists(dest + ".part") ? new FileInfo(dest + ".part").Length : 0;

    /// <summary>
    /// uri'yi dest'e indirir; progress(bu dosyada inen bayt) ile bildirir. İptalde .part saklanır.
    /// </summary>
    public static async Task DownloadAsync(Uri uri, string dest, Action<long> progress, CancellationToken token)
    {
        var part = dest + ".part";
        long have = PartialLength(dest);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The part is already the whole file, or longer than it: keep the one, restart the other.
            if (response.Content.Headers.ContentRange?.Length == have)
            {
                File.Move(part, dest, overwrite: true);
                progress(have);
                return;
            }
            File.Delete(part);
            await DownloadAsync(uri, dest, progress, token).ConfigureAwait(false);
            return;
        }
        // A server that ignores the Range header sends the whole file again.
        if (response.StatusCode == HttpStatusCode.OK) have = 0;
        response.EnsureSuccessStatusCode();

        await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        await using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
        {
            var buffer = new byte[81920];
            int n;
            progress(have);
            while ((n = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), token).ConfigureAwait(false);
                have += n;
                progress(have);
            }
        }
        File.Move(part, dest, overwrite: true);
    }
}
