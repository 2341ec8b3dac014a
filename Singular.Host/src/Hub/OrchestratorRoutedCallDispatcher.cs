/*
 * Translates method calls relayed through a hub tunnel into calls on a local orchestrator, and
 * orchestrator event streams back into serialized frames. DispatchAsync picks a branch by method
 * name, parses the protobuf payload for that branch, awaits the orchestrator and returns the
 * serialized reply. Lease grants and revokes share one dictionary from lease id to agent id, which
 * DecideGrantAsync checks together with the agent's current status. Subscribe wires orchestrator
 * observables to an emit callback, ending each stream with an empty closed frame; conversation
 * streams also replay stored history on a background task.
 */
using System.Collections.Concurrent;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Core.Orchestration;
using Singular.Host.Orchestration;
using Singular.Hub.Protocol.V1;
using Singular.Protocol.V1;
using Singular.Protocol;

namespace Singular.Host.Hub;

/// <summary>
/// Turns tunnel calls (as relayed by the Hub) into <see cref="IOrchestrator"/>
/// calls, and orchestrator events back into tunnel frames.
/// </summary>
public sealed class OrchestratorRoutedCallDispatcher : IRoutedCallDispatcher
{
    /// <summary>
    /// Local orchestrator that every dispatched call and subscription goes through.
    /// </summary>
    private readonly IOrchestrator _orchestrator;
    /// <summary>
    /// When false, which is the constructor default, every GrantLease request is denied before any
    /// other check.
    /// </summary>
    private readonly bool _lendAgents;
    /// <summary>
    /// Maps lease id to agent id. Agent ids are looked up among the values, so one agent may appear
    /// under at most one lease.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _activeLeases = new();

    public OrchestratorRoutedCallDispatcher(IOrchestrator orchestrator, bool lendAgents = false)
    {
        _orchestrator = orchestrator;
        _lendAgents = lendAgents;
    }

