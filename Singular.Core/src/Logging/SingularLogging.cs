/*
 * Builds a shared Serilog configuration that logs to the console and to a daily rolling
 * compact-JSON file, and resolves a per-application log folder under the user's application data
 * directory.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Singular.Core.Logging;

public static class SingularLogging
{
    public static LoggerConfiguration Base(string applicationName, string logFilePath)
    {
        // Debug and above is kept, but Microsoft and System sources start at Information; every
        // event carries app name and process id, and each file is capped at 1 GiB with seven
        // retained.
        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Information)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
            .MinimumLevel.Override("System", LogEventLevel.Information)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("app", applicationName)
            .Enrich.WithProperty("pid", Environment.ProcessId)
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {app}/{pid} {Message:lj} {Properties:j}{NewLine}{Exception}")
            .WriteTo.File(
                formatter: new CompactJsonFormatter(),
                path: logFilePath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1073741824L);
    }

    public static string ResolveLogDirectory(string subDir)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Singular", "logs", subDir);
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(dir);
        return dir;
    }
}
