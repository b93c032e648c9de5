using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using EzanVakti.Models;
using EzanVakti.Platform;
using EzanVakti.Services;
using EzanVakti.Views;
using Xunit;
using static EzanVakti.Tests.TestEnv;

namespace EzanVakti.Tests;

public class WindowTests
{
    /// <summary>
    /// Raising `ClickEvent` runs the button's handlers without any pointer input.
    /// </summary>
    private static void Click(Window w, string name) =>
        w.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A null `Text` reads as "" so comparisons never see null.
    /// </summary>
    private static string Text(Window w, string name) => w.FindControl<TextBlock>(name)!.Text ?? "";

    [AvaloniaFact]
    public async Task HomeShowsTheDayTheCountdownAndTheMuteStrip()
    {
        Reset();
        ConfigService.Instance.UpdateCity(CityService.Instance.GetByName("İstanbul")!);
        // With the adhan off, the home window shows the mute strip.
        ConfigService.Instance.Config.AdhanEnabled = false;
        var today = (await PrayerService.Instance.GetTodayPrayerTimesAsync())!;
        // The next prayer is built by hand with a fixed remaining time, so the countdown text is
        // known exactly.
        var next = new NextPrayerInfo
        {
            Prayer = PrayerType.Fajr, PrayerTime = AppTime.Today.AddDays(1).Add(today.Fajr.ToTimeSpan()),
            IsNextDay = true, TimeRemaining = new TimeSpan(9, 5, 7),
        };
        var home = new HomeWindow();
        home.Show();
        home.Update(today, next);

        // The location text is split on two spaces, and only the part before that is compared.
        Assert.Equal(("İstanbul, Türkiye", "İmsak", "09:05:07", $"yarın {today.Fajr:HH:mm}"),
            (Text(home, "LocationText").Split("  ")[0], Text(home, "NextName"), Text(home, "Countdown"), Text(home, "NextAt")));
        var rows = home.FindControl<ItemsControl>("TimesList")!.Items.Cast<PrayerRow>().ToArray();
        // Only the İmsak row is marked, since İmsak is the next prayer.
        Assert.Equal(["▸", "", "", "", "", ""], rows.Select(r => r.Marker));
        Assert.Equal(["İmsak", "Güneş", "Öğle", "İkindi", "Akşam", "Yatsı"], rows.Select(r => r.Name));

        var mute = home.FindControl<Button>("MuteWarn")!;
        Assert.True(mute.IsVisible);
        mute.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Clicking the strip turns the adhan back on and hides the strip.
        await WaitFor(() => !mute.IsVisible);
        Assert.True(ConfigService.Instance.Config.AdhanEnabled);
        home.Close();
    }

    /// <summary>
    /// Switches the X screen saver off or on; `MacIdle.DisplaySleepPrevented` reports the off state
    /// as display sleep being prevented.
    /// </summary>
    private static void ScreenSaverSetting(bool on) => StubServer.Run("xset", "s", on ? "on" : "off");

    [AvaloniaFact]
    public async Task ScreensaverStartsWhenIdleExceptWhileDisplaySleepIsPreventedOrJustClosed()
    {
        Reset();
        ConfigService.Instance.Config.ScreensaverEnabled = true;
        ConfigService.Instance.Config.ScreensaverIdleMinutes = 1;
        // The X display must have been left alone for a minute (xprintidle, through ioreg).
        await WaitFor(() => MacIdle.IdleTime > TimeSpan.FromSeconds(61), 90);
        // `CheckIdle` and `_screensaver` are not public, so they are reached through reflection on
        // this `App`.
        var app = new App();
        ScreenSaverSetting(false);
        try
        {
            Assert.True(MacIdle.DisplaySleepPrevented());
            Call(app, "CheckIdle");
            // While display sleep is prevented, idle time alone does not open the screensaver.
            Assert.Null(Field<ScreensaverWindow?>(app, "_screensaver"));
        }
        finally { ScreenSaverSetting(true); }

        Assert.False(MacIdle.DisplaySleepPrevented());
        Call(app, "CheckIdle");
        var saver = Field<ScreensaverWindow>(app, "_screensaver");
        // Once sleep is allowed and the idle minute has passed, the screensaver opens visible and
        // topmost.
        Assert.True(saver.IsVisible && saver.Topmost);
        // Input closes it once it is armed; it does not come back within 20 s.
        await Task.Delay(1000);
        saver.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        Assert.False(saver.IsVisible);
        // Right after closing on input, an idle check does not open it again.
        Call(app, "CheckIdle");
        Assert.Null(Field<ScreensaverWindow?>(app, "_screensaver"));
    }

