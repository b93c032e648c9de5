using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EzanVakti.Models;
using EzanVakti.Platform;
using EzanVakti.Services;

namespace EzanVakti.Views;

/// <summary>
/// Full-screen ambient window. The user's own slideshow crossfades behind the live prayer
/// clock, the date and location, the next prayer with its countdown and today's prayer strip.
/// Once the window is armed, any input closes it.
/// </summary>
public partial class ScreensaverWindow : Window
{
    // The slideshow is the user's own folder. An empty folder is the normal state, not an error.
    private static readonly string[] ImageExtensions =
        [".jpg", ".jpeg", ".png", ".webp", ".bmp"];

    private readonly List<string> _files = [];
    private readonly DispatcherTimer _slideTimer = new();
    private readonly Random _random = new();
    private int _index = -1;
    private bool _showingA;
    private bool _armed;
    private bool _loading;

    public ScreensaverWindow()
    {
        InitializeComponent();
        LoadFiles();

        // Input that arrives while the window is still opening must not close it, so arm after a short delay.
        DispatcherTimer.RunOnce(() => _armed = true, TimeSpan.FromMilliseconds(900));
        PointerMoved += (_, _) => Bail();
        PointerPressed += (_, _) => Bail();
        KeyDown += (_, _) => Bail();
        PointerWheelChanged += (_, _) => Bail();

        // Out-of-range settings are pulled into 3–300 s, e.g. 1 becomes 3 and 600 becomes 300.
        var interval = Math.Clamp(ConfigService.Instance.Config.ScreensaverSlideSeconds, 3, 300);
        _slideTimer.Interval = TimeSpan.FromSeconds(interval);
        _slideTimer.Tick += (_, _) => _ = NextSlideAsync();

        if (_files.Count > 0)
        {
            _slideTimer.Start();
            // The first photograph is shown at once rather than after one full interval.
            _ = NextSlideAsync();
        }
        else
        {
            // No images: show only the clock.
            ApplyClockOnlyLayout();
        }

        Opened += (_, _) => MacWindow.MakeScreensaver(this);
        Closed += (_, _) => _slideTimer.Stop();
    }

    private void LoadFiles()
    {
        try
        {
            if (!Directory.Exists(AppPaths.Slides))
                return;

            var files = Directory.EnumerateFiles(AppPaths.Slides)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The sort gives a stable order; shuffling reorders that list by random keys.
            if (ConfigService.Instance.Config.ScreensaverShuffle)
                files = [.. files.OrderBy(_ => _random.Next())];

            _files.AddRange(files);
        }
        catch
        {
            // Unreadable folder — the clock still runs, which is the important part.
        }
    }

