/*
 * Turns a command-line argument array into an immutable set of agent settings by scanning it once
 * from left to right. Each recognised flag takes the next element as its value through NextArg,
 * which also moves the shared loop index forward. Comma-separated tool values are split and
 * de-duplicated by ToolList. Required values are checked only after the whole array has been read.
 */
using System.Linq;

namespace Singular.Agents.Claude;

/// <summary>
/// Parsed CLI arguments for a Claude-backed agent sandbox process.
/// Required: <see cref="AgentId"/> and <see cref="SocketPath"/>.
/// Optional: <see cref="Model"/>, <see cref="SystemPrompt"/>, <see cref="ClaudeExecutable"/>.
/// </summary>
public sealed record ClaudeAgentArgs(
    string AgentId,
    string SocketPath,
    string? Model,
    string? SystemPrompt,
    string? ClaudeExecutable,
    string? RepoDir,
    string? McpConfigPath,
    string? Role,
    IReadOnlyList<string> AllowedTools,
    IReadOnlyList<string> DisallowedTools,
    IReadOnlyList<string> ExtraAllowedTools,
    IReadOnlyList<string> ExtraDisallowedTools,
    IReadOnlyList<string> PluginDirectories,
    string? PermissionMode)
{
    /// <summary>
    /// Parses CLI arguments into a <see cref="ClaudeAgentArgs"/> instance.
    /// Throws <see cref="ArgumentException"/> if required args are absent or an unknown flag is encountered.
    /// </summary>
    public static ClaudeAgentArgs Parse(string[] args)
    {
        string? agentId = null;
        string? socketPath = null;
        string? model = null;
        string? systemPrompt = null;
        string? claudeExe = null;
        string? repoDir = null;
        string? mcpConfigPath = null;
        string? role = null;
        IReadOnlyList<string> allowedTools = [];
        IReadOnlyList<string> disallowedTools = [];
        var extraAllowedTools = new List<string>();
        var extraDisallowedTools = new List<string>();
        var pluginDirectories = new List<string>();
        string? permissionMode = null;

        // A repeated scalar flag overwrites its earlier value, so the last occurrence wins.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--agent-id": agentId = NextArg(args, ref i); break;
                case "--socket": socketPath = NextArg(args, ref i); break;
                case "--model": model = NextArg(args, ref i); break;
                case "--system": systemPrompt = NextArg(args, ref i); break;
                case "--claude-exe": claudeExe = NextArg(args, ref i); break;
                case "--repo": repoDir = NextArg(args, ref i); break;
                case "--mcp-config": mcpConfigPath = NextArg(args, ref i); break;
                case "--role": role = NextArg(args, ref i); break;
                // A repeated --allowed-tools or --disallowed-tools replaces the earlier list
                // rather than adding to it.
                case "--allowed-tools": allowedTools = ToolList(NextArg(args, ref i)); break;
                case "--disallowed-tools": disallowedTools = ToolList(NextArg(args, ref i)); break;
                case "--permission-mode": permissionMode = NextArg(args, ref i); break;
                // The extra tool flags and --plugin-dir accumulate across repeats, for example
                // "--extra-allowed-tools A,B --extra-allowed-tools B,C" collects A, B, B, C here.
                case "--extra-allowed-tools":
                    extraAllowedTools.AddRange(ToolList(NextArg(args, ref i)));
                    break;
                case "--extra-disallowed-tools":
                    extraDisallowedTools.AddRange(ToolList(NextArg(args, ref i)));
                    break;
                case "--plugin-dir":
                    pluginDirectories.Add(NextArg(args, ref i));
                    break;
                // Any element that is not a known flag lands here, including a stray value with no
                // flag before it.
                default:
                    throw new ArgumentException($"Unknown arg: {args[i]}");
            }
        }

        // An empty string still counts as present; only a flag that never appeared leaves its
        // value null, and an empty args array ends up here.
        if (agentId is null || socketPath is null)
            throw new ArgumentException(
                "Required args: --agent-id GUID --socket PATH " +
                "[--model X] [--system X] [--claude-exe PATH] " +
                "[--repo DIR] [--mcp-config PATH] [--role ROLE] " +
                "[--allowed-tools A,B] [--disallowed-tools A,B] " +
                "[--extra-allowed-tools A,B] [--extra-disallowed-tools A,B] " +
                "[--plugin-dir DIR] [--permission-mode MODE]");

        // Distinct keeps each entry's first occurrence in order, so the A, B, B, C example becomes
        // A, B, C.
        return new ClaudeAgentArgs(
            agentId,
            socketPath,
            model,
            systemPrompt,
            claudeExe,
            repoDir,
            mcpConfigPath,
            role,
            allowedTools,
            disallowedTools,
            [.. extraAllowedTools.Distinct(StringComparer.Ordinal)],
            [.. extraDisallowedTools.Distinct(StringComparer.Ordinal)],
            [.. pluginDirectories.Distinct(StringComparer.Ordinal)],
            permissionMode);
    }

    private static string NextArg(string[] args, ref int i)
    {
        // The value is taken as-is even if it starts with "--", so "--model --socket" sets the
        // model to "--socket".
        if (i + 1 >= args.Length)
            throw new ArgumentException($"Missing value for {args[i]}");
        return args[++i];
    }

    /// <summary>
    /// Blank pieces are dropped after trimming, so " Read, ,Write,Read" yields Read, Write, and an
    /// all-comma value yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> ToolList(string raw)
        => [.. raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal)];
}
