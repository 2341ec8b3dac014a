using Singular.Contracts;

namespace Singular.Core.Orchestration;

/// <summary>
/// Persists conversation transcripts for resident agents so users and peers can query conversation
/// history through MCP and Desktop UI.
/// </summary>
public interface IConversationStore
{
    /// <summary>
    /// Transcripts are keyed per agent; appends go to that agent's transcript only.
    /// </summary>
    void Append(AgentId id, ConversationMessage message);
    IReadOnlyList<ConversationMessage> Snapshot(AgentId id);
    /// <summary>
    /// Clears a single agent's transcript.
    /// </summary>
    void Clear(AgentId id);
}
