using Singular.Contracts;

namespace Singular.Core.Coordination;

/// <summary>
/// Policy seam for all external/user-originated prompt sends. The
/// default is fully dependency-free; WellemexBoard Advanced wires a resource-aware gate here at its
/// public injection point. Returned handles are single-use.
/// </summary>
public interface ITurnPolicy
{
    /// <summary>
    /// The team is passed so a policy can scope waiting per team. Dispose the handle exactly once
    /// to release the slot.
    /// </summary>
    Task<IDisposable> AcquireSendSlotAsync(TeamId team, CancellationToken ct);
}
