// Stand-in hub: HubGateway, the side host machines call — pairing by join code or join request,
// the Connect stream, tool publishing and fetching, and the team relay.
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Singular.Hub.Protocol.V1;
using Singular.Tools;

namespace Singular.Stubs.Hub;

public sealed class HubGatewayService(HubState state, IHostApplicationLifetime lifetime, ILogger<HubGatewayService> log) : HubGateway.HubGatewayBase
{
    public override Task<RedeemJoinCodeResponse> RedeemJoinCode(RedeemJoinCodeRequest request, ServerCallContext context)
    {
        if (state.Settings.JoinCode.Length == 0 || request.JoinCode.Trim() != state.Settings.JoinCode)
        {
            log.LogWarning("Machine {MachineId} offered a wrong join code", request.MachineId);
            throw new RpcException(new Status(StatusCode.PermissionDenied, "invalid join code"));
        }
        RequireGuid(request.MachineId, "machine_id");
        var credential = state.Pair(request.MachineId, request.DisplayName);
        return Task.FromResult(new RedeemJoinCodeResponse { Credential = credential, IssuedAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) });
    }

    public override Task<RequestMachineJoinResponse> RequestMachineJoin(RequestMachineJoinRequest request, ServerCallContext context)
    {
        RequireGuid(request.MachineId, "machine_id");
        var now = DateTimeOffset.UtcNow;
        var secret = HubState.NewSecret();
        var info = new JoinRequestInfo
        {
            RequestId = Guid.NewGuid().ToString(),
            MachineId = request.MachineId,
            DisplayName = request.DisplayName,
            Os = request.Os,
            Arch = request.Arch,
            Version = request.Version,
            Fingerprint = HubState.Fingerprint(request.MachineId + secret),
            CreatedAt = Timestamp.FromDateTimeOffset(now),
            ExpiresAt = Timestamp.FromDateTimeOffset(now + HubState.RequestLifetime),
            ExistingMachine = state.FindMachine(request.MachineId) is not null,
        };
        state.JoinRequests[info.RequestId] = new JoinRequest { Info = info, Secret = secret };
        log.LogInformation("Join request {RequestId} from {Name} under {Target}, fingerprint {Fingerprint}",
            info.RequestId, info.DisplayName, request.Target, info.Fingerprint);
        return Task.FromResult(new RequestMachineJoinResponse
        {
            RequestId = info.RequestId, RequestSecret = secret, Fingerprint = info.Fingerprint, ExpiresAt = info.ExpiresAt,
        });
    }

    public override Task<PollMachineJoinResponse> PollMachineJoin(PollMachineJoinRequest request, ServerCallContext context)
    {
        if (!state.JoinRequests.TryGetValue(request.RequestId, out var pending) || pending.Secret != request.RequestSecret)
            throw new RpcException(new Status(StatusCode.NotFound, "no such join request"));
        if (pending.State == "pending" && pending.Info.ExpiresAt.ToDateTimeOffset() <= DateTimeOffset.UtcNow)
            pending.State = "expired";
        return Task.FromResult(new PollMachineJoinResponse { State = pending.State, Credential = pending.Credential });
    }

    public override async Task Connect(IAsyncStreamReader<HostToHub> requestStream, IServerStreamWriter<HubToHost> responseStream, ServerCallContext context)
    {
        // Links end when the hub stops, so hosts notice at once rather than at the shutdown timeout.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, lifetime.ApplicationStopping);
        var ct = stopping.Token;
        if (!await requestStream.MoveNext(ct) || requestStream.Current.PayloadCase != HostToHub.PayloadOneofCase.Hello)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "the first message must be a HostHello"));

        var hello = requestStream.Current.Hello;
        var machine = state.Authenticate(hello.MachineId, hello.Credential);
        if (machine is null)
        {
            log.LogWarning("Refused the hello of machine {MachineId}: unknown machine or credential", hello.MachineId);
            await responseStream.WriteAsync(new HubToHost { HelloAck = new HubAck { Accepted = false, Reason = "unknown machine or credential" } });
            return;
        }

        var link = new MachineLink(responseStream);
        // A reconnect replaces the link the machine had before.
        var previous = machine.Link;
        machine.Link = link;
        previous?.Close();
        if (hello.DisplayName.Length > 0) machine.DisplayName = hello.DisplayName;
        machine.ToolLabels = [.. hello.ToolLabels];
        machine.LastSeenAt = DateTimeOffset.UtcNow;
        log.LogInformation("Hello from {Name} ({MachineId}); link up", machine.DisplayName, machine.Id);

        try
        {
            await link.SendAsync(new HubToHost { HelloAck = new HubAck { Accepted = true } });
            var library = state.LibraryFor(machine);
            if (library.Tools.Count > 0)
                await link.SendAsync(new HubToHost { LibrarySnapshot = library });

            while (await requestStream.MoveNext(ct))
            {
                var message = requestStream.Current;
                machine.LastSeenAt = DateTimeOffset.UtcNow;
                switch (message.PayloadCase)
                {
                    case HostToHub.PayloadOneofCase.Heartbeat:
                        machine.Heartbeats++;
                        log.LogInformation("Heartbeat {Sequence} from {Name}", message.Heartbeat.Sequence, machine.DisplayName);
                        break;
                    case HostToHub.PayloadOneofCase.DirectorySnapshot:
                        machine.Directory = message.DirectorySnapshot;
                        log.LogInformation("Directory snapshot from {Name}: {Count} agents", machine.DisplayName, message.DirectorySnapshot.Agents.Count);
                        break;
                    case HostToHub.PayloadOneofCase.RoutedResponse:
                        link.OnResponse(message.RoutedResponse);
                        break;
                    case HostToHub.PayloadOneofCase.RoutedEvent:
                        link.OnEvent(message.RoutedEvent);
                        break;
                    case HostToHub.PayloadOneofCase.Conversation:
                        machine.Conversations.Enqueue(message.Conversation);
                        log.LogInformation("Conversation push from {Name}: {Role} message {MessageId} of agent {AgentId}",
                            machine.DisplayName, message.Conversation.Role, message.Conversation.MessageId, message.Conversation.AgentId);
                        break;
                    case HostToHub.PayloadOneofCase.Usage:
                        machine.Usage.Enqueue(message.Usage);
                        log.LogInformation("Usage push from {Name}: turn {TurnId} of agent {AgentId}, {Models} model(s)",
                            machine.DisplayName, message.Usage.TurnId, message.Usage.AgentId, message.Usage.Models.Count);
                        break;
                    case HostToHub.PayloadOneofCase.LibraryState:
                        machine.LibraryState = message.LibraryState;
                        log.LogInformation("Library state from {Name}: {Applied} of {Count} tools applied",
                            machine.DisplayName, message.LibraryState.Tools.Count(t => t.Applied), message.LibraryState.Tools.Count);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException || ex is RpcException { StatusCode: StatusCode.Cancelled })
        {
            // The host went away.
        }
        finally
        {
            link.Close();
            if (machine.Link == link) machine.Link = null;
            log.LogInformation("Link of {Name} ({MachineId}) down", machine.DisplayName, machine.Id);
        }
    }

    public override Task<PublishToolResponse> PublishTool(PublishToolRequest request, ServerCallContext context)
    {
        var machine = state.RequireMachine(request.MachineId, request.Credential);
        ToolManifest manifest;
        try { manifest = ToolManifest.Parse(request.ManifestJson); }
        catch (ToolFormatException ex) { throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message)); }

        var digest = ToolBundle.ComputeDigest(request.Bundle.Span);
        // The library already holds these bytes: nothing to decide.
        if (state.Library.ContainsKey(digest))
            return Task.FromResult(new PublishToolResponse());

        var now = DateTimeOffset.UtcNow;
        var info = new ToolRequestInfo
        {
            RequestId = Guid.NewGuid().ToString(),
            MachineId = machine.Id,
            MachineName = machine.DisplayName,
            Slug = manifest.Slug,
            Version = manifest.Version,
            Kind = manifest.Kind.ToString().ToLowerInvariant(),
            Name = manifest.Name,
            Description = manifest.Description ?? "",
            Labels = { manifest.Labels },
            Grants = { manifest.Grants },
            Fingerprint = HubState.Fingerprint(digest),
            RequestedAt = Timestamp.FromDateTimeOffset(now),
            ExpiresAt = Timestamp.FromDateTimeOffset(now + HubState.RequestLifetime),
        };
        var secret = HubState.NewSecret();
        state.ToolRequests[info.RequestId] = new ToolRequest
        {
            Info = info, Secret = secret, ManifestJson = request.ManifestJson, Bundle = request.Bundle.ToByteArray(), Digest = digest,
        };
        log.LogInformation("Tool {Slug} {Version} offered by {Name}, fingerprint {Fingerprint}", info.Slug, info.Version, machine.DisplayName, info.Fingerprint);
        return Task.FromResult(new PublishToolResponse { RequestId = info.RequestId, RequestSecret = secret, Fingerprint = info.Fingerprint });
    }

    public override Task<PollToolPublishResponse> PollToolPublish(PollToolPublishRequest request, ServerCallContext context)
    {
        if (!state.ToolRequests.TryGetValue(request.RequestId, out var pending) || pending.Secret != request.RequestSecret)
            throw new RpcException(new Status(StatusCode.NotFound, "no such tool request"));
        if (pending.State == "pending" && pending.Info.ExpiresAt.ToDateTimeOffset() <= DateTimeOffset.UtcNow)
            pending.State = "expired";
        return Task.FromResult(new PollToolPublishResponse { State = pending.State, Digest = pending.Digest });
    }

    public override Task<FetchToolResponse> FetchTool(FetchToolRequest request, ServerCallContext context)
    {
        state.RequireMachine(request.MachineId, request.Credential);
        if (!state.Library.TryGetValue(request.Digest, out var tool))
            throw new RpcException(new Status(StatusCode.NotFound, "no such tool in the library"));
        return Task.FromResult(new FetchToolResponse { ManifestJson = tool.ManifestJson, Bundle = ByteString.CopyFrom(tool.Bundle) });
    }

    /// <summary>
    /// Carries a team message to the sender's teammates on other machines (agents whose team has the
    /// same name): the one named, the coordinators, or all of them.
    /// </summary>
    public override async Task<RelayTeamMessageResponse> RelayTeamMessage(RelayTeamMessageRequest request, ServerCallContext context)
    {
        var machine = state.RequireMachine(request.MachineId, request.Credential);
        var sender = machine.Directory.Agents.FirstOrDefault(a => a.AgentId == request.FromAgentId);
        var recipients = state.RemoteTeammates(machine, request.FromAgentId)
            .Where(t => request.ToAgentId.Length > 0
                ? t.Agent.AgentId == request.ToAgentId
                : request.Kind != "coordinator" || t.Agent.Capabilities.Contains("team.coordinator"));

        var response = new RelayTeamMessageResponse();
        foreach (var (target, agent) in recipients)
        {
            var delivery = new TeamDeliveryPayload
            {
                FromAgentId = request.FromAgentId,
                SenderName = sender?.Name ?? "",
                ToAgentId = agent.AgentId,
                Kind = request.Kind,
                Text = request.Text,
                ConversationId = request.ConversationId,
                HopCount = request.HopCount,
                TaskId = request.TaskId,
            };
            try
            {
                var link = target.Link ?? throw new RpcException(new Status(StatusCode.Unavailable, "offline"));
                var result = TeamDeliveryResult.Parser.ParseFrom(await link.CallOkAsync("DeliverTeamMessage", delivery.ToByteString(), context.CancellationToken));
                response.MessageIds.Add(result.MessageId);
                response.DeliveredTo.Add(agent.AgentId);
            }
            catch (RpcException ex)
            {
                log.LogWarning("Team message to {AgentId} on {Name} not delivered: {Detail}", agent.AgentId, target.DisplayName, ex.Status.Detail);
            }
        }
        return response;
    }

    public override Task<ListManagedTeammatesResponse> ListManagedTeammates(ListManagedTeammatesRequest request, ServerCallContext context)
    {
        var machine = state.RequireMachine(request.MachineId, request.Credential);
        var response = new ListManagedTeammatesResponse();
        foreach (var (target, agent) in state.RemoteTeammates(machine, request.AgentId))
        {
            var mate = new ManagedTeammate
            {
                AgentId = agent.AgentId, Name = agent.Name, MachineId = target.Id, Status = agent.Presence?.Status ?? 0,
            };
            mate.Capabilities.AddRange(agent.Capabilities);
            response.Teammates.Add(mate);
        }
        return Task.FromResult(response);
    }

    private static void RequireGuid(string value, string field)
    {
        if (!Guid.TryParse(value, out _))
            throw new RpcException(new Status(StatusCode.InvalidArgument, $"{field} must be a GUID"));
    }
}
