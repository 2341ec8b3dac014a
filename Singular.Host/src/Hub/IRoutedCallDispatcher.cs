using Google.Protobuf;

namespace Singular.Host.Hub;

/// <summary>
/// Dispatches a hub->host routed call by name. Returns the route's response as a single opaque
/// byte string for unary methods; for streaming methods <see cref="Subscribe"/> is the channel
/// that pushes one component at a time until the subscription is disposed.
/// </summary>
public interface IRoutedCallDispatcher
{
    /// <summary>
    /// method picks the route; payload and result are opaque bytes to this contract.
    /// </summary>
    Task<ByteString> DispatchAsync(string method, ByteString payload, CancellationToken ct);

    /// <summary>
    /// Takes no cancellation token, so disposing the subscription is the only way to stop it.
    /// </summary>
    IDisposable Subscribe(
        string method,
        ByteString payload,
        Func<ByteString, bool, Task> emit);
}
