/*
 * Lets the user pick a location either by typing to filter a city list or by asking for an
 * IP-based position, and writes the choice to the shared config. Each text change restarts a 160
 * ms delayed search that refills the list. A double-tap or the apply button saves the selected row
 * and closes the window. Auto-locate saves the nearest known city if it lies close enough to the
 * fix, or else the raw coordinates.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using EzanVakti.Services;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace EzanVakti.Views;

/// <summary>City picker window: searchable city list or one-tap auto-locate.</summary>
public partial class CityPickerWindow : Window
{
    /// <summary>
    /// Token of the pending delayed search; it is replaced on each text change so that only the
    /// newest timer refills the list.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public CityPickerWindow()
    {
        InitializeComponent();
        SearchBox.TextChanged += (_, _) => ScheduleSearch();
        Results.DoubleTapped += (_, _) => Apply();
        ApplyButton.Click += (_, _) => Apply();
        AutoButton.Click += async (_, _) => await AutoLocateAsync();
        Fill(CityService.Instance.Search(null));
        SearchBox.Focus();
    }

    private void ScheduleSearch()
    {
        // Cancelling the previous source makes its timer callback return early, so fast typing
        // gives one search 160 ms after the last change.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        var query = SearchBox.Text ?? "";
        DispatcherTimer.RunOnce(() =>
        {
            if (token.IsCancellationRequested) return;
            Fill(CityService.Instance.Search(query));
        }, TimeSpan.FromMilliseconds(160));
    }

    private void Fill(System.Collections.Generic.IEnumerable<Models.CityInfo> cities)
    {
        Results.ItemsSource = cities.Select(c => new CityRow { City = c }).ToArray();
        // Preselecting the first row lets Apply work at once without the user clicking a row.
        if (Results.ItemCount > 0) Results.SelectedIndex = 0;
    }

    private async void Apply()
    {
        // With nothing selected, for example when the search matched nothing, nothing is saved and
        // the window stays open.
        if (Results.SelectedItem is not CityRow row) return;
        ConfigService.Instance.UpdateCity(row.City);
        await ConfigService.Instance.SaveAsync();
        Close();
    }

    private async Task AutoLocateAsync()
    {
        AutoButton.IsEnabled = false;
        AutoButton.Content = "Konum aranıyor…";
        try
        {
            var fix = await LocationService.Instance.GetByIpAsync();
            if (fix is null)
            {
                AutoButton.Content = "Konum bulunamadı — elle seçin";
                return;
            }
            var (city, distance) = CityService.Instance.Nearest(fix.Latitude, fix.Longitude);
            // Example: a nearest city at distance 50 is saved as that city; at 120 the fix's
            // coordinates are saved under its city name, or under a fixed label when it has none.
            if (city is not null && distance <= 80.0)
                ConfigService.Instance.UpdateCity(city);
            else
                ConfigService.Instance.UpdateCoordinates(fix.Latitude, fix.Longitude, fix.City ?? "IP Konum");
            await ConfigService.Instance.SaveAsync();
            Close();
        }
        catch
        {
            AutoButton.Content = "Konum bulunamadı — elle seçin";
        }
        finally
        {
            // Re-enabled whether the lookup failed or threw, so the user can retry or pick a city
            // by hand.
            AutoButton.IsEnabled = true;
        }
    }
}

public sealed class CityRow
{
    public required Models.CityInfo City { get; init; }
    public string Name => City.Name;
    public string Sub => $"{City.CountryName} · {City.Method}  ({City.Latitude.ToString("0.00", CultureInfo.InvariantCulture)}" +
                         $", {City.Longitude.ToString("0.00", CultureInfo.InvariantCulture)})";
}
