/*
 * Immutable event for one agent, carrying its sequence number, timestamp and payload.
 */
namespace Singular.Contracts;

public sealed record AgentEvent(
    Guid EventId,
    AgentId AgentId,
    long Sequence,
    DateTimeOffset Timestamp,
    AgentEventPayload Payload);
