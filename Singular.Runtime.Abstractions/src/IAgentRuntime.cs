/*
 * Contract for a host that spawns, lists, finds and removes agents, publishing lifecycle events.
 */
using Singular.Contracts;

namespace Singular.Runtime.Abstractions;

public interface IAgentRuntime : IAsyncDisposable
{
    Task<IAgent> SpawnAsync(AgentDefinition definition, CancellationToken ct);
    Task<IReadOnlyList<IAgent>> ListAsync(CancellationToken ct);
    /// <summary>
    /// A null result means no agent matches the id.
    /// </summary>
    Task<IAgent?> GetAsync(AgentId id, CancellationToken ct);
    Task RemoveAsync(AgentId id, CancellationToken ct);

    /// <summary>Runtime-level lifecycle events.</summary>
    IObservable<RuntimeEvent> Events { get; }
}
