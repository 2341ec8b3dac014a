using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Runtime.Abstractions;
using Singular.Tools;

namespace Singular.Runtime.Local;

/// <summary>
/// Validates an agent definition and produces a supervised process for it. Config keys are
/// translated to the executable's own flags through its declared arg map; the factory itself
/// knows nothing about what the executable accepts.
/// </summary>
public sealed partial class LocalProcessAgentFactory : IAgentFactory
{
    /// <summary>
    /// Only string values become flags. A key holding any other JSON kind is left out silently.
    /// </summary>
    private static readonly (string Key, string Flag)[] ConfigArgMap =
        { ("model", "--model"), ("system", "--system"), ("role", "--role") };

    /// <summary>
    /// Tool list arguments an executable receives only when its capability block says
    /// <c>supports_tool_permissions</c>: a CLI whose vocabulary the factory cannot vouch for
    /// would otherwise be handed switches it has never parsed.
    /// </summary>
    private static readonly (string Key, string Flag)[] ToolPermissionArgMap =
        { ("tools", "--allowed-tools"), ("disallowed_tools", "--disallowed-tools") };

    public LocalProcessAgentFactory(
        string agentType,
        AgentExecutableSpec executable,
        LocalRuntimeOptions options,
        AgentConnectionRegistry registry,
        IProcessLauncher launcher,
        ILoggerFactory loggerFactory)
    {
        AgentType = agentType;
        _executable = executable;
        _options = options;
        _registry = registry;
        _launcher = launcher;
        _loggerFactory = loggerFactory;
    }

    private readonly AgentExecutableSpec _executable;
    private readonly LocalRuntimeOptions _options;
    private readonly AgentConnectionRegistry _registry;
    private readonly IProcessLauncher _launcher;
    private readonly ILoggerFactory _loggerFactory;

    public string AgentType { get; }

    public bool CanCreate(AgentDefinition definition) => definition.AgentType == AgentType;

    public Task<IAgent> CreateAsync(AgentDefinition definition, CancellationToken ct)
    {
        // Everything the agent creates lives under its own directory by default, so two
        // agents running the same executable cannot clobber each other's SDK streams.
        var agentDir = Path.Combine(_options.DataDirectory, "agents", definition.Id.ToString());
        Directory.CreateDirectory(agentDir);

        // The work directory falls back to the agent directory when workdir is absent, not a
        // string, or blank. A non-blank value is used untrimmed.
        var workDir = definition.Config.TryGetValue("workdir", out var workdir)
                      && workdir.ValueKind == JsonValueKind.String
                      && !string.IsNullOrWhiteSpace(workdir.GetString())
            ? workdir.GetString()!
            : agentDir;
        Directory.CreateDirectory(workDir);

        var arguments = new List<string>();
        // The executable's own args come first, ahead of --agent-id and --socket. The bridge entry
        // in the MCP config repeats that same order.
        if (_executable.ExtraArgs is not null)
        {
            arguments.AddRange(_executable.ExtraArgs);
        }

        arguments.Add("--agent-id");
        arguments.Add(definition.Id.ToString());
        arguments.Add("--socket");
        arguments.Add(_options.ResolveSocketPath());

        foreach (var (key, flag) in ConfigArgMap)
        {
            if (definition.Config.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String)
            {
                arguments.Add(flag);
                arguments.Add(value.GetString()!);
            }
        }

        if (_executable.SupportsToolPermissions)
        {
            // An agent that names no tools leaves its list flags out entirely, so the CLI's
            // own defaults - the full tool surface - apply rather than a deny-everything set.
            foreach (var (key, flag) in ToolPermissionArgMap)
            {
                var list = ReadStrings(definition.Config, key);
                // An empty or unreadable list adds no flag, which keeps the CLI defaults rather
                // than an empty allow-list.
                if (list is { Count: > 0 })
                {
                    arguments.Add(flag);
                    arguments.Add(string.Join(",", list));
                }
            }

            if (definition.Config.TryGetValue("permission_mode", out var mode)
                && mode.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(mode.GetString()))
            {
                arguments.Add("--permission-mode");
                arguments.Add(mode.GetString()!.Trim());
            }
        }

        // One gate for both runtimes: built-in bridge, redis, and any MCP an installed tool
        // declares all arrive through the same `--mcp-config` switch carrying one JSON shape.
        // Claude cannot accept more than one solely to hear MCP add-ons, so they merge into the
        // bridge's own file rather than arriving as a second occurrence of the flag.
        var logger = _loggerFactory.CreateLogger<LocalProcessAgentFactory>();
        // Library tools are considered only for executables that support tool permissions.
        // Otherwise bundles are ignored entirely. Plugins land under the agent directory at
        // tools/<slug>.
        var materialized = _executable.SupportsToolPermissions
            ? ToolMaterializer.Materialize(_options.ToolLibrary, definition.Config, agentDir, logger)
            : MaterializedTools.None;

        // No config file is written when there is neither a bridge nor a library MCP server, and
        // the flag is then left out too.
        if (_executable.SupportsMcpConfig && (_options.TeamBridge is not null || materialized.McpServers.Count > 0))
        {
            var configPath = WriteMcpConfig(_options.TeamBridge, materialized.McpServers, definition.Id, agentDir);
            arguments.Add("--mcp-config");
            arguments.Add(configPath);
        }

        if (!materialized.IsEmpty)
        {
            foreach (var plugin in materialized.PluginDirectories)
            {
                arguments.Add("--plugin-dir");
                arguments.Add(plugin);
            }

            if (materialized.Grants.Count > 0)
            {
                arguments.Add("--extra-allowed-tools");
                arguments.Add(string.Join(",", materialized.Grants));
            }

            if (materialized.Denies.Count > 0)
            {
                arguments.Add("--extra-disallowed-tools");
                arguments.Add(string.Join(",", materialized.Denies));
            }

            // A tool may carry a mode, but only when the agent did not choose one itself and no
            // other tool disagrees - permission mode is agent-level, so a tool is never allowed
            // to raise or lower the agent's autonomy for the whole agent.
            if (materialized.PermissionMode is { } toolMode
                && !definition.Config.ContainsKey("permission_mode"))
            {
                arguments.Add("--permission-mode");
                arguments.Add(toolMode);
            }
        }

        // The supervised process never sees the host's whole environment: it gets the platform
        // baseline, the host's explicit passthrough set, the executable's own credential contract,
        // and the selected tools' declared needs - each added only when the host actually has it.
        var environment = AgentEnvironment.Build(
            _options.HostEnvironment ?? AgentEnvironment.Current(),
            _executable.EnvironmentPassthrough,
            _options.AgentEnvironmentPassthrough,
            materialized.RequiredEnvironment);

        var launch = new ProcessLaunchSpec(
            _executable.ExecutablePath,
            arguments,
            workDir,
            environment);

        IAgent agent = new LocalAgentProcess(definition, launch, _launcher, _registry, _options, _loggerFactory.CreateLogger<LocalAgentProcess>());
        return Task.FromResult(agent);
    }

