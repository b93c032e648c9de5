using EzanVakti.Models;
using EzanVakti.Services;
using Xunit;
using static EzanVakti.Tests.TestEnv;

namespace EzanVakti.Tests;

/// <summary>The adhan queue, the music player around it and the prayer-time warning, through the
/// afplay and osascript stand-ins.</summary>
public class AudioTests
{
    /// <summary>What afplay logged since `from` ("play &lt;path&gt;", "end &lt;path&gt;"), of this test's files
    /// where they are given (an earlier test's player may end in the meantime).</summary>
    private static string[] Played(int from, params string[] files) => Log("afplay.log").Skip(from)
        .Select(l => l[(l.IndexOf(' ') + 1)..]).Where(l => files.Length == 0 || files.Any(l.EndsWith)).ToArray();

    private static MediaState State()
    {
        MediaState? state = null;
        void Take(MediaState s) => state = s;
        MediaService.Instance.StateChanged += Take;
        MediaService.Instance.RequestState();
        MediaService.Instance.StateChanged -= Take;
        return state!;
    }

    private static string[] Music(params (string Path, double Seconds)[] files)
    {
        Directory.Delete(AppPaths.Media, true);
        return files.Select(f => Wav(Path.Combine(AppPaths.Media, f.Path), f.Seconds)).ToArray();
    }

    [Fact]
    public async Task AdhanThenDuaThenSabahDuasiWhileTheMusicWaits()
    {
        Reset();
        ClearAdhans("1-Sabah", "Dua", "Sabah-Duasi", "Tesbihat");
        var adhan = Wav(Path.Combine(AppPaths.Adhans, "1-Sabah", "ezan.wav"), 0.6);
        var dua = Wav(Path.Combine(AppPaths.Adhans, "Dua", "dua.wav"), 0.3);
        var sabah = Wav(Path.Combine(AppPaths.Adhans, "Sabah-Duasi", "sabah.wav"), 0.3);
        Wav(Path.Combine(AppPaths.Adhans, "Tesbihat", "tesbihat.wav"), 0.3);
        var song = Music(("Albüm/şarkı.wav", 2))[0];
        int from = Log("afplay.log").Length;
        MediaService.Instance.Play(song);
        await WaitFor(() => Played(from).Contains("play " + song));

        AdhanService.Instance.OnPrayerTime(PrayerType.Fajr);
        Assert.False(State().Playing);
        await WaitFor(() => Played(from).Contains("end " + song));
        Assert.Equal(["play " + song, "play " + adhan, "end " + adhan, "play " + dua, "end " + dua,
                      "play " + sabah, "end " + sabah, "end " + song], Played(from, song, adhan, dua, sabah));

        // Tesbihat waits for the chosen delay.
        var timer = Field<System.Timers.Timer>(AdhanService.Instance, "_tesbihatTimer");
        Assert.Equal((true, 20 * 60_000.0), (timer.Enabled, timer.Interval));
        AdhanService.Instance.Stop();
        Assert.False(timer.Enabled);
    }

    [Fact]
    public async Task TurnedOffPlaysNothingANewQueueAndStopCutTheOld()
    {
        Reset();
        ClearAdhans("2-Ogle", "4-Aksam", "Dua");
        var ogle = Wav(Path.Combine(AppPaths.Adhans, "2-Ogle", "ogle.wav"), 5);
        var aksam = Wav(Path.Combine(AppPaths.Adhans, "4-Aksam", "aksam.wav"), 0.3);
        var dua = Wav(Path.Combine(AppPaths.Adhans, "Dua", "dua.wav"), 0.2);
        MediaService.Instance.Play(Music(("şarkı.wav", 3))[0]);
        int from = Log("afplay.log").Length;
        ConfigService.Instance.Config.AdhanEnabled = false;
        AdhanService.Instance.OnPrayerTime(PrayerType.Dhuhr);
        ConfigService.Instance.Config.AdhanEnabled = true;

        // Öğle's queue starts just as the Akşam ezanı ends: neither waits on the other, and that end
        // does not move Öğle's queue on to its Dua.
        AdhanService.Instance.OnPrayerTime(PrayerType.Maghrib);
        var cut = Task.Run(() =>
        {
            lock (Field<object>(AdhanService.Instance, "_lock"))
            {
                SpinWait.SpinUntil(() => Played(from).Contains("end " + aksam), 5000);
                Thread.Sleep(300);
                AdhanService.Instance.OnPrayerTime(PrayerType.Dhuhr);
            }
        });
        Assert.Same(cut, await Task.WhenAny(cut, Task.Delay(5000)));
        await Task.Delay(1000);
        Assert.True(AdhanService.Instance.IsPlaying);
        Assert.False(State().Playing);
        AdhanService.Instance.Stop();
        await Task.Delay(1000);
        Assert.Equal(["play " + aksam, "end " + aksam, "play " + ogle], Played(from, ogle, aksam, dua));
        // The music the ezan paused plays on.
        Assert.True(State().Playing);
        Assert.False(AdhanService.Instance.IsPlaying);
    }

