using System.Reactive.Linq;

using Grpc.Core;
using Grpc.Net.Client;

using Microsoft.Extensions.Logging;

using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Desktop.ViewModels.Services;
using Singular.Protocol;
using Singular.Protocol.V1;

using AgentSummary = Singular.Core.Orchestration.AgentSummary;
using GrpcOrchestration = Singular.Protocol.V1.Orchestration.OrchestrationClient;

namespace Singular.Desktop.Services;

/// <summary>The gRPC <see cref="IOrchestrationClient"/> — proto at the boundary,
/// domain types out. HTTP/2 over the loopback address the service is bound to; the channel is
/// context-free (no <c>SingularContext</c> header).</summary>
public sealed class GrpcOrchestrationClient : IOrchestrationClient, IAsyncDisposable
{
    /// <summary>
    /// Owned by this instance and released only in DisposeAsync, so the client must be disposed to
    /// close its connections.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly GrpcOrchestration _client;
    private readonly ILogger<GrpcOrchestrationClient> _log;

    public GrpcOrchestrationClient(int port, ILogger<GrpcOrchestrationClient> log)
    {
        // The plain http scheme makes this HTTP/2 without TLS. EnableMultipleHttp2Connections lets
        // the handler open another connection once one reaches its concurrent-stream limit, so
        // many open subscriptions can share the channel with unary calls.
        _channel = GrpcChannel.ForAddress(
            $"http://127.0.0.1:{port}",
            new GrpcChannelOptions { HttpHandler = new SocketsHttpHandler { EnableMultipleHttp2Connections = true } });
        _client = new GrpcOrchestration(_channel);
        _log = log;
    }

    /// <summary>
    /// The repeated Agents field maps one-to-one. An empty reply gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<AgentSummary>> ListAgentsAsync(CancellationToken ct) =>
        (await _client.ListAgentsAsync(new ListAgentsRequest(), cancellationToken: ct)).Agents
            .Select(ToDomain).ToList();

    public async Task<AgentSummary> CreateAgentAsync(AgentDefinition definition, CancellationToken ct)
    {
        var response = await _client.CreateAgentAsync(
            new CreateAgentRequest { Definition = ToProto(definition) }, cancellationToken: ct);
        return ToDomain(response.Agent);
    }

    /// <summary>
    /// Returns no value. A server-side failure surfaces as the RpcException thrown by the awaited
    /// call.
    /// </summary>
    public async Task DeleteAgentAsync(AgentId id, CancellationToken ct) =>
        await _client.DeleteAgentAsync(new DeleteAgentRequest { Id = id.ToProto() }, cancellationToken: ct);

    public async Task<AgentSummary> StartAgentAsync(AgentId id, CancellationToken ct)
    {
        var response = await _client.StartAgentAsync(
            new StartAgentRequest { Id = id.ToProto() }, cancellationToken: ct);
        return ToDomain(response.Agent);
    }

    public async Task<AgentSummary> StopAgentAsync(AgentId id, CancellationToken ct)
    {
        var response = await _client.StopAgentAsync(
            new StopAgentRequest { Id = id.ToProto() }, cancellationToken: ct);
        return ToDomain(response.Agent);
    }

    /// <summary>
    /// Guid.Parse throws FormatException if the server returns a message id that is not a GUID.
    /// </summary>
    public async Task<Guid> SendMessageAsync(AgentId id, string text, CancellationToken ct)
    {
        var response = await _client.SendMessageToAgentAsync(
            new SendMessageRequest { AgentId = id.ToProto(), Text = text }, cancellationToken: ct);
        return Guid.Parse(response.MessageId);
    }

    public async Task<TeamDefinition> CreateTeamAsync(string name, CancellationToken ct)
    {
        var response = await _client.CreateTeamAsync(new CreateTeamRequest { Name = name }, cancellationToken: ct);
        // Builds the domain team from the reply's id, name and agent ids, converting each id
        // separately.
        return new TeamDefinition(response.Team.Id.ToDomain(), response.Team.Name,
            response.Team.AgentIds.Select(a => a.ToDomain()).ToList());
    }