    /// <summary>
    /// One stray comma or a plain string where a list belongs must not fail agent creation; an
    /// odd value degrades to "no opinion expressed" rather than to a refused launch.
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(IReadOnlyDictionary<string, JsonElement> config, string key)
    {
        if (!config.TryGetValue(key, out var value))
        {
            return Array.Empty<string>();
        }

        // Same shapes as the bundles selection. Here blank array entries are filtered before
        // trimming, and other JSON kinds give an empty list.
        return value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray()
                                        .Where(static v => v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                                        .Select(static v => v.GetString()!.Trim())
                                        .ToArray(),
            JsonValueKind.String => (value.GetString() ?? string.Empty)
                                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// The bridge is optional: a host may run without team support, in which case the file
    /// carries only what the library's MCP add-ons declare and stays absent when those are none
    /// either.
    /// </summary>
    private string WriteMcpConfig(
        AgentExecutableSpec? bridge,
        IReadOnlyList<McpServerSpec> libraryServers,
        AgentId agentId,
        string scratchDir)
    {
        // Entries are keyed by server name. Library servers are written after the bridge, so a
        // library server named singular-team replaces the bridge entry. Between two library
        // servers with the same name, the last one wins.
        var servers = new Dictionary<string, object>();

        if (bridge is not null)
        {
            var bridgeArgs = new List<string>();
            if (bridge.ExtraArgs is not null)
            {
                // The bridge runs as the same executable in a different role; relative paths in
                // the shared args (dotnet host / DLL path in dev) must be absolute for the
                // config file since Claude launches MCP servers from its own working directory.
                bridgeArgs.AddRange(bridge.ExtraArgs.Select(MakeAbsoluteIfPath));
            }

            bridgeArgs.Add("--agent-id");
            bridgeArgs.Add(agentId.ToString());
            bridgeArgs.Add("--socket");
            bridgeArgs.Add(_options.ResolveSocketPath());

            servers["singular-team"] = new Dictionary<string, object>
            {
                ["command"] = bridge.ExecutablePath,
                ["args"] = bridgeArgs
            };
        }

        foreach (var server in libraryServers)
        {
            servers[server.Server] = new Dictionary<string, object>
            {
                ["command"] = server.Command,
                ["args"] = server.Args.ToList()
            };
        }

        var config = new Dictionary<string, object> { ["mcpServers"] = servers };
        var path = Path.Combine(scratchDir, "singular-mcp.json");
        // The path is fixed inside the agent directory, so each launch overwrites the previous
        // file.
        File.WriteAllText(path, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    /// <summary>
    /// Only args naming an existing file are made absolute, resolved against this process's current
    /// directory. Directories, flags, and relative paths that do not exist from here pass through
    /// unchanged.
    /// </summary>
    private static string MakeAbsoluteIfPath(string arg) =>
        File.Exists(arg) ? Path.GetFullPath(arg) : arg;
}
