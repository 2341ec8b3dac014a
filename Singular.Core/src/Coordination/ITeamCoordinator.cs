using Singular.Contracts;

namespace Singular.Core.Coordination;

/// <summary>
/// The per-team coordinator seam. A coordinator owns exactly one
/// team; its dialect vocabulary is the team's MEMBER NAMES — the names
/// WellemexBoard's DAG sigils already reference — never raw ids. Coordinators are a registry, not a
/// JoinableTaskFactory: teammate traffic has no required main-thread affinity.
/// </summary>
public interface ITeamCoordinator
{
    TeamId TeamId { get; }
    /// <summary>
    /// Membership is by id. Names are the dialect vocabulary, never the key.
    /// </summary>
    bool IsMember(AgentId id);
    string NameOf(AgentId id);

    /// <summary>
    /// The visibility surface: read-only roster with owner, status, reachability.
    /// Never invents an agent the registry doesn't have.
    /// </summary>
    Task<IReadOnlyList<TeammateInfo>> RosterAsync(AgentId requester, CancellationToken ct);

    /// <summary>
    /// Team-scoped serialization policy. Default is fully dependency-free; an injected policy decides
    /// how traffic waits on the team's users/executors/GPU resource.
    /// </summary>
    Task<IDisposable> AcquireSendSlotAsync(CancellationToken ct);

    /// <summary>
    /// Used for both new members and renames, including mid-run assignments on a live coordinator.
    /// </summary>
    void MemberUpserted(AgentId id, string name);
    /// <summary>
    /// Only reached on a coordinator that was already created.
    /// </summary>
    void MemberRemoved(AgentId id);
}
