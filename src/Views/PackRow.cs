/*
 * Wraps a DownloadPack as a list row, passing through its name and detail and deriving a status
 * text from how many items are installed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using EzanVakti.Services;

namespace EzanVakti.Views;

/// <summary>Listbox satırı — indirme yok.</summary>
public sealed class PackRow
{
    public required DownloadPack Pack { get; init; }
    public string Name => Pack.Name;
    public string Detail => Pack.Detail;

    public string Status
    {
        get
        {
            if (Pack.IsFullyInstalled) return "kurulu";
            int have = Pack.InstalledCount;
            // With 3 of 5 installed this gives "3/5"; with none installed it gives an empty
            // string.
            return have > 0 ? $"{have}/{Pack.Count}" : "";
        }
    }
}
