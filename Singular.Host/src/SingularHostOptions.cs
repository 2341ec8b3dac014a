/*
 * Builds the host's settings in three layers: built-in defaults, then SINGULAR_* environment
 * variables, then command-line flags, with each later layer overriding the earlier one. ParseArgs
 * is the entry point. It fills a fresh instance through ApplyEnvironment, walks the arguments, and
 * before returning checks the agent environment text and creates the data directory.
 * ToolLabelList, AgentEnvironmentList and AgentToolArgs turn the raw strings into lists when they
 * are read.
 */
using System.Linq;

namespace Singular.Host;

/// <summary>The host process's command-line options.</summary>
public sealed class SingularHostOptions
{
    /// <summary>Orchestration port.</summary>
    public int OrchestrationPort { get; set; } = 51500;

    private string? _dataDirectory;
    public string DataDirectory
    {
        // The default path is computed on the first read that finds no value, and that path is
        // kept for later reads.
        get => _dataDirectory ??= DefaultDataDir();
        set => _dataDirectory = value;
    }

    public string? AgentSocketPath { get; set; }

    public string? ClaudeAgentExecutable { get; set; }
    public string? ClaudeAgentAssembly { get; set; }

    public string? TeamBridgeExecutable { get; set; }
    public string? TeamBridgeAssembly { get; set; }

    public string? HubUrl { get; set; }
    public string? HubJoinCode { get; set; }
    public string? HubJoinUnder { get; set; }
    public string? MachineName { get; set; }

    /// <summary>The port the host's own plain HTTP health endpoint listens on.</summary>
    public int? HealthPort { get; set; }

    /// <summary>The teams to connect when the host starts connected to a hub.</summary>
    public List<string> Teams { get; } = new();

    /// <summary>
    /// Set for a lender host that reports its local providers to the hub and
    /// serves work delegated to them.
    /// </summary>
    public bool LendAgents { get; set; }

    /// <summary>Tools every agent this host runs is allowed (<c>--allowed-tools</c>).</summary>
    public string? AgentTools { get; set; }

    /// <summary>Tools every agent this host runs is denied (<c>--disallowed-tools</c>).</summary>
    public string? AgentDisallowedTools { get; set; }

    /// <summary>This host's own platform labels, as a comma-separated list (e.g. "windows,dev-tools").</summary>
    public string? ToolLabels { get; set; }

    /// <summary>Set when this host should publish a tool built from this directory.</summary>
    public string? PublishToolDirectory { get; set; }

    /// <summary>The permission mode every agent this host runs is given (<c>--permission-mode</c>).</summary>
    public string? AgentPermissionMode { get; set; }

    /// <summary>Environment entries passed to the agents this host runs.</summary>
    public string? AgentEnvironment { get; set; }

    /// <summary>The process id of the parent that started this host.</summary>
    public int? ParentPid { get; set; }

    /// <summary>
    /// Reading this property fixes DataDirectory to its default if nothing was set. For example,
    /// with DataDirectory "/srv/singular" the result is "Data Source=/srv/singular/singular.db".
    /// </summary>
    public string SqliteConnectionString => "Data Source=" + Path.Combine(DataDirectory, "singular.db");

