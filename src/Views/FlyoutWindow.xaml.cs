/*
 * Shows a small window at the bottom-right of the work area with today's six prayer times, the
 * next prayer with a per-second countdown and progress bar, and Gregorian and Um Al-Qura Hijri
 * dates. ShowFlyout shows and activates the window, refreshes data from PrayerService, positions
 * it, then starts a one-second DispatcherTimer. Losing focus runs HideFlyout, which stops the
 * timer and records the hide time. RefreshAsync stores _today and _next, which the header, hero,
 * rows and timer all read; on any failure both become null and the UI falls back to a
 * no-connection state. Config changes rerun the refresh only while the window is visible.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EzanVakti.Models;
using EzanVakti.Services;

namespace EzanVakti.Views;

/// <summary>
/// Tray flyout: a compact window rather than a modal dialog. It lives independently of
/// the main window and dismisses when it loses focus.
/// </summary>
public partial class FlyoutWindow : Window
{
    /// <summary>
    /// Indexed by UmAlQuraCalendar.GetMonth minus one, so month 1 maps to index 0 and the order
    /// must follow the calendar's month order.
    /// </summary>
    private static readonly string[] HijriMonthsTr =
        { "Muharrem", "Safer", "Rebiülevvel", "Rebiülahir", "Cemaziyelevvel", "Cemaziyelahir",
          "Recep", "Şaban", "Ramazan", "Şevval", "Zilkade", "Zilhicce" };

    /// <summary>
    /// Sets the row order and labels; BuildRows looks up each PrayerType here in today's prayer
    /// collection.
    /// </summary>
    private static readonly (PrayerType Prayer, string Name)[] RowDefs =
    {
        (PrayerType.Fajr, "İmsak"), (PrayerType.Sunrise, "Güneş"), (PrayerType.Dhuhr, "Öğle"),
        (PrayerType.Asr, "İkindi"), (PrayerType.Maghrib, "Akşam"), (PrayerType.Isha, "Yatsı"),
    };

    private System.Windows.Threading.DispatcherTimer? _timer;
    private PrayerTimes? _today;
    private NextPrayerInfo? _next;
    /// <summary>
    /// MinValue keeps WasJustHidden false until the first real hide.
    /// </summary>
    private DateTime _lastHiddenAt = DateTime.MinValue;

    public FlyoutWindow()
    {
        InitializeComponent();
        Deactivated += (_, _) => HideFlyout();   // dismiss when focus moves away
        // The handler does nothing while the window is hidden, so the subscription can stay for
        // the window's lifetime.
        ConfigService.Instance.ConfigChanged += OnConfigChanged;
    }

    /// <summary>True for a moment after the flyout was dismissed by losing focus, so a
    /// tray click that did the dismissing doesn't immediately reopen it.</summary>
    public bool WasJustHidden => (DateTime.Now - _lastHiddenAt).TotalMilliseconds < 300;

    public async void ShowFlyout()
    {
        // Stays open until it loses focus; there is no auto-hide.
        Show();
        // Activation gives the window focus, which is what lets Deactivated fire later when focus
        // moves away.
        Activate();
        await RefreshAsync();
        // Positioned after the refresh because the rebuilt rows change the window's height.
        PositionNearTray();

        // The timer is created once and reused; removing the handler before adding it keeps
        // exactly one Tick subscription across repeated ShowFlyout calls.
        _timer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick -= Timer_Tick;
        _timer.Tick += Timer_Tick;
        _timer.Start();
    }

    public void HideFlyout()
    {
        _lastHiddenAt = DateTime.Now;
        _timer?.Stop();
        Hide();
    }

    private void PositionNearTray()
    {
        // Forces a layout pass so ActualWidth and ActualHeight reflect the new content. For
        // example, a work area ending at x=1920 and a 300-wide window gives Left = 1618.
        UpdateLayout();
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 2;
        Top = area.Bottom - ActualHeight - 2;
    }

    private void OnConfigChanged()
    {
        // Queued through the dispatcher, so the refresh and repositioning run on the window's
        // thread.
        if (IsVisible) Dispatcher.BeginInvoke(async () => { await RefreshAsync(); PositionNearTray(); });
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            // If either call throws, both fields are cleared together, so the hero shows "BAĞLANTI
            // YOK" and no rows are built.
            _today = await PrayerService.Instance.GetTodayPrayerTimesAsync();
            _next = await PrayerService.Instance.GetNextPrayerAsync();
        }
        catch
        {
            _today = null;
            _next = null;
        }

        // Each of these reads the freshly set _today and _next.
        UpdateHeader();
        UpdateHero();
        BuildRows();
        UpdateSoundButton();
    }

    private void UpdateHeader()
    {
        LocationText.Text = "📍 " + ConfigService.Instance.GetLocationDisplay();

        var culture = new CultureInfo("tr-TR");
        GregorianText.Text = AppTime.Today.ToString("d MMMM yyyy dddd", culture);

        try
        {
            // UmAlQuraCalendar throws for dates outside its supported range; the catch then leaves
            // the Hijri line blank.
            var u = new UmAlQuraCalendar();
            var now = AppTime.Today;
            HijriText.Text = $"{u.GetDayOfMonth(now)} {HijriMonthsTr[u.GetMonth(now) - 1]} {u.GetYear(now)}";
        }
        catch
        {
            HijriText.Text = "";
        }
    }

    private void UpdateHero()
    {
        if (_next == null)
        {
            NextNameText.Text = "BAĞLANTI YOK";
            NextTimeText.Text = "";
            CountdownBig.Text = "--:--:--";
            ProgressFill.Width = 0;
            return;
        }

        NextNameText.Text = _next.PrayerName;
        NextTimeText.Text = _next.PrayerTime.ToString("HH:mm");
        UpdateCountdownAndProgress();
    }

    private void UpdateCountdownAndProgress()
    {
        if (_next == null) return;

        var now = AppTime.Now;
        var diff = _next.PrayerTime - now;
        if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
        // Casting TotalHours keeps spans over a day from wrapping: 26h 5m 3s shows "26:05:03". A
        // passed time is clamped to zero, so the display holds at 00:00:00 until the timer
        // refreshes.
        CountdownBig.Text = $"{(int)diff.TotalHours:D2}:{diff.Minutes:D2}:{diff.Seconds:D2}";

        // A determinate "sun across the day" progress: proportion of the span between the
        // most recent past prayer and the next one that has elapsed.
        var previous = GetPreviousPrayerTime(now);
        // Example: previous 12:00, next 15:00, now 13:30 gives span 10800, elapsed 5400, ratio 0.5
        // and a half-filled track. A zero or negative span yields ratio 0.
        var span = (_next.PrayerTime - previous).TotalSeconds;
        var elapsed = (now - previous).TotalSeconds;
        var ratio = span > 0 ? Math.Clamp(elapsed / span, 0, 1) : 0;
        ProgressFill.Width = ProgressTrack.ActualWidth * ratio;
    }

    private DateTime GetPreviousPrayerTime(DateTime now)
    {
        if (_today != null)
        {
            // Turns each of today's times into a DateTime, keeps those at or before now, and the
            // latest of them wins.
            var todayPrayers = _today.GetAllPrayers()
                .Select(p => AppTime.Today.Add(p.Value.ToTimeSpan()))
                .Where(t => t <= now)
                .ToList();

            if (todayPrayers.Count > 0)
                return todayPrayers.Max();
        }

        // Before today's first prayer (or no data) — assume ~8h of day before the next prayer.
        return _next!.PrayerTime.AddHours(-8);
    }

    private void BuildRows()
    {
        TimesPanel.Children.Clear();
        if (_today == null) return;

        var prayers = _today.GetAllPrayers();
        var now = AppTime.Now;
        var textBrush = (Brush)FindResource("TextBrush");
        var accentBrush = (Brush)FindResource("AccentBrush");

        foreach (var (prayer, name) in RowDefs)
        {
            DateTime time = AppTime.Today.Add(prayers[prayer].ToTimeSpan());
            // When the next prayer falls on the next day, only the Fajr row can be marked. After
            // Isha, for instance, the İmsak row is highlighted with tomorrow's time and the
            // "(yarın)" label.
            bool isNext = _next != null && _next.Prayer == prayer && !(_next.IsNextDay && prayer != PrayerType.Fajr);
            string label = name;
            if (isNext && _next!.IsNextDay)
            {
                time = _next.PrayerTime;            // show the real date (tomorrow)
                label = name + " (yarın)";
            }
            // Rows whose time today has passed are dimmed, but the highlighted row never is, even
            // when its own time today is already past.
            bool passed = !isNext && time <= now;

            var nameText = new TextBlock { Text = label, FontSize = 14 };
            var timeText = new TextBlock
            {
                Text = time.ToString("HH:mm"),
                FontSize = 14,
                FontFamily = new FontFamily("Consolas"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            DockPanel.SetDock(nameText, Dock.Left);
            var dock = new DockPanel();
            dock.Children.Add(nameText);
            dock.Children.Add(timeText);

            var row = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 7, 12, 7),
                Child = dock
            };

            if (isNext)
            {
                row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1E, 0xE0, 0xAF, 0x68));
                nameText.Foreground = accentBrush;
                timeText.Foreground = accentBrush;
                nameText.FontWeight = System.Windows.FontWeights.SemiBold;
                timeText.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            else
            {
                nameText.Foreground = textBrush;
                timeText.Foreground = textBrush;
                if (passed) row.Opacity = 0.42;
            }

            TimesPanel.Children.Add(row);
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_next == null) return;

        // When the next prayer arrives, pull fresh data instead of leaving a stale row.
        if (_next.PrayerTime <= AppTime.Now)
        {
            // Started without awaiting; the return skips drawing a countdown from the stale _next
            // until the refresh replaces it.
            _ = RefreshAsync();
            return;
        }
        UpdateCountdownAndProgress();
    }

    private void UpdateSoundButton()
    {
        SoundButton.Content = ConfigService.Instance.Config.AdhanEnabled ? "🔊 Ses" : "🔇 Ses";
    }

    private void CityButton_Click(object sender, RoutedEventArgs e)
    {
        // Hidden first so the topmost flyout doesn't cover the picker.
        HideFlyout();
        var picker = new CityPickerWindow();
        picker.Show();
    }

    private async void LocateButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the running application is this app's App class.
        if (Application.Current is App app)
            await app.UseWindowsLocation(silent: false);
    }

    private async void SoundButton_Click(object sender, RoutedEventArgs e)
    {
        var config = ConfigService.Instance.Config;
        // Toggled in memory and applied at once, so turning sound off stops any playing adhan
        // before the config is saved.
        config.AdhanEnabled = !config.AdhanEnabled;
        if (!config.AdhanEnabled) AdhanService.Instance.Stop();
        UpdateSoundButton();
        await ConfigService.Instance.SaveAsync();
    }

    private void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = AdhanService.Instance.BaseFolder;
            // Opened through the shell; a missing folder or a failed launch is ignored.
            if (!string.IsNullOrEmpty(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch { }
    }
}