    /// <summary>
    /// No images: move the clock block to the centre of the window.
    /// </summary>
    private void ApplyClockOnlyLayout()
    {
        ClockText.FontSize = 132;
        NextName.FontSize = 34;
        NextCountdown.FontSize = 24;
        foreach (var line in ClockBlock.Children.OfType<TextBlock>().Concat(NextBlock.Children.OfType<TextBlock>()))
            line.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

        // Take both blocks out of their columns and place them in the middle of the stage.
        var stage = (Grid)ClockBlock.Parent!;
        // A control can have only one parent, so both blocks must leave the bottom grid before
        // they join the new panel.
        stage.Children.Remove(ClockBlock);
        stage.Children.Remove(NextBlock);

        var centred = new StackPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Spacing = 26
        };
        centred.Children.Add(ClockBlock);
        centred.Children.Add(NextBlock);
        // The panel goes into the image stage, whose layers stay at opacity 0 when there are no
        // files.
        Stage.Children.Add(centred);
    }

    /// <summary>
    /// Crossfades to the next photograph. The opacity transitions on the two layers do the fade.
    /// </summary>
    private async Task NextSlideAsync()
    {
        // A tick that lands while a decode is still running is dropped, not queued, so two decodes
        // never race for the same layer. The flag is set and cleared on the UI thread around the
        // await.
        if (_loading || _files.Count == 0) return;
        _loading = true;
        try
        {
            // The index starts at -1, so the first call shows file 0; after the last file it wraps
            // back to 0.
            _index = (_index + 1) % _files.Count;
            var path = _files[_index];

            // Decode at 1920 px wide so a large photograph is not held in memory at full size.
            var bitmap = await Task.Run(() =>
            {
                try
                {
                    // The decode runs off the UI thread, and the stream is closed once decoding
                    // finishes.
                    using var stream = File.OpenRead(path);
                    return Bitmap.DecodeToWidth(stream, 1920, BitmapInterpolationMode.HighQuality);
                }
                catch
                {
                    return null;
                }
            });

            // A corrupt file: keep the current photograph.
            if (bitmap is null) return;

            var incoming = _showingA ? LayerB : LayerA;
            var outgoing = _showingA ? LayerA : LayerB;
            // The replaced bitmap sits on the hidden layer; it faded out on the previous swap, at
            // least one slide interval ago.
            var old = incoming.Source as Bitmap;
            incoming.Source = bitmap;
            // Both opacities change in the same pass, so the two transitions run together as one
            // crossfade.
            incoming.Opacity = 1;
            outgoing.Opacity = 0;
            // The layers swap roles only after a successful decode. A failed file still advances
            // the index, so it is skipped until the list comes round again.
            _showingA = !_showingA;

            // Free the replaced bitmap after the fade has finished.
            if (old is not null)
                DispatcherTimer.RunOnce(() =>
                {
                    try { old.Dispose(); } catch { }
                }, TimeSpan.FromSeconds(2));
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Updates the clock, date, location, next prayer and the prayer strip.
    /// </summary>
    public void Update(PrayerTimes? today, NextPrayerInfo? next)
    {
        var now = AppTime.Now;
        ClockText.Text = now.ToString("HH:mm");
        // Month and day names are always Turkish, whatever the system culture.
        DateText.Text = now.ToString("dd MMMM yyyy, dddd", new System.Globalization.CultureInfo("tr-TR"));
        LocationText.Text = ConfigService.Instance.GetLocationDisplay();

        if (next is not null)
        {
            NextName.Text = next.PrayerName;
            NextCountdown.Text = next.FormattedTimeRemaining;
        }
        else
        {
            NextName.Text = "";
            NextCountdown.Text = "";
        }

        BuildStrip(today, next?.Prayer);
    }

    private void BuildStrip(PrayerTimes? today, PrayerType? current)
    {
        if (today is null)
        {
            StripPanel.Children.Clear();
            return;
        }

        var times = today.GetAllPrayers().ToList();

        // The cells are built once. Each update after that changes only their text and colours.
        if (StripPanel.Children.Count != times.Count)
        {
            StripPanel.Children.Clear();
            foreach (var pair in times)
            {
                var cell = new StackPanel { Spacing = 1, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                cell.Children.Add(new TextBlock
                {
                    FontSize = 10,
                    LetterSpacing = 1.4,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                });
                cell.Children.Add(new TextBlock
                {
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                });
                StripPanel.Children.Add(cell);
            }
        }

        for (var i = 0; i < times.Count; i++)
        {
            if (StripPanel.Children[i] is not StackPanel cell) continue;
            // The highlighted cell is the next prayer; a null next highlights none.
            var isCurrent = times[i].Key == current;
            ((TextBlock)cell.Children[0]).Text = times[i].Key.GetDisplayName();
            ((TextBlock)cell.Children[0]).Foreground = isCurrent ? Brushes.White : new SolidColorBrush(Color.Parse("#7C879C"));
            ((TextBlock)cell.Children[1]).Text = times[i].Value.ToString(@"HH\:mm");
            ((TextBlock)cell.Children[1]).Foreground = isCurrent
                ? new SolidColorBrush(Color.Parse("#D8B25A"))
                : new SolidColorBrush(Color.Parse("#E4DFD3"));
        }
    }

    private void Bail()
    {
        if (_armed) Close();
    }
}
