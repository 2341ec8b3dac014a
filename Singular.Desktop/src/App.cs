using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Desktop.ViewModels.Services;
using Singular.Desktop.Views;

namespace Singular.Desktop;

/// <summary>
/// Avalonia Application class. Wires DI, theming, view-model-to-view
/// templates, and the shell window.
/// </summary>
public sealed class App : Application {
    /// <summary>
    /// Null until OnFrameworkInitializationCompleted assigns it, so nothing may read it earlier.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    public override void Initialize() {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted() {
        Services = DesktopServices.Build();
        var themes = Services.GetRequiredService<IThemeService>();
        // The app follows every theme change, from the top bar, Settings or the saved choice.
        themes.ThemeChanges.Subscribe(t => RequestedThemeVariant = t == AppTheme.Light ? ThemeVariant.Light : ThemeVariant.Dark);
        // The saved theme is applied before the window is created; App.axaml requests Dark as the
        // starting variant.
        themes.Set(Services.GetRequiredService<IUserSettings>().Theme);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) {
            var shellVm = Services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = shellVm };
            desktop.MainWindow = window;
            // Shutdown waits until the host has stopped. StopAsync runs off the UI thread, which
            // this handler holds.
            desktop.ShutdownRequested += (_, _) => Task.Run(Services.GetRequiredService<HostProcessLauncher>().StopAsync).GetAwaiter().GetResult();
            // Errors from the initial load are swallowed, so the shell window still opens with
            // whatever state it has.
            try { await shellVm.InitializeAsync(); }
            catch { }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