    [AvaloniaFact]
    public async Task PackWindowListsInstallsAndOpensTheFolder()
    {
        Reset();
        using var server = new StubServer();
        // Slides already in the folder would change the file count checked below.
        foreach (var f in Directory.GetFiles(AppPaths.Slides)) File.Delete(f);
        var window = new PackWindow(PackKind.Image);
        window.Show();
        var list = window.FindControl<ListBox>("PackList")!;
        await WaitFor(() => list.ItemCount == 2);
        var rows = list.Items.Cast<PackRow>().ToArray();
        // Only the part of `Detail` before " · " is compared, along with the name and the empty
        // status.
        Assert.Equal([("Doğa", "4 görsel", ""), ("Gece", "3 görsel", "")],
            rows.Select(r => (r.Name, r.Detail.Split(" · ")[0], r.Status)));

        Click(window, "InstallButton");
        await WaitFor(() => Text(window, "StatusText") == "Tamam — 4 görsel kuruldu.");
        // No late progress report covers the result.
        for (int i = 0; i < 10; i++) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.Equal("Tamam — 4 görsel kuruldu.", Text(window, "StatusText"));
        // Four files named after the Doğa pack show its images were written.
        Assert.Equal(4, Directory.GetFiles(AppPaths.Slides, "Doğa-*.png").Length);
        Assert.Equal("kurulu", ((PackRow)list.Items[0]!).Status);

        // Only `open.log` lines written after this count are searched, so earlier openings cannot
        // match.
        int from = Log("open.log").Length;
        Click(window, "FolderButton");
        await WaitFor(() => Log("open.log").Skip(from).Contains(AppPaths.Slides));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PackWindowSaysWhenTheListCannotBeHad()
    {
        Reset();
        // No pack server answers at this address, so the list request fails.
        ConfigService.Instance.Config.PackServerUrl = "http://127.0.0.1:9/packs";
        var window = new PackWindow(PackKind.Adhan);
        window.Show();
        // The window reports the failure with the "Liste alınamadı: " prefix followed by the
        // error.
        await WaitFor(() => Text(window, "StatusText").StartsWith("Liste alınamadı: "));
        window.Close();
    }

    private static async Task<(CityPickerWindow, Button)> AutoLocate()
    {
        var picker = new CityPickerWindow();
        picker.Show();
        var button = picker.FindControl<Button>("AutoButton")!;
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The searching text is set synchronously, before the lookup's result comes back.
        Assert.Equal("Konum aranıyor…", button.Content);
        // The lookup is over when the picker closes on success or the button is enabled again on
        // failure.
        await WaitFor(() => button.IsEnabled || !picker.IsVisible);
        return (picker, button);
    }

    [AvaloniaFact]
    public async Task AutoLocateSavesTheNearestCityOrTheBareCoordinates()
    {
        Reset();
        using var server = new StubServer();
        var (picker, _) = await AutoLocate();
        Assert.False(picker.IsVisible);
        Assert.Equal(("İstanbul", "Europe/Istanbul"), (ConfigService.Instance.Config.CityName, ConfigService.Instance.Config.TimeZoneId));
        // The choice is saved to the config file as well as held in memory.
        Assert.Contains("İstanbul", File.ReadAllText(AppPaths.Config));

        // Far from every listed city: the coordinates under the service's name.
        File.WriteAllText(Path.Combine(server.Data, "ip-table.tsv"), "127.0.0.0/8\t-54.8\t-68.3\tUshuaia\n");
        (picker, _) = await AutoLocate();
        // With no listed city near enough, the service's place name and its coordinates are saved,
        // and no time zone.
        Assert.Equal(("Ushuaia", -54.8, (string?)null), (ConfigService.Instance.Config.CityName,
            ConfigService.Instance.Config.Latitude!.Value, ConfigService.Instance.Config.TimeZoneId));

        // An address the table lacks, then no server at all.
        File.WriteAllText(Path.Combine(server.Data, "ip-table.tsv"), "10.0.0.0/8\t1\t1\tX\n");
        var (open, button) = await AutoLocate();
        // On failure the picker stays open and the button asks for a manual choice.
        Assert.Equal((true, "Konum bulunamadı — elle seçin"), (open.IsVisible, button.Content));
        // With no location server answering, the result is the same message.
        ConfigService.Instance.Config.IpLocationUrl = "http://127.0.0.1:9/ip";
        (open, button) = await AutoLocate();
        Assert.Equal((true, "Konum bulunamadı — elle seçin"), (open.IsVisible, button.Content));
    }
}
