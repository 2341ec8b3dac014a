/*
 * Fixtures for the hub suite. TestHub runs the hub server inside the test process on a port the OS
 * picks, and TestHost launches Singular.Host as a child process with its own temp data dir, free
 * port and Unix socket, plus hub arguments from the caller. Tests read the hub's HubState
 * directly, and the host's credential and machine id files, to compare what both sides hold.
 * EventuallyAsync polls for conditions that only become true after a heartbeat or push.
 */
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
        // Port 0 lets the OS choose the port; Warning as the default log level keeps routine hub
        // logging out of test output.
        var app = HubServer.Build([
            "--urls", "http://127.0.0.1:0",
            "--Hub:Email", Email, "--Hub:Password", Password, "--Hub:JoinCode", JoinCode, "--Hub:StateFile", "",
            "--Logging:LogLevel:Default", "Warning",
        ]);
        await app.StartAsync();
        // Urls holds the bound address only after StartAsync, and Single expects exactly one
        // listener.
        return new TestHub(app, app.Urls.Single());
    }

    /// <summary>Stops at once, dropping its open streams as a hub that goes away does.</summary>
    public Task AbortAsync() => _app.StopAsync(new CancellationToken(canceled: true));

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// One host (Singular.Host.dll) with its own data dir, port and socket: one machine.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly ChildProcess _process;

    private TestHost(ChildProcess process, string dataDir, int port)
    {
        _process = process;
        DataDir = dataDir;
        Port = port;
    }

    public string DataDir { get; }
    public int Port { get; }
    /// <summary>
    /// The file where the host keeps the credential the hub issued it; StoredCredential reads it.
    /// </summary>
    public string CredentialPath => Path.Combine(DataDir, "hub-credential.json");
    public IEnumerable<string> Lines => _process.Lines;

    /// <summary>Starts a host; <paramref name="prepare"/> may put files in its data dir first.</summary>
    public static TestHost Start(string name, IEnumerable<string> hubArgs, Action<string>? prepare = null, Dictionary<string, string>? env = null)
    {
        var dataDir = Directory.CreateTempSubdirectory("singular-hub-test-").FullName;
        // prepare runs before the process starts, so it can seed files the host reads at startup,
        // such as machine.id or a credential file.
        prepare?.Invoke(dataDir);
        var port = ChildProcess.FreePort();
        env ??= [];
        // Log files go to the data dir, not the user's.
        env["XDG_CONFIG_HOME"] = dataDir;
        // The hub arguments are appended after the data dir, socket and machine name.
        var process = ChildProcess.Start("Singular.Host.dll",
            ["--port", port.ToString(), "--data-dir", dataDir, "--socket", Path.Combine(dataDir, "agent.sock"), "--machine-name", name, .. hubArgs],
            env, dataDir);
        return new TestHost(process, dataDir, port);
    }

    public Task<string> WaitForLineAsync(string text, TimeSpan timeout, int count = 1) => _process.WaitForLineAsync(text, timeout, count);

    /// <summary>
    /// Returns null when the file is missing; otherwise the file is JSON whose Credential property
    /// holds the string.
    /// </summary>
    public string? StoredCredential() =>
        File.Exists(CredentialPath)
            ? JsonDocument.Parse(File.ReadAllText(CredentialPath)).RootElement.GetProperty("Credential").GetString()
            : null;

    /// <summary>
    /// machine.id holds a GUID as text; surrounding whitespace is trimmed before parsing, and a
    /// missing file throws.
    /// </summary>
    public Guid MachineId => Guid.Parse(File.ReadAllText(Path.Combine(DataDir, "machine.id")).Trim());

    public async ValueTask DisposeAsync()
    {
        await _process.DisposeAsync();
        // Cleanup errors from files still in use or locked are swallowed so that disposal does not
        // fail the test.
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Polls <paramref name="probe"/> until it yields a value.</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, TimeSpan timeout, string what) where T : class
    {
        // Probes every 250 ms until the probe yields a non-null value or the deadline passes; with
        // a 60 s timeout that is roughly 240 tries, and then a TimeoutException carrying what.
        // Exceptions thrown by the probe propagate at once.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (await probe() is { } value) return value;
            await Task.Delay(250);
        }
        throw new TimeoutException(what);
    }
}