    public IObservable<TeamEvent> TeamEvents(TeamId id)
    {
        // Each subscription opens its own call, and disposing the subscription cancels it.
        return Observable.Create<TeamEvent>(async (observer, ct) =>
        {
            // Both catch blocks take failures from opening the call and from reading the stream,
            // and report them to the observer rather than throwing.
            try
            {
                using var call = _client.SubscribeToTeamEvents(new SubscribeTeamEventsRequest { Id = id.ToProto() }, cancellationToken: ct);
                await foreach (var e in call.ResponseStream.ReadAllAsync())
                {
                    var domain = FromProto(e);
                    // FromProto returns null for payload cases it has no mapping for. Such events
                    // are dropped and the stream goes on, instead of failing.
                    if (domain is not null) observer.OnNext(domain);
                }
                // The server closed the stream normally, so the sequence completes.
                observer.OnCompleted();
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
            {
                // Disposing the subscription cancels ct, and the call then ends with status
                // Cancelled. That is treated as a normal end, so unsubscribing never raises
                // OnError.
                observer.OnCompleted();
            }
            catch (Exception ex)
            {
                observer.OnError(ex);
            }
        });
    }

    /// <summary>
    /// Maps one wire event by its oneof case. For example, a MessageRouted payload becomes
    /// MessageRouted with the from id, to id, kind and parsed message id. An unset or unrecognised
    /// case yields null, and no TeamEvent is built.
    /// </summary>
    internal static TeamEvent? FromProto(Singular.Protocol.V1.TeamEventProto e)
    {
        var payload = e.PayloadCase switch
        {
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.AgentAdded =>
                new TeamEventPayload.AgentAdded(e.AgentAdded.AgentId.ToDomain()) as TeamEventPayload,
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.AgentRemoved =>
                new TeamEventPayload.AgentRemoved(e.AgentRemoved.AgentId.ToDomain()),
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.Renamed =>
                new TeamEventPayload.TeamRenamed(e.Renamed.NewName),
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.MessageRouted =>
                new TeamEventPayload.MessageRouted(e.MessageRouted.FromAgentId.ToDomain(),
                    e.MessageRouted.ToAgentId.ToDomain(), e.MessageRouted.Kind,
                    Guid.Parse(e.MessageRouted.MessageId)),
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.TaskDelegated =>
                new TeamEventPayload.TaskDelegated(Guid.Parse(e.TaskDelegated.TaskId),
                    e.TaskDelegated.FromAgentId.ToDomain(), e.TaskDelegated.ToAgentId.ToDomain(),
                    e.TaskDelegated.TaskText),
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.TaskCompleted =>
                new TeamEventPayload.TaskCompleted(Guid.Parse(e.TaskCompleted.TaskId),
                    e.TaskCompleted.AssigneeId.ToDomain(), e.TaskCompleted.DelegatorId.ToDomain()),
            Singular.Protocol.V1.TeamEventProto.PayloadOneofCase.TaskTimedOut =>
                new TeamEventPayload.TaskTimedOut(Guid.Parse(e.TaskTimedOut.TaskId),
                    e.TaskTimedOut.AssigneeId.ToDomain(), e.TaskTimedOut.DelegatorId.ToDomain()),
            _ => null,
        };
        if (payload is null) return null;
        // Event id, team, sequence and payload come from the wire. A missing timestamp is replaced
        // with this machine's current UTC time, so such events carry receive time, not server
        // time.
        return new TeamEvent(Guid.Parse(e.EventId), e.TeamId.ToDomain(), e.Sequence,
            e.Timestamp?.ToDomain() ?? DateTimeOffset.UtcNow, payload);
    }

    public IObservable<AgentEvent> AgentEvents(AgentId id)
    {
        return Observable.Create<AgentEvent>(async (observer, ct) =>
        {
            try
            {
                using var call = _client.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = id.ToProto() }, cancellationToken: ct);
                await foreach (var e in call.ResponseStream.ReadAllAsync())
                {
                    observer.OnNext(e.ToDomain());
                }
                observer.OnCompleted();
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
            {
                observer.OnCompleted();
            }
            catch (Exception ex)
            {
                observer.OnError(ex);
            }
        });
    }

