/*
 * Represents one agent on a remote machine by turning each operation into a hub-forwarded call
 * through the owning RemoteAgentRuntime. Requests are serialised protobuf bytes, and reply bytes
 * are parsed with the matching parser. Start and stop replies refresh the cached Status and
 * Capabilities through Refresh. A single background pump is started lazily by the first read of
 * Events, by StartAsync or by SubscriptionReady. It opens a streaming subscription through the hub
 * and republishes decoded events to observers, while DisposeAsync cancels it and completes the
 * Events stream.
 */
using System.Reactive.Subjects;
using Google.Protobuf;
using Grpc.Core;
using Singular.Contracts;
using Singular.Hub.Protocol.V1;
using Singular.Protocol.V1;
using Singular.Runtime.Abstractions;
using Singular.Protocol;

namespace Singular.Runtime.Remote;

/// <summary>
/// A live agent on a machine reachable through a hub connector. All calls are forwarded through the hub,
/// which relays them; the agent never reaches the machine directly.
/// </summary>
public sealed class RemoteAgent : IAgent, IAsyncDisposable
{
    private readonly RemoteAgentRuntime _runtime;
    /// <summary>
    /// Null until EnsureSubscribed starts the pump; once set it is never replaced, so each agent
    /// opens at most one subscription stream.
    /// </summary>
    private Task? _eventPump;
    private readonly Subject<AgentEvent> _events = new();
    /// <summary>
    /// Cancelled by DisposeAsync; its token is passed both to the subscription call and to the read
    /// loop in the pump.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _subscribeGate = new();
    /// <summary>
    /// Completed once the subscription's response headers arrive; RunContinuationsAsynchronously
    /// keeps awaiting code from running inline on the pump's thread.
    /// </summary>
    private readonly TaskCompletionSource _subscribed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public IReadOnlySet<string> Capabilities { get; private set; } = new HashSet<string>();

    internal RemoteAgent(RemoteAgentRuntime runtime, AgentId id, string agentType)
    {
        _runtime = runtime;
        Id = id;
        AgentType = agentType;
    }

    public AgentId Id { get; }
    public string AgentType { get; }
    public AgentStatus Status { get; private set; }

    public IObservable<AgentEvent> Events
    {
        get
        {
            EnsureSubscribed();
            return _events;
        }
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Starts the event pump before the start call, but does not wait for SubscriptionReady.
        EnsureSubscribed();
        var response = StartAgentResponse.Parser.ParseFrom(
            await _runtime.CallAsync("StartAgent", new StartAgentRequest { Id = IdProto() }.ToByteString(), ct));
        Refresh(response.Agent);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        var response = StopAgentResponse.Parser.ParseFrom(
            await _runtime.CallAsync("StopAgent", new StopAgentRequest { Id = IdProto() }.ToByteString(), ct));
        Refresh(response.Agent);
    }

    public Task SendAsync(AgentInput input, CancellationToken ct)
    {
        var request = new SendMessageRequest { AgentId = IdProto(), Text = input.Text };
        // Null metadata sends the request with an empty map; otherwise each entry is copied into
        // the request's map.
        if (input.Metadata is not null)
        {
            foreach ((string key, string value) in input.Metadata)
            {
                request.Metadata[key] = value;
            }
        }
        // The reply payload is ignored; only a failure of the forwarded call reaches the caller.
        return _runtime.CallAsync("SendMessageToAgent", request.ToByteString(), ct);
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling ends the pump's stream, and OnCompleted then ends the Events sequence for
        // current observers.
        _lifetime.Cancel();
        _events.OnCompleted();
        return ValueTask.CompletedTask;
    }

    /// <summary>Folds an agent snapshot from the wire into cached state.</summary>
    internal void Refresh(AgentSummary summary)
    {
        Status = ProtoConverters.ToDomain(summary.Status);
        // Builds a new set rather than mutating the old one, so a caller holding the previous set
        // sees it unchanged.
        Capabilities = summary.Capabilities.ToHashSet();
    }

    private AgentIdMessage IdProto() => new() { Value = Id.Value.ToString() };

    internal Task SubscriptionReady
    {
        get
        {
            EnsureSubscribed();
            return _subscribed.Task;
        }
    }

    private void EnsureSubscribed()
    {
        // Unlocked fast path. Several threads may pass this check at once, but the lock together
        // with ??= ensures that only one Task.Run happens.
        if (_eventPump is not null)
        {
            return;
        }

        lock (_subscribeGate)
        {
            _eventPump ??= Task.Run(PumpEventsAsync);
        }
    }

    private async Task PumpEventsAsync()
    {
        try
        {
            // The subscription is wrapped in a hub envelope naming the machine and the
            // machine-side method, and is sent with the bearer headers and the lifetime token.
            using var responseStream = _runtime.Session.Client.Subscribe(new RemoteSubscribeRequest
            {
                MachineId = _runtime.MachineId.ToString(),
                Method = "SubscribeToAgentEvents",
                Payload = new SubscribeAgentEventsRequest { Id = IdProto() }.ToByteString(),
            }, _runtime.Session.AuthHeaders, cancellationToken: _lifetime.Token);
            // Awaiting the headers confirms that the stream is open, and only then does
            // SubscriptionReady complete.
            await responseStream.ResponseHeadersAsync;
            _subscribed.TrySetResult();
            await foreach (var evt in responseStream.ResponseStream.ReadAllAsync(_lifetime.Token))
            {
                // An envelope with an empty payload carries no event and is skipped.
                if (evt.Payload.IsEmpty)
                {
                    continue;
                }
                var domainEvent = ProtoConverters.ToDomain(AgentEventProto.Parser.ParseFrom(evt.Payload));
                if (domainEvent.Payload is AgentEventPayload.StatusChanged status)
                {
                    Status = status.Current; // keep snapshot fresh as a side effect of streaming
                }
                _events.OnNext(domainEvent);
            }
        }
        catch (OperationCanceledException)
        {
            // normal disposal
        }
        catch (Grpc.Core.RpcException rpc)
        {
            // This has no effect once headers have arrived; a stream error after that reaches the
            // Events observers.
            _subscribed.TrySetException(rpc);
            // Observers of Events receive the RPC failure, which ends the event sequence.
            _events.OnError(rpc);
        }
        finally
        {
            // If headers never arrived, unblock waiters so they don't hang forever.
            _subscribed.TrySetCanceled();
        }
    }
}
