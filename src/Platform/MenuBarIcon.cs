using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace EzanVakti.Platform;

/// <summary>Menü çubuğu simgesi: açık ya da koyu menü çubuğu için @2x (44 px yüksek) bitmap.</summary>
public static class MenuBarIcon
{
    public static WindowIcon Current()
    {
        var dark = Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;
        return new WindowIcon(LoadBitmap(dark));
    }

    public static Bitmap LoadBitmap(bool dark) =>
        new(AssetLoader.Open(new Uri($"avares://EzanVakti/Assets/menubar-{(dark ? "dark" : "light")}@2x.png")));
}
