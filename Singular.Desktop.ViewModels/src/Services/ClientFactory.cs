using Singular.Core.Orchestration;

namespace Singular.Desktop.ViewModels.Services;

/// <summary>A machine as listed by the Hub.</summary>
public sealed record RemoteMachine(Guid Id, string Name, bool Online, int AgentCount);

/// <summary>
/// An <see cref="IOrchestrationClient"/> whose target can be swapped at runtime. Used by the
/// desktop shell to toggle between the local and remote orchestration planes.
/// </summary>
public sealed class SwitchableOrchestrationClient : IOrchestrationClient
{
    /// <summary>
    /// Volatile so that forwarding calls on any thread read the most recent target without taking a
    /// lock.
    /// </summary>
    private volatile IOrchestrationClient _current;

    /// <summary>Builds a switchable client starting at the local plane.</summary>
    public SwitchableOrchestrationClient(IOrchestrationClient local)
    {
        _current = local;
        Local = local;
    }

    /// <summary>The local (in-process) client — always the safe fallback target.</summary>
    public IOrchestrationClient Local { get; }

    /// <summary>The currently active client. Replaced by <see cref="SwitchTo"/>.</summary>
    public IOrchestrationClient Current => _current;

    /// <summary>Switches to <paramref name="target"/>, eagerly disposing the previous target if it was remote.</summary>
    public void SwitchTo(IOrchestrationClient target)
    {
        var old = _current;
        // The swap comes before the disposal starts, so calls forwarded from here on reach the new
        // target and not the client being torn down.
        _current = target;
        // Local is never disposed here because it stays reusable as the fallback; only
        // DisposeAsync releases it. Switching to the client already active must not dispose it,
        // since it stays live.
        if (!ReferenceEquals(old, Local) && !ReferenceEquals(old, target))
        {
            // Fire-and-forget disposal of the prior remote client.
            _ = old.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentSummary>> ListAgentsAsync(CancellationToken ct) => _current.ListAgentsAsync(ct);
    /// <inheritdoc />
    public Task<AgentSummary> CreateAgentAsync(Singular.Contracts.AgentDefinition definition, CancellationToken ct) => _current.CreateAgentAsync(definition, ct);
    /// <inheritdoc />
    public Task DeleteAgentAsync(Singular.Contracts.AgentId id, CancellationToken ct) => _current.DeleteAgentAsync(id, ct);
    /// <inheritdoc />
    public Task<AgentSummary> StartAgentAsync(Singular.Contracts.AgentId id, CancellationToken ct) => _current.StartAgentAsync(id, ct);
    /// <inheritdoc />
    public Task<AgentSummary> StopAgentAsync(Singular.Contracts.AgentId id, CancellationToken ct) => _current.StopAgentAsync(id, ct);
    /// <inheritdoc />
    public Task<Guid> SendMessageAsync(Singular.Contracts.AgentId id, string text, CancellationToken ct) => _current.SendMessageAsync(id, text, ct);
    /// <inheritdoc />
    public Task<Singular.Contracts.TeamDefinition> CreateTeamAsync(string name, CancellationToken ct) => _current.CreateTeamAsync(name, ct);
    /// <inheritdoc />
    public IObservable<Singular.Contracts.TeamEvent> TeamEvents(Singular.Contracts.TeamId id) => _current.TeamEvents(id);
    /// <inheritdoc />
    public IObservable<Singular.Contracts.AgentEvent> AgentEvents(Singular.Contracts.AgentId id) => _current.AgentEvents(id);
    /// <inheritdoc />
    public IObservable<ConversationStreamEvent> ConversationEvents(Singular.Contracts.AgentId id) => _current.ConversationEvents(id);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // When the active client is Local, it is skipped here so that the next line disposes it
        // only once.
        if (!ReferenceEquals(_current, Local)) await _current.DisposeAsync();
        await Local.DisposeAsync();
    }
}
