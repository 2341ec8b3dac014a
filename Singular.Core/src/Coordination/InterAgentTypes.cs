using Singular.Contracts;

namespace Singular.Core.Coordination;

// Supporting types for inter-agent coordination: the
// metadata keys stamped onto inter-agent frames and the routing mode of a teammate message.

/// <summary>
/// Correlation metadata stamped onto inter-agent frames. Mirrors
/// the keys documented for inbound origin provenance, so a remote host forwarding
/// a member reply locally still carries origin in one shape. Metadata is transport-only except
/// storage; Core copies only explicitly named keys into adapter frames.
/// </summary>
public static class InterAgentMetadata
{
    /// <summary>"user" | "agent" | "system" | "peer" | "cron" | "board" — who spoke.</summary>
    public const string Origin = "origin";
    /// <summary>
    /// Id of the speaking agent, stamped with origin so forwarded replies keep provenance.
    /// </summary>
    public const string SenderAgentId = "sender_agent_id";
    /// <summary>"direct" | "coordinator" | "broadcast" | "task" | "result" — for UI lanes.</summary>
    public const string Kind = "kind";
    /// <summary>
    /// Threads inter-agent frames into one conversation.
    /// </summary>
    public const string ConversationId = "conversation_id";
    /// <summary>Coordinator relay count; enforces <see cref="Singular.Core.Orchestration.Orchestrator.MaxHops"/>.</summary>
    public const string HopCount = "hop_count";
    /// <summary>
    /// Correlates a "task" frame with its later "result" frame.
    /// </summary>
    public const string TaskId = "task_id";
}

/// <summary>How coordinator routing should treat a teammate message.</summary>
public enum InterAgentRoutingMode
{
    /// <summary>
    /// Routing modes map onto the direct, coordinator and broadcast Kind values. Task and result
    /// kinds come from delegation, not from this enum.
    /// </summary>
    Direct,
    Coordinator,
    Broadcast,
}