    /// <summary>
    /// The method name must match a case label exactly, since a string switch compares ordinally. A
    /// payload that does not parse as the expected message makes the protobuf parser throw before
    /// the orchestrator is called.
    /// </summary>
    public async Task<ByteString> DispatchAsync(string method, ByteString payload, CancellationToken ct)
    {
        switch (method)
        {
            case "GrantLease":
            {
                var grant = GrantLeasePayload.Parser.ParseFrom(payload);
                var decision = await DecideGrantAsync(grant, ct);
                return decision.ToByteString();
            }
            case "RevokeLease":
            {
                // Revocation reuses the grant payload but reads only LeaseId. An unknown lease id
                // removes nothing, yet the reply still reports Granted = true.
                var revoke = GrantLeasePayload.Parser.ParseFrom(payload);
                _activeLeases.TryRemove(revoke.LeaseId, out _);
                return new LeaseGrantDecision { Granted = true }.ToByteString();
            }
            case "DeliverTeamMessage":
            {
                var delivery = TeamDeliveryPayload.Parser.ParseFrom(payload);
                // Cross-machine team delivery works only when the orchestrator also implements
                // IRemoteTeamDelivery; otherwise the call fails instead of falling back to
                // SendMessageAsync.
                if (_orchestrator is not IRemoteTeamDelivery sink)
                    throw new InvalidOperationException("This host cannot take team messages from other machines");
                if (!Guid.TryParse(delivery.FromAgentId, out var from) || !Guid.TryParse(delivery.ToAgentId, out var to))
                    throw new InvalidOperationException("from_agent_id and to_agent_id must be GUIDs");
                // An empty task_id becomes null, while a non-empty value that is not a GUID
                // throws. For example, "" maps to null and "abc" throws.
                var taskId = delivery.TaskId.Length == 0
                    ? (Guid?)null
                    : (Guid.TryParse(delivery.TaskId, out var t)
                        ? t
                        : throw new InvalidOperationException("task_id must be a GUID"));
                // An empty conversation id is passed on as null. HopCount is forwarded unchanged,
                // so any limit on hops is left to the sink.
                var messageId = await sink.DeliverFromRemoteTeammateAsync(
                    new AgentId(from), delivery.SenderName, new AgentId(to),
                    delivery.Kind, delivery.Text,
                    string.IsNullOrEmpty(delivery.ConversationId) ? null : delivery.ConversationId,
                    delivery.HopCount, ct, taskId);
                return new TeamDeliveryResult { MessageId = messageId.ToString() }.ToByteString();
            }
            case "SendMessageToAgent":
            {
                var request = SendMessageRequest.Parser.ParseFrom(payload);
                // Protobuf map keys are unique, so ToDictionary cannot fail on a duplicate key
                // here.
                var metadata = request.Metadata.ToDictionary(kv => kv.Key, kv => kv.Value);
                var messageId = await _orchestrator.SendMessageAsync(request.AgentId.ToDomain(), request.Text, metadata, ct);
                // AcceptedAt is this host's clock at the moment the reply is built, not a time
                // reported by the orchestrator.
                return new MessageAck { MessageId = messageId.ToString(), AcceptedAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) }.ToByteString();
            }
            case "ListAgents":
            {
                // The payload is not read for this method.
                var agents = await _orchestrator.ListAgentsAsync(ct);
                var response = new ListAgentsResponse();
                response.Agents.AddRange(agents.Select(OrchestrationGrpcService.ToProto));
                return response.ToByteString();
            }
            case "CreateAgent":
            {
                var request = CreateAgentRequest.Parser.ParseFrom(payload);
                // The workdir is expanded before the definition reaches the orchestrator.
                // UpdateAgent does the same, so both store a local path.
                var created = await _orchestrator.CreateAgentAsync(ExpandWorkdir(OrchestrationGrpcService.FromProto(request.Definition)), ct);
                return new CreateAgentResponse { Agent = OrchestrationGrpcService.ToProto(created) }.ToByteString();
            }
            case "UpdateAgent":
            {
                var request = UpdateAgentRequest.Parser.ParseFrom(payload);
                var updated = await _orchestrator.UpdateAgentAsync(ExpandWorkdir(OrchestrationGrpcService.FromProto(request.Definition)), ct);
                return new UpdateAgentResponse { Agent = OrchestrationGrpcService.ToProto(updated) }.ToByteString();
            }
            case "StartAgent":
            {
                var request = StartAgentRequest.Parser.ParseFrom(payload);
                var started = await _orchestrator.StartAgentAsync(request.Id.ToDomain(), ct);
                return new StartAgentResponse { Agent = OrchestrationGrpcService.ToProto(started) }.ToByteString();
            }
            case "StopAgent":
            {
                var request = StopAgentRequest.Parser.ParseFrom(payload);
                var stopped = await _orchestrator.StopAgentAsync(request.Id.ToDomain(), ct);
                return new StopAgentResponse { Agent = OrchestrationGrpcService.ToProto(stopped) }.ToByteString();
            }
            case "DeleteAgent":
            {
                var request = DeleteAgentRequest.Parser.ParseFrom(payload);
                await _orchestrator.DeleteAgentAsync(request.Id.ToDomain(), ct);
                return new DeleteAgentResponse().ToByteString();
            }
            case "ListTeams":
            {
                // No request payload is read. Each team is converted the same way CreateTeam
                // converts its result.
                var teams = await _orchestrator.ListTeamsAsync(ct);
                var response = new ListTeamsResponse();
                foreach (var team in teams)
                {
                    var proto = new TeamDefinitionProto { Id = team.Id.ToProto(), Name = team.Name };
                    proto.AgentIds.AddRange(team.AgentIds.Select(a => a.ToProto()));
                    response.Teams.Add(proto);
                }
                return response.ToByteString();
            }
            case "CreateTeam":
            {
                var request = CreateTeamRequest.Parser.ParseFrom(payload);
                var created = await _orchestrator.CreateTeamAsync(request.Name, ct);
                var proto = new TeamDefinitionProto { Id = created.Id.ToProto(), Name = created.Name };
                proto.AgentIds.AddRange(created.AgentIds.Select(a => a.ToProto()));
                return new CreateTeamResponse { Team = proto }.ToByteString();
            }
            case "DeleteTeam":
            {
                var request = DeleteTeamRequest.Parser.ParseFrom(payload);
                await _orchestrator.DeleteTeamAsync(request.Id.ToDomain(), ct);
                return new DeleteTeamResponse().ToByteString();
            }
            default:
                // An unrecognised method name throws NotSupportedException rather than returning
                // an empty reply.
                throw new NotSupportedException($"Unknown routed method '{method}'");
        }
    }

    /// <summary>
    /// Relative <c>workdir</c> values from the parent's own filesystem point
    /// at the wrong place on this machine - <c>~</c> is what people actually
    /// write and it means /root or /home/user here. Expand it before we
    /// store the definition locally; an absent workdir is left alone so the
    /// local agent keeps its own default.
    /// </summary>
    public static AgentDefinition ExpandWorkdir(AgentDefinition definition)
    {
        // Only a string-valued workdir is touched. A missing key or a value of any other JSON kind
        // returns the same definition instance.
        if (!definition.Config.TryGetValue("workdir", out var el) || el.ValueKind != System.Text.Json.JsonValueKind.String)
            return definition;
        var raw = el.GetString();
        // Null, empty or whitespace-only values count as absent.
        if (string.IsNullOrWhiteSpace(raw)) return definition;
        var expanded = TeamMaterializer.ExpandHome(raw.Trim());
        // The result is compared with the untrimmed raw value, so a value that differs only by
        // surrounding whitespace is still rewritten in its trimmed form.
        if (expanded == raw) return definition;
        // The config is copied before workdir is replaced, so the caller's definition keeps its
        // original dictionary; the with expression returns a new definition.
        var config = new Dictionary<string, System.Text.Json.JsonElement>(definition.Config)
        {
            ["workdir"] = System.Text.Json.JsonSerializer.SerializeToElement(expanded)
        };
        return definition with { Config = config };
    }

    /// <summary>
    /// A lease grant is this host's promise to hand the named agent's
    /// orchestrator calls over. Only idle agents that aren't already leased
    /// for another task can be promised.
    /// </summary>
    private async Task<LeaseGrantDecision> DecideGrantAsync(GrantLeasePayload grant, CancellationToken ct)
    {
        // Cheap local checks run first, so the orchestrator is queried only for a well-formed
        // agent id that holds no lease.
        if (!_lendAgents)
            return Deny("this machine does not lend agents");
        if (!Guid.TryParse(grant.AgentId, out var agentGuid))
            return Deny("agent_id must be a GUID");
        // This scan runs without the lock and is repeated under it below; it only spares the
        // orchestrator lookup in the common case.
        if (_activeLeases.Values.Contains(grant.AgentId))
            return Deny("agent is already leased");

        var agent = await _orchestrator.GetAgentAsync(new AgentId(agentGuid), ct);
        if (agent is null)
            return Deny("agent no longer exists");
        // These four statuses deny the grant, and the status name appears in the reason; any other
        // status, including one unknown to this check, passes.
        if (agent.Status is AgentStatus.Running or AgentStatus.Starting or AgentStatus.Completing or AgentStatus.Stopping)
            return Deny($"agent is {agent.Status}");

        // The lease is recorded only after every check has passed. A repeated lease_id overwrites
        // the agent it held before. The held-lease check is made again under the lock, so two
        // grants for one agent that both passed it above cannot both be recorded.
        lock (_activeLeases)
        {
            if (_activeLeases.Values.Contains(grant.AgentId))
                return Deny("agent is already leased");
            _activeLeases[grant.LeaseId] = grant.AgentId;
        }
        // A granted reply carries no Reason; only Deny sets one.
        return new LeaseGrantDecision { Granted = true };
    }

    /// <summary>
    /// Streaming subscriptions: <paramref name="emit"/> receives each event as
    /// serialized bytes (an empty payload with <c>closed = true</c> ends the
    /// subscription). Returns a handle to cancel it.
    /// </summary>
    public IDisposable Subscribe(string method, ByteString payload, Func<ByteString, bool, Task> emit)
    {
        // The returned handle belongs to the caller. Disposing it is the only way shown here to
        // stop a stream before the orchestrator completes it.
        switch (method)
        {
            case "SubscribeToAgentEvents":
            {
                var request = SubscribeAgentEventsRequest.Parser.ParseFrom(payload);
                // An error from the observable ends the stream with the same empty closed frame as
                // normal completion, so the error detail is not sent.
                return _orchestrator.AgentEvents(request.Id.ToDomain()).Subscribe(
                    ev => emit(ProtoConverters.ToProto(ev).ToByteString(), false),
                    _ => emit(ByteString.Empty, true),
                    () => emit(ByteString.Empty, true));
            }
            case "SubscribeToTeamEvents":
            {
                var request = SubscribeTeamEventsRequest.Parser.ParseFrom(payload);
                return _orchestrator.TeamEvents(request.Id.ToDomain()).Subscribe(
                    ev => emit(OrchestrationGrpcService.ToProto(ev).ToByteString(), false),
                    _ => emit(ByteString.Empty, true),
                    () => emit(ByteString.Empty, true));
            }
            case "StreamConversation":
            {
                var request = StreamConversationRequest.Parser.ParseFrom(payload);
                var id = request.Id.ToDomain();
                // Live events are emitted on the observable's callbacks while history is emitted
                // from a separate task, so a receiver can get live events before or between
                // history messages.
                var subscription = _orchestrator.ConversationEvents(id).Subscribe(
                    ev => emit(ToConversationEventBytes(ev), false),
                    _ => emit(ByteString.Empty, true),
                    () => emit(ByteString.Empty, true));
                // Backfill history after subscribing to live events. It stops when the subscription
                // is disposed, and a failed read ends the stream with the closed frame.
                var backfill = new CancellationTokenSource();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        foreach (var message in await _orchestrator.GetConversationHistoryAsync(id, backfill.Token))
                        {
                            // Cancellation is checked between messages, so disposing the handle
                            // stops the replay part-way through a long history.
                            backfill.Token.ThrowIfCancellationRequested();
                            await emit(new ConversationEvent { Message = ToProto(message) }.ToByteString(), false);
                        }
                    }
                    catch (OperationCanceledException) when (backfill.IsCancellationRequested) { }
                    catch
                    {
                        // The live subscription is disposed before the closed frame is sent, so no
                        // live event follows it.
                        subscription.Dispose();
                        await emit(ByteString.Empty, true);
                    }
                });
                // Disposal cancels the replay first and then drops the live subscription.
                return System.Reactive.Disposables.Disposable.Create(() => { backfill.Cancel(); subscription.Dispose(); });
            }
            default:
                // As with dispatch, an unknown subscription method throws instead of returning a
                // handle.
                throw new NotSupportedException($"Unknown subscription method '{method}'");
        }
    }

    /// <summary>
    /// Any event that is neither a full message nor a chunk becomes an empty payload. It is emitted
    /// with closed = false, so it arrives as an empty event and does not end the stream.
    /// </summary>
    private static ByteString ToConversationEventBytes(ConversationStreamEvent ev) => ev switch
    {
        ConversationStreamEvent.FullMessage full =>
            new ConversationEvent { Message = ToProto(full.Message) }.ToByteString(),
        ConversationStreamEvent.Chunk chunk =>
            new ConversationEvent { Chunk = new MessageChunkPayload { MessageId = chunk.MessageId, Text = chunk.Text, IsFinal = chunk.IsFinal } }.ToByteString(),
        _ => ByteString.Empty
    };

    /// <summary>
    /// Role is the enum member name in lower case; a member named User would be sent as "user".
    /// </summary>
    private static ConversationMessageProto ToProto(ConversationMessage m) => new()
    {
        MessageId = m.MessageId.ToString(),
        AgentId = new AgentIdMessage { Value = m.AgentId.Value.ToString() },
        Role = m.Role.ToString().ToLowerInvariant(),
        Text = m.Text,
        Timestamp = Timestamp.FromDateTimeOffset(m.Timestamp)
    };

    /// <summary>
    /// Every denial carries a readable reason string and Granted = false.
    /// </summary>
    internal static LeaseGrantDecision Deny(string reason)
        => new() { Granted = false, Reason = reason };
}
