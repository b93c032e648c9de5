/*
 * Fetches a list of image or adhan packs, shows it and installs the selected pack with cancellable
 * progress. The constructor chooses titles, target folder and service by PackKind, then starts
 * loading. The install button starts an install, and while one runs, a second click cancels it
 * through the shared token source. _busy and _cts are the state shared between clicks, progress
 * reports and window closing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using EzanVakti.Services;
using EzanVakti.Util;

namespace EzanVakti.Views;

/// <summary>
/// Paket penceresi — görsel ya da ezan paketini listeler, indirir ve kurar.
/// </summary>
public partial class PackWindow : Window
{
    private readonly PackKind _kind;
    private CancellationTokenSource? _cts;
    private bool _busy;

    public PackWindow() : this(PackKind.Image) { }

    public PackWindow(PackKind kind)
    {
        _kind = kind;
        InitializeComponent();

        Title = kind == PackKind.Image ? "Görsel Paketleri" : "Hazır Ezan";
        TitleText.Text = kind == PackKind.Image ? "EKRAN KORUYUCU GÖRSELLERİ" : "HAZIR EZAN PAKETİ";
        SubtitleText.Text = kind == PackKind.Image
            ? "İndirilen görseller ekran koruyucuda gösterilir."
            : "Yalnızca boş vakit klasörlerine kurulur; kendi ezan dosyalarınız korunur.";

        InstallButton.Click += async (_, _) => await InstallAsync();
        FolderButton.Click += (_, _) => App.OpenInFinder(kind == PackKind.Image ? AppPaths.Slides : AppPaths.Adhans);
        // Cancels any running install when the window closes. When idle, _cts is null and nothing
        // happens.
        Closed += (_, _) => _cts?.Cancel();

        // Loading is not awaited. Its errors are caught inside LoadAsync and shown in the status
        // line.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Liste alınıyor…";
        InstallButton.IsEnabled = false;
        try
        {
            var packs = _kind == PackKind.Image
                ? await ImagePackService.Instance.GetPacksAsync()
                : await AdhanPackService.Instance.GetPacksAsync();

            PackList.ItemsSource = packs.Select(p => new PackRow { Pack = p }).ToArray();
            // Selecting the first row gives Install a target without a user choice.
            if (PackList.ItemCount > 0) PackList.SelectedIndex = 0;
            StatusText.Text = packs.Count == 0 ? "Paket bulunamadı." : "";
            InstallButton.IsEnabled = packs.Count > 0;
        }
        catch (Exception ex)
        {
            // On failure the install button stays disabled from the step above.
            StatusText.Text = "Liste alınamadı: " + ex.Message;
        }
    }

    private async Task InstallAsync()
    {
        // While an install runs, the same button acts as cancel instead of starting a second
        // install.
        if (_busy)
        {
            _cts?.Cancel();
            return;
        }
        if (PackList.SelectedItem is not PackRow row) return;

        _busy = true;
        _cts = new CancellationTokenSource();
        InstallButton.Content = "İptal";
        Progress.IsVisible = true;

        // Dispatcher.Post lets services call Report from any thread. A null ratio switches the bar
        // to indeterminate.
        void Report(string text, double? ratio)
            => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A report that runs after the install has ended would cover its result.
                if (!_busy) return;
                StatusText.Text = text;
                Progress.IsIndeterminate = ratio is null;
                if (ratio is { } v) Progress.Value = v;
            });

        try
        {
            string done;
            if (_kind == PackKind.Image)
            {
                var n = await ImagePackService.Instance.InstallAsync(row.Pack, Report, _cts.Token);
                done = $"Tamam — {n} görsel kuruldu.";
            }
            else
            {
                var (placed, existing) = await AdhanPackService.Instance.InstallAsync(row.Pack, Report, _cts.Token);
                // For example, placed 3 and existing 2 gives "3 vakit kuruldu, 2 vakit zaten
                // doluydu".
                done = existing > 0
                    ? $"Tamam — {placed} vakit kuruldu, {existing} vakit zaten doluydu."
                    : $"Tamam — {placed} vakit kuruldu.";
            }
            // Reloads the list so it reflects the state after installing. The reload clears the
            // status line, so the result is shown after it.
            await LoadAsync();
            StatusText.Text = done;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "İptal edildi (yarım indirme saklandı).";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Hata: " + ex.Message;
        }
        finally
        {
            // Clearing _busy first turns Report posts that are still queued into no-ops. The
            // button is then restored for the next install.
            _busy = false;
            _cts?.Dispose();
            _cts = null;
            InstallButton.Content = "İndir ve Kur";
            InstallButton.IsEnabled = true;
            Progress.IsVisible = false;
        }
    }
}
