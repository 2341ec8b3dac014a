using Singular.Hub.Protocol.V1;

namespace Singular.Host.Hub;

/// <summary>
/// Backend hook for the team relay: relays a team message from a sender agent to a
/// recipient agent, and lists the teammates of an agent.
/// </summary>
public interface ITeamRelay
{
    /// <summary>
    /// to may be null, and taskId defaults to null so callers can omit it.
    /// </summary>
    Task<RelayTeamMessageResponse> RelayAsync(
        Guid from,
        Guid? to,
        string kind,
        string text,
        string conversationId,
        int hopCount,
        CancellationToken ct,
        Guid? taskId = null);

    /// <summary>
    /// Returns a read-only list.
    /// </summary>
    Task<IReadOnlyList<ManagedTeammate>> ListTeammatesAsync(Guid agentId, CancellationToken ct);
}