    [Fact]
    public async Task ThePlayerGoesThroughTheLibraryAndPausesForReal()
    {
        Reset();
        var files = Music(("Medya kökü.wav", 0.3), ("Albüm/b.wav", 0.3), ("Albüm/a.wav", 1.5));
        var library = MediaService.Instance.GetLibrary();
        Assert.Equal([("Albüm", "a"), ("Albüm", "b"), ("Medya", "Medya kökü")], library.Select(t => (t.Album, t.Title)));

        // A pause for the adhan stops the player itself; resuming continues it, and the end of a
        // track plays the next, up to the end of the library.
        int from = Log("afplay.log").Length;
        MediaService.Instance.Play(files[2]);
        await WaitFor(() => State().Position > 0.2);
        MediaService.Instance.PauseForAdhan();
        var paused = State();
        Assert.Equal(("a", 0, 3, 1.5, false), (paused.Title, paused.Index, paused.Count, paused.Duration, paused.Playing));
        await Task.Delay(2000);
        Assert.DoesNotContain("end " + files[2], Played(from, files));
        Assert.Equal(paused.Position, State().Position, 1);
        MediaService.Instance.ResumeAfterAdhan();
        await WaitFor(() => Played(from).Contains("end " + files[0]));
        Assert.Equal(["play " + files[2], "end " + files[2], "play " + files[1], "end " + files[1],
                      "play " + files[0], "end " + files[0]], Played(from, files));

        // What the user paused stays paused after an adhan; Prev wraps to the end of the library.
        MediaService.Instance.Play(files[2]);
        MediaService.Instance.Toggle();
        MediaService.Instance.PauseForAdhan();
        MediaService.Instance.ResumeAfterAdhan();
        Assert.False(State().Playing);
        MediaService.Instance.Prev();
        Assert.Equal((2, true), (State().Index, State().Playing));
        MediaService.Instance.Next();
        Assert.Equal("a", State().Title);
        // The last track is left to end, so no player is left behind.
        MediaService.Instance.Play(files[0]);
        await WaitFor(() => !State().Playing);
    }

    [Fact]
    public async Task TheWarningComesOnceBeforeAPrayerTimeEnds()
    {
        Reset();
        int from = Log("notifications.log").Length;
        ReminderService.Instance.OnTick(PrayerType.Asr, TimeSpan.FromMinutes(16));
        ReminderService.Instance.OnTick(PrayerType.Asr, TimeSpan.FromMinutes(15));
        ReminderService.Instance.OnTick(PrayerType.Asr, TimeSpan.FromMinutes(14));
        // Öğle's coming ends no prayer's time; a turned-off warning says nothing.
        ReminderService.Instance.OnTick(PrayerType.Dhuhr, TimeSpan.FromMinutes(5));
        ConfigService.Instance.Config.ReminderEnabled = false;
        ReminderService.Instance.OnTick(PrayerType.Maghrib, TimeSpan.FromMinutes(5));
        ConfigService.Instance.Config.ReminderEnabled = true;
        ReminderService.Instance.OnTick(PrayerType.Fajr, TimeSpan.FromMinutes(1));
        await WaitFor(() => Log("notifications.log").Length - from == 2);
        await Task.Delay(500);
        Assert.Equal(["Vakit çıkıyor: Öğle namazının vakti 15 dakika içinde çıkıyor.",
                      "Vakit çıkıyor: Yatsı namazının vakti 1 dakika içinde çıkıyor."],
            Log("notifications.log").Skip(from).Order());
    }
}
