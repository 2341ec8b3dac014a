using System.Collections.Concurrent;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Runtime.Abstractions;

namespace Singular.Runtime.Local;

/// <summary>
/// The agent runtime for this host: the single entry point to every agent here. Resolves the <see cref="IAgentFactory"/> by
/// runtime kind and agent type, asks it to create an agent, tracks it, emits lifecycle events, and makes the supervision
/// decision when an agent crashes.
/// </summary>
public sealed class LocalAgentRuntime : IAgentRuntime, IAsyncDisposable
{
    private readonly ConcurrentDictionary<AgentId, IAgent> _agents = new();
    private readonly Subject<RuntimeEvent> _events = new();
    private readonly IEnumerable<IAgentFactory> _factories;
    private readonly IAgentSupervisionPolicy _supervision;
    private readonly ILogger<LocalAgentRuntime> _log;

    public LocalAgentRuntime(IEnumerable<IAgentFactory> factories, IAgentSupervisionPolicy supervision, ILogger<LocalAgentRuntime> log)
    {
        _factories = factories;
        _supervision = supervision;
        _log = log;
    }

    public IObservable<RuntimeEvent> Events => _events;

    public async Task<IAgent> SpawnAsync(AgentDefinition definition, CancellationToken ct)
    {
        // Factory selection and the duplicate-id check throw before anything is created, so the
        // factory never rewrites a running agent's directory and config.
        if (_agents.ContainsKey(definition.Id))
            throw new InvalidOperationException($"Agent {definition.Id} is already registered");
        IAgent agent = await SelectFactory(definition).CreateAsync(definition, ct);

        // Adding under a duplicate id would silently overwrite the registry entry (and leak the first agent) — fail loud
        // instead. Dispose the rejected agent to avoid the leak.
        if (!_agents.TryAdd(agent.Id, agent))
        {
            await agent.DisposeAsync();
            throw new InvalidOperationException($"Agent {agent.Id} is already registered");
        }

        // Emitted only after registration succeeds, so a rejected duplicate never reports a spawn.
        _events.OnNext(new RuntimeEvent.AgentSpawned(agent.Id, agent.AgentType, DateTimeOffset.UtcNow));

        // A crash is an Error payload seen while the agent's status is Errored; an Error event
        // under any other status is not reported. The crash count is always passed as 1.
        agent.Events.Subscribe(ev =>
        {
            if (ev.Payload is AgentEventPayload.Error error && agent.Status == AgentStatus.Errored)
            {
                SupervisionDecision decision = _supervision.OnCrash(agent.Id, crashCount: 1, new InvalidOperationException(error.Message));
                _log.LogInformation("Supervision for {AgentId}: {Decision}", agent.Id, decision);
                _events.OnNext(new RuntimeEvent.AgentCrashed(agent.Id, "crash", DateTimeOffset.UtcNow));
                // The decision is only reported; the local runtime does not restart the agent.
            }
        });

        return agent;
    }

    /// <summary>Pick the factory that handles this runtime kind on this host and that claims the agent type. Loud, actionable
    /// errors when none fits — the product never invents a runtime here.</summary>
    private IAgentFactory SelectFactory(AgentDefinition definition)
    {
        string kind = definition.Runtime.Kind;
        // Filtering by kind first lets the errors tell a missing runtime apart from a missing
        // agent type.
        var available = _factories.Where(f => f.RuntimeKind == kind).ToList();

        if (available.Count == 0)
        {
            // Distinct kinds in sorted order, so the message is stable whatever the registration
            // order.
            string offered = string.Join(", ", _factories.Select(f => f.RuntimeKind).Distinct().Order());
            throw new InvalidOperationException(
                $"This host has no '{kind}' runtime (it offers: {(offered.Length > 0 ? offered : "none")}). " +
                $"Agent '{definition.Name}' cannot run here as defined.");
        }

        // When several factories claim the type, the first in registration order wins.
        return available.FirstOrDefault(f => f.AgentType == definition.AgentType && f.CanCreate(definition))
            ?? throw new InvalidOperationException(
                $"No registered IAgentFactory for agent_type '{definition.AgentType}' in the '{kind}' runtime. Register one via DI.");
    }

    public Task<IReadOnlyList<IAgent>> ListAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<IAgent>>(_agents.Values.ToList());

    public Task<IAgent?> GetAsync(AgentId id, CancellationToken ct)
        => Task.FromResult(_agents.TryGetValue(id, out IAgent? a) ? a : null);

    public async Task RemoveAsync(AgentId id, CancellationToken ct)
    {
        // Only the caller that wins TryRemove stops and disposes the agent. An unknown id is a
        // no-op and emits no event.
        if (_agents.TryRemove(id, out IAgent? agent))
        {
            try
            {
                await agent.StopAsync(ct);
            }
            // Best-effort stop during removal: a missing/stopped agent must not stop the rest of the removal. Debug-logged rather than
            // silently dropped so it's visible without alarming through normal operation.
            catch (Exception ex)
            {
                _log.LogDebug(ex, "StopAsync threw during remove");
            }

            // Dispose runs even when the stop threw. The removal event follows disposal.
            await agent.DisposeAsync();
            _events.OnNext(new RuntimeEvent.AgentRemoved(id, DateTimeOffset.UtcNow));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Agents are stopped one at a time, and shutdown emits no AgentRemoved events.
        foreach (IAgent a in _agents.Values)
        {
            // Best-effort shutdown of each agent: one failing stop must not skip the rest of the drain.
            try { await a.StopAsync(CancellationToken.None); } catch { }
            await a.DisposeAsync();
        }
        _agents.Clear();
        // Completes the stream for subscribers, so nothing can be emitted after this.
        _events.OnCompleted();
    }
}
