using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Protocol;
using Singular.Protocol.V1;
using System.Reactive.Linq;
using System.Text.Json;

namespace Singular.Host.Orchestration;

/// <summary>
/// gRPC service exposing the <see cref="IOrchestrator"/> surface.
/// Maps domain types to proto wire types; mapping logic lives
/// here to keep the transport adapter pure.
/// </summary>
public sealed class OrchestrationGrpcService : Singular.Protocol.V1.Orchestration.OrchestrationBase
{
    /// <summary>
    /// Every handler delegates to this instance; apart from these two fields the service keeps no
    /// state between calls.
    /// </summary>
    private readonly IOrchestrator _orchestrator;
    private readonly Microsoft.Extensions.Logging.ILogger<OrchestrationGrpcService> _log;

    public OrchestrationGrpcService(IOrchestrator orchestrator, Microsoft.Extensions.Logging.ILogger<OrchestrationGrpcService> log)
    {
        _orchestrator = orchestrator;
        _log = log;
    }

    // ---- Team methods --------------------------------------------------------

    public override async Task<CreateTeamResponse> CreateTeam(CreateTeamRequest request, ServerCallContext ctx)
    {
        // The name is passed on exactly as received, and the call's token lets a client disconnect
        // or deadline cancel the work.
        var team = await _orchestrator.CreateTeamAsync(request.Name, ctx.CancellationToken);
        return new CreateTeamResponse { Team = ToProto(team) };
    }

    public override async Task<DeleteTeamResponse> DeleteTeam(DeleteTeamRequest request, ServerCallContext ctx)
    {
        // Success yields an empty response, and any exception from the orchestrator propagates out
        // of the handler.
        await _orchestrator.DeleteTeamAsync(request.Id.ToDomain(), ctx.CancellationToken);
        return new DeleteTeamResponse();
    }

    public override async Task<ListTeamsResponse> ListTeams(ListTeamsRequest request, ServerCallContext ctx)
    {
        var teams = await _orchestrator.ListTeamsAsync(ctx.CancellationToken);
        var response = new ListTeamsResponse();
        // Teams are mapped in the order the orchestrator returns them.
        response.Teams.AddRange(teams.Select(ToProto));
        return response;
    }

    public override async Task<GetTeamResponse> GetTeam(GetTeamRequest request, ServerCallContext ctx)
    {
        var team = await _orchestrator.GetTeamAsync(request.Id.ToDomain(), ctx.CancellationToken);
        // A missing team becomes a NotFound status instead of a response with an unset Team field.
        if (team is null) throw new RpcException(new Status(StatusCode.NotFound, "team not found"));
        return new GetTeamResponse { Team = ToProto(team) };
    }

    // ---- Agent methods -------------------------------------------------------

    public override async Task<CreateAgentResponse> CreateAgent(CreateAgentRequest request, ServerCallContext ctx)
    {
        // FromProto generates a new AgentId when the definition has none, so a client can create
        // an agent without choosing its id.
        var def = FromProto(request.Definition);
        var summary = await _orchestrator.CreateAgentAsync(def, ctx.CancellationToken);
        return new CreateAgentResponse { Agent = ToProto(summary) };
    }

    public override async Task<DeleteAgentResponse> DeleteAgent(DeleteAgentRequest request, ServerCallContext ctx)
    {
        await _orchestrator.DeleteAgentAsync(request.Id.ToDomain(), ctx.CancellationToken);
        return new DeleteAgentResponse();
    }

    public override async Task<UpdateAgentResponse> UpdateAgent(UpdateAgentRequest request, ServerCallContext ctx)
    {
        // This goes through the same FromProto, so an empty id here also turns into a newly
        // generated id before the orchestrator sees it.
        var def = FromProto(request.Definition);
        var summary = await _orchestrator.UpdateAgentAsync(def, ctx.CancellationToken);
        return new UpdateAgentResponse { Agent = ToProto(summary) };
    }

    public override async Task<ListAgentsResponse> ListAgents(ListAgentsRequest request, ServerCallContext ctx)
    {
        var agents = await _orchestrator.ListAgentsAsync(ctx.CancellationToken);
        var response = new ListAgentsResponse();
        response.Agents.AddRange(agents.Select(ToProto));
        return response;
    }

