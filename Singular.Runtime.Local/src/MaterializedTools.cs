using Singular.Tools;

namespace Singular.Runtime.Local;

/// <summary>An agent's typed tool plan compiled for a connector backend: the MCP servers, plugin dirs, and permission
/// grants/denies/mode to spawn with, plus the host environment variable names the tools need.</summary>
public sealed record MaterializedTools(
    IReadOnlyList<McpServerSpec> McpServers,
    IReadOnlyList<string> PluginDirectories,
    IReadOnlyList<string> Grants,
    IReadOnlyList<string> Denies,
    string? PermissionMode)
{
    /// <summary>
    /// Not counted by IsEmpty, so a plan that only names environment variables still reads as
    /// empty.
    /// </summary>
    public IReadOnlyList<string> RequiredEnvironment { get; init; } = Array.Empty<string>();

    /// <summary>True when the plan materializes to nothing.</summary>
    public bool IsEmpty => McpServers.Count == 0 && PluginDirectories.Count == 0 && Grants.Count == 0 && Denies.Count == 0
        && PermissionMode is null;

    /// <summary>
    /// A shared empty plan. IsEmpty is true on it and its RequiredEnvironment is empty.
    /// </summary>
    public static readonly MaterializedTools None =
        new(Array.Empty<McpServerSpec>(), Array.Empty<string>(),
            Array.Empty<string>(), Array.Empty<string>(), null);
}
