using Singular.Contracts;

namespace Singular.Runtime.Abstractions;

/// <summary>
/// Timestamp lives on the base, so any event can be ordered without matching its subtype.
/// </summary>
public abstract record RuntimeEvent(DateTimeOffset Timestamp)
{
    public sealed record AgentSpawned(AgentId AgentId, string AgentType, DateTimeOffset Timestamp) : RuntimeEvent(Timestamp);
    /// <summary>
    /// Unlike AgentSpawned, this carries only the id, not the type.
    /// </summary>
    public sealed record AgentRemoved(AgentId AgentId, DateTimeOffset Timestamp) : RuntimeEvent(Timestamp);

    /// <summary>
    /// An agent exited other than by a requested shutdown (non-zero exit, error, or
    /// host abandonment). Emitted regardless of supervision mode; the configured
    /// supervision policy may additionally decide to Restart or Terminate.
    /// </summary>
    public sealed record AgentCrashed(AgentId AgentId, string Reason, DateTimeOffset Timestamp) : RuntimeEvent(Timestamp);
}
