using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EzanVakti.Services;

/// <summary>Kitaplıktaki bir parça; Medya'nın bir alt klasörü bir albümdür.</summary>
public sealed record MediaTrack(string Album, string Title, string Path);

/// <summary>Çaların anlık durumu; süreler saniye.</summary>
public sealed record MediaState(string Path, string Title, string Album, int Index, int Count,
    double Position, double Duration, bool Playing);

/// <summary>
/// Küçük müzik çalar: Medya klasöründeki parçaları ezanla aynı macOS çaları (afplay) ile çalar.
/// Duraklatma çalar sürecini durdurur (SIGSTOP), devam ettirme sürdürür (SIGCONT).
/// </summary>
public sealed class MediaService
{
    private static readonly Lazy<MediaService> _instance = new(() => new MediaService());
    public static MediaService Instance => _instance.Value;

    private const string AfPlay = "/usr/bin/afplay";
    private static readonly int SigStop = OperatingSystem.IsMacOS() ? 17 : 19;
    private static readonly int SigCont = OperatingSystem.IsMacOS() ? 19 : 18;

    private readonly object _lock = new();
    private readonly Stopwatch _clock = new();
    private readonly Timer _ticker;
    private List<MediaTrack> _library = [];
    private int _index = -1;
    private Process? _player;
    private MediaTrack? _track;
    private double _duration;
    private bool _paused;
    private bool _pausedForAdhan;

    public event Action<MediaState>? StateChanged;

    private MediaService() => _ticker = new Timer(_ => { if (IsPlaying) Raise(); });

    public static void EnsureFolder() => _ = AppPaths.Media;

    private bool IsPlaying { get { lock (_lock) return _player != null && !_paused; } }

    /// <summary>Medya'daki parçalar: albüm, sonra başlık sırasıyla; kökteki dosyalar "Medya" albümünde.</summary>
    public List<MediaTrack> GetLibrary()
    {
        var root = AppPaths.Media;
        var tracks = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => AdhanService.SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(f =>
            {
                var dir = Path.GetRelativePath(root, Path.GetDirectoryName(f)!);
                return new MediaTrack(dir == "." ? "Medya" : dir, Path.GetFileNameWithoutExtension(f), f);
            })
            .OrderBy(t => t.Album, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        lock (_lock) _library = tracks;
        return tracks;
    }

    public void Play(string path)
    {
        lock (_lock)
        {
            StopPlayer();
            var library = GetLibrary();
            _index = library.FindIndex(t => t.Path == path);
            _track = _index >= 0 ? library[_index]
                : new MediaTrack("", Path.GetFileNameWithoutExtension(path), path);
            _duration = ReadDuration(path);
            _pausedForAdhan = false;
            try
            {
                var psi = new ProcessStartInfo(AfPlay) { UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add(path);
                var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // A track that ends by itself plays the next; one this service killed does not.
                proc.Exited += (_, _) => OnExited(proc);
                proc.Start();
                _player = proc;
                _clock.Restart();
                _ticker.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            catch { _player = null; }
        }
        Raise();
    }

    private void OnExited(Process proc)
    {
        int next;
        lock (_lock)
        {
            if (_player != proc) return;
            _player = null;
            _clock.Stop();
            next = _index + 1;
            if (next >= _library.Count) _ticker.Change(Timeout.Infinite, Timeout.Infinite);
        }
        if (next < _library.Count && next > 0) Play(_library[next].Path);
        else Raise();
    }

    /// <summary>Çal / duraklat; hiçbir şey çalmıyorsa kitaplığın ilk (ya da son seçili) parçası.</summary>
    public void Toggle()
    {
        string? start = null;
        lock (_lock)
        {
            _pausedForAdhan = false;
            if (_player == null)
            {
                var library = GetLibrary();
                if (library.Count == 0) return;
                start = library[Math.Clamp(_index, 0, library.Count - 1)].Path;
            }
            else if (_paused) Resume();
            else Pause();
        }
        if (start != null) Play(start);
        else Raise();
    }

    public void Next() => Step(+1);
    public void Prev() => Step(-1);

    private void Step(int delta)
    {
        string path;
        lock (_lock)
        {
            var library = GetLibrary();
            if (library.Count == 0) return;
            // Wraps at both ends.
            path = library[((_index + delta) % library.Count + library.Count) % library.Count].Path;
        }
        Play(path);
    }

    public void RequestState() => Raise();

    /// <summary>Ezan başlarken çalan müziği duraklatır.</summary>
    public void PauseForAdhan()
    {
        lock (_lock)
        {
            if (_player == null || _paused) return;
            Pause();
            _pausedForAdhan = true;
        }
        Raise();
    }

    /// <summary>Yalnızca ezanın duraklattığı müziği sürdürür.</summary>
    public void ResumeAfterAdhan()
    {
        lock (_lock)
        {
            if (!_pausedForAdhan) return;
            _pausedForAdhan = false;
            if (_player == null || !_paused) return;
            Resume();
        }
        Raise();
    }

    /// <summary>Çalan ya da duraklatılmış müziği bitirir; program kapanırken.</summary>
    public void Stop()
    {
        lock (_lock) StopPlayer();
    }

    private void Pause()
    {
        Signal(SigStop);
        _clock.Stop();
        _paused = true;
    }

    private void Resume()
    {
        Signal(SigCont);
        _clock.Start();
        _paused = false;
    }

    private void Signal(int signal)
    {
        try { if (_player is { HasExited: false } p) kill(p.Id, signal); } catch { }
    }

    private void StopPlayer()
    {
        var p = _player;
        _player = null;
        _paused = false;
        _clock.Reset();
        if (p == null) return;
        try
        {
            // A stopped process is continued first so that it can die.
            if (!p.HasExited) { kill(p.Id, SigCont); p.Kill(); }
        }
        catch { }
    }

    private void Raise()
    {
        MediaState state;
        lock (_lock)
        {
            var t = _track;
            // Before the first track the count is 0, which the home window shows as "Kitaplık için ☰".
            state = new MediaState(t?.Path ?? "", t?.Title ?? "", t?.Album ?? "", _index, t == null ? 0 : _library.Count,
                Math.Min(_clock.Elapsed.TotalSeconds, _duration > 0 ? _duration : double.MaxValue),
                _duration, _player != null && !_paused);
        }
        StateChanged?.Invoke(state);
    }

    private static double ReadDuration(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            return file.Properties.Duration.TotalSeconds;
        }
        catch { return 0; }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
