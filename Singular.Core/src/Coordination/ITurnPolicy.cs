using Singular.Contracts;

namespace Singular.Core.Coordination;

/// <summary>
/// Policy seam for all external/user-originated prompt sends (MULTI-AGENT-BUILD.md §9 M-A2). The
/// default is fully dependency-free; WellemexBoard Advanced wires a resource-aware gate here at its
/// public injection point (SPECIALISTS.md §4.7). Returned handles are single-use (§8).
/// </summary>
public interface ITurnPolicy
{
    /// <summary>
    /// The team is passed so a policy can scope waiting per team. Dispose the handle exactly once
    /// to release the slot.
    /// </summary>
    Task<IDisposable> AcquireSendSlotAsync(TeamId team, CancellationToken ct);
}
