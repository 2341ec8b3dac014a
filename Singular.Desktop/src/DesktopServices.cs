using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Singular.Contracts;
using Singular.Core.Logging;
using Singular.Core.Projects;
using Singular.Core.Teams;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Desktop.ViewModels.Services;
using Singular.Desktop.Views;

namespace Singular.Desktop;

/// <summary>
/// The desktop's service graph: logging, the host child process and the gRPC client on its port,
/// the stores rooted in the app's data folder (beside settings.json), and the shell view model with
/// the dialogs it opens.
/// </summary>
public static class DesktopServices
{
    /// <summary>The agent type the host serves, with the model ids the team templates name.</summary>
    public static IAgentCatalog Catalog { get; } = new InMemoryAgentCatalog(new[]
    {
        new AgentTypeEntry("claude.code", "Claude Code", "The local claude CLI, on your own subscription", new[]
        {
            new ModelEntry("claude-opus-4-7", "Claude Opus 4.7"),
            new ModelEntry("claude-sonnet-4-6", "Claude Sonnet 4.6"),
            new ModelEntry("claude-sonnet-4-5", "Claude Sonnet 4.5"),
        }),
    });

    /// <summary>
    /// Starts the host before returning. A host that fails to start is logged; the client then
    /// points at a port nothing serves, and the shell reports the failed refresh.
    /// </summary>
    public static IServiceProvider Build()
    {
        // Settings first: they create the data folder (ApplicationData) that the rest is kept under.
        var settings = new JsonUserSettings();
        var dataDir = Path.GetDirectoryName(settings.Path)!;
        Log.Logger = SingularLogging.Base("desktop",
            Path.Combine(SingularLogging.ResolveLogDirectory("desktop"), "desktop-.log")).CreateLogger();

        var services = new ServiceCollection();
        services.AddLogging(b => b.AddSerilog(dispose: true));
        services.AddSingleton<IUserSettings>(settings);
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton(Catalog);
        services.AddSingleton<IClaudeCliProbe, ClaudeCliProbe>();
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<IHubAccess, HubAccess>();
        services.AddSingleton<ICentralAccess>(_ => new CentralAccess());
        services.AddSingleton<HostProcessLauncher>();
        services.AddSingleton<ITeamStore>(sp =>
            new FileSystemTeamStore(Path.Combine(dataDir, "teams"), sp.GetRequiredService<ILogger<FileSystemTeamStore>>()));
        services.AddSingleton<IProjectStore>(sp =>
            new FileSystemProjectStore(Path.Combine(dataDir, "projects"), sp.GetRequiredService<ILogger<FileSystemProjectStore>>()));
        services.AddSingleton<IOrchestrationClient>(sp => new SwitchableOrchestrationClient(
            new GrpcOrchestrationClient(sp.GetRequiredService<HostProcessLauncher>().Port,
                sp.GetRequiredService<ILogger<GrpcOrchestrationClient>>())));
        services.AddSingleton(sp => new MainWindowViewModel(
            sp.GetRequiredService<IOrchestrationClient>(),
            sp.GetRequiredService<IAgentCatalog>(),
            sp.GetRequiredService<IThemeService>(),
            sp.GetRequiredService<IUserSettings>(),
            sp.GetRequiredService<IClaudeCliProbe>(),
            sp.GetRequiredService<ITeamStore>(),
            vm => ShowDialog<AgentDefinition>(new NewAgentDialog { DataContext = vm }),
            sp.GetRequiredService<IGitService>(),
            PickFolderAsync,
            sp.GetRequiredService<IProjectStore>(),
            vm => ShowDialog<StoredProject>(new NewProjectDialog { DataContext = vm }),
            sp.GetRequiredService<IHubAccess>(),
            sp.GetRequiredService<ICentralAccess>()));
        var provider = services.BuildServiceProvider();

        // Run off the UI thread: these awaits would otherwise wait on the thread that blocks here.
        Task.Run(() => Starter.EnsureSeededAsync(provider.GetRequiredService<ITeamStore>(), Path.Combine(dataDir, "teams")))
            .GetAwaiter().GetResult();
        var launcher = provider.GetRequiredService<HostProcessLauncher>();
        try
        {
            Task.Run(() => launcher.StartAsync(CancellationToken.None)).GetAwaiter().GetResult();
            Log.Information("Singular.Host listening on port {Port}", launcher.Port);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Singular.Host did not start");
        }
        return provider;
    }

    /// <summary>The window that is active now (an open dialog), else the shell.</summary>
    private static Window? ActiveWindow()
    {
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return desktop?.Windows.LastOrDefault(w => w.IsActive) ?? desktop?.MainWindow;
    }

    private static async Task<T?> ShowDialog<T>(Window dialog) where T : class =>
        ActiveWindow() is { } owner ? await dialog.ShowDialog<T?>(owner) : null;

    private static async Task<string?> PickFolderAsync()
    {
        if (ActiveWindow() is not { } window) return null;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Choose a folder", AllowMultiple = false });
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
