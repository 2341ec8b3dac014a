// Stand-in hub: one machine's open Connect stream. Calls become RoutedRequests on it; the host's
// RoutedResponse and RoutedEvent frames find their way back to the waiting caller or subscriber.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Google.Protobuf;
using Grpc.Core;
using Singular.Hub.Protocol.V1;

namespace Singular.Stubs.Hub;

public sealed class MachineLink(IServerStreamWriter<HubToHost> stream)
{
    /// <summary>How long a routed call waits for the host's answer (starting an agent takes a while).</summary>
    public static TimeSpan CallTimeout { get; set; } = TimeSpan.FromMinutes(2);

    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RoutedResponse>> _pending = new();
    private readonly ConcurrentDictionary<string, Channel<RoutedEvent>> _subscriptions = new();
    private volatile bool _closed;

    public async Task SendAsync(HubToHost message)
    {
        await _writeGate.WaitAsync();
        try
        {
            if (_closed) throw Offline();
            await stream.WriteAsync(message);
        }
        catch (Exception ex) when (ex is not RpcException)
        {
            // The Connect call has ended under us.
            throw Offline();
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>Sends one routed request and waits for its response.</summary>
    public async Task<RoutedResponse> CallAsync(string method, ByteString payload, CancellationToken ct, string? requestId = null)
    {
        requestId ??= Guid.NewGuid().ToString("N");
        var answer = new TaskCompletionSource<RoutedResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[requestId] = answer;
        try
        {
            await SendAsync(new HubToHost { RoutedRequest = new RoutedRequest { RequestId = requestId, Method = method, Payload = payload } });
            return await answer.Task.WaitAsync(CallTimeout, ct);
        }
        catch (TimeoutException)
        {
            throw new RpcException(new Status(StatusCode.DeadlineExceeded, $"the machine did not answer {method}"));
        }
        finally { _pending.TryRemove(requestId, out _); }
    }

    /// <summary>Like <see cref="CallAsync"/>, but a refusal from the host becomes the caller's error.</summary>
    public async Task<ByteString> CallOkAsync(string method, ByteString payload, CancellationToken ct)
    {
        var response = await CallAsync(method, payload, ct);
        return response.Ok ? response.Payload : throw new RpcException(new Status(StatusCode.Unknown, response.Error));
    }

    /// <summary>Opened before the subscribe request goes out, so events sent ahead of its ack are kept.</summary>
    public ChannelReader<RoutedEvent> OpenSubscription(string subscriptionId)
    {
        var channel = Channel.CreateUnbounded<RoutedEvent>();
        _subscriptions[subscriptionId] = channel;
        if (_closed) channel.Writer.TryComplete(Offline());
        return channel.Reader;
    }

    public void CloseSubscription(string subscriptionId) => _subscriptions.TryRemove(subscriptionId, out _);

    public bool IsClosed => _closed;

    public void OnResponse(RoutedResponse response)
    {
        if (_pending.TryGetValue(response.RequestId, out var waiter)) waiter.TrySetResult(response);
    }

    public void OnEvent(RoutedEvent routed)
    {
        if (_subscriptions.TryGetValue(routed.SubscriptionId, out var channel)) channel.Writer.TryWrite(routed);
    }

    /// <summary>The stream ended: every waiting call and subscription fails with Unavailable.</summary>
    public void Close()
    {
        _closed = true;
        foreach (var waiter in _pending.Values) waiter.TrySetException(Offline());
        foreach (var channel in _subscriptions.Values) channel.Writer.TryComplete(Offline());
    }

    private static RpcException Offline() => new(new Status(StatusCode.Unavailable, "the machine went offline"));
}
