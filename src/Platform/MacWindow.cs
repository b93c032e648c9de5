using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace EzanVakti.Platform;

/// <summary>Ekran koruyucu penceresini bulunduğu ekranın tamamına, menü çubuğu ve Dock'un üstüne yayar.</summary>
public static class MacWindow
{
    // NSScreenSaverWindowLevel: above the menu bar, the Dock and other programs' windows.
    private const long ScreenSaverLevel = 1000;

    public static void MakeScreensaver(Window window)
    {
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen != null)
        {
            // Bounds are in pixels; the window's size is in logical units.
            window.Position = screen.Bounds.Position;
            window.Width = screen.Bounds.Width / screen.Scaling;
            window.Height = screen.Bounds.Height / screen.Scaling;
        }
        window.Topmost = true;

        if (OperatingSystem.IsMacOS() && window.TryGetPlatformHandle() is { HandleDescriptor: "NSWindow" } handle)
            SetLevel(handle.Handle, Selector("setLevel:"), ScreenSaverLevel);
    }

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr Selector(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SetLevel(IntPtr window, IntPtr selector, long level);
}
