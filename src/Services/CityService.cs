using System.Globalization;
using System.Text;
using System.Text.Json;
using EzanVakti.Models;

namespace EzanVakti.Services;

/// <summary>
/// Dünyanın tüm ülke/şehir verisi (GeoNames 15000+, paketle birlikte gelir).
/// İlk kullanımda yüklenir; dosya okunamazsa çökmeden boş liste kalır.
/// </summary>
public sealed class CityService
{
    private static readonly Lazy<CityService> _instance = new(() => new CityService());
    public static CityService Instance => _instance.Value;

    private readonly object _loadLock = new();
    private List<CityInfo>? _cities;
    private string[]? _searchKeys;           // normalize ad + il + ülke (arama için önceden hesaplanmıştır)

    private CityService() { }

    /// <summary>Şehir listesi yüklendi mi?</summary>
    public bool IsLoaded => _cities != null;

    /// <summary>Paketli listedeki tüm şehirler (ilk erişimde yüklenir).</summary>
    public IReadOnlyList<CityInfo> All
    {
        get { EnsureLoaded(); return _cities!; }
    }

    private void EnsureLoaded()
    {
        if (_cities != null) return;
        // Double-checked lock: the file is parsed only once even if several threads arrive
        // together.
        lock (_loadLock)
        {
            if (_cities != null) return;

            var list = new List<CityInfo>(35_000);
            try
            {
                // Layout: "tz" is an array of zone ids, "countries" maps a country code to its
                // name, and each row is [name, province, country code, latitude, longitude, zone
                // index].
                using var doc = JsonDocument.Parse(
                    File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "cities.json")));
                var root = doc.RootElement;
                var tz = root.GetProperty("tz").EnumerateArray()
                    .Select(z => z.GetString() ?? "").ToArray();
                var countries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in root.GetProperty("countries").EnumerateObject())
                    countries[c.Name] = c.Value.GetString() ?? c.Name;

