/*
 * Implements the orchestration client by relaying each operation to one remote machine through a
 * shared hub session. A unary operation encodes a protobuf request and sends it through CallAsync
 * with a method name and the target machine id. It parses the returned bytes with the matching
 * response parser and converts the result to domain types with the GrpcOrchestrationClient
 * helpers. Event operations go through SubscribeStream, which opens one server stream per
 * subscription and maps each frame to a domain event. The session and its auth headers are used by
 * every call, and this client does not own them.
 */
using System.Reactive.Linq;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Desktop.ViewModels.Services;
using Singular.Hub.Protocol.V1;
using Singular.Protocol;
using Singular.Protocol.V1;
using Singular.Runtime.Remote;
using AgentSummary = Singular.Core.Orchestration.AgentSummary;

namespace Singular.Desktop.Services;

/// <summary>
/// Remote <see cref="IOrchestrationClient"/>: relays CLI orchestration
/// RPCs through <see cref="HubDesktopGateway"/>. Each unary call issues
/// one <c>Call</c>; each subscription issues one <c>Subscribe</c> whose
/// stream is translated into the same observables the in-process client
/// exposes.
/// </summary>
public sealed class RemoteOrchestrationClient : IOrchestrationClient
{
    private readonly HubSession session;
    /// <summary>
    /// Sent in its string form with every call and subscription to select which machine behind the
    /// hub handles the request.
    /// </summary>
    private readonly Guid machineId;

    public RemoteOrchestrationClient(HubSession session, Guid machineId)
    {
        this.session = session;
        this.machineId = machineId;
    }

    public async Task<IReadOnlyList<AgentSummary>> ListAgentsAsync(CancellationToken ct)
    {
        var payload = await CallAsync(
            "ListAgents",
            new ListAgentsRequest().ToByteString(),
            ct);
        var response = ListAgentsResponse.Parser.ParseFrom(payload);
        return response.Agents.Select(GrpcOrchestrationClient.ToDomain).ToList();
    }

    public async Task<AgentSummary> CreateAgentAsync(AgentDefinition definition, CancellationToken ct)
    {
        var request = new CreateAgentRequest { Definition = GrpcOrchestrationClient.ToProto(definition) };
        var payload = await CallAsync("CreateAgent", request.ToByteString(), ct);
        return GrpcOrchestrationClient.ToDomain(CreateAgentResponse.Parser.ParseFrom(payload).Agent);
    }

    /// <summary>
    /// The reply payload is ignored, so the task reports only whether the remote call succeeded.
    /// </summary>
    public Task DeleteAgentAsync(AgentId id, CancellationToken ct) =>
        CallAsync("DeleteAgent", new DeleteAgentRequest { Id = id.ToProto() }.ToByteString(), ct);

    public async Task<AgentSummary> StartAgentAsync(AgentId id, CancellationToken ct)
    {
        var payload = await CallAsync(
            "StartAgent",
            new StartAgentRequest { Id = id.ToProto() }.ToByteString(),
            ct);
        return GrpcOrchestrationClient.ToDomain(StartAgentResponse.Parser.ParseFrom(payload).Agent);
    }

    public async Task<AgentSummary> StopAgentAsync(AgentId id, CancellationToken ct)
    {
        var payload = await CallAsync(
            "StopAgent",
            new StopAgentRequest { Id = id.ToProto() }.ToByteString(),
            ct);
        return GrpcOrchestrationClient.ToDomain(StopAgentResponse.Parser.ParseFrom(payload).Agent);
    }

    public async Task<Guid> SendMessageAsync(AgentId id, string text, CancellationToken ct)
    {
        var request = new SendMessageRequest { AgentId = id.ToProto(), Text = text };
        // The method string, not the C# method name, is what selects the remote handler, so here
        // it is "SendMessageToAgent".
        var payload = await CallAsync("SendMessageToAgent", request.ToByteString(), ct);
        // Guid.Parse throws FormatException if the acknowledged id is not GUID text, and that
        // fails the returned task.
        return Guid.Parse(MessageAck.Parser.ParseFrom(payload).MessageId);
    }

    public async Task<TeamDefinition> CreateTeamAsync(string name, CancellationToken ct)
    {
        var payload = await CallAsync(
            "CreateTeam",
            new CreateTeamRequest { Name = name }.ToByteString(),
            ct);
        var team = CreateTeamResponse.Parser.ParseFrom(payload).Team;
        // The team is converted here field by field, with each member agent id mapped to its
        // domain form.
        return new TeamDefinition(
            team.Id.ToDomain(),
            team.Name,
            team.AgentIds.Select(a => a.ToDomain()).ToList());
    }

