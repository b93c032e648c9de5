/*
 * Wires the window's buttons to app-wide services, fills the prayer section whenever Update is
 * called, and mirrors playback state pushed by MediaService. The window is never resized by the
 * user, so every change to the adhan warning, media panel or library list is followed by
 * UpdateWindowHeight. LoadLibrary builds album-grouped rows and marks the track in _currentPath.
 * OnMediaState updates _currentPath on the UI thread and rebuilds an open library list when the
 * track changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Media;
using EzanVakti.Models;
using EzanVakti.Services;

namespace EzanVakti.Views;

/// <summary>
/// Ana ekran: konum, hicri tarih, sıradaki vakit, günün vakitleri ve medya bandı.
/// </summary>
public partial class HomeWindow : Window
{
    public HomeWindow()
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build; with no version, the label ends at "v".
        AppVersionText.Text = "Ezan Vakti v" +
                              (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "");

        CityButton.Click += (_, _) => App.Instance?.OpenCityPicker();
        PacksButton.Click += (_, _) => App.Instance?.OpenPacks(PackKind.Image);
        SaverButton.Click += (_, _) => App.Instance?.ShowScreensaver(true);
        MdPrev.Click += (_, _) => MediaService.Instance.Prev();
        MdNext.Click += (_, _) => MediaService.Instance.Next();
        MdPlay.Click += (_, _) => MediaService.Instance.Toggle();
        MdList.Click += (_, _) =>
        {
            MdLibraryScroll.IsVisible = !MdLibraryScroll.IsVisible;
            // Called after the toggle so the height is recomputed for the new visibility and the
            // rows show the current highlight.
            LoadLibrary();
        };
        MuteWarn.Click += async (_, _) =>
        {
            // Clicking the warning strip turns the adhan back on and saves it; RefreshAdhanState
            // then hides the strip and shrinks the window.
            ConfigService.Instance.Config.AdhanEnabled = true;
            await ConfigService.Instance.SaveAsync();
            RefreshAdhanState();
        };
        RefreshAdhanState();

        MediaService.Instance.StateChanged += OnMediaState;
        // Unsubscribing on close stops the long-lived service from updating controls of a closed
        // window.
        Closed += (_, _) => MediaService.Instance.StateChanged -= OnMediaState;
        LoadLibrary();
        // The state is requested only after subscribing, so OnMediaState is already attached when
        // a state arrives.
        MediaService.Instance.RequestState();
    }

    /// <summary>Ezan sesi kapalıyken uyarı şeridini gösterir.</summary>
    public void RefreshAdhanState()
    {
        MuteWarn.IsVisible = !ConfigService.Instance.Config.AdhanEnabled;
        UpdateWindowHeight();
    }

    private void UpdateWindowHeight()
    {
        // Sabit öğeler + (ezan/medya/kitaplık aç-kapat). Resize yok o yüzden
        // her konfigürasyonda pencere doğru boyutta olmalı.
        double h = 496 + 150;                 // sabit öğeler (+versiyon etiketi)
        // The base height is 646. With the warning and the media panel shown, it is 646 + 62 + 120
        // = 828. With the library open as well, it is 980.
        if (MuteWarn.IsVisible) h += 50 + 12;
        if (MediaPanel.IsVisible) h += 110 + 10;
        if (MdLibraryScroll.IsVisible) h += 142 + 10;
        Height = h;
    }

    // ── Medya ─────────────────────────────────────────────────────────────

    private static readonly IBrush ActiveRow = new SolidColorBrush(Color.Parse("#1A2438"));
    private static readonly IBrush Cream = new SolidColorBrush(Color.Parse("#F3EEE3"));
    private static readonly IBrush Gold = new SolidColorBrush(Color.Parse("#D8B25A"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#8A94A8"));

    /// <summary>Medya kitaplığının listesini kurar.</summary>
    private void LoadLibrary()
    {
        var tracks = MediaService.Instance.GetLibrary();
        // An empty library hides the whole media panel and builds no rows.
        MediaPanel.IsVisible = tracks.Count > 0;
        UpdateWindowHeight();
        if (tracks.Count == 0) return;

        var rows = new System.Collections.Generic.List<MediaRow>();
        string? album = null;
        foreach (var t in tracks)
        {
            // A header is added whenever the album differs from the previous track's album. Tracks
            // of one album that are split by another album therefore produce two headers.
            if (t.Album != album)
            {
                album = t.Album;
                rows.Add(new MediaRow { Label = "— " + album.ToUpperInvariant(), Color = Gold });
            }
            // Copied into a local so each row's command captures its own track path.
            var path = t.Path;
            rows.Add(new MediaRow
            {
                Label = "    " + t.Title,
                Color = path == _currentPath ? Gold : Cream,
                PlayCommand = new SimpleCommand(
                    () => MediaService.Instance.Play(path)),
            });
        }
        MdLibrary.ItemsSource = rows;
    }

    private string _currentPath = "";

    private void OnMediaState(MediaState state)
    {
        // The handler may run off the UI thread, so all control updates are posted to it.
        // changedTrack is computed before _currentPath is overwritten.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            bool changedTrack = _currentPath != state.Path;
            _currentPath = state.Path;
            MdTitle.Text = string.IsNullOrEmpty(state.Title) ? "Medya seçilmedi" : state.Title;
            MdAlbum.Text = state.Count > 0
                ? $"{state.Album}  ·  {state.Index + 1}/{state.Count}"
                : "Kitaplık için ☰";
            MdTime.Text = Clock(state.Position) + " / " + Clock(state.Duration);
            MdPlay.Content = state.Playing ? "⏸" : "▶";
            // Progress is scaled to 0–1000. For example, 30 s of 120 s gives 250. A zero duration
            // gives 0 instead of dividing.
            MdProgress.Value = state.Duration > 0
                ? Math.Clamp(state.Position / state.Duration * 1000, 0, 1000) : 0;
            // Şarkı değişince açık kitaplık yeniden çizilir (aktif şarkı işareti).
            if (changedTrack && MdLibraryScroll.IsVisible) LoadLibrary();
        });
    }

    private static string Clock(double seconds)
    {
        // Negative input becomes 0 and fractions are truncated. For example, 125.7 gives "02:05".
        int s = (int)Math.Max(0, seconds);
        return $"{s / 60:D2}:{s % 60:D2}";
    }

    // ──────────────────────────────────────────────────────────────────────

    public void Update(PrayerTimes? today, NextPrayerInfo? next)
    {
        LocationText.Text = ConfigService.Instance.GetLocationDisplay();
        HijriText.Text = HijriDate();

        if (next != null)
        {
            NextName.Text = next.PrayerName;
            Countdown.Text = next.FormattedTimeRemaining;
            // IsNextDay chooses between "yarın" and "bugün" in front of the time.
            NextAt.Text = next.IsNextDay
                ? $"yarın {next.PrayerTime:HH:mm}"
                : $"bugün {next.PrayerTime:HH:mm}";
        }
        else
        {
            NextName.Text = ConfigService.Instance.HasLocation ? "—" : "Şehir seçilmedi";
            Countdown.Text = "--:--";
            NextAt.Text = "";
        }

        // Liste: gerçek vakitler, sıradaki vakit vurgulanır
        TimesList.ItemsSource = today == null
            ? Array.Empty<PrayerRow>()
            : today.GetAllPrayers().Select(p =>
            {
                // When next is null, no row matches and nothing is highlighted.
                bool isNext = p.Key == next?.Prayer;
                // The next prayer gets gold text on the ActiveRow background, Sunrise is muted,
                // and the others are cream.
                return new PrayerRow
                {
                    Marker = isNext ? "▸" : "",
                    Name = p.Key.GetDisplayName(),
                    Time = p.Value.ToString(@"HH\:mm"),
                    NameBrush = isNext ? Gold : p.Key == PrayerType.Sunrise ? Muted : Cream,
                    RowBackground = isNext ? ActiveRow : Brushes.Transparent,
                };
            }).ToArray();
    }

    private static string HijriDate()
    {
        try
        {
            var hijri = new UmAlQuraCalendar();
            var today = AppTime.Now;
            string[] names = ["Muharrem", "Safer", "Rebîülevvel", "Rebîülâhir", "Cemâziyelevvel",
                              "Cemâziyelâhir", "Recep", "Şaban", "Ramazan", "Şevval", "Zilkade", "Zilhicce"];
            var day = hijri.GetDayOfMonth(today);
            var month = hijri.GetMonth(today);
            var year = hijri.GetYear(today);
            // The month is clamped into the 0–11 range of the name array. Any exception, such as a
            // date outside the Um al-Qura calendar's supported range, yields an empty string.
            return $"{day} {names[Math.Clamp(month - 1, 0, 11)]} {year}";
        }
        catch { return ""; }
    }
}
