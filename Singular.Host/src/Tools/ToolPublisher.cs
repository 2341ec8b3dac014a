using System.Text.Json;
using Grpc.Net.Client;
using Serilog;
using Singular.Host.Hub;
using Singular.Hub.Protocol.V1;
using Singular.Tools;

namespace Singular.Host.Tools;

/// <summary>
/// <c>singularhost --publish-tool &lt;dir&gt;</c>: package a directory as a
/// library tool and offer it to the paired hub.
/// </summary>
/// <remarks>
/// Publishing is the operator's act, so it is synchronous by design — the
/// operator typed one command into one terminal and is sitting there
/// waiting for an answer. The host packs the bundle, sends it, and then
/// polls for the decision with the request's own secret, which arrives in
/// the same response.
///
/// The request carries the machine's own registration credential, so an
/// unpaired machine cannot publish at all.
/// </remarks>
public static class ToolPublisher
{
    /// <summary>
    /// How long the host waits for the operator to decide. Finite on
    /// purpose: the host exits on its own afterwards rather than holding a
    /// terminal hostage. The request itself stays in the queue.
    /// </summary>
    private static readonly TimeSpan WaitForDecision = TimeSpan.FromSeconds(60);

    /// <summary>
    /// With a 60-second wait, this allows at most about 30 polls. The first poll comes one interval
    /// after the offer, not right away.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    public static async Task<int> RunAsync(SingularHostOptions options, CancellationToken ct)
    {
        // Exit code 2 means the publish did not happen or was refused. Every other outcome,
        // including no decision yet, exits 0.
        if (string.IsNullOrWhiteSpace(options.HubUrl))
        {
            Log.Error("--publish-tool needs a hub: pass --hub-url or set SINGULAR_HUB_URL");
            return 2;
        }

        PackedTool packed;
        try
        {
            packed = ToolBundle.Pack(options.PublishToolDirectory!);
        }
        catch (ToolFormatException ex)
        {
            Log.Error("{Directory} is not a publishable tool: {Message}",
                options.PublishToolDirectory, ex.Message);
            return 2;
        }
        catch (DirectoryNotFoundException)
        {
            Log.Error("No such directory: {Directory}", options.PublishToolDirectory);
            return 2;
        }

        var identity = MachineIdentity.GetOrCreate(options.DataDirectory);
        var credential = ReadCredential(options.DataDirectory);
        if (credential is null)
        {
            Log.Error("This machine is not paired with {HubUrl}; pair it first, then publish",
                options.HubUrl);
            return 2;
        }

        // The digest must be at least 12 characters, or the range slice throws before anything is
        // sent.
        Log.Information("Offering {Slug} {Version} ({Kind}, {Size:N0} bytes, {Digest})",
            packed.Manifest.Slug, packed.Manifest.Version,
            packed.Manifest.Kind.ToString().ToLowerInvariant(),
            packed.Bytes.Length, packed.Digest[..12]);

        using var channel = GrpcChannel.ForAddress(options.HubUrl);
        var client = new HubGateway.HubGatewayClient(channel);

        PublishToolResponse offered;
        try
        {
            // The bundle bytes are copied into the request message.
            offered = await client.PublishToolAsync(
                new PublishToolRequest
                {
                    MachineId = identity.ToString(),
                    Credential = credential,
                    ManifestJson = packed.Manifest.ToJson(),
                    Bundle = Google.Protobuf.ByteString.CopyFrom(packed.Bytes)
                },
                cancellationToken: ct);
        }
        catch (Grpc.Core.RpcException ex)
        {
            Log.Error("The hub refused the tool: {Detail}", ex.Status.Detail);
            return 2;
        }

        // Empty ids: the hub already has these exact bytes, so there is
        // nothing to decide and nothing to wait for.
        if (string.IsNullOrEmpty(offered.RequestId))
        {
            Log.Information("{Slug} {Version} is already in the library",
                packed.Manifest.Slug, packed.Manifest.Version);
            return 0;
        }

        Log.Information(
            "Waiting for approval. Fingerprint {Fingerprint} — approve it in the hub under Approvals -> Tools",
            offered.Fingerprint);

        // The deadline uses the wall clock, measured from when the hub answered the offer.
        var deadline = DateTimeOffset.UtcNow + WaitForDecision;
        // Cancellation during the delay or a poll throws OperationCanceledException. It does not
        // fall through to the "still waiting" message.
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            await Task.Delay(PollInterval, ct);

            PollToolPublishResponse poll;
            try
            {
                poll = await client.PollToolPublishAsync(
                    new PollToolPublishRequest
                    {
                        RequestId = offered.RequestId,
                        RequestSecret = offered.RequestSecret
                    },
                    cancellationToken: ct);
            }
            catch (Grpc.Core.RpcException ex)
            {
                // A failed check ends the wait with 0, the same as running out of time.
                Log.Warning("Could not check the request: {Detail}", ex.Status.Detail);
                return 0;
            }

            // States are matched exactly and are case-sensitive. Any other state, such as one
            // still pending, falls through and the loop polls again.
            switch (poll.State)
            {
                case "approved":
                    Log.Information(
                        "{Slug} {Version} is in the library. Machines wearing a matching label pick it up on their next snapshot",
                        packed.Manifest.Slug, packed.Manifest.Version);
                    return 0;
                case "rejected":
                    Log.Error("{Slug} {Version} was rejected",
                        packed.Manifest.Slug, packed.Manifest.Version);
                    return 2;
                case "expired":
                    Log.Error("The request expired before it was decided");
                    return 2;
            }
        }

        // Undecided is not a failure, so the exit code stays 0.
        Log.Information(
            "Still waiting for a decision; the request stays in the queue "
            + "(fingerprint {Fingerprint})",
            offered.Fingerprint);
        return 0;
    }

    /// <summary>
    /// The durable registration credential, or <c>null</c> if the machine
    /// has not paired yet. Read straight off disk.
    /// </summary>
    private static string? ReadCredential(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "hub-credential.json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var record = System.Text.Json.JsonSerializer.Deserialize<HubConnector.StoredHubCredential>(
                File.ReadAllText(path));
            // A missing or empty credential counts as unpaired. So does malformed JSON. Other I/O
            // errors propagate.
            return record?.Credential is { Length: > 0 } value ? value : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