    /// <summary>
    /// FromProto can yield null for a team event. Those events are dropped by the filter, and the !
    /// only narrows the static type afterwards.
    /// </summary>
    public IObservable<TeamEvent> TeamEvents(TeamId id) =>
        SubscribeStream(
            "SubscribeToTeamEvents",
            new global::Singular.Protocol.V1.SubscribeTeamEventsRequest { Id = id.ToProto() }.ToByteString(),
            bytes => GrpcOrchestrationClient.FromProto(TeamEventProto.Parser.ParseFrom(bytes)))
            .Where(ev => ev is not null)
            .Select(ev => ev!);

    public IObservable<AgentEvent> AgentEvents(AgentId id) =>
        SubscribeStream(
            "SubscribeToAgentEvents",
            new global::Singular.Protocol.V1.SubscribeAgentEventsRequest { Id = id.ToProto() }.ToByteString(),
            bytes => AgentEventProto.Parser.ParseFrom(bytes).ToDomain());

    public IObservable<ConversationStreamEvent> ConversationEvents(AgentId id) =>
        SubscribeStream(
            "StreamConversation",
            new global::Singular.Protocol.V1.StreamConversationRequest { Id = id.ToProto() }.ToByteString(),
            bytes =>
            {
                var evt = ConversationEvent.Parser.ParseFrom(bytes);
                // The cast on the first arm gives the switch a common result type. A Message frame
                // becomes FullMessage, and a Chunk frame keeps its message id, text and IsFinal
                // flag. Any other case throws inside SubscribeStream, which reports it as OnError
                // and ends the stream.
                return evt.KindCase switch
                {
                    ConversationEvent.KindOneofCase.Message =>
                        (ConversationStreamEvent)new ConversationStreamEvent.FullMessage(
                            GrpcOrchestrationClient.FromProto(evt.Message)),
                    ConversationEvent.KindOneofCase.Chunk =>
                        new ConversationStreamEvent.Chunk(
                            evt.Chunk.MessageId,
                            evt.Chunk.Text,
                            evt.Chunk.IsFinal),
                    _ => throw new InvalidOperationException("unknown conversation event"),
                };
            });

    /// <summary>
    /// No resources are held per client, and the shared session is left for its owner to dispose.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private async Task<ByteString> CallAsync(string method, ByteString payload, CancellationToken ct)
    {
        // Cancelling ct cancels the remote call, and the await then throws instead of returning a
        // payload.
        var response = await session.Client.CallAsync(
            new RemoteCallRequest
            {
                MachineId = machineId.ToString(),
                Method = method,
                Payload = payload,
            },
            session.AuthHeaders,
            cancellationToken: ct);
        return response.Payload;
    }

    /// <summary>
    /// Open a fresh <c>Subscribe</c> stream for a server-streaming RPC
    /// and turn each non-empty frame into its domain value. The stream
    /// completes the observable when it ends or is cancelled.
    /// </summary>
    private IObservable<T?> SubscribeStream<T>(
        string method,
        ByteString payload,
        Func<ByteString, T?> map)
    {
        // The stream opens when someone subscribes, and disposing the subscription cancels it.
        return Observable.Create<T?>(async (observer, ct) =>
        {
            try
            {
                // The using declaration disposes the call when the loop ends or throws, which
                // releases the server stream.
                using var stream = session.Client.Subscribe(
                    new RemoteSubscribeRequest
                    {
                        MachineId = machineId.ToString(),
                        Method = method,
                        Payload = payload,
                    },
                    session.AuthHeaders,
                    cancellationToken: ct);

                // No token is passed to ReadAllAsync. Cancellation arrives through the call's own
                // token, which makes the read throw RpcException with status Cancelled.
                await foreach (var frame in stream.ResponseStream.ReadAllAsync())
                {
                    // Frames with an empty payload are skipped and never reach map.
                    if (frame.Payload.IsEmpty)
                    {
                        continue;
                    }

                    // map runs on the reading task, so a parsing or mapping exception for one
                    // frame is caught below and ends the stream with OnError.
                    observer.OnNext(map(frame.Payload));
                }

                observer.OnCompleted();
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // Disposing the subscription cancels ct, so a Cancelled status counts as a normal
                // end and not as an error.
                observer.OnCompleted();
            }
            catch (Exception ex)
            {
                // Any other RPC status, transport error or mapping failure ends the observable
                // with that exception.
                observer.OnError(ex);
            }
        });
    }
}
