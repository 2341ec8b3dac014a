/*
 * Handles the settings view model's OpenUrl interaction with the top level's launcher, keeping one
 * registration at a time and dropping it when the view leaves the visual tree.
 */
using Avalonia.Controls;
using Singular.Desktop.ViewModels;
using System;
using System.Reactive.Disposables;
using ReactiveUI;

namespace Singular.Desktop.Views;

/// <summary>Settings page — appearance, hub, central and about.</summary>
public sealed partial class SettingsView : UserControl
{
    // Open URLs through the top level's launcher — no direct Process.Start.
    private readonly SerialDisposable _openUrl = new();

    public SettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Setting the serial disposable to null disposes the current handler registration.
        DetachedFromVisualTree += (_, _) => _openUrl.Disposable = null;
    }

    /// <summary>
    /// Each new registration replaces and disposes the previous one, and a DataContext that is not
    /// a SettingsViewModel leaves no handler registered.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e) =>
        _openUrl.Disposable = (DataContext as SettingsViewModel)?.OpenUrl.RegisterHandler(async ctx =>
        {
            var top = TopLevel.GetTopLevel(this);
            if (top is not null) await top.Launcher.LaunchUriAsync(ctx.Input);
            // Output is set even when no top level exists, so the interaction completes either
            // way.
            ctx.SetOutput(ReactiveUI.Primitives.RxVoid.Default);
        });
}