    public override async Task<GetAgentResponse> GetAgent(GetAgentRequest request, ServerCallContext ctx)
    {
        var agent = await _orchestrator.GetAgentAsync(request.Id.ToDomain(), ctx.CancellationToken);
        // A missing agent becomes a NotFound status, as in GetTeam.
        if (agent is null) throw new RpcException(new Status(StatusCode.NotFound, "agent not found"));
        return new GetAgentResponse { Agent = ToProto(agent) };
    }

    public override async Task<StartAgentResponse> StartAgent(StartAgentRequest request, ServerCallContext ctx)
    {
        // The reply carries whatever summary the orchestrator returns after the start, mapped to
        // wire form.
        var summary = await _orchestrator.StartAgentAsync(request.Id.ToDomain(), ctx.CancellationToken);
        return new StartAgentResponse { Agent = ToProto(summary) };
    }

    public override async Task<StopAgentResponse> StopAgent(StopAgentRequest request, ServerCallContext ctx)
    {
        var summary = await _orchestrator.StopAgentAsync(request.Id.ToDomain(), ctx.CancellationToken);
        return new StopAgentResponse { Agent = ToProto(summary) };
    }

    public override async Task<MessageAck> SendMessageToAgent(SendMessageRequest request, ServerCallContext ctx)
    {
        // Protobuf map keys are unique, so ToDictionary cannot hit a duplicate key here.
        var metadata = request.Metadata.ToDictionary(kv => kv.Key, kv => kv.Value);
        var id = await _orchestrator.SendMessageAsync(request.AgentId.ToDomain(), request.Text, metadata, ctx.CancellationToken);
        // AcceptedAt is stamped from the host clock when the reply is built, not taken from the
        // orchestrator.
        return new MessageAck
        {
            MessageId = id.ToString(),
            AcceptedAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow)
        };
    }

    // ---- Subscriptions ------------------------------------------------------

    public override async Task SubscribeToAgentEvents(SubscribeAgentEventsRequest request, IServerStreamWriter<AgentEventProto> responseStream, ServerCallContext ctx)
    {
        var id = request.Id.ToDomain();
        // Continuations run asynchronously, so completing this from the cancellation callback or
        // an observer callback does not run the rest of the handler, including the disposals,
        // inline on that thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation or a deadline completes the task normally rather than faulting it, so the
        // handler returns without an error.
        using var reg = ctx.CancellationToken.Register(() => tcs.TrySetResult());
        // A stream takes one write at a time, so each event waits for the one before it.
        var writes = new SemaphoreSlim(1, 1);

        // Subscribe takes an Action, so the async lambda hands control back to the observable at
        // its first await. A later event can therefore start before an earlier write finishes,
        // which is why the semaphore is needed.
        using var sub = _orchestrator.AgentEvents(id).Subscribe(
            async ev =>
            {
                await writes.WaitAsync();
                try
                {
                    await responseStream.WriteAsync(ev.ToProto());
                }
                catch (Exception inner)
                {
                    // A failed write is logged and swallowed, so the subscription stays active and
                    // later events still try to write.
                    _log.LogDebug(inner, "write failed");
                }
                finally
                {
                    writes.Release();
                }
            },
            ex => tcs.TrySetException(ex),
            () => tcs.TrySetResult());
        // The await keeps the server stream open; afterwards the using declarations dispose in
        // reverse order, so the subscription ends before the cancellation registration.
        await tcs.Task;
    }

    /// <summary>
    /// Team events follow the same pattern as agent events, mapped with the TeamEvent ToProto
    /// helper below.
    /// </summary>
    public override async Task SubscribeToTeamEvents(SubscribeTeamEventsRequest request, IServerStreamWriter<TeamEventProto> responseStream, ServerCallContext ctx)
    {
        var id = request.Id.ToDomain();
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var reg = ctx.CancellationToken.Register(() => tcs.TrySetResult());
        var writes = new SemaphoreSlim(1, 1);

        using var sub = _orchestrator.TeamEvents(id).Subscribe(
            async ev =>
            {
                await writes.WaitAsync();
                try
                {
                    await responseStream.WriteAsync(ToProto(ev));
                }
                catch (Exception inner)
                {
                    _log.LogDebug(inner, "write failed");
                }
                finally
                {
                    writes.Release();
                }
            },
            ex => tcs.TrySetException(ex),
            () => tcs.TrySetResult());
        await tcs.Task;
    }

    public override async Task StreamConversation(StreamConversationRequest request, IServerStreamWriter<ConversationEvent> responseStream, ServerCallContext ctx)
    {
        var id = request.Id.ToDomain();

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var reg = ctx.CancellationToken.Register(() => tcs.TrySetResult());
        // Held while the history goes out, so live events wait behind it and then go one at a time.
        var writes = new SemaphoreSlim(0, 1);

        // The live subscription is made before history is read, so a message posted meanwhile is
        // sent live if the history misses it.
        using var sub = _orchestrator.ConversationEvents(id).Subscribe(
            async ev =>
            {
                // The semaphore starts at zero, so the first live event waits here until the
                // history loop releases. After that, each event releases the slot for the next
                // one.
                await writes.WaitAsync();
                try
                {
                    // Event kinds other than FullMessage and Chunk write nothing but still release
                    // the semaphore in finally.
                    switch (ev)
                    {
                        case ConversationStreamEvent.FullMessage fm:
                            await responseStream.WriteAsync(new ConversationEvent { Message = ToProto(fm.Message) });
                            break;
                        // A chunk is forwarded one for one with its message id, text and final
                        // flag as given.
                        case ConversationStreamEvent.Chunk c:
                            await responseStream.WriteAsync(new ConversationEvent
                            {
                                Chunk = new MessageChunkPayload
                                {
                                    MessageId = c.MessageId,
                                    Text = c.Text,
                                    IsFinal = c.IsFinal
                                }
                            });
                            break;
                    }
                }
                catch (Exception inner)
                {
                    _log.LogDebug(inner, "conv write failed");
                }
                finally
                {
                    writes.Release();
                }
            },
            ex => tcs.TrySetException(ex),
            () => tcs.TrySetResult());

        // Send history first.
        try
        {
            // History is read with the call's token. If it throws, finally still releases the
            // semaphore, and the exception leaves the handler, which disposes the subscription.
            foreach (var msg in await _orchestrator.GetConversationHistoryAsync(id, ctx.CancellationToken))
            {
                await responseStream.WriteAsync(new ConversationEvent { Message = ToProto(msg) });
            }
        }
        finally
        {
            // Releasing moves the count from 0 to 1, which admits one queued live event; without
            // this release, live events would wait forever.
            writes.Release();
        }
        await tcs.Task;
    }

    // ---- Mapping helpers -----------------------------------------------------

    private static TeamDefinitionProto ToProto(TeamDefinition t)
    {
        // Only the id, the name and the agent ids are carried over to the wire message.
        var msg = new TeamDefinitionProto
        {
            Id = t.Id.ToProto(),
            Name = t.Name,
        };
        // Agent ids keep the order of the domain team's list.
        msg.AgentIds.AddRange(t.AgentIds.Select(a => a.ToProto()));
        return msg;
    }

    internal static Singular.Protocol.V1.AgentSummary ToProto(Singular.Core.Orchestration.AgentSummary a)
    {
        // Both namespaces define AgentSummary, hence the full names. An agent with no team gets a
        // TeamIdMessage with an empty Value rather than an unset field, and FromProto reads an
        // empty Value as no team, so the two directions agree.
        var msg = new Singular.Protocol.V1.AgentSummary
        {
            Id = a.Id.ToProto(),
            Name = a.Name,
            AgentType = a.AgentType,
            TeamId = a.TeamId?.ToProto() ?? new TeamIdMessage { Value = "" },
            Status = a.Status.ToProto(),
            CreatedAt = Timestamp.FromDateTimeOffset(a.CreatedAt),
        };
        // Capabilities are copied in their domain order.
        msg.Capabilities.AddRange(a.Capabilities);
        return msg;
    }

    internal static AgentDefinition FromProto(AgentDefinitionProto p)
    {
        // Both an unset Id message and an empty Value lead to AgentId.New(); only a non-empty
        // value is converted.
        var id = string.IsNullOrEmpty(p.Id?.Value) ? AgentId.New() : p.Id.ToDomain();
        // The same rule applies to the team: an unset message or "" gives a null TeamId.
        var teamId = string.IsNullOrEmpty(p.TeamId?.Value) ? (TeamId?)null : p.TeamId.ToDomain();
        // Config is optional.
        var config = new Dictionary<string, System.Text.Json.JsonElement>();
        // An unset Struct field reads as null, which leaves config as an empty dictionary.
        if (p.Config is not null)
        {
            // Turn the Struct into a real JsonElement tree via JsonDocument,
            // carrying the plugin's opaque config through to core without
            // knowing its schema.
            var json = JsonFormatter.Default.Format(p.Config);
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Clone detaches each value from the document, which is disposed when this block
                // ends; without it, the stored elements would point at freed memory.
                config[prop.Name] = prop.Value.Clone();
            }
        }

        return new AgentDefinition(id, p.Name, p.AgentType, teamId, config) { Runtime = p.Runtime.ToDomain() };
    }

    private static ConversationMessageProto ToProto(ConversationMessage m)
    {
        return new ConversationMessageProto
        {
            MessageId = m.MessageId.ToString(),
            AgentId = m.AgentId.ToProto(),
            Role = m.Role.ToString().ToLowerInvariant(),
            Text = m.Text,
            Timestamp = Timestamp.FromDateTimeOffset(m.Timestamp),
        };
    }

    internal static TeamEventProto ToProto(TeamEvent ev)
    {
        // These header fields are set for every event, whatever its payload.
        var msg = new TeamEventProto
        {
            EventId = ev.EventId.ToString(),
            TeamId = ev.TeamId.ToProto(),
            Sequence = ev.Sequence,
            Timestamp = Timestamp.FromDateTimeOffset(ev.Timestamp)
        };

        // Each known payload sets exactly one case of the oneof. A payload type not listed here
        // leaves the oneof unset, and the event still goes out with only its header.
        switch (ev.Payload)
        {
            case TeamEventPayload.AgentAdded a:
                msg.AgentAdded = new TeamAgentAddedPayload
                {
                    AgentId = a.AgentId.ToProto()
                };
                break;
            case TeamEventPayload.AgentRemoved r:
                msg.AgentRemoved = new TeamAgentRemovedPayload
                {
                    AgentId = r.AgentId.ToProto()
                };
                break;
            case TeamEventPayload.TeamRenamed rn:
                msg.Renamed = new TeamRenamedPayload
                {
                    NewName = rn.NewName
                };
                break;
            case TeamEventPayload.MessageRouted mr:
                msg.MessageRouted = new TeamMessageRoutedPayload
                {
                    FromAgentId = mr.From.ToProto(),
                    ToAgentId = mr.To.ToProto(),
                    Kind = mr.Kind,
                    MessageId = mr.MessageId.ToString()
                };
                break;
            case TeamEventPayload.TaskDelegated td:
                msg.TaskDelegated = new TeamTaskDelegatedPayload
                {
                    TaskId = td.TaskId.ToString(),
                    FromAgentId = td.From.ToProto(),
                    ToAgentId = td.To.ToProto(),
                    TaskText = td.Task
                };
                break;
            case TeamEventPayload.TaskCompleted tc:
                msg.TaskCompleted = new TeamTaskCompletedPayload
                {
                    TaskId = tc.TaskId.ToString(),
                    AssigneeId = tc.Assignee.ToProto(),
                    DelegatorId = tc.Delegator.ToProto()
                };
                break;
            case TeamEventPayload.TaskTimedOut tt:
                msg.TaskTimedOut = new TeamTaskTimedOutPayload
                {
                    TaskId = tt.TaskId.ToString(),
                    AssigneeId = tt.Assignee.ToProto(),
                    DelegatorId = tt.Delegator.ToProto()
                };
                break;
        }
        // Guid-like ids go out through ToString, so clients receive them as strings in their
        // default format.
        return msg;
    }
}
