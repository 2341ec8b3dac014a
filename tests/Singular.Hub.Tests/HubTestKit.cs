using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Singular.Stubs.Hub;

namespace Singular.Hub.Tests;

/// <summary>The stand-in hub, in this process, on a free port.</summary>
public sealed class TestHub : IAsyncDisposable
{
    public const string Email = "owner@example.com";
    public const string Password = "secret-pw";
    public const string JoinCode = "JOIN-TEST";

    private readonly WebApplication _app;

    private TestHub(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    public string Url { get; }
    public HubState State => _app.Services.GetRequiredService<HubState>();

    public static async Task<TestHub> StartAsync()
    {
        var app = HubServer.Build([
            "--urls", "http://127.0.0.1:0",
            "--Hub:Email", Email, "--Hub:Password", Password, "--Hub:JoinCode", JoinCode, "--Hub:StateFile", "",
            "--Logging:LogLevel:Default", "Warning",
        ]);
        await app.StartAsync();
        return new TestHub(app, app.Urls.Single());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// One host process (Singular.Host.dll from the build output) with its own data dir, port and
/// socket: one machine. Its console lines are kept for the test to wait on.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();

    private TestHost(Process process, string dataDir, int port)
    {
        _process = process;
        DataDir = dataDir;
        Port = port;
    }

    public string DataDir { get; }
    public int Port { get; }
    public string CredentialPath => Path.Combine(DataDir, "hub-credential.json");
    public IEnumerable<string> Lines => _lines;

    /// <summary>Starts a host; <paramref name="prepare"/> may put files in its data dir first.</summary>
    public static TestHost Start(string name, IEnumerable<string> hubArgs, Action<string>? prepare = null)
    {
        var dataDir = Directory.CreateTempSubdirectory("singular-hub-test-").FullName;
        prepare?.Invoke(dataDir);
        var port = FreePort();
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = dataDir,
        };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Singular.Host.dll"),
                     "--port", port.ToString(), "--data-dir", dataDir, "--socket", Path.Combine(dataDir, "agent.sock"),
                     "--machine-name", name }.Concat(hubArgs))
            start.ArgumentList.Add(arg);
        // Log files go to the data dir, not the user's.
        start.Environment["XDG_CONFIG_HOME"] = dataDir;

        var process = Process.Start(start)!;
        var host = new TestHost(process, dataDir, port);
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) host._lines.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) host._lines.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return host;
    }

    /// <summary>Waits until <paramref name="count"/> console lines contain <paramref name="text"/>.</summary>
    public async Task<string> WaitForLineAsync(string text, TimeSpan timeout, int count = 1)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var matches = _lines.Where(l => l.Contains(text, StringComparison.Ordinal)).ToList();
            if (matches.Count >= count) return matches[count - 1];
            if (_process.HasExited) break;
            await Task.Delay(200);
        }
        throw new TimeoutException($"no line with '{text}' (x{count}); the host said:\n{string.Join('\n', _lines)}");
    }

    public string? StoredCredential() =>
        File.Exists(CredentialPath)
            ? JsonDocument.Parse(File.ReadAllText(CredentialPath)).RootElement.GetProperty("Credential").GetString()
            : null;

    public Guid MachineId => Guid.Parse(File.ReadAllText(Path.Combine(DataDir, "machine.id")).Trim());

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Polls <paramref name="probe"/> until it yields a value.</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, TimeSpan timeout, string what) where T : class
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (await probe() is { } value) return value;
            await Task.Delay(250);
        }
        throw new TimeoutException(what);
    }
}
