/*
 * Turns an agent event into one log row that keeps its timestamp and sequence and adds a short
 * kind tag and a one-line description chosen by payload type. Payload types that are not matched
 * become kind "unknown" with an empty description.
 */
using Singular.Contracts;

namespace Singular.Desktop.ViewModels;

public sealed record EventEntryViewModel(
    DateTimeOffset Timestamp,
    long Sequence,
    string Kind,
    string Description)
{
    /// <summary>
    /// For example, a final chunk of 12 characters yields kind "chunk" and the description
    /// "&lt;id&gt;: +12 chars (final)", and a failed turn with no Failure text yields "failed".
    /// </summary>
    public static EventEntryViewModel From(AgentEvent ev)
    {
        (string kind, string description) = ev.Payload switch
        {
            AgentEventPayload.StatusChanged s => ("status", $"{s.Previous} → {s.Current}"),
            AgentEventPayload.MessageChunk c => ("chunk", $"{c.MessageId}: +{c.Text.Length} chars{(c.IsFinal ? " (final)" : "")}"),
            AgentEventPayload.ToolCallRequested t => ("tool.request", t.ToolName ?? ""),
            AgentEventPayload.ToolCallCompleted t => ("tool.complete", $"{t.ToolCallId} success={t.Success}"),
            AgentEventPayload.Log l => ("log." + l.Level, l.Message),
            AgentEventPayload.Error e => ("error", e.Code + ": " + e.Message),
            AgentEventPayload.Hello h => ("hello", "caps=[" + string.Join(",", h.Capabilities) + "]"),
            AgentEventPayload.TurnCompleted t => ("turn", t.Ok ? "completed" : t.Failure ?? "failed"),
            _ => ("unknown", ""),
        };
        return new EventEntryViewModel(ev.Timestamp, ev.Sequence, kind, description);
    }
}
