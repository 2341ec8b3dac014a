namespace Singular.Contracts;

/// <summary>
/// The actual change carried by a TeamEvent. Every state mutation in the swarm
/// is recorded as one of these variants — events are the source of truth, and
/// the team's state is a projection of them.
/// </summary>
public abstract record TeamEventPayload
{
    // Agent lifecycle
    /// <summary>An agent joined the team and can now send and receive messages.</summary>
    public sealed record AgentAdded(AgentId AgentId) : TeamEventPayload;

    /// <summary>An agent left the team; it can no longer send or receive messages.</summary>
    public sealed record AgentRemoved(AgentId AgentId) : TeamEventPayload;

    /// <summary>The team was given a new name.</summary>
    public sealed record TeamRenamed(string NewName) : TeamEventPayload;

    // Communication
    /// <summary>A message was routed from one agent to another.</summary>
    public sealed record MessageRouted(AgentId From, AgentId To, string Kind, Guid MessageId) : TeamEventPayload;

    // Task lifecycle
    /// <summary>A task was delegated from one agent to another.</summary>
    public sealed record TaskDelegated(Guid TaskId, AgentId From, AgentId To, string Task) : TeamEventPayload;

    /// <summary>A delegated task was completed by its assignee.</summary>
    public sealed record TaskCompleted(Guid TaskId, AgentId Assignee, AgentId Delegator) : TeamEventPayload;

    /// <summary>A delegated task timed out before the assignee reported its outcome.</summary>
    public sealed record TaskTimedOut(Guid TaskId, AgentId Assignee, AgentId Delegator) : TeamEventPayload;
}
