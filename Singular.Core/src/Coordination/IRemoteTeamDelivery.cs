using Singular.Contracts;

namespace Singular.Core.Coordination;

/// <summary>
/// Seam into the mesh Transport service for cross-mind (<c>mesh://</c>) conversational delivery,
/// delegation, and result routing. Deliberately narrow: <see cref="IInterAgentBus"/> never names
/// the wire — it classifies refs as local team members vs remote peers and delegates the latter
/// here. The adapter in Singular.Mesh.Host injects concrete frame construction (Send/Task/Result
/// via <c>SendFrameRpc</c>) and the peer pointer's home; keeping Singular.Core free of mesh types
/// stops the coordination seam growing a reverse dependency on the transport.
/// </summary>
public interface IRemoteTeamDelivery
{
    /// <summary>
    /// Delivers a conversational send addressed to one of this node's own
    /// <c>mesh://{homePeer}/{agent}</c> pointers, enqueuing on the mind's regular queue.
    /// Returns the send id the sender may receipt.
    /// </summary>
    Task<Guid> DeliverFromRemoteTeammateAsync(
        AgentId from,
        string senderName,
        AgentId to,
        string kind,
        string text,
        string? conversationId,
        int hopCount,
        CancellationToken ct,
        Guid? taskId = null);

    /// <summary>
    /// Dispatches a delegation to a remote mind through the caller-supplied <paramref name="relay"/>
    /// (which resolves the recipient's home and wraps a Task frame), persisting a pending
    /// delegation record against the same task id the frame carries. On transport failure
    /// the row is failed and the delegator sees the error as the tool-call result — no silent drop.
    /// </summary>
    Task<DelegationReceipt> DelegateToRemoteTeammateAsync(
        AgentId from,
        AgentId to,
        string task,
        Func<Guid, CancellationToken, Task<Guid>> relay,
        CancellationToken ct);

    /// <summary>True when <paramref name="taskId"/> names a delegation pending on a remote mind (here the delegator).</summary>
    bool IsRemoteTask(Guid taskId);

    /// <summary>
    /// Relays a remote mind's <c>singular_report_result</c> to the delegating agent's home peer,
    /// resolved from the persisted pending row (best-effort), completing that row first so the
    /// Result frame carries the delegation's own nonce. <paramref name="relay"/> wraps the frame.
    /// </summary>
    Task<Guid> ReportToRemoteDelegatorAsync(
        AgentId from,
        Guid taskId,
        string result,
        Func<AgentId, CancellationToken, Task<Guid>> relay,
        CancellationToken ct);
}
