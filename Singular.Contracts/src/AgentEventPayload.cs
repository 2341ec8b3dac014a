using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Singular.Contracts;

/// <summary>Typed payloads carried on <see cref="AgentEvent"/> envelopes.</summary>
public abstract record AgentEventPayload
{
    public sealed record StatusChanged(AgentStatus Previous, AgentStatus Current) : AgentEventPayload;

    public sealed record MessageChunk(
        string MessageId,
        string Text,
        bool IsFinal,
        string? InReplyTo = null) : AgentEventPayload;

    /// <summary>
    /// ArgumentsJson is a raw JSON string; nothing here validates or parses it.
    /// </summary>
    public sealed record ToolCallRequested(
        string ToolCallId,
        string ToolName,
        string ArgumentsJson) : AgentEventPayload;

    /// <summary>
    /// Success and ResultJson are independent, so a null result can accompany either outcome.
    /// </summary>
    public sealed record ToolCallCompleted(
        string ToolCallId,
        bool Success,
        string? ResultJson) : AgentEventPayload;

    public sealed record Log(string Level, string Message) : AgentEventPayload;

    public sealed record Error(string Code, string Message, string? InReplyTo = null) : AgentEventPayload;

    /// <summary>
    /// Unlike Error and MessageChunk, InReplyTo is required here; nothing ties Failure to Ok, so
    /// Failure may be null even when Ok is false.
    /// </summary>
    public sealed record TurnCompleted(
        string InReplyTo,
        bool Ok,
        string? Failure = null,
        TurnUsage? Usage = null) : AgentEventPayload;

    /// <summary>
    /// Advertises what this agent supports so clients can adapt their UX
    /// without hard-coding agent identity.
    /// </summary>
    /// <param name="Capabilities">Capability tokens supported by the agent.</param>
    /// <param name="Metadata">Arbitrary string metadata from the agent.</param>
    public sealed record Hello(
        IReadOnlyList<string> Capabilities,
        IReadOnlyDictionary<string, string> Metadata) : AgentEventPayload;
}
