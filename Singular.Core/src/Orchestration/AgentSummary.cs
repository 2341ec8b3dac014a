using Singular.Contracts;

namespace Singular.Core.Orchestration;

/// <summary>
/// How the orchestrator describes a configured agent: its metadata, capabilities,
/// and current <see cref="AgentStatus"/>. Status is deliberately NOT part of
/// <see cref="AgentConfiguration"/> (that value is immutable), so the orchestrator
/// returns this view instead.
/// </summary>
public sealed record AgentSummary(
    AgentId Id,
    string Name,
    string AgentType,
    AgentStatus Status,
    IReadOnlySet<string> Capabilities,
    TeamId? TeamId,
    DateTimeOffset CreatedAt);
