/*
 * Loads environment variables from a .env file, searching upward from the current directory, then
 * runs the Avalonia app with the classic desktop lifetime and returns its exit code.
 */
using System;

using Avalonia;
using Avalonia.Logging;
using DotNetEnv;
using ReactiveUI.Avalonia;

namespace Singular.Desktop;

internal static class Program {
    [STAThread]
    public static int Main(string[] args) {
        Env.TraversePath().Load();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning)
            .UseReactiveUI(_ => {});
    }
}
