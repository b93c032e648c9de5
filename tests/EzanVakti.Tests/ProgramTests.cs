/*
 * Starts the built program as a separate process, the way a user would, each time with a fresh
 * HOME whose config.json holds the given settings. `Run` starts a command with that HOME and
 * returns its exit code together with everything it wrote. `RunAndQuitFromTray` wraps the program
 * in a private D-Bus session beside a tray host, quits it through the tray menu, and reports any
 * player process left behind. The other tests use the `--shot` and `--update-test` switches and
 * check the files those write.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace EzanVakti.Tests;

/// <summary>The program run as a process on the X display, as a user starts it.</summary>
public class ProgramTests
{
    /// <summary>
    /// The app's own assembly, which is started with `dotnet`.
    /// </summary>
    private static readonly string Dll = typeof(App).Assembly.Location;

    /// <summary>A HOME of its own with the given settings in config.json.</summary>
    private static string Home(object settings)
    {
        var home = Directory.CreateTempSubdirectory("ezan-home-").FullName;
        // The program looks for its config.json under this path below HOME.
        var dir = Path.Combine(home, "Library", "Application Support", "EzanVakti");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "config.json"), JsonSerializer.Serialize(settings));
        return home;
    }

    private static (int Code, string Output) Run(string home, string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        using var p = Process.Start(psi)!;
        // Standard error is drained asynchronously while standard output is read, so neither pipe
        // can fill up and stall the child.
        var stderr = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "timed out");
        // Standard error is appended after standard output, not interleaved with it.
        return (p.ExitCode, output + stderr.Result);
    }

    /// <summary>Starts the program beside a tray host, lets tray-quit.py click "Çıkış", then ends any music that outlived it and says so.</summary>
    private static string RunAndQuitFromTray(string home, string quitArgs = "")
    {
        var tray = Path.Combine(TestEnv.Repo, "..", "shared", "tray", "sniwatch.py");
        var quit = Path.Combine(AppContext.BaseDirectory, "tray-quit.py");
        // The script starts the tray host, gives it a second to appear, then starts the app. If
        // the quit script fails, the app is killed. `wait` yields the app's exit code, printed as
        // `exit=N`. `pkill -9` ends any `afplay` whose command line holds this HOME and prints
        // `music=left` only if one was found. The final `true` keeps the script's own exit code at
        // 0.
        var (code, output) = Run(home, "dbus-run-session", "--", "bash", "-c",
            $"/usr/bin/python3 '{tray}' >/dev/null & sleep 1; dotnet '{Dll}' & app=$!; " +
            $"/usr/bin/python3 '{quit}' {quitArgs} || kill $app; wait $app; echo exit=$?; sleep 1; " +
            "pkill -9 -f \"afplay $HOME/\" && echo music=left; true");
        Assert.Equal(0, code);
        return output;
    }

    [Fact]
    public void StartsInTheTrayAndQuitsFromIt()
    {
        var output = RunAndQuitFromTray(Home(new { }));
        // With empty settings no city is set, and the output shows the no-city text twice in a
        // row.
        Assert.Contains("Şehir seçilmedi\n📍 Şehir seçilmedi\n", output);
        Assert.Contains("Bugünün Vakitleri", output);
        Assert.Contains("exit=0\n", output);
    }

    [Fact]
    public void QuitEndsThePlayingMusic()
    {
        var home = Home(new { });
        // A 300-second track keeps playing well past the quit, unless quitting ends it.
        TestEnv.Wav(Path.Combine(home, "Library", "Application Support", "EzanVakti", "Medya", "Ilahiler", "Bir Ilahi.wav"), 300);
        var output = RunAndQuitFromTray(home, "--play");
        Assert.Contains("exit=0\n", output);
        Assert.DoesNotContain("music=left", output);
    }

    [Fact]
    public void ShotWritesEveryWindowToPng()
    {
        var shots = "/tmp/ezan-shots";
        // The folder is cleared first so images from an earlier run cannot satisfy the size
        // checks.
        if (Directory.Exists(shots)) Directory.Delete(shots, true);
        var home = Home(new { CityName = "İstanbul", CountryCode = "TR", Latitude = 41.01, Longitude = 28.98, TimeZoneId = "Europe/Istanbul" });
        var (code, output) = Run(home, "dotnet", Dll, "--shot");
        Assert.True(code == 0, output);
        foreach (var png in new[] { "menubar.png", "home.png", "city.png", "packs.png", "screensaver.png" })
            Assert.True(new FileInfo(Path.Combine(shots, png)).Length > 100, png);
    }

    [Fact]
    public void UpdateTestStagesTheNewerVersion()
    {
        using var server = new StubServer("1.0.1");
        if (Directory.Exists("/tmp/ezan-test")) Directory.Delete("/tmp/ezan-test", true);
        // The child reads only its own config.json, so the feed address is written there.
        var (code, output) = Run(Home(new { UpdateFeedUrl = server.Url + "/update.json" }), "dotnet", Dll, "--update-test");
        Assert.True(code == 0, output);
        Assert.Contains("hazırlandı: v1.0.1 → /tmp/ezan-test/Ezan Vakti-1.0.1.app", output);
        var program = "/tmp/ezan-test/Ezan Vakti-1.0.1.app/Contents/MacOS/EzanVakti";
        // The staged executable carries the offered version's text, which shows this exact build
        // was unpacked.
        Assert.Contains("Ezan Vakti 1.0.1", File.ReadAllText(program));
        Assert.True(File.GetUnixFileMode(program).HasFlag(UnixFileMode.UserExecute));
    }
}
