using Grpc.Net.Client;
using Singular.Protocol;
using Singular.Protocol.V1;

namespace Singular.Host.Tests;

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
