using System.Diagnostics;
using EzanVakti.Models;

namespace EzanVakti.Services;

/// <summary>
/// macOS yerli ezan çalma (afplay). Uygulama içinde ses dosyaları her vakit
/// durumu için ayrı klasörde aranır: Application Support/EzanVakti/Adhans/&lt;vakit&gt;/.
/// Klasör boşsa o vakitte ezan oynamaz (kullanıcı isterse kendi dosyalarını
/// ekleyebilir). Ek olarak Dua/ klasöründeki dosya ezan bittikten hemen sonra,
/// Sabah-Duasi/ sabah ezanından sonra, Aksam-Duasi/ akşam ezanından sonra
/// çalınır.
/// </summary>
public sealed class AdhanService
{
    /// <summary>
    /// Lazy builds the single instance on first access, and that first access is thread-safe.
    /// </summary>
    private static readonly Lazy<AdhanService> _instance = new(() => new AdhanService());
    public static AdhanService Instance => _instance.Value;

    private const string AfPlay = "/usr/bin/afplay";
    internal static readonly string[] SupportedExtensions =
        [".mp3", ".wav", ".m4a", ".aac", ".aiff", ".aif", ".caf", ".mpeg", ".mpga", ".mp4"];

    private Process? _player;
    private string? _lastPlayedKey;
    private bool _duaPlaying;
    private readonly object _lock = new();

    private static readonly Dictionary<PrayerType, string> FolderNames = new()
    {
        { PrayerType.Fajr, "1-Sabah" },
        { PrayerType.Dhuhr, "2-Ogle" },
        { PrayerType.Asr, "3-Ikindi" },
        { PrayerType.Maghrib, "4-Aksam" },
        { PrayerType.Isha, "5-Yatsi" },
    };

    // Ezan dışındaki ek ses klasörleri.
    public const string DuaFolderName = "Dua";                   // ezan bittikten hemen sonra (her vakit)
    public const string SabahDuaFolderName = "Sabah-Duasi";      // sabah ezanından hemen sonra
    public const string AksamDuaFolderName = "Aksam-Duasi";      // akşam ezanından hemen sonra
    public const string TesbihatFolderName = "Tesbihat";         // vakitten x dk sonra (varsayılan 20)

    /// <summary>Şu an ezan okunuyor mu (ana müziği kısmak için).</summary>
    public bool IsPlaying
    {
        get { lock (_lock) { return _player is { HasExited: false }; } }
    }

    /// <summary>Çalan seri bittiğinde tetiklenir: true = dua şu an oynuyor (müzik
    /// kısılı tutulmalı), false = ezan+dua bitti (müzik geri açılır).</summary>
    public event Action<bool>? DuaStateChanged;

    /// <summary>
    /// AutoReset is false, so each scheduled tesbihat fires at most once; every prayer reschedules
    /// it.
    /// </summary>
    private readonly System.Timers.Timer _tesbihatTimer = new() { AutoReset = false };
    private PrayerType? _tesbihatPrayer;
    private List<string> _queue = [];
    private int _queueIndex = -1;
    private int _duaIndex = -1;
    // Bumped by each new queue, so a process it cut off cannot advance it from its exit callback.
    private int _queueGeneration;

    public string BaseFolder { get; private set; } = string.Empty;

    private AdhanService() { }

    /// <summary>
    /// Uygulamanın Application Support klasöründeki alt klasörleri ve
    /// açıklama dosyasını oluşturur.
    /// </summary>
    public void EnsureFolders()
    {
        try
        {
            var root = AppPaths.Adhans;
            foreach (var folder in FolderNames.Values)
                Directory.CreateDirectory(Path.Combine(root, folder));
            foreach (var folder in new[] {
                         DuaFolderName, SabahDuaFolderName, AksamDuaFolderName,
                         TesbihatFolderName })
                Directory.CreateDirectory(Path.Combine(root, folder));

            // The help file is written only when missing, so a copy the user has edited is kept.
            var readme = Path.Combine(root, "OKU-BENI.txt");
            if (!File.Exists(readme))
                File.WriteAllText(readme, ReadmeText);

            // BaseFolder is set only when every folder was created; until then lookups fall back
            // to AppPaths.Adhans.
            BaseFolder = root;
        }
        catch { }
    }

