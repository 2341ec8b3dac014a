using Singular.Contracts;
using Singular.Core.Orchestration;

namespace Singular.Desktop.ViewModels.Services;

/// <summary>
/// The orchestration operations the view-models use, whether served by the local core
/// or by a remote machine.
/// </summary>
public interface IOrchestrationClient : IAsyncDisposable
{
    /// <summary>Lists the agents on the target.</summary>
    Task<IReadOnlyList<AgentSummary>> ListAgentsAsync(CancellationToken ct = default);

    /// <summary>Creates an agent from <paramref name="definition"/>.</summary>
    Task<AgentSummary> CreateAgentAsync(AgentDefinition definition, CancellationToken ct = default);

    /// <summary>Deletes the agent with <paramref name="id"/>.</summary>
    Task DeleteAgentAsync(AgentId id, CancellationToken ct = default);

    /// <summary>Starts the agent with <paramref name="id"/>.</summary>
    Task<AgentSummary> StartAgentAsync(AgentId id, CancellationToken ct = default);

    /// <summary>Stops the agent with <paramref name="id"/>.</summary>
    Task<AgentSummary> StopAgentAsync(AgentId id, CancellationToken ct = default);

    /// <summary>Sends <paramref name="text"/> to the agent and returns the message id.</summary>
    Task<Guid> SendMessageAsync(AgentId id, string text, CancellationToken ct = default);

    /// <summary>Events raised by the agent with <paramref name="id"/>.</summary>
    IObservable<AgentEvent> AgentEvents(AgentId id);

    /// <summary>Conversation stream events of the agent with <paramref name="id"/>.</summary>
    IObservable<ConversationStreamEvent> ConversationEvents(AgentId id);

    /// <summary>Creates a team named <paramref name="name"/>.</summary>
    Task<TeamDefinition> CreateTeamAsync(string name, CancellationToken ct = default);

    /// <summary>Events raised by the team with <paramref name="id"/>.</summary>
    IObservable<TeamEvent> TeamEvents(TeamId id);
}
