using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia;
using Singular.Desktop;
using Singular.Desktop.Services;

namespace Singular.Desktop.Tests;

/// <summary>
/// One headless Avalonia app for the assembly, running the real <see cref="App"/>: its
/// DesktopServices.Build seeds the stores and starts the host. The app's data folder is a temp dir,
/// and the host's agents talk to the stand-in model (stubs/model), started here first.
/// </summary>
public static class Desktop
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "singular-desktop-tests", Guid.NewGuid().ToString("N"));
    public static string DataDir => Path.Combine(ConfigHome, "Singular");
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime;

    static Desktop()
    {
        // The app keeps settings, teams, projects and worktrees under ApplicationData, which follows this.
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        StartModel();
        // The UI thread: the app is set up with the desktop lifetime (App then makes the shell window
        // and loads it, as at start) and the dispatcher runs the tests' work from then on.
        var ready = new TaskCompletionSource<ClassicDesktopStyleApplicationLifetime>();
        new Thread(() =>
        {
            try
            {
                var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                HeadlessApp.BuildAvaloniaApp().SetupWithLifetime(lifetime);
                ready.SetResult(lifetime);
                Dispatcher.UIThread.MainLoop(CancellationToken.None);
            }
            catch (Exception ex) { ready.TrySetException(ex); }
        }) { IsBackground = true, Name = "ui" }.Start();
        Lifetime = ready.Task.GetAwaiter().GetResult();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // The host and its agents go with their process tree; the data folder after them.
            CurrentApp.Services.GetRequiredService<HostProcessLauncher>().StopAsync().Wait(TimeSpan.FromSeconds(5));
            try { Directory.Delete(ConfigHome, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    public static App CurrentApp => (App)Application.Current!;

    /// <summary>
    /// `dotnet Singular.Stubs.Model.dll` on a free port; the app's host and its agents inherit the
    /// environment that points the claude CLI at it.
    /// </summary>
    private static void StartModel()
    {
        var port = ChildProcess.FreePort();
        var model = ChildProcess.Start("Singular.Stubs.Model.dll", ["--urls", $"http://localhost:{port}"], workDir: ConfigHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { model.Process.Kill(true); } catch (InvalidOperationException) { } };
        model.WaitForLineAsync("Now listening on", TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://localhost:{port}");
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "placeholder");
        Environment.SetEnvironmentVariable("CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC", "1");
    }

    public static bool Listening(int port)
    {
        try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>A git repository with one commit on main.</summary>
    public static string GitRepo()
    {
        var dir = Directory.CreateDirectory(Path.Combine(ConfigHome, "repos", Guid.NewGuid().ToString("N"))).FullName;
        Git(dir, "init", "-q", "-b", "main");
        Git(dir, "-c", "user.email=t@example.invalid", "-c", "user.name=t", "commit", "-q", "--allow-empty", "-m", "init");
        return dir;
    }

    public static string Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        return output;
    }

    /// <summary>Runs a test body on the UI thread.</summary>
    public static Task Run(Func<Task> body) => Dispatcher.UIThread.InvokeAsync(body);

    /// <summary>Lets the UI thread work until <paramref name="done"/> holds.</summary>
    public static async Task Until(Func<bool> done, int timeoutMs = 20000, string? what = null)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("waited for " + (what ?? "a condition"));
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    public static IEnumerable<T> All<T>(Visual root) => root.GetVisualDescendants().OfType<T>();

    public static Button ButtonWithTip(Visual root, string tip) =>
        All<Button>(root).Single(b => ToolTip.GetTip(b) as string == tip);

    public static Button ButtonWith(Visual root, string content) =>
        All<Button>(root).Single(b => b.Content as string == content);

    /// <summary>Clicks as a user does: only an enabled button whose command can run.</summary>
    public static void Click(Button button)
    {
        Assert.True(button.IsEffectivelyEnabled, $"button '{button.Content ?? ToolTip.GetTip(button)}' is disabled");
        Assert.True(button.Command!.CanExecute(button.CommandParameter));
        button.Command.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>The app as Program builds it, on the headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseReactiveUI(_ => { })
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}