    /// <summary>Vakit geldiğinde çağrılır.</summary>
    public void OnPrayerTime(PrayerType prayer)
    {
        if (!ConfigService.Instance.Config.AdhanEnabled)
            return;
        // Only prayers with a folder entry are played; any other PrayerType is ignored.
        if (!FolderNames.ContainsKey(prayer))
            return; // sadece 5 vakit desteklenir

        // The key joins the selected city's date with the prayer, so repeated calls for the same
        // prayer on the same day play once. It is stored before the file lookup, so an empty
        // folder is not retried that day either.
        var key = $"{AppTime.Today:yyyy-MM-dd}_{prayer}";
        if (_lastPlayedKey == key) return;
        _lastPlayedKey = key;

        var file = FindAudioFile(prayer);
        // With no call-to-prayer file, the supplications and the tesbihat timer are skipped as
        // well.
        if (file == null) return;

        var cfg = ConfigService.Instance.Config;
        var files = new List<string> { file };
        int duaIndex = -1;

        // 1) Ezan bittikten hemen sonra: Dua
        if (cfg.DuaEnabled && FindExtraFile(DuaFolderName) is { } dua)
        {
            // Remember where the Dua sits in the queue so PlayNext can report it through
            // DuaStateChanged; -1 means the queue has none.
            duaIndex = files.Count;
            files.Add(dua);
        }
        // 2) Ezanın arkasından: sabah / akşam duası
        var sabahOrAksam = prayer switch
        {
            PrayerType.Fajr   => cfg.SabahDuasiEnabled ? FindExtraFile(SabahDuaFolderName) : null,
            PrayerType.Maghrib => cfg.AksamDuasiEnabled ? FindExtraFile(AksamDuaFolderName) : null,
            _ => null
        };
        if (sabahOrAksam != null) files.Add(sabahOrAksam);

        // List order is play order: the call, then the Dua, then the morning or evening
        // supplication.
        PlayQueue(files, duaIndex);

        // Tesbihat: vakitten X dakika sonra.
        ScheduleTesbihat(prayer);
    }

