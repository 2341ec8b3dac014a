using System.Reactive.Linq;
using System.Reactive.Subjects;
using Grpc.Core;
using Singular.Contracts;
using Singular.Protocol.V1;

namespace Singular.Runtime.Local;

/// <summary>
/// One connected agent on the agent socket: the events it sends up, starting with its Hello, and
/// the host commands written down to it.
/// </summary>
public sealed class AgentSession
{
    private readonly IServerStreamWriter<HostCommand> _commands;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Subject<AgentEvent> _events = new();
    private readonly TaskCompletionSource _subscribed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public AgentSession(AgentEvent hello, IServerStreamWriter<HostCommand> commands)
    {
        _commands = commands;
        // The Hello is handed to the subscriber as it subscribes, so the agent's capabilities and
        // readiness are known before the launcher returns; later events follow it in order.
        Events = Observable.Create<AgentEvent>(observer =>
        {
            observer.OnNext(hello);
            var subscription = _events.Subscribe(observer);
            _subscribed.TrySetResult();
            return subscription;
        });
    }

    /// <summary>The agent's events: its Hello, then each event it sends.</summary>
    public IObservable<AgentEvent> Events { get; }

    /// <summary>Completes once someone listens, so no event is published to nobody.</summary>
    internal Task Subscribed => _subscribed.Task;

    internal void Publish(AgentEvent ev) => _events.OnNext(ev);

    internal void Complete() => _events.OnCompleted();

    internal void Fail(Exception error) => _events.OnError(error);

    /// <summary>Writes one command to the agent; writes are serialized.</summary>
    public async Task SendAsync(HostCommand command, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _commands.WriteAsync(command, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
