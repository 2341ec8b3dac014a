using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Singular.Core.Coordination;
using Singular.Core.Logging;
using Singular.Core.Orchestration;
using Singular.Core.Persistence;
using Singular.Host;
using Singular.Host.Hub;
using Singular.Host.Orchestration;
using Singular.Host.Tools;
using Singular.Runtime.Abstractions;
using Singular.Runtime.Local;
using Serilog;
using Serilog.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Singular.Host;

/// <summary>
/// The SydaVan host process. Loaded persistently by clients (team-leader, an MCP server,
/// or <c>singular</c> CLI). Hosts the orchestrator gRPC API and the HTTP orchestration REST API,
/// and owns local agent processes.
/// </summary>
public class Program
{
    public static async Task<int> Main(string[] args)
    {
        var hostOptions = SingularHostOptions.ParseArgs(args);
        Log.Logger = SingularLogging.Base("singular.host",
                Path.Combine(SingularLogging.ResolveLogDirectory("host"), "host-.log"))
            .CreateLogger();

        // Publish mode runs only the tool publisher and returns its exit code. No web host,
        // database or agent socket is set up.
        if (hostOptions.PublishToolDirectory is not null)
        {
            try { return await ToolPublisher.RunAsync(hostOptions, CancellationToken.None); }
            finally { await Log.CloseAndFlushAsync(); }
        }

        try
        {
            Log.Information(
                "SydaVan host starting. DataDir={DataDir} Port={Port} ToolLabels={ToolLabels}",
                hostOptions.DataDirectory,
                hostOptions.OrchestrationPort,
                string.Join(',', hostOptions.ToolLabelList()));

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Host.UseSerilog();

            var socketPath = hostOptions.AgentSocketPath ?? AgentSocket.DefaultPath(hostOptions.DataDirectory);
            // This runs before ConfigureKestrel binds the Unix socket at socketPath.
            AgentSocket.Prepare(socketPath);

            builder.WebHost.ConfigureKestrel(k =>
            {
                // The gRPC endpoints are HTTP/2 only. Cleartext Kestrel cannot negotiate HTTP/2
                // without TLS, so allowing HTTP/1.1 here would break h2c clients.
                k.ListenLocalhost(hostOptions.OrchestrationPort,
                    o => o.Protocols = HttpProtocols.Http2);
                k.ListenUnixSocket(socketPath,
                    o => o.Protocols = HttpProtocols.Http2);
                if (hostOptions.HealthPort is { } health)
                    // HTTP/1.1 for the optional health endpoint (k8s probes, browsers).
                    k.ListenAnyIP(health, o => o.Protocols = HttpProtocols.Http1);
            });

            // The tool cache is shared by the local-runtime's tool library (Machine scope) and
            // the hub connector (advertises labels + serves apply over OpenFile). It must exist
            // before AddSingularLocalRuntime, hence constructing it here.
            var toolCache = new ToolCache(hostOptions.DataDirectory,
                new SerilogLoggerFactory(Log.Logger).CreateLogger<ToolCache>());
            // The cache is loaded before it is handed to the runtime and the hub connector, so
            // both see the on-disk entries from the start.
            toolCache.LoadFromDisk();

            builder.Services.AddGrpc();
            builder.Services.AddSingularCore(hostOptions.SqliteConnectionString);
            builder.Services.AddSingularLocalRuntime(o =>
            {
                o.DataDirectory = hostOptions.DataDirectory;
                o.AgentSocketPath = socketPath;
                o.ToolLibrary = toolCache;
                o.AgentEnvironmentPassthrough = hostOptions.AgentEnvironmentList();
                // Inject the BCL team-bridge child process to every agent. AgentRuntimeService
                // augments args at Prepare-time with `--team-session <id>` and `--team-label <name>`.
                if (ResolveTeamBridgeSpec(hostOptions) is var (teamBridgeExe, baseTeamBridgeArgs))
                {
                    // With a hub, the bridge's discovery reads the hub-backed store — give it the
                    // hub URL + Ed25519 dir so it mirrors into that store rather than the
                    // filesystem. Without a hub it keeps the filesystem fallback (xcopy /
                    // no-agent-host deployments).
                    var teamBridgeArgs = baseTeamBridgeArgs.ToList();
                    // This uses the same whitespace test as the hub registration below, so the
                    // bridge gets hub arguments exactly when the hub relay is registered.
                    if (!string.IsNullOrWhiteSpace(hostOptions.HubUrl))
                    {
                        teamBridgeArgs.Add("--hub-url");
                        teamBridgeArgs.Add(hostOptions.HubUrl!);
                        teamBridgeArgs.Add("--hub-data-dir");
                        teamBridgeArgs.Add(hostOptions.DataDirectory);
                    }
                    o.TeamBridge = new AgentExecutableSpec(teamBridgeExe, teamBridgeArgs);
                }
                else
                    Log.Warning("TeamBridge assembly not found; agents will run without team tools. "
                              + "Pass --teambridge-dll or --teambridge-exe.");
            });
            // The factory lambda runs only when the container first resolves IAgentFactory, so a
            // missing Claude assembly throws from ResolveClaudeSpec at that point rather than
            // during startup.
            builder.Services.AddSingleton<IAgentFactory>(sp =>
            {
                var (claudeExe, claudeArgs) = ResolveClaudeSpec(hostOptions);
                var spec = new AgentExecutableSpec(
                    ExecutablePath: claudeExe,
                    ExtraArgs: [.. claudeArgs, .. hostOptions.AgentToolArgs()],
                    SupportsMcpConfig: true,
                    SupportsToolPermissions: true,
                    EnvironmentPassthrough: ["ANTHROPIC_*", "CLAUDE_*"]);

                return new LocalProcessAgentFactory(
                    agentType: "claude.code",
                    executable: spec,
                    options: sp.GetRequiredService<LocalRuntimeOptions>(),
                    registry: sp.GetRequiredService<AgentConnectionRegistry>(),
                    launcher: sp.GetRequiredService<IProcessLauncher>(),
                    loggerFactory: sp.GetRequiredService<ILoggerFactory>());
            });

            // Optional OpenAI Assistant agent type — registered only when the agent host is
            // present, so the host isn't hard-coupled to the (absent-by-default) OpenAI runtime.
            var openAiDll = FindAgentAssembly("Singular.Agents.OpenAI");
            // This is a second IAgentFactory registration. Consumers of IEnumerable<IAgentFactory>
            // see both, while a single GetService call returns the last one registered.
            if (openAiDll is not null)
            {
                builder.Services.AddSingleton<IAgentFactory>(sp => new LocalProcessAgentFactory(
                    agentType: "openai.assistant",
                    executable: new AgentExecutableSpec(
                        ExecutablePath: "dotnet",
                        ExtraArgs: [openAiDll],
                        EnvironmentPassthrough: ["OPENAI_*"]),
                    options: sp.GetRequiredService<LocalRuntimeOptions>(),
                    registry: sp.GetRequiredService<AgentConnectionRegistry>(),
                    launcher: sp.GetRequiredService<IProcessLauncher>(),
                    loggerFactory: sp.GetRequiredService<ILoggerFactory>()));
            }
            else
                Log.Warning("Singular.Agents.OpenAI assembly not found; the openai.assistant agent type is unavailable.");

            if (!string.IsNullOrWhiteSpace(hostOptions.HubUrl))
            {
                builder.Services.AddHostedService(sp => new HubConnector(
                    hubUrl: hostOptions.HubUrl!,
                    joinCode: hostOptions.HubJoinCode,
                    dataDirectory: hostOptions.DataDirectory,
                    displayName: hostOptions.MachineName ?? Environment.MachineName,
                    directory: new OrchestratorDirectorySource(
                        sp.GetRequiredService<IOrchestrator>(),
                        hostOptions.LendAgents),
                    dispatcher: new OrchestratorRoutedCallDispatcher(
                        sp.GetRequiredService<IOrchestrator>(),
                        hostOptions.LendAgents),
                    conversations: new OrchestratorConversationSource(
                        sp.GetRequiredService<IOrchestrator>()),
                    log: sp.GetRequiredService<ILogger<HubConnector>>())
                {
                    JoinUnder = hostOptions.HubJoinUnder,
                    ToolCache = toolCache,
                    ToolLabels = hostOptions.ToolLabelList(),
                    Usage = new OrchestratorUsageSource(sp.GetRequiredService<IOrchestrator>()),
                });
                // Hub-backed team relay: team discovery, the inter-agent call bus, and the
                // lead->bridge + human->lead seeding all go through the hub store instead of
                // filesystem mirrors. A single hub-backed instance feeds both the relay service
                // and the bus. Skipped when --hub-url is unset (filesystem fallback applies —
                // xcopy deployments and Pa11 stay filesystem-anchored end-to-end).
                builder.Services.AddSingleton<ITeamRelay>(_ => new HubTeamRelayClient(hostOptions.HubUrl!, hostOptions.DataDirectory));
                // Local teammates through the orchestrator's own bus, the rest through the relay.
                builder.Services.AddSingleton<IInterAgentBus>(sp => new HubRelayedInterAgentBus(
                    (Orchestrator)sp.GetRequiredService<IOrchestrator>(), sp.GetRequiredService<IOrchestrator>(),
                    sp.GetRequiredService<ITeamRelay>(), sp.GetRequiredService<ILogger<HubRelayedInterAgentBus>>()));
            }

            // Config-driven team provisioning: materialize each configured team on startup unless
            // already live; idempotent, so a restart doesn't churn healthy directors.
            if (hostOptions.Teams.Count > 0)
            {
                // Registered only when teams are configured, so the service never starts with an
                // empty list.
                builder.Services.AddHostedService(sp => new TeamProvisioningService(
                    hostOptions.Teams,
                    sp.GetRequiredService<IOrchestrator>(),
                    sp.GetRequiredService<IHostApplicationLifetime>(),
                    sp.GetRequiredService<ILoggerFactory>()));
            }

            // Registrations made after Build are not seen by the container, so every AddX call
            // must come before this.
            var app = builder.Build();

            // Create the database schema if it doesn't exist yet.
            using (var scope = app.Services.CreateScope())
            {
                var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<SingularDbContext>>();
                await using var ctx = await factory.CreateDbContextAsync();
                // EnsureCreated builds the schema only when the database does not exist; it never
                // alters an existing schema. It runs before RunAsync, so hosted services start
                // against a created schema.
                await ctx.Database.EnsureCreatedAsync();
            }

            app.MapGrpcService<OrchestrationGrpcService>();
            app.MapGrpcService<AgentRuntimeService>();
            app.MapGrpcService<InterAgentGrpcService>();
            app.MapGet("/", () => "SydaVan host");

            // Optional plain-HTTP health endpoint for k8s readiness/liveness probes.
            if (hostOptions.HealthPort is not null)
                app.MapHostHealth();

            // Announce readiness after the host starts listening. The caller (e.g. `singular team
            // start`) watches for this line on stdout to learn the port + agent IPC socket, so it
            // must carry every value the CLI needs; a stdout attach immediately after this sees a
            // live host (Kestrel is bound before ApplicationStarted fires).
            var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
            lifetime.ApplicationStarted.Register(() =>
                Log.Information("READY port={Port} socket={Socket} healthPort={HealthPort}",
                    hostOptions.OrchestrationPort, socketPath, hostOptions.HealthPort));

            // A zero or negative pid is treated as no parent, and the host runs until stopped.
            if (hostOptions.ParentPid is { } parentPid && parentPid > 0)
            {
                // Co-terminate when the launching CLI exits. We don't trust the user to
                // remember to stop the host; if the parent is gone, we should be too.
                Process? parent = null;
                // GetProcessById throws ArgumentException when no process has that id. Returning
                // here exits with 0 before the app runs; the finally block still flushes the log.
                try { parent = Process.GetProcessById(parentPid); }
                catch (ArgumentException) { Log.Warning("Parent process {Pid} already gone at host startup; exiting", parentPid); return 0; }

                // Fire-and-forget: the watcher's faults are logged at Debug and never reach Main.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The wait is tied to ApplicationStopping, so a host shutting down for
                        // another reason cancels it. That cancellation lands in the swallowed
                        // OperationCanceledException.
                        await parent!.WaitForExitAsync(lifetime.ApplicationStopping);
                        Log.Warning("Parent process {Pid} exited; stopping host", parentPid);
                        lifetime.StopApplication();
                    }
                    catch (OperationCanceledException) { /* host stopped on its own */ }
                    catch (Exception cex) { Log.Debug(cex, "parent watcher ended"); }
                    finally { parent!.Dispose(); }
                });
            }

            await app.RunAsync();
            // A parent-triggered stop also returns 0, since StopApplication ends RunAsync
            // normally.
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from setup, schema creation or the run loop ends the process with exit
            // code 1.
            Log.Fatal(ex, "Host terminated unexpectedly");
            return 1;
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }

    internal static (string exe, IReadOnlyList<string> args) ResolveClaudeSpec(SingularHostOptions options)
    {
        // An executable override counts only if the file exists; otherwise this falls through to
        // the assembly lookup.
        if (!string.IsNullOrEmpty(options.ClaudeAgentExecutable) &&
            File.Exists(options.ClaudeAgentExecutable))
        {
            return (options.ClaudeAgentExecutable, []);
        }

        // An explicit assembly path is used as given, without an existence check.
        var dll = options.ClaudeAgentAssembly ?? FindAgentAssembly("Singular.Agents.Claude")
                  ?? throw new InvalidOperationException(
                      "Could not locate Singular.Agents.Claude assembly. Pass --claude-dll or --claude-exe.");
        return ("dotnet", [dll]);
    }

    internal static (string exe, IReadOnlyList<string> args)? ResolveTeamBridgeSpec(SingularHostOptions options)
    {
        // Same precedence as ResolveClaudeSpec, but a missing assembly returns null instead of
        // throwing. The caller then logs a warning and agents run without team tools.
        if (!string.IsNullOrEmpty(options.TeamBridgeExecutable) &&
            File.Exists(options.TeamBridgeExecutable))
        {
            return (options.TeamBridgeExecutable, []);
        }
        var dll = options.TeamBridgeAssembly ?? FindAgentAssembly("Singular.Agents.TeamBridge");
        return dll is null ? null : ("dotnet", new[] { dll });
    }

    /// <summary>
    /// Locates an agent-runtime assembly: first next to the host binary (the tool-prepper's
    /// flattened output layout), then in a sibling agent-host project of this solution. Probing
    /// the sibling catches assemblies that build elsewhere — e.g. <c>/build/singular/</c> —
    /// before the prepper has run; the prepper's later output at the same location just matches
    /// the spawned assembly's own version, which satisfies the hub's upgrade gate.
    /// </summary>
    internal static string? FindAgentAssembly(string projectName)
    {
        var binDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        var adjacent = Path.Combine(binDir, projectName + ".dll");
        if (File.Exists(adjacent)) return adjacent;

        // The segment comes from the running runtime, not from any project setting; runtime 10.0
        // gives "net10.0". A sibling built for another framework is not found.
        var tfmSegment = $"net{Environment.Version.Major}.{Environment.Version.Minor}";
        var dir = new DirectoryInfo(binDir);
        // Probes at most six directories: binDir and its five nearest ancestors. From a binDir of
        // <solution>/SydaVan.Host/bin/Debug/net10.0, step 4 reaches <solution>, where
        // <solution>/<projectName>/bin/Debug/net10.0/<projectName>.dll is tried.
        for (var i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            // Debug is tried before Release at each level, so Debug wins when both builds exist.
            foreach (var cfg in new[] { "Debug", "Release" })
            {
                var candidate = Path.Combine(dir.FullName, projectName, "bin", cfg, tfmSegment, projectName + ".dll");
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }
}
