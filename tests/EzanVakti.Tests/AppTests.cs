/*
 * Drives the program through its own StartAsync and its tray menu in a headless Avalonia run,
 * reaching private methods and fields by name through the TestEnv helpers Call and Field.
 * StartAsync saves the config, starts the app, then stops its timer, so each test calls TickAsync
 * itself when it wants the tray refreshed. Item finds a menu entry by following header labels down
 * the submenus, and Click raises that entry's click as the system menu would. The tests cover the
 * first start with no city, the login-item toggle and its plist, and choosing an adhan from the
 * menu.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using EzanVakti.Platform;
using EzanVakti.Services;
using EzanVakti.Views;
using Xunit;
using static EzanVakti.Tests.TestEnv;

namespace EzanVakti.Tests;

/// <summary>The program's own start (App.StartAsync) and what the tray does from there.</summary>
public class AppTests
{
    private static async Task<App> StartAsync()
    {
        await ConfigService.Instance.SaveAsync();
        var app = new App();
        // Call hands back the method's result as object; StartAsync returns a Task, and awaiting
        // it means the tray, picker and menu fields exist before anything reads them.
        await (Task)Call(app, "StartAsync")!;
        // Ticks are driven by the tests.
        Field<Avalonia.Threading.DispatcherTimer>(app, "_timer").Stop();
        return app;
    }

    /// <summary>
    /// Takes one label per menu level: an exact header match wins, otherwise the first header
    /// containing the label, so "Girişte Başlat" still finds an entry whose header carries more
    /// text. First throws when no header matches. Every entry but the last needs a submenu, or the
    /// next level's Items read fails.
    /// </summary>
    private static NativeMenuItem Item(App app, params string[] path)
    {
        var menu = Field<TrayIcon>(app, "_tray").Menu!;
        NativeMenuItem? item = null;
        foreach (var label in path)
        {
            var items = menu.Items.OfType<NativeMenuItem>().ToList();
            item = items.FirstOrDefault(i => i.Header == label) ?? items.First(i => i.Header!.Contains(label));
            menu = item.Menu!;
        }
        return item!;
    }

    /// <summary>
    /// The bridge interface's RaiseClicked fires the item's Clicked handlers just as a click in the
    /// native menu would.
    /// </summary>
    private static void Click(NativeMenuItem item) => ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();

    [AvaloniaFact]
    public async Task FirstStartOpensThePickerAndAChosenCityFillsTheTray()
    {
        Reset();
        var app = await StartAsync();
        var picker = Field<CityPickerWindow>(app, "_cityPicker");
        Assert.True(picker.IsVisible);
        // The timer is stopped, so this call is the only tick; with no city chosen, the countdown
        // line shows the placeholder text.
        await (Task)Call(app, "TickAsync")!;
        Assert.Equal("Şehir seçilmedi", Field<NativeMenuItem>(app, "_countdownItem").Header);

        // Seç with nothing selected keeps the window open.
        var results = picker.FindControl<ListBox>("Results")!;
        Assert.Equal("İstanbul", ((CityRow)results.Items[0]!).Name);
        // With the selection cleared, Apply has no city to take, so the picker must stay open.
        results.SelectedItem = null;
        picker.FindControl<Button>("ApplyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(picker.IsVisible);

        picker.FindControl<TextBox>("SearchBox")!.Text = "sao";
        // The list is polled rather than read at once, since the search result reaches the ListBox
        // after the text changes.
        await WaitFor(() => results.ItemCount == 1);
        picker.FindControl<Button>("ApplyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Both conditions are needed: the window closes on apply, but the countdown text only
        // changes once a later tick has computed times for the new city.
        await WaitFor(() => !picker.IsVisible && Field<NativeMenuItem>(app, "_countdownItem").Header!.Contains("kaldı"));

        // Expected shape is, for example, "Öğle — 12:15  (1:05 kaldı)": name, em dash, clock time,
        // two spaces, then hours:minutes left.
        Assert.Matches(@"^(İmsak|Güneş|Öğle|İkindi|Akşam|Yatsı) — \d\d:\d\d  \(\d+:\d\d kaldı\)$",
            Field<NativeMenuItem>(app, "_countdownItem").Header);
        Assert.StartsWith("📍 São Paulo, Brezilya", Field<NativeMenuItem>(app, "_locationItem").Header);
        Assert.Equal(6, Field<NativeMenu>(app, "_timesMenu").Items.Count);
        // The time zone id is checked in the saved file itself, with its JSON quotes, not only in
        // memory.
        Assert.Contains("\"America/Sao_Paulo\"", File.ReadAllText(AppPaths.Config));
    }

    [AvaloniaFact]
    public async Task LoginItemToggleWritesAndRemovesTheLaunchAgent()
    {
        Reset();
        var app = await StartAsync();
        Click(Item(app, "Girişte Başlat"));
        await WaitFor(() => ConfigService.Instance.Config.StartWithWindows);
        // The plist must point at the running executable's path, so a login start opens this same
        // program.
        Assert.Contains($"<string>{Environment.ProcessPath}</string>", File.ReadAllText(MacLoginItem.PlistPath));

        // The check mark comes back from the plist after a restart.
        var again = await StartAsync();
        // A fresh StartAsync builds a new tray, so the check mark here can only have come from the
        // plist written above.
        Assert.True(Item(again, "Girişte Başlat").IsChecked);
        Click(Item(again, "Girişte Başlat"));
        await WaitFor(() => !ConfigService.Instance.Config.StartWithWindows);
        Assert.False(File.Exists(MacLoginItem.PlistPath));
    }

    [AvaloniaFact]
    public async Task ChoosingAnAdhanSavesItAndPlaysAPreview()
    {
        Reset();
        ClearAdhans("2-Ogle");
        Wav(Path.Combine(AppPaths.Adhans, "2-Ogle", "a.wav"), 0.2);
        var chosen = Wav(Path.Combine(AppPaths.Adhans, "2-Ogle", "b.wav"), 0.2);
        var app = await StartAsync();
        // With no saved choice, "a" is the one marked.
        Assert.True(Item(app, "Ezan Seç", "Öğle", "a").IsChecked);

        Click(Item(app, "Ezan Seç", "Öğle", "b"));
        await WaitFor(() => Log("afplay.log").Any(l => l.EndsWith("play " + chosen)));
        Assert.Equal("b.wav", ConfigService.Instance.Config.AdhanChoice["2-Ogle"]);
        // The "2-Ogle" config key and PrayerType.Dhuhr must lead to the same file, or the saved
        // choice would not be the one played.
        Assert.Equal(chosen, AdhanService.Instance.FindAudioFile(EzanVakti.Models.PrayerType.Dhuhr));
        // The rebuilt tray marks the new choice alone.
        Assert.True(Item(app, "Ezan Seç", "Öğle", "b").IsChecked);
        Assert.False(Item(app, "Ezan Seç", "Öğle", "a").IsChecked);
    }
}
