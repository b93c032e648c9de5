/*
 * Entry point that records the --shot and --update-test flags in Preview before starting the
 * Avalonia desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace EzanVakti;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Preview.Enabled = Array.Exists(args, a => a == "--shot");
        Preview.UpdateTest = Array.Exists(args, a => a == "--update-test");
        // With explicit shutdown mode, closing the last window does not end the process.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
