using Grpc.Core;
using Grpc.Net.Client;
using Singular.Hub.Protocol.V1;

namespace Singular.Runtime.Remote;

/// <summary>
/// An authenticated connection to a hub. It owns a gRPC channel pointed at one hub and carries the session
/// token as a per-call <c>Authorization: Bearer</c> header.
/// </summary>
/// <remarks>
/// The session itself makes no RPCs; it hands out a generated <see cref="HubDesktopGateway.HubDesktopGatewayClient"/>.
/// Token expiry and refresh are the caller's concern.
/// </remarks>
public sealed class HubSession : IDisposable
{
    private readonly GrpcChannel _channel;

    private HubSession(GrpcChannel channel, HubDesktopGateway.HubDesktopGatewayClient client, string token, DateTimeOffset expiresAt)
    {
        _channel = channel;
        Client = client;
        Token = token;
        ExpiresAt = expiresAt;
    }

    /// <summary>The raw generated client. Most code should go through <see cref="RemoteAgentRuntime"/>.</summary>
    public HubDesktopGateway.HubDesktopGatewayClient Client { get; }

    /// <summary>The bearer token presented on every call.</summary>
    public string Token { get; }

    /// <summary>When the hub-side token stops being valid.</summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>The per-call credential the runtime attaches to every request.</summary>
    public Metadata AuthHeaders => [new Metadata.Entry("Authorization", $"Bearer {Token}")];

    /// <summary>Authenticates against a hub with email and password and opens a session.</summary>
    public static async Task<HubSession> SignInAsync(string hubUrl, string email, string password, CancellationToken ct)
    {
        // The channel is created before sign-in so that the client can make the call, and the
        // catch below disposes it if sign-in fails. On success the returned session owns the
        // channel.
        var channel = GrpcChannel.ForAddress(hubUrl);
        var client = new HubDesktopGateway.HubDesktopGatewayClient(channel);
        try
        {
            // This call carries no bearer header because no token exists yet. Every later call
            // attaches AuthHeaders.
            var response = await client.SignInAsync(new SignInRequest { Email = email, Password = password }, cancellationToken: ct);
            return new HubSession(channel, client, response.Token, response.ExpiresAt.ToDateTimeOffset());
        }
        catch
        {
            channel.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Disposing closes the channel shared by Client, so every RemoteAgentRuntime built on this
    /// session stops working.
    /// </summary>
    public void Dispose() => _channel.Dispose();
}