    private void ScheduleTesbihat(PrayerType prayer)
    {
        // Cancel any tesbihat still pending from an earlier prayer; the prayer is recorded even
        // when tesbihat is disabled.
        _tesbihatTimer.Stop();
        _tesbihatPrayer = prayer;
        var cfg = ConfigService.Instance.Config;
        if (!cfg.TesbihatEnabled) return;
        // Dosya yoksa zamanlamaya gerek yok.
        if (FindTesbihatFile(prayer) == null) return;

        // The delay is clamped to at least one minute, so zero or negative settings still wait.
        // Example: 20 minutes gives 1,200,000 ms.
        _tesbihatTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, cfg.TesbihatDelayMinutes))
                                          .TotalMilliseconds;
        // Detach before attaching so the handler stays registered once, even though this runs at
        // every prayer.
        _tesbihatTimer.Elapsed -= TesbihatElapsed;
        _tesbihatTimer.Elapsed += TesbihatElapsed;
        _tesbihatTimer.Start();
    }

    private void TesbihatElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Runs on a thread-pool thread. If audio is still playing, this tesbihat is dropped rather
        // than retried, since the timer does not repeat.
        if (IsPlaying) return; // ezan hâlâ sürüyorsa tesbihat atlanır
        var file = FindTesbihatFile(_tesbihatPrayer);
        if (file != null) PlayQueue([file], -1);
    }

    /// <summary>Vaktin kendi alt klasöründen, yoksa genel Tesbihat/ klasöründen ilk dosya.</summary>
    public string? FindTesbihatFile(PrayerType? prayer)
    {
        if (prayer is { } p && FolderNames.TryGetValue(p, out var folder))
        {
            // A per-prayer subfolder such as Tesbihat/1-Sabah takes precedence over files placed
            // directly in Tesbihat.
            var specific = FindExtraFile(Path.Combine(TesbihatFolderName, folder));
            if (specific != null) return specific;
        }
        return FindExtraFile(TesbihatFolderName);
    }

    /// <summary>Belirli alt klasördeki ilk dosya (alfabetik sıraya göre).</summary>
    public string? FindExtraFile(string folderName)
    {
        try
        {
            var baseRoot = string.IsNullOrEmpty(BaseFolder) ? AppPaths.Adhans : BaseFolder;
            var dir = Path.Combine(baseRoot, folderName);
            if (!Directory.Exists(dir)) return null;
            return ListFiles(dir).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Çalınacak dosya listesi: varsa ezan, sonra dua. Bu sırayla seri çalınır.</summary>
    private void PlayQueue(List<string> files, int duaIndex)
    {
        bool duaEnded;
        lock (_lock)
        {
            // Any running sound is cut and background music paused before the new queue replaces
            // the old one.
            StopInternal(); // mevcut (varsa) sesi durdur
            MediaService.Instance.PauseForAdhan();
            _queue = files;
            _duaIndex = duaIndex;
            // Starting at -1 lets PlayNext advance to index 0.
            _queueIndex = -1;
            _queueGeneration++;
            duaEnded = _duaPlaying;
            _duaPlaying = false;
        }
        // A Dua that was cut is reported here, since its exit callback no longer runs the queue.
        if (duaEnded) DuaStateChanged?.Invoke(false);
        PlayNext();
    }

    private void PlayNext()
    {
        string? next;
        bool isDua;
        int generation;
        lock (_lock)
        {
            generation = _queueGeneration;
            _queueIndex++;
            // Past the last file: clear the queue and let the music play again. Stop does the same.
            if (_queueIndex >= _queue.Count)
            {
                // Queue bitti: sırayı sıfırla, müzik tekrar açılsın
                _queue = [];
                _queueIndex = -1;
                MediaService.Instance.ResumeAfterAdhan();
                return;
            }
            next = _queue[_queueIndex];
            isDua = (_queueIndex == _duaIndex);
            if (isDua) _duaPlaying = true;
        }

        // DuaStateChanged is raised outside the lock, so handlers do not run while _lock is held.
        if (isDua) DuaStateChanged?.Invoke(true);

        // Files chain through the exit callback: each one starts only when the previous afplay
        // process ends.
        StartProcess(next, () =>
        {
            // Process biter bitmez sıradakini çal. A process cut off by a newer queue leaves it alone.
            bool duaEnded;
            lock (_lock)
            {
                if (generation != _queueGeneration) return;
                duaEnded = _duaPlaying;
                _duaPlaying = false;
            }
            if (duaEnded) DuaStateChanged?.Invoke(false);
            PlayNext();
        });
    }

    private void StartProcess(string file, Action onExit)
    {
        lock (_lock)
        {
            try
            {
                var psi = new ProcessStartInfo(AfPlay)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add(file);
                var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // Exited arrives on a thread-pool thread that holds the process's own lock, which
                // Dispose also takes; the next file is started from a task of its own, so a new
                // queue disposing this process under _lock does not wait on a callback waiting on it.
                proc.Exited += (_, _) => Task.Run(onExit);
                proc.Start();
                _player?.Dispose();
                _player = proc;
            }
            catch
            {
                _player = null;
                // A file that cannot be started is skipped and the queue moves on; this runs
                // inside the lock, which the same thread may re-enter.
                onExit(); // çalamadıysa bir sonraki denensin
            }
        }
    }

    /// <summary>Test butonları için: belirli klasörden ilk dosyayı çal.</summary>
    public void PlayNow(string folderName)
    {
        var file = folderName == TesbihatFolderName
            ? FindTesbihatFile(PrayerType.Fajr) // önce Tesbihat/1-Sabah, yoksa genel Tesbihat/
            : FindExtraFile(folderName);
        if (file != null) PlayQueue([file], -1);
    }

    public void PreviewFile(string file)
    {
        PlayQueue([file], -1);
    }

    /// <summary>Verilen dosyayı afplay ile arka planda oynatır.</summary>
    public void Play(string file)
    {
        // Unlike PlayQueue, this plays a single file without pausing background music or raising
        // anything when it ends.
        lock (_lock)
        {
            StopInternal();
            try
            {
                var psi = new ProcessStartInfo(AfPlay)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add(file);
                _player = Process.Start(psi);
            }
            catch
            {
                _player = null;
            }
        }
    }

    public string? FindAudioFile(PrayerType prayer)
    {
        try
        {
            if (!FolderNames.TryGetValue(prayer, out var folder)) return null;
            var baseRoot = string.IsNullOrEmpty(BaseFolder) ? AppPaths.Adhans : BaseFolder;
            var dir = Path.Combine(baseRoot, folder);
            if (!Directory.Exists(dir)) return null;

            var files = ListFiles(dir);
            if (files.Count == 0) return null;

            // Kullanıcı şu anahtar için belirli bir dosya seçtiyse onu çal;
            // (daha sonra dosya silinmişse/taşınmışsa) ilk dosyaya düş.
            var cfg = ConfigService.Instance.Config;
            // Choices are keyed by prayer folder name, for example "1-Sabah", and matched on file
            // name only, ignoring case.
            if (cfg.AdhanChoice.TryGetValue(folder, out var chosen))
            {
                var match = files.FirstOrDefault(f =>
                    string.Equals(Path.GetFileName(f), chosen, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            return files[0];
        }
        catch { return null; }
    }

    /// <summary>Belirli bir klasördeki desteklenen ses dosyalarını alfabetik sırayla listeler.</summary>
    private static List<string> ListFiles(string dir)
    {
        try
        {
            // Extensions are compared lower-cased, so "EZAN.MP3" is accepted; ordering ignores
            // case, so "b.mp3" comes before "C.mp3".
            return Directory.GetFiles(dir)
                .Where(f => SupportedExtensions.Contains(
                    Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>Bir vaktin klasöründe şu an mevcut seçenekler (dosya yollarıyla).</summary>
    public List<string> GetChoices(PrayerType prayer)
    {
        if (!FolderNames.TryGetValue(prayer, out var folder)) return [];
        return ListFiles(Path.Combine(
            string.IsNullOrEmpty(BaseFolder) ? AppPaths.Adhans : BaseFolder, folder));
    }

    /// <summary>
    /// Returns an empty string for any prayer outside the five.
    /// </summary>
    public static string FolderOf(PrayerType prayer) =>
        FolderNames.TryGetValue(prayer, out var f) ? f : "";

    /// <summary>Sesi olan (ezan okunan) vakitler.</summary>
    public static IEnumerable<PrayerType> PrayersWithAdhan => FolderNames.Keys;

    /// <summary>Şu an kaç vakitte en az bir ezan sesi var.</summary>
    public int InstalledCount() => FolderNames.Keys.Count(p => FindAudioFile(p) != null);

    public void Stop()
    {
        bool duaEnded;
        lock (_lock)
        {
            // The queue is cleared first so nothing further is queued after the current sound is
            // killed.
            _queue = [];
            _queueIndex = -1;
            _tesbihatTimer.Stop();
            StopInternal();
            // A killed and disposed process raises no Exited, so the music is resumed here.
            MediaService.Instance.ResumeAfterAdhan();
            duaEnded = _duaPlaying;
            _duaPlaying = false;
        }
        // The Dua flag is cleared inside the lock and reported outside it, so listeners learn the
        // supplication ended early.
        if (duaEnded) DuaStateChanged?.Invoke(false);
    }

    private void StopInternal()
    {
        try
        {
            // Kills afplay and any child processes; errors from an exited or disposed process are
            // ignored, and _player always ends up null.
            if (_player is { HasExited: false }) _player.Kill(entireProcessTree: true);
            _player?.Dispose();
        }
        catch { }
        _player = null;
    }

    private const string ReadmeText = """
EZAN SES DOSYALARI / ARQUIVOS DE AUDIO DO ADHAN
================================================

Her vaktin klasorune istediginiz ezan ses dosyasini atin.
Desteklenen formatlar: mp3, m4a, aac, wav, aiff

Vakit girdiginde o klasordeki ilk ses dosyasi (alfabetik siraya gore)
otomatik olarak calinir. Klasor bos ise o vakit icin ses calinmaz.

  1-Sabah   -> Sabah ezani (Imsak / Fajr)
  2-Ogle    -> Ogle ezani (Dhuhr)
  3-Ikindi  -> Ikindi ezani (Asr)
  4-Aksam   -> Aksam ezani (Maghrib)
  5-Yatsi   -> Yatsi ezani (Isha)
  Dua       -> EZAN DUASI: ezan bittikten hemen sonra calinir.
  Sabah-Duasi -> SABAH DUASI: sabah ezaninin ardindan.
  Aksam-Duasi -> AKSAM DUASI: aksam ezaninin ardindan.
  Tesbihat  -> TESBIHAT: vakitten sonra (varsayilan 20 dk). Vakte ozel
               kayit icin Tesbihat/1-Sabah gibi alt klasor kullanilir.

Sesi tamamen kapatmak icin: menu cubugundaki simgeye tiklayin
ve 'Ezan Sesi' isaretini kaldirin.

Calan ezani durdurmak icin: menu -> 'Ezani Durdur'.

""";
}
