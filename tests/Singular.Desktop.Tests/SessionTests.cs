using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Desktop.ViewModels.Services;
using Singular.Desktop.Views;
using static Singular.Desktop.Tests.Desktop;

namespace Singular.Desktop.Tests;

public class SessionTests
{
    private static async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenShell()
    {
        // App has made the shell window on its view model, as at start; it is shown here.
        var window = (MainWindow)Lifetime.MainWindow!;
        var vm = (MainWindowViewModel)window.DataContext!;
        window.Show();
        await Until(() => All<ContentControl>(window).Any(c => c.Content == vm.CurrentPage));
        return (window, vm);
    }

    [Fact]
    public Task Rail_navigates_and_theme_toggles_from_top_bar_and_settings_and_is_saved() => Run(async () =>
    {
        var (window, vm) = await OpenShell();
        foreach (var (tip, view) in new[] { ("Teams", typeof(TeamsView)), ("Workspace", typeof(AgentWorkspaceView)),
                     ("Settings", typeof(SettingsView)), ("Dashboard", typeof(DashboardView)) })
        {
            Click(ButtonWithTip(window, tip));
            await Until(() => All<Control>(window).Any(c => c.GetType() == view), what: view.Name);
        }

        var before = CurrentApp.RequestedThemeVariant;
        Click(ButtonWithTip(window, "Toggle theme (switch between dark and light)"));
        await Until(() => CurrentApp.RequestedThemeVariant != before, what: "theme change");
        var saved = new JsonUserSettings(Path.Combine(DataDir, "settings.json")).Theme;
        Assert.Equal(CurrentApp.RequestedThemeVariant == ThemeVariant.Light ? AppTheme.Light : AppTheme.Dark, saved);

        Click(ButtonWithTip(window, "Settings"));
        await Until(() => All<SettingsView>(window).Any());
        Click(ButtonWith(All<SettingsView>(window).Single(), "Toggle"));
        await Until(() => CurrentApp.RequestedThemeVariant == before, what: "theme back");
        Assert.NotEqual(saved, new JsonUserSettings(Path.Combine(DataDir, "settings.json")).Theme);
    });
}