    public IObservable<ConversationStreamEvent> ConversationEvents(AgentId id)
    {
        return Observable.Create<ConversationStreamEvent>(async (observer, ct) =>
        {
            try
            {
                using var call = _client.StreamConversation(new StreamConversationRequest { Id = id.ToProto() }, cancellationToken: ct);
                await foreach (var e in call.ResponseStream.ReadAllAsync())
                {
                    // An unknown kind throws here, and the general catch below turns that into
                    // OnError, which ends the whole subscription. Team events are dropped instead.
                    ConversationStreamEvent domain = e.KindCase switch
                    {
                        Singular.Protocol.V1.ConversationEvent.KindOneofCase.Message =>
                            new ConversationStreamEvent.FullMessage(FromProto(e.Message)),
                        Singular.Protocol.V1.ConversationEvent.KindOneofCase.Chunk =>
                            new ConversationStreamEvent.Chunk(e.Chunk.MessageId, e.Chunk.Text, e.Chunk.IsFinal),
                        _ => throw new InvalidOperationException("unknown conversation event")
                    };
                    // Full messages and streamed chunks arrive on one sequence. A chunk carries
                    // its message id and an IsFinal flag, and subscribers use these to join the
                    // chunks of one message.
                    observer.OnNext(domain);
                }
                observer.OnCompleted();
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled)
            {
                observer.OnCompleted();
            }
            catch (Exception ex)
            {
                observer.OnError(ex);
            }
        });
    }

    /// <summary>
    /// ShutdownAsync closes the channel's connections first, and Dispose then frees the channel
    /// itself. Once disposed, the client cannot make further calls.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _channel.ShutdownAsync();
        _channel.Dispose();
    }

    /// <summary>
    /// A missing TeamId, or one with an empty Value, maps to no team. This matches how ToProto
    /// sends "no team". A missing CreatedAt falls back to the current UTC time. Duplicate
    /// capabilities collapse in the set.
    /// </summary>
    internal static AgentSummary ToDomain(Singular.Protocol.V1.AgentSummary p) =>
        new(p.Id.ToDomain(), p.Name, p.AgentType, p.Status.ToDomain(), p.Capabilities.ToHashSet(),
            string.IsNullOrEmpty(p.TeamId?.Value) ? null : p.TeamId.ToDomain(),
            p.CreatedAt?.ToDomain() ?? DateTimeOffset.UtcNow);

    /// <summary>A domain <see cref="AgentDefinition"/> → proto, for <see cref="CreateAgentAsync"/>.</summary>
    internal static Singular.Protocol.V1.AgentDefinitionProto ToProto(AgentDefinition d)
    {
        // Id, name and type are always copied. Config and runtime are set only when they have
        // content.
        var message = new Singular.Protocol.V1.AgentDefinitionProto
        {
            Id = d.Id.ToProto(),
            Name = d.Name,
            AgentType = d.AgentType,
            TeamId = d.TeamId?.ToProto() ?? new Singular.Protocol.V1.TeamIdMessage { Value = "" },
        };
        // An empty config leaves Config unset on the wire rather than sending an empty Struct.
        if (d.Config.Count > 0)
        {
            // The config reaches a protobuf Struct through JSON, so it must serialise to a JSON
            // object. Numbers come back as doubles; for example, an integer 3 reaches the server
            // as 3.0.
            var json = System.Text.Json.JsonSerializer.Serialize(d.Config);
            message.Config = Google.Protobuf.WellKnownTypes.Struct.Parser.ParseJson(json);
        }
        // The runtime conversion may return null, and then the Runtime field stays unset.
        var runtime = d.Runtime.ToProto();
        if (runtime is not null)
        {
            message.Runtime = runtime;
        }
        return message;
    }

    /// <summary>A wire <see cref="ConversationMessageProto"/> → a Desktop <see cref="ConversationMessage"/>.</summary>
    internal static ConversationMessage FromProto(Singular.Protocol.V1.ConversationMessageProto m) =>
        new(Guid.Parse(m.MessageId), m.AgentId.ToDomain(),
            m.Role switch
            {
                "user" => MessageRole.User,
                "agent" => MessageRole.Agent,
                "system" => MessageRole.System,
                "tool" => MessageRole.Tool,
                _ => MessageRole.Agent
            },
            m.Text,
            m.Timestamp?.ToDomain() ?? DateTimeOffset.UtcNow);
}
