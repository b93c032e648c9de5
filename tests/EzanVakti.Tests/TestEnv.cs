using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using EzanVakti.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(EzanVakti.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EzanVakti.Tests;

public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The whole run gets a HOME of its own (AppPaths reads it once) and a log folder for the
/// stand-ins it starts; both are set before any test touches the program.
/// </summary>
public static class TestEnv
{
    public static readonly string Root = Directory.CreateTempSubdirectory("ezan-tests-").FullName;
    public static readonly string Logs = Path.Combine(Root, "logs");
    public static readonly string Repo = FindRepo();

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a home folder that does not exist.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        Environment.SetEnvironmentVariable("EZAN_STUB_LOG", Logs);
    }

    private static string FindRepo()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "server.py"))) return d.FullName;
        throw new InvalidOperationException("stubs/ not found");
    }

    public static string[] Log(string name)
    {
        var path = Path.Combine(Logs, name);
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    /// <summary>Waits until the condition holds; awaiting lets the UI thread run its jobs and timers.</summary>
    public static async Task WaitFor(Func<bool> condition, double seconds = 10)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met");
            // Jobs posted at a low priority (window progress reports) run here as they would on an idle UI thread.
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>A mono WAV of the given length, which the afplay stand-in plays for that long.</summary>
    public static string Wav(string path, double seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        int frames = (int)(8000 * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1);
        w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2); w.Write(new byte[frames * 2]);
        return path;
    }

    /// <summary>Empties the given folders under Ezanlar.</summary>
    public static void ClearAdhans(params string[] folders)
    {
        foreach (var f in folders)
        {
            var dir = Path.Combine(AppPaths.Adhans, f);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
        }
    }

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    public static object? Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.Invoke(target, args);

    public static void Reset()
    {
        // Defaults, with no place and the servers pointed nowhere.
        var fresh = new AppConfig { IpLocationUrl = "", PackServerUrl = "", UpdateFeedUrl = "" };
        foreach (var p in typeof(AppConfig).GetProperties())
            p.SetValue(ConfigService.Instance.Config, p.GetValue(fresh));
        PrayerService.Instance.ClearCache();
    }
}

/// <summary>The stub server over a data folder made by stubs/make-data.py, on a free port.</summary>
public sealed class StubServer : IDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("ezan-data-").FullName;
    public readonly string Url;
    private readonly Process _process;

    /// <param name="rate">bytes a second for file bodies (0: no limit)</param>
    public StubServer(string version = "1.0.1", int rate = 0)
    {
        Run("python3", Path.Combine(TestEnv.Repo, "stubs", "make-data.py"), Data, "--version", version);
        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(TestEnv.Repo, "stubs", "server.py"), "--data", Data, "--port", "0", "--rate", rate.ToString() },
            RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        Url = _process.StandardOutput.ReadLine()!.Replace("listening on ", "");
        var cfg = ConfigService.Instance.Config;
        cfg.IpLocationUrl = Url + "/ip";
        cfg.PackServerUrl = Url + "/packs";
        cfg.UpdateFeedUrl = Url + "/update.json";
    }

    public static void Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
