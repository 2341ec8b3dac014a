/*
 * Contract for a running agent that exposes its identity, advertised capabilities and status,
 * streams events, and takes async start, stop and input calls.
 */
using Singular.Contracts;

namespace Singular.Runtime.Abstractions;

public interface IAgent : IAsyncDisposable
{
    AgentId Id { get; }
    string AgentType { get; }
    IReadOnlySet<string> Capabilities { get; }
    AgentStatus Status { get; }

    IObservable<AgentEvent> Events { get; }

    Task StartAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    Task SendAsync(AgentInput input, CancellationToken ct);
}
