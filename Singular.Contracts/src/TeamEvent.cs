namespace Singular.Contracts;

/// <summary>
/// A single event in a team's event log.
/// Sequence is assigned by the orchestrator when the event is appended (monotonic per team).
/// </summary>
public sealed record TeamEvent(
    Guid EventId,
    TeamId TeamId,
    long Sequence,
    DateTimeOffset Timestamp,
    TeamEventPayload Payload);
