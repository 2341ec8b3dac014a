/*
 * Sends team messages and teammate-list requests to the hub over gRPC, signing each call with this
 * machine's id and the credential saved at pairing. Both public calls first load that identity
 * from the data directory, then make one RPC over a shared channel. An unpaired machine fails with
 * an RpcException of status Unavailable before anything is sent, so callers that already catch hub
 * RpcExceptions treat it like an unreachable hub.
 */
using Grpc.Core;
using Grpc.Net.Client;
using System.Text.Json;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Hub.Protocol.V1;
using static Singular.Host.Hub.HubConnector;

namespace Singular.Host.Hub;

/// <summary>
/// Client side of hub team service: this machine asks its hub to carry a team
/// message to teammates it does not host itself. Identity is the same one the
/// pairing registered — <see cref="MachineIdentity"/> and the stored credential.
/// </summary>
public sealed class HubTeamRelayClient : ITeamRelay, IDisposable
{
    private readonly string dataDirectory;
    /// <summary>
    /// The channel is built on first use, so constructing the client opens nothing; Dispose
    /// releases it only if it was created.
    /// </summary>
    private readonly Lazy<GrpcChannel> _channel;

    public HubTeamRelayClient(string hubUrl, string dataDirectory)
    {
        this.dataDirectory = dataDirectory;
        _channel = new(() => GrpcChannel.ForAddress(hubUrl));
    }

    /// <summary>
    /// A new generated client is made for each call, but all of them share the one channel.
    /// </summary>
    private HubGateway.HubGatewayClient Client => new(_channel.Value);

    public async Task<RelayTeamMessageResponse> RelayAsync(
        Guid from, Guid? to, string kind, string text,
        string? conversationId, int hopCount, CancellationToken ct, Guid? taskId = null)
    {
        // The credential file is read again on every call, so a pairing done after construction
        // takes effect on the next call.
        var (machine, credential) = await IdentityAsync(ct);
        return await Client.RelayTeamMessageAsync(
            new RelayTeamMessageRequest
            {
                MachineId = machine,
                Credential = credential,
                FromAgentId = from.ToString(),
                ToAgentId = to?.ToString() ?? "",
                Kind = kind,
                Text = text,
                ConversationId = conversationId ?? "",
                HopCount = hopCount,
                TaskId = taskId?.ToString() ?? "",
            },
            cancellationToken: ct);
    }

    public async Task<IReadOnlyList<ManagedTeammate>> ListTeammatesAsync(
        Guid agentId, CancellationToken ct)
    {
        var (machine, credential) = await IdentityAsync(ct);
        var resp = await Client.ListManagedTeammatesAsync(
            new ListManagedTeammatesRequest
            {
                MachineId = machine,
                Credential = credential,
                AgentId = agentId.ToString(),
            },
            cancellationToken: ct);

        return resp.Teammates;
    }

    private async Task<(string Machine, string Credential)> IdentityAsync(CancellationToken ct)
    {
        var path = Path.Combine(dataDirectory, "hub-credential.json");
        StoredHubCredential? stored = null;
        if (File.Exists(path))
            stored = JsonSerializer.Deserialize<StoredHubCredential>(await File.ReadAllTextAsync(path, ct));

        // A missing file, a file holding JSON null, or an empty credential all count as unpaired.
        if (stored is null || string.IsNullOrEmpty(stored.Credential))
            throw new RpcException(new Status(StatusCode.Unavailable,
                "This machine is not paired with a hub yet"));

        // The machine id comes from the same data directory as the credential, so the two stay a
        // matching pair.
        return (MachineIdentity.GetOrCreate(dataDirectory).ToString(), stored.Credential);
    }

    public void Dispose()
    {
        if (_channel.IsValueCreated) _channel.Value.Dispose();
    }
}