    public IReadOnlyList<string> ToolLabelList()
    {
        // Null or blank text gives an empty list. Otherwise entries are trimmed, empties dropped,
        // lowercased and deduplicated. For example, " Windows, dev-tools,,WINDOWS " splits to
        // Windows, dev-tools and WINDOWS, lowercases to windows, dev-tools and windows, and ends
        // as windows and dev-tools.
        if (string.IsNullOrWhiteSpace(ToolLabels)) return Array.Empty<string>();
        return ToolLabels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<string> AgentEnvironmentList() =>
        Singular.Runtime.Local.AgentEnvironment.ParseList(AgentEnvironment, "--agent-env / SINGULAR_AGENT_ENV");

    /// <summary>
    /// Each setting adds its flag and value only when it is non-blank, and the pairs always come in
    /// this order. For example, AgentTools "Read" with AgentPermissionMode "plan" gives
    /// --allowed-tools, Read, --permission-mode, plan.
    /// </summary>
    public IReadOnlyList<string> AgentToolArgs()
    {
        var args = new List<string>();
        if (!string.IsNullOrWhiteSpace(AgentTools))
        {
            args.Add("--allowed-tools");
            args.Add(AgentTools);
        }
        if (!string.IsNullOrWhiteSpace(AgentDisallowedTools))
        {
            args.Add("--disallowed-tools");
            args.Add(AgentDisallowedTools);
        }
        if (!string.IsNullOrWhiteSpace(AgentPermissionMode))
        {
            args.Add("--permission-mode");
            args.Add(AgentPermissionMode);
        }
        return args;
    }

    /// <summary>
    /// Environment first, then the command line on top of it. Unknown arguments are ignored.
    /// </summary>
    public static SingularHostOptions ParseArgs(string[] args, Func<string, string?>? env = null)
    {
        var options = new SingularHostOptions();
        // The environment is applied before the loop so that any flag given on the command line
        // overwrites it.
        ApplyEnvironment(options, env ?? Environment.GetEnvironmentVariable);

        // This stays null until the first --team, which lets the code below tell "no --team given"
        // apart from an empty list.
        List<string>? teams = null;
        for (int i = 0; i < args.Length; i++)
        {
            // Flags that take a value advance i past that value. An unmatched argument falls
            // through without advancing, so the value after an unknown flag is matched again as an
            // argument of its own.
            switch (args[i])
            {
                case "--port": options.OrchestrationPort = Port(args, ref i); break;
                case "--data-dir": options.DataDirectory = Value(args, ref i); break;
                case "--socket": options.AgentSocketPath = Value(args, ref i); break;
                case "--claude-exe": options.ClaudeAgentExecutable = Value(args, ref i); break;
                case "--claude-dll": options.ClaudeAgentAssembly = Value(args, ref i); break;
                case "--teambridge-exe": options.TeamBridgeExecutable = Value(args, ref i); break;
                case "--teambridge-dll": options.TeamBridgeAssembly = Value(args, ref i); break;
                case "--hub-url": options.HubUrl = Value(args, ref i); break;
                case "--hub-join-code": options.HubJoinCode = Value(args, ref i); break;
                case "--hub-join-under": options.HubJoinUnder = Value(args, ref i); break;
                case "--machine-name": options.MachineName = Value(args, ref i); break;
                case "--health-port": options.HealthPort = Port(args, ref i); break;
                // This flag only ever sets true, so it cannot turn off SINGULAR_LEND_AGENTS=1.
                case "--lend-agents": options.LendAgents = true; break;
                case "--agent-tools": options.AgentTools = Value(args, ref i); break;
                case "--agent-disallowed-tools": options.AgentDisallowedTools = Value(args, ref i); break;
                case "--agent-permission-mode": options.AgentPermissionMode = Value(args, ref i); break;
                case "--agent-env": options.AgentEnvironment = Value(args, ref i); break;
                case "--tool-labels": options.ToolLabels = Value(args, ref i); break;
                case "--publish-tool": options.PublishToolDirectory = Value(args, ref i); break;
                case "--parent-pid": options.ParentPid = Integer(args, ref i); break;
                // Repeated --team flags accumulate in order.
                case "--team": (teams ??= new List<string>()).Add(Value(args, ref i)); break;
            }
        }

        // Teams named on the command line replace those from the environment.
        if (teams is not null)
        {
            // For example, SINGULAR_TEAMS="a,b" together with --team c leaves Teams as just c.
            options.Teams.Clear();
            options.Teams.AddRange(teams);
        }

        // Validates the agent environment early.
        options.AgentEnvironmentList();
        // Reading DataDirectory here also fixes the default path if none was given.
        Directory.CreateDirectory(options.DataDirectory);
        return options;
    }

    /// <summary>
    /// Only non-blank variables are applied. An invalid port or flag value throws here, even when a
    /// command-line flag would have replaced it.
    /// </summary>
    private static void ApplyEnvironment(SingularHostOptions options, Func<string, string?> env)
    {
        if (Text(env, "SINGULAR_DATA_DIR") is { } dataDir) options.DataDirectory = dataDir;
        if (Text(env, "SINGULAR_SOCKET") is { } socket) options.AgentSocketPath = socket;
        if (Text(env, "SINGULAR_HUB_URL") is { } hubUrl) options.HubUrl = hubUrl;
        if (Text(env, "SINGULAR_HUB_JOIN_CODE") is { } joinCode) options.HubJoinCode = joinCode;
        if (Text(env, "SINGULAR_HUB_JOIN_UNDER") is { } joinUnder) options.HubJoinUnder = joinUnder;
        if (Text(env, "SINGULAR_MACHINE_NAME") is { } machineName) options.MachineName = machineName;
        if (EnvPort(env, "SINGULAR_PORT") is { } port) options.OrchestrationPort = port;
        if (EnvPort(env, "SINGULAR_HEALTH_PORT") is { } healthPort) options.HealthPort = healthPort;
        if (EnvFlag(env, "SINGULAR_LEND_AGENTS") is { } lend) options.LendAgents = lend;
        if (Text(env, "SINGULAR_AGENT_TOOLS") is { } tools) options.AgentTools = tools;
        if (Text(env, "SINGULAR_AGENT_DISALLOWED_TOOLS") is { } disallowed) options.AgentDisallowedTools = disallowed;
        if (Text(env, "SINGULAR_AGENT_PERMISSION_MODE") is { } mode) options.AgentPermissionMode = mode;
        if (Text(env, "SINGULAR_AGENT_ENV") is { } agentEnv) options.AgentEnvironment = agentEnv;
        if (Text(env, "SINGULAR_TOOL_LABELS") is { } labels) options.ToolLabels = labels;
        // Options is fresh at this point, so these entries become the whole team list unless
        // --team replaces them.
        if (Text(env, "SINGULAR_TEAMS") is { } teams)
            options.Teams.AddRange(teams.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static string? Text(Func<string, string?> env, string name)
    {
        string? value = env(name);
        // An empty or whitespace value counts as unset, so it never overrides a default.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static int? EnvPort(Func<string, string?> env, string name)
    {
        string? text = Text(env, name);
        if (text is null) return null;
        // Zero, 70000 and non-numeric text all throw. Only values from 1 to 65535 pass.
        if (!int.TryParse(text, out int port) || port <= 0 || port > 65535)
            throw new ArgumentException(name + " expects a TCP port (1-65535), got '" + text + "'");
        return port;
    }

    private static bool? EnvFlag(Func<string, string?> env, string name)
    {
        string? text = Text(env, name);
        if (text is null) return null;
        // Text can still carry surrounding spaces, so the value is trimmed and lowercased first. "
        // TRUE " reads as true, and anything besides 1, true, 0 or false throws.
        return text.Trim().ToLowerInvariant() switch
        {
            "1" or "true" => true,
            "0" or "false" => false,
            _ => throw new ArgumentException(name + " expects 1/true or 0/false, got '" + text + "'"),
        };
    }

    private static string Value(string[] args, ref int i)
    {
        // For example, args ["--port"] with i=0 gives 1 >= 1 and throws "Missing value for
        // --port". Otherwise the pre-increment leaves i on the value, and the loop's own i++ then
        // steps past it.
        if (i + 1 >= args.Length) throw new ArgumentException("Missing value for " + args[i]);
        return args[++i];
    }

    private static int Integer(string[] args, ref int i)
    {
        // The flag is captured before Value moves i, so the error message names the flag rather
        // than its value. Unlike Port, this accepts zero and negative numbers.
        string flag = args[i];
        string text = Value(args, ref i);
        if (!int.TryParse(text, out int value))
            throw new ArgumentException(flag + " expects an integer, got '" + text + "'");
        return value;
    }

    private static int Port(string[] args, ref int i)
    {
        // Same 1-65535 rule as EnvPort, applied to a command-line value.
        string flag = args[i];
        string text = Value(args, ref i);
        if (!int.TryParse(text, out int port) || port <= 0 || port > 65535)
            throw new ArgumentException(flag + " expects a TCP port (1-65535), got '" + text + "'");
        return port;
    }

    /// <summary>
    /// The default is a Singular/host folder under the user's application-data folder.
    /// </summary>
    private static string DefaultDataDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Singular", "host");
}
