/*
 * Lists downloadable packs for one PackKind, fixed at construction, and installs the selected one
 * through either ImagePackService or AdhanPackService. Loading fills the list and a subtitle built
 * from the installed counts. A download runs on a worker thread through Task.Run with a
 * CancellationTokenSource, and its progress callbacks are marshalled back to the UI thread. _busy
 * and _cts hold the download state shared by the button, the selection handler and window closing.
 * Closing the window cancels any running download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EzanVakti.Services;

namespace EzanVakti.Views;

/// <summary>
/// "Hazır &lt;kind&gt; Paketleri": a panel of ready-made packs that downloads real content
/// with progress and cancel.
///
/// Two flavors of the same flow: Image packs land in the screensaver folder, Adhan packs
/// are split into each prayer's own folder and only empty slots receive audio — so a
/// curated set can never replace the user's own recordings.
/// </summary>
public partial class ImagePackWindow : Window
{
    /// <summary>
    /// Decides the service, the texts and the folder for the whole window lifetime.
    /// </summary>
    private readonly PackKind _kind;
    /// <summary>
    /// Non-null only while a download runs; it is created at the start and disposed and cleared in
    /// the finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Keeps selection changes from re-enabling the button mid-download and turns the next button
    /// click into a cancel.
    /// </summary>
    private bool _busy;

    public ImagePackWindow(PackKind kind = PackKind.Image)
    {
        _kind = kind;
        InitializeComponent();

        // Same window, two contents: the channel is picked by which button opened it.
        if (_kind == PackKind.Adhan)
        {
            Title = "Ezan Vakti — Ezan Paketleri";
            HeaderText.Text = "🔊 Hazır Ezanlar";
        }

        Loaded += async (_, _) => await LoadPacksAsync();
        // Cancelling surfaces as OperationCanceledException in DownloadButton_Click, which handles
        // it there.
        Closing += (_, _) => _cts?.Cancel();
    }

    private async Task LoadPacksAsync()
    {
        SetStatus("Paket listesi alınıyor…");
        try
        {
            if (_kind == PackKind.Adhan)
            {
                PackList.ItemsSource = await AdhanPackService.Instance.GetPacksAsync();
                int installed = AdhanPackService.CountInstalled();
                // There are five adhan slots, so a count of five means every slot is already
                // filled.
                SubtitleText.Text = installed >= 5
                    ? "Beş vaktin de ezanı kurulu. Kendi dosyanız varsa üzerine yazılmaz."
                    : $"{installed}/5 vakitte ezan kurulu. Paket yalnızca BOŞ vakit klasörlerine " +
                      $"kurulur; kendi seçtiğiniz ezanlara dokunulmaz.";
            }
            else
            {
                PackList.ItemsSource = await ImagePackService.Instance.GetPacksAsync();
                int count = ImagePackService.InstalledImageCount();
                SubtitleText.Text = count > 0
                    ? $"Klasörünüzde {count} görsel var. Yeni paket eklemek için seçin; " +
                      $"mevcut görseller silinmez."
                    : "İndirmek istediğiniz paketi seçin. Görseller ekran koruyucu klasörüne eklenir.";
            }
            SetStatus(null);
        }
        catch (Exception ex)
        {
            SetStatus("Paket listesi alınamadı: " + ex.Message);
        }
    }

    private void PackList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_busy) return;
        // The button is enabled only when a DownloadPack is selected.
        DownloadButton.IsEnabled = PackList.SelectedItem is DownloadPack;
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // The same button doubles as cancel while a download runs.
        if (_busy) { _cts?.Cancel(); return; }
        if (PackList.SelectedItem is not DownloadPack pack) return;

        _busy = true;
        _cts = new CancellationTokenSource();
        DownloadButton.Content = "İptal";
        // Locks the list so the selection can't change while the chosen pack installs.
        PackList.IsEnabled = false;
        ProgressPanel.Visibility = Visibility.Visible;
        SetStatus(null);

        try
        {
            string message;
            if (_kind == PackKind.Adhan)
            {
                // Runs off the UI thread and returns installed and skipped slot counts. For
                // example, 3 installed and 2 skipped gives the two-part message.
                var (installed, skipped) = await Task.Run(() => AdhanPackService.Instance.InstallAsync(
                    pack, ReportThreadSafe, _cts.Token));
                message = skipped > 0
                    ? $"✓ {installed} vakte ezan kuruldu. {skipped} vakitte zaten ezan " +
                      $"olduğu için dokunulmadı."
                    : $"✓ {installed} vaktin ezanı kuruldu.";
            }
            else
            {
                int installed = await Task.Run(() =>
                    ImagePackService.Instance.InstallAsync(pack, ReportThreadSafe, _cts.Token));
                message = $"✓ {installed} görsel kuruldu. Ekran koruyucu bir sonraki açılışında kullanır.";
            }

            ProgressPanel.Visibility = Visibility.Collapsed;
            // Reloading refreshes the installed counts shown in the subtitle. It clears the status,
            // so the result is set after it.
            await LoadPacksAsync();
            SetStatus(message);
        }
        catch (OperationCanceledException)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            SetStatus("İndirme iptal edildi. Tekrar başlatırsanız kaldığı yerden devam eder.");
        }
        catch (Exception ex)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            SetStatus("Hata: " + ex.Message);
        }
        finally
        {
            _busy = false;
            // The source is cleared after disposal, so the next click creates a fresh one and
            // Closing has nothing left to cancel.
            _cts?.Dispose();
            _cts = null;
            DownloadButton.Content = "İndir ve Kur";
            // Re-evaluated from the current selection instead of being forced back on.
            DownloadButton.IsEnabled = PackList.SelectedItem is DownloadPack;
            PackList.IsEnabled = true;
        }
    }

    private void Report(string text, double? ratio)
    {
        ProgressText.Text = text;
        // A null ratio means the total is unknown, so the bar switches to indeterminate.
        if (ratio.HasValue)
        {
            ProgressBarCtl.IsIndeterminate = false;
            ProgressBarCtl.Value = ratio.Value;
        }
        else
        {
            ProgressBarCtl.IsIndeterminate = true;
        }
    }

    /// <summary>Reports progress from the worker thread onto the UI thread.</summary>
    private void ReportThreadSafe(string text, double? ratio)
    {
        // BeginInvoke queues the update without waiting, so the worker isn't blocked by the UI.
        Dispatcher.BeginInvoke(() => Report(text, ratio));
    }

    private void SetStatus(string? message)
    {
        StatusText.Text = message ?? "";
        // An empty or null message hides the status line entirely.
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = _kind == PackKind.Adhan
                ? AdhanService.Instance.BaseFolder
                : ImagePackService.TargetFolder;
            // Created first so the shell has a folder to open even before any install.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch { }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
