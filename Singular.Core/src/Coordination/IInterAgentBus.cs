using Singular.Contracts;

namespace Singular.Core.Coordination;

/// <summary>
/// Team-scoped inter-agent messaging. Direct messages are
/// byte-identical API sends and draw from the recipient's existing queue slot; coordinator routing
/// carries origin metadata and a hop counter that caps relay loops; delegation is the coordinator →
/// member instruction path.
/// </summary>
public interface IInterAgentBus
{
    Task<IReadOnlyList<TeammateInfo>> ListTeammatesAsync(AgentId requester, CancellationToken ct);

    /// <summary>
    /// hopCount is the relay count carried so far. conversationId may be null when the message
    /// starts no thread.
    /// </summary>
    Task<Guid> SendToTeammateAsync(
        AgentId from,
        AgentId to,
        InterAgentRoutingMode mode,
        string text,
        string? conversationId,
        int hopCount,
        CancellationToken ct);

    /// <summary>
    /// The receipt's task id is what the member later passes to ReportResultAsync.
    /// </summary>
    Task<DelegationReceipt> DelegateTaskAsync(AgentId from, AgentId to, string task, CancellationToken ct);

    /// <summary>
    /// taskId ties the result back to the delegation it answers.
    /// </summary>
    Task<Guid> ReportResultAsync(AgentId from, Guid taskId, string result, CancellationToken ct);
}
