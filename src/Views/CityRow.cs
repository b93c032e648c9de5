/*
 * Wraps a CityInfo as a list row, passing its Name and Subtitle through.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EzanVakti.Localization;
using EzanVakti.Models;
using EzanVakti.Services;

namespace EzanVakti.Views;

public sealed class CityRow
{
    public required CityInfo City { get; init; }
    public string Name => City.Name;
    public string Subtitle => City.Subtitle;
}
