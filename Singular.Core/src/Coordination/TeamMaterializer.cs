using System.Text.Json;
using Singular.Contracts;
using Singular.Core.Teams;

namespace Singular.Core.Coordination;

/// <summary>
/// Materializes a team template (a TeamProfile, or saved stored markdown) into instance
/// AgentDefinitions.
///
/// Teams are not living topology: TeamProfile is inert and fully editable, and an instance is
/// just an ordinary team with ordinary agents plus membership metadata (`team` config field +
/// TeamRow/AgentRow.TeamId). Member shape translates to the adapter Config dictionary exactly
/// like WorkspaceExtractor does for executable yaml — the runtime adapters never learn teams exist.
/// </summary>
public static class TeamMaterializer
{
    /// <summary>
    /// Matched case-insensitively when counting coordinators, and written lowercased into Config.
    /// </summary>
    public const string RoleConfigKey = "role";
    public const string CoordinatorRole = "coordinator";

    /// <summary>Member tool set → adapter Config["tools"].</summary>
    public const string ToolsConfigKey = "tools";

    /// <summary>Member permission posture → adapter Config["permission_mode"] (stock claude-code posture).</summary>
    public const string PermissionModeConfigKey = "permission_mode";

    /// <summary>Member launch home (LocalProcessAgentFactory honours <c>workdir</c>; tilde-expanded at materialization — Process.Start does not expand ~).</summary>
    public const string WorkdirConfigKey = "workdir";

    /// <summary>
    /// Expands a leading <c>~</c> (or <c>~/</c>) to the current user's profile directory. The shell
    /// is not involved when <c>Process.Start</c> receives an argv directly, so a literal <c>~</c>
    /// becomes the llama-server <c>--model</c> path and dies with <c>failed to open file</c>.
    /// </summary>
    public static string ExpandHome(string path)
    {
        // Only a bare "~" or a "~/" prefix expands. "~user/x", "~\x" and mid-path tildes pass
        // through unchanged.
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // "~/models/a.gguf" becomes Path.Combine(home, "models/a.gguf"). A bare "~" becomes
            // Path.Combine(home, ""), which is the home directory itself.
            return Path.Combine(home, path.Length > 2 ? path[2..] : "");
        }

        return path;
    }

    public static IReadOnlyList<AgentDefinition> Materialize(StoredTeam template, TeamId teamId)
    {
        // Rejected before any AgentId is allocated, so a failed materialization creates no agents.
        if (template.Members.Count == 0)
            throw new InvalidOperationException($"Team template '{template.Slug}' has no members to instantiate");

        // Zero coordinators is allowed. Only two or more is rejected.
        var coordinatorCount = template.Members.Count(IsCoordinator);
        if (coordinatorCount > 1)
            throw new InvalidOperationException(
                $"Team template '{template.Slug}' declares {coordinatorCount} coordinators; at most one is allowed");

        // No workdir synthesis: memory/report paths are genuinely per-agent
        // (MemoryPathContract / AgentCapabilityContract read each member's own Extra), so a
        // team-level default would collapse them all into one directory.
        return template.Members.Select(m => new AgentDefinition(
            AgentId.New(), m.Name, m.AgentType, teamId, BuildConfig(m))).ToList();
    }

    /// <summary>
    /// A member without a role entry is not a coordinator. "Coordinator" and "COORDINATOR" both
    /// count.
    /// </summary>
    private static bool IsCoordinator(StoredMember m) =>
        m.Extra.TryGetValue(RoleConfigKey, out var role)
        && string.Equals(role, CoordinatorRole, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each key is written only when the member supplies a non-blank value, so adapters see the key
    /// as absent rather than empty.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> BuildConfig(StoredMember m)
    {
        var config = new Dictionary<string, JsonElement>();
        if (!string.IsNullOrWhiteSpace(m.Model))
            config["model"] = JsonSerializer.SerializeToElement(m.Model);
        // The system prompt is trimmed. The model string is copied as given.
        if (!string.IsNullOrWhiteSpace(m.SystemPrompt))
            config["system"] = JsonSerializer.SerializeToElement(m.SystemPrompt.Trim());
        // Lowercased here, so downstream readers can compare the stored role ordinally, e.g.
        // "Coordinator" is stored as "coordinator".
        if (m.Extra.TryGetValue(RoleConfigKey, out var role) && !string.IsNullOrWhiteSpace(role))
            config[RoleConfigKey] = JsonSerializer.SerializeToElement(role.ToLowerInvariant());
        // An empty tool list leaves the key out entirely instead of storing [].
        if (m.Tools.Count > 0)
            config[ToolsConfigKey] = JsonSerializer.SerializeToElement(m.Tools);
        // Trimmed before expansion, so " ~/repo " expands. Untrimmed, the leading space would stop
        // "~/" from matching.
        if (m.Extra.TryGetValue(WorkdirConfigKey, out var workdir) && !string.IsNullOrWhiteSpace(workdir))
            config[WorkdirConfigKey] = JsonSerializer.SerializeToElement(ExpandHome(workdir.Trim()));
        // Trimmed and copied through without checking it against any known mode.
        if (m.Extra.TryGetValue(PermissionModeConfigKey, out var permission) && !string.IsNullOrWhiteSpace(permission))
            config[PermissionModeConfigKey] = JsonSerializer.SerializeToElement(permission.Trim());
        return config;
    }
}
