using Singular.Contracts;

namespace Singular.Core.Orchestration;

/// <summary>
/// Team-aware public service surface. Agents are members of teams;
/// CreateTeam/DeleteTeam/ListTeams manage the team shell, and agent CRUD takes a team context.
/// </summary>
public interface IOrchestrator
{
    // Team management
    Task<TeamDefinition> CreateTeamAsync(string name, CancellationToken ct);
    /// <summary>
    /// Team deletion; the registry's NotifyTeamDeleted drops the matching coordinator.
    /// </summary>
    Task DeleteTeamAsync(TeamId id, CancellationToken ct);
    Task<IReadOnlyList<TeamDefinition>> ListTeamsAsync(CancellationToken ct);
    Task<TeamDefinition?> GetTeamAsync(TeamId id, CancellationToken ct);

    // Agent CRUD (team-aware)
    Task<AgentSummary> CreateAgentAsync(AgentDefinition definition, CancellationToken ct);
    /// <summary>
    /// Deleting a member should also reach NotifyAgentRemovedAsync so a live coordinator stops
    /// listing it.
    /// </summary>
    Task DeleteAgentAsync(AgentId id, CancellationToken ct);
    Task<AgentSummary> UpdateAgentAsync(AgentDefinition definition, CancellationToken ct);
    Task<IReadOnlyList<AgentSummary>> ListAgentsAsync(CancellationToken ct);
    Task<AgentSummary?> GetAgentAsync(AgentId id, CancellationToken ct);

    Task<AgentSummary> StartAgentAsync(AgentId id, CancellationToken ct);
    Task<AgentSummary> StopAgentAsync(AgentId id, CancellationToken ct);
    /// <summary>
    /// Returns the send id. Metadata carries the InterAgentMetadata keys; Core copies only named
    /// keys into adapter frames.
    /// </summary>
    Task<Guid> SendMessageAsync(AgentId id, string text, IReadOnlyDictionary<string, string> metadata, CancellationToken ct);

    IObservable<AgentEvent> AgentEvents(AgentId id);
    IObservable<TeamEvent> TeamEvents(TeamId id);
    /// <summary>
    /// Per-agent stream for the API/MCP surface. Hosts fanning out across minds use
    /// ConversationFeed instead, or messages arrive twice.
    /// </summary>
    IObservable<ConversationStreamEvent> ConversationEvents(AgentId id);

    /// <summary>
    /// Canonical conversation-received bridge: every newly appended
    /// ConversationMessage — user sends, agent-authored (including inter-agent deliveries), system —
    /// across every mind, fired exactly once. Hosts fan these out over the wire; deliberately NOT the
    /// per-agent ConversationStreamEvent stream, which exists for the API/MCP conversation-stream
    /// surface and would double-deliver if re-fanned.
    /// </summary>
    IObservable<(AgentId Agent, ConversationMessage Message)> ConversationFeed { get; }

    /// <summary>
    /// Canonical turn-usage bridge: every recorded
    /// TurnUsageRecord across every mind, fired exactly once. Hosts fan these out over the wire;
    /// deliberately NOT extracted from the claude CLI's stream-json events, which would double-record.
    /// </summary>
    IObservable<TurnUsageRecord> UsageFeed { get; }
    /// <summary>
    /// Transcript history for one agent, as exposed to MCP and Desktop queries.
    /// </summary>
    Task<IReadOnlyList<ConversationMessage>> GetConversationHistoryAsync(AgentId id, CancellationToken ct);
}
