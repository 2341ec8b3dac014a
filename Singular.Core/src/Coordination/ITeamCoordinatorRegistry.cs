using Singular.Contracts;

namespace Singular.Core.Coordination;

/// <summary>
/// Resolves and hydrates the process's team coordinators. A
/// coordinator is created lazily per (host, team) pair rather than eagerly on membership changes,
/// so the registry carries no EF writes on the agent CRUD path.
/// </summary>
public interface ITeamCoordinatorRegistry
{
    /// <summary>The coordinator for <paramref name="team"/>, hydrated from persisted membership on first use.</summary>
    Task<ITeamCoordinator> GetOrCreateAsync(TeamId team, CancellationToken ct);

    /// <summary>The coordinator that owns <paramref name="agent"/>, or null for genuinely solo agents.</summary>
    Task<ITeamCoordinator> ForAgentAsync(AgentId agent, CancellationToken ct);

    /// <summary>
    /// An agent was assigned to a team (create / update of a member). Creates-or-updates the
    /// coordinator so a coordinator that already exists learns about a mid-run assignment.
    /// </summary>
    Task NotifyAgentAssignedAsync(TeamId team, AgentId agent, string name, CancellationToken ct);

    /// <summary>An agent was removed from its team (delete or reassignment) and no longer surfaces as a member.</summary>
    Task NotifyAgentRemovedAsync(TeamId team, AgentId agent, CancellationToken ct);

    /// <summary>Drops the coordinator for a deleted team.</summary>
    void NotifyTeamDeleted(TeamId team);
}
