/*
 * Runs two diagnostic modes that Program selects from command-line flags. One checks for an update
 * against a test bundle and reports the result through the exit code. The other loads config and
 * today's prayer data, opens each main window in turn, renders it to a PNG in OutputDir, and
 * exits. Both end the process themselves.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EzanVakti.Models;
using EzanVakti.Services;
using EzanVakti.Platform;
using EzanVakti.Views;

namespace EzanVakti;

/// <summary>
/// İç test: `EzanVakti --shot` → pencereleri PNG'ye (/tmp/ezan-shots). UI değişince görseli doğrulamak için.
/// </summary>
internal static class Preview
{
    public static bool Enabled { get; set; }
    public static string OutputDir { get; set; } = "/tmp/ezan-shots";

    /// <summary>--update-test: güncellemeyi denetler ve hazırlar; hazırlanırsa çıkış kodu 0.</summary>
    public static bool UpdateTest { get; set; }

    /// <summary>
    /// The bundle path is redirected under /tmp before the check, so staging targets that copy. The
    /// exit code is 0 only when a version was staged and 1 otherwise.
    /// </summary>
    public static async Task RunUpdateTestAsync()
    {
        // Test bundle'ı /tmp altında; çalışan build'e dokunulmaz.
        UpdateService.BundlePathOverride = "/tmp/ezan-test/Ezan Vakti.app";
        Console.WriteLine($"mevcut sürüm: {UpdateService.Current}");
        var staged = await UpdateService.Instance.CheckAndStageAsync();
        Console.WriteLine(staged == null
            ? "güncelleme YOK — " + (UpdateService.Instance.LastError ?? "zaten güncel")
            : "hazırlandı: v" + staged + " → " + UpdateService.Instance.StagedApp);
        Environment.Exit(staged == null ? 1 : 0);
    }

    public static async Task RunAsync()
    {
        try { await RunCoreAsync(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("PREVIEW HATASI: " + ex);
            // Stderr is flushed before the process exits so the exception text is not lost. The
            // process then ends with code 1.
            Console.Error.Flush();
            Environment.Exit(1);
        }
    }

    private static async Task RunCoreAsync()
    {
        Console.WriteLine("preview başladı");
        Directory.CreateDirectory(OutputDir);
        // Config loads before any service or window runs, so they see the saved settings. Each
        // window is captured and closed before the next one opens.
        await ConfigService.Instance.LoadAsync();
        AdhanService.Instance.EnsureFolders();

        // Gerçek vakit verisi (UI boş liste göstermesin)
        var today = await PrayerService.Instance.GetTodayPrayerTimesAsync();
        var next = await PrayerService.Instance.GetNextPrayerAsync();

        // Menü çubuğu simgeleri (açık/koyu zemin simülasyonu)
        MenuBarStrip();

        // Ana pencere
        var home = new HomeWindow();
        home.Show();
        home.Update(today, next);
        await Capture(home, 420, (int)home.Height, "home.png");
        home.Close();

        var city = new CityPickerWindow();
        city.Show();
        await Capture(city, 420, 520, "city.png");
        city.Close();

        var packs = new PackWindow(PackKind.Adhan);
        packs.Show();
        // The pack window gets 1.5 s on top of Capture's 900 ms wait.
        await Task.Delay(1500);
        await Capture(packs, 480, 460, "packs.png");
        packs.Close();

        // Ekran koruyucu
        var saver = new ScreensaverWindow();
        // The screensaver is forced to a normal, undecorated 1440×900 window, which matches the
        // capture size.
        saver.Width = 1440; saver.Height = 900;
        saver.WindowState = WindowState.Normal;
        saver.SystemDecorations = SystemDecorations.None;
        saver.Show();
        saver.Update(today, next);
        await Capture(saver, 1440, 900, "screensaver.png");
        saver.Close();

        Environment.Exit(0);
    }

    /// <summary>
    /// Composes both menu bar icon variants into one 460×104 image, with a light 52 px strip above
    /// a dark one.
    /// </summary>
    private static void MenuBarStrip()
    {
        const int w = 460, h = 104;
        var all = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
        using (var ctx = all.CreateDrawingContext())
        {
            ctx.FillRectangle(new SolidColorBrush(Color.Parse("#ECECEC")), new Rect(0, 0, w, 52));
            ctx.FillRectangle(new SolidColorBrush(Color.Parse("#1E1E1E")), new Rect(0, 52, w, 52)); // koyu zemin
            foreach (var dark in new[] { false, true })
            {
                using var bmp = MenuBarIcon.LoadBitmap(dark);
                double y0 = dark ? 52 : 0;
                var src = new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height);
                // The left copy treats the bitmap as @2x, drawing it at half pixel width and 22 px
                // tall. For a 44 px bitmap, y is y0 + (44 − 22)/2 + 4 = y0 + 15.
                double logicalW = bmp.PixelSize.Width / 2.0;   // @2x için mantıksal genişlik
                // yükseklik 22 px sabit
                ctx.DrawImage(bmp, src, new Rect(24, y0 + (44 - bmp.PixelSize.Height / 2.0) / 2 + 4, logicalW, 22));
                // The right copy is drawn at native pixel size. The same 44 px bitmap lands at y0
                // + 4.
                ctx.DrawImage(bmp, src, new Rect(220, y0 + (44 - bmp.PixelSize.Height) / 2.0 + 4, bmp.PixelSize.Width, bmp.PixelSize.Height));
            }
        }
        all.Save(Path.Combine(OutputDir, "menubar.png"));
        all.Dispose();
        Console.WriteLine("→ menubar.png");
    }

    /// <summary>
    /// Resizes the window, waits, and drains queued UI-thread jobs. It then renders exactly
    /// width×height at 96 DPI and saves the file.
    /// </summary>
    private static async Task Capture(Window window, int width, int height, string file)
    {
        window.Width = width; window.Height = height;
        await Task.Delay(900);   // açılış + bağlı görsellerin yüklenmesi
        Dispatcher.UIThread.RunJobs();
        var target = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
        target.Render(window);
        target.Save(Path.Combine(OutputDir, file));
        target.Dispose();
        Console.WriteLine("→ " + file);
    }
}