                foreach (var r in root.GetProperty("rows").EnumerateArray())
                {
                    var name = r[0].GetString() ?? "";
                    // Rows with an empty name are skipped.
                    if (name.Length == 0) continue;
                    var cc = r[2].GetString() ?? "";
                    var tzi = r[5].GetInt32();
                    list.Add(new CityInfo(
                        name, r[3].GetDouble(), r[4].GetDouble(),
                        r[1].GetString() ?? "", cc,
                        countries.TryGetValue(cc, out var cn) ? cn : cc,
                        tzi >= 0 && tzi < tz.Length ? tz[tzi] : null));
                }
            }
            catch { }

            // Arama sırasında her tuşta ~35k normalizasyonu yapmayalım. The keys are set before the
            // list, so a thread that sees the list loaded without the lock finds them too.
            _searchKeys = list.Select(c => Normalize(c.Name + " " + c.Province + " " + c.CountryName)).ToArray();
            // If reading fails partway, the rows read so far are kept and the list still counts as
            // loaded.
            _cities = list;
        }
    }

    /// <summary>
    /// Şehir ara. Sıralama: önce arama anahtarı sorguyla başlayıp hemen ardından
    /// boşluk gelenler (tam kelime), sonra sorguyla başlayanlar, sonra sorguyu
    /// içerenler; her grupta liste sırası korunur. <paramref name="limit"/> sonuç sayısı.
    /// </summary>
    public List<CityInfo> Search(string query, int limit = 60)
    {
        EnsureLoaded();
        var cities = _cities!;
        var keys = _searchKeys!;

        if (string.IsNullOrWhiteSpace(query))
            return cities.Take(limit).ToList();

        var q = Normalize(query);
        // A query that normalizes to nothing returns the first entries in list order.
        if (q.Length == 0) return cities.Take(limit).ToList();

        var startsName = new List<CityInfo>();    // anahtar sorguyla başlıyor, ardından boşluk geliyor
        var startsKey  = new List<CityInfo>();    // anahtar sorguyla başlıyor (önek)
        var contained  = new List<CityInfo>();

        for (int i = 0; i < cities.Count; i++)
        {
            var key = keys[i];
            var idx = key.IndexOf(q, StringComparison.Ordinal);
            if (idx < 0) continue;
            var c = cities[i];
            // Example: the query "ankara" puts the key "ankara ankara turkiye" in the first group
            // and "ankaran ..." in the second.
            if (idx == 0 && key.Length > q.Length && key[q.Length] == ' ')
                startsName.Add(c);
            else if (idx == 0)
                startsKey.Add(c);
            else
                contained.Add(c);
            // Only a full first group stops the scan early, since the later groups would be cut
            // off by the final Take anyway.
            if (startsName.Count >= limit) break;
        }

        return startsName.Concat(startsKey).Concat(contained).Take(limit).ToList();
    }

    /// <summary>İsim birebir eşleşirse (büyük/küçük harf duyarsız) onu döndürür.</summary>
    public CityInfo? GetByName(string name)
    {
        EnsureLoaded();
        return _cities!.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Enlem/boylam verilen koordinata en yakın şehir. Önce enlemi ±2° içindeki
    /// şehirlere bakılır; bu bantta hiç şehir yoksa tüm liste taranır.
    /// </summary>
    public (CityInfo? City, double DistanceKm) Nearest(double lat, double lon)
    {
        EnsureLoaded();
        var cities = _cities!;
        // An empty list yields no city and double.MaxValue as the distance.
        if (cities.Count == 0) return (null, double.MaxValue);

        CityInfo best = cities[0];
        double bestKm = double.MaxValue;

        foreach (var c in cities)
        {
            // Two degrees of latitude is roughly 222 km; only cities within this band are compared
            // unless the band holds none.
            if (Math.Abs(c.Latitude - lat) > 2.0) continue;
            var d = HaversineKm(lat, lon, c.Latitude, c.Longitude);
            if (d < bestKm) { bestKm = d; best = c; }
        }

        if (bestKm == double.MaxValue)
        {
            foreach (var c in cities)
            {
                var d = HaversineKm(lat, lon, c.Latitude, c.Longitude);
                if (d < bestKm) { bestKm = d; best = c; }
            }
        }
        return (best, bestKm);
    }

    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        static double R(double d) => d * Math.PI / 180.0;
        var dLat = R(lat2 - lat1);
        var dLon = R(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(R(lat1)) * Math.Cos(R(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742 km is Earth's mean diameter (2 × 6371), so the result is a great-circle distance;
        // one degree of latitude comes out near 111.2 km.
        return 12742 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>
    /// Küçük harfe çevirip aksan işaretlerini kaldırarak aramayı
    /// aksanlı/aksansız yazılmış isimlerde de çalışır hale getirir
    /// (örn. "İstanbul" → "istanbul", "Malmö" → "malmo", "München" → "munchen").
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        // Önce FormD ile ayrışmayan ya da Türkçeye özgü harfleri (ı/İ, ş, ğ, ç,
        // ø, đ, ł, ß, æ, þ vb.) sade Latin karşılıklarına çevir.
        var pre = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // These letters are folded first because FormD does not split them into a base letter
            // and a mark; ASCII 'I' also becomes 'i' here.
            pre.Append(ch switch
            {
                'I' or 'İ' or 'ı' or 'i' => 'i',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Ç' or 'ç' => 'c',
                'Ö' or 'ö' => 'o',
                'Ü' or 'ü' => 'u',
                'Ø' or 'ø' => 'o',   // Norveç/Danimarka ø
                'Ð' or 'ð' or 'Đ' or 'đ' => 'd',   // İzlanda ð, Hırvat đ
                'Ł' or 'ł' => 'l',                 // Łódź (Polonya)
                'ß' => 's',                        // Almanca ß
                'Æ' or 'æ' => 'a',
                'Þ' or 'þ' => 't',
                _ => ch
            });
        }

        // FormD splits accented letters into a base letter plus a combining mark, and the marks
        // are dropped below. Example: "Łódź" becomes "lodz", "Straße" becomes "strase".
        var d = pre.ToString().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }
}
