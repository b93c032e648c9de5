/*
 * Plain row types for list bindings in the views, plus a command that wraps an action.
 */
using System;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using EzanVakti.Services;

namespace EzanVakti.Views;

/// <summary>Display row with a label, a colour and a play command.</summary>
public sealed class MediaRow
{
    public string Label { get; init; } = "";
    public IBrush Color { get; init; } = Brushes.White;
    public System.Windows.Input.ICommand? PlayCommand { get; init; }
}

/// <summary>Minimal ICommand implementation.</summary>
public sealed class SimpleCommand : System.Windows.Input.ICommand
{
    private readonly Action _run;
    public SimpleCommand(Action run) => _run = run;
    /// <summary>
    /// Handlers are discarded because CanExecute never changes, so the event never needs to fire.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    /// <summary>
    /// The parameter is ignored, and every call runs the wrapped action.
    /// </summary>
    public void Execute(object? parameter) => _run();
}

/// <summary>One row of the prayer-times table.</summary>
public sealed class PrayerRow
{
    public string Marker { get; init; } = "";
    public string Name { get; init; } = "";
    public string Time { get; init; } = "";
    public IBrush NameBrush { get; init; } = Brushes.White;
    public IBrush RowBackground { get; init; } = Brushes.Transparent;
}
