using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Grpc.Net.Client;
using Singular.Protocol;
using Singular.Protocol.V1;

namespace Singular.Host.Tests;

/// <summary>A dll from this build output run with `dotnet`, its console lines kept to wait on.</summary>
public sealed class ChildProcess : IAsyncDisposable
{
    private readonly ConcurrentQueue<string> _lines = new();

    private ChildProcess(Process process) => Process = process;

    public Process Process { get; }

    public static ChildProcess Start(string dll, IEnumerable<string> args, IReadOnlyDictionary<string, string> env, string workDir)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env) start.Environment[name] = value;
        var child = new ChildProcess(Process.Start(start)!);
        child.Process.OutputDataReceived += (_, e) => { if (e.Data is not null) child._lines.Enqueue(e.Data); };
        child.Process.ErrorDataReceived += (_, e) => { if (e.Data is not null) child._lines.Enqueue(e.Data); };
        child.Process.BeginOutputReadLine();
        child.Process.BeginErrorReadLine();
        return child;
    }

    public async Task<string> WaitForLineAsync(string text, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (_lines.FirstOrDefault(l => l.Contains(text, StringComparison.Ordinal)) is { } line) return line;
            if (Process.HasExited) break;
            await Task.Delay(100);
        }
        throw new TimeoutException($"no line with '{text}'; the process said:\n{string.Join('\n', _lines)}");
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            await Process.WaitForExitAsync();
        }
        Process.Dispose();
    }
}

/// <summary>
/// The stand-in model API and one host started as a user would, with the claude CLI pointed at the
/// stand-in; the tests drive the host over its Orchestration API and its agent socket.
/// </summary>
public sealed class LocalHost : IAsyncLifetime
{
    private ChildProcess? _model;
    private ChildProcess? _host;
    private GrpcChannel? _channel;
    private GrpcChannel? _socketChannel;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("singular-host-test-").FullName;
    public Protocol.V1.Orchestration.OrchestrationClient Client { get; private set; } = null!;
    public InterAgentBus.InterAgentBusClient Bus { get; private set; } = null!;
    /// <summary>What a host needs in its environment for its agents to reach the stand-in model.</summary>
    public IReadOnlyDictionary<string, string> ModelEnvironment { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var modelPort = ChildProcess.FreePort();
        _model = ChildProcess.Start("Singular.Stubs.Model.dll", ["--urls", $"http://localhost:{modelPort}"],
            new Dictionary<string, string>(), DataDir);
        await _model.WaitForLineAsync("Now listening on", TimeSpan.FromSeconds(30));

        var port = ChildProcess.FreePort();
        ModelEnvironment = new Dictionary<string, string>
        {
            ["ANTHROPIC_BASE_URL"] = $"http://localhost:{modelPort}",
            ["ANTHROPIC_API_KEY"] = "placeholder",
            ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1",
            // The CLI offers the team tools to the stand-in model at once rather than behind a search.
            ["ENABLE_TOOL_SEARCH"] = "false",
        };
        _host = StartHost(DataDir, ["--port", port.ToString(), "--agent-env", "ENABLE_TOOL_SEARCH"], new(ModelEnvironment));
        await _host.WaitForLineAsync("READY", TimeSpan.FromSeconds(60));
        _channel = GrpcChannel.ForAddress($"http://localhost:{port}");
        Client = new Protocol.V1.Orchestration.OrchestrationClient(_channel);
        _socketChannel = UdsChannelFactory.Create(Path.Combine(DataDir, "agents.sock"));
        Bus = new InterAgentBus.InterAgentBusClient(_socketChannel);
    }

    /// <summary>`dotnet Singular.Host.dll --data-dir DIR ...`, its log files kept in DIR too.</summary>
    public static ChildProcess StartHost(string dataDir, IEnumerable<string> args, Dictionary<string, string> env)
    {
        env["XDG_CONFIG_HOME"] = dataDir;
        return ChildProcess.Start("Singular.Host.dll", ["--data-dir", dataDir, .. args], env, dataDir);
    }

    public async Task DisposeAsync()
    {
        _channel?.Dispose();
        _socketChannel?.Dispose();
        if (_host is not null) await _host.DisposeAsync();
        if (_model is not null) await _model.DisposeAsync();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<LocalHost>;
