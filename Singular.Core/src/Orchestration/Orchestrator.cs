using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Core.Persistence;
using Singular.Runtime.Abstractions;

namespace Singular.Core.Orchestration;

public sealed class Orchestrator(
    IAgentRuntime runtime,
    IDbContextFactory<SingularDbContext> dbFactory,
    IConversationStore conversations,
    ITeamCoordinatorRegistry teams,
    CoordinationOptions coordination,
    ILogger<Orchestrator> log
) : IOrchestrator, IInterAgentBus, IRemoteTeamDelivery, IAsyncDisposable
{
    /// <summary>Most turn-to-response bindings kept per agent. An input with no response — a queued
    /// prompt cancelled before it ran, a run failing before the provider answers — leaves its binding
    /// behind, and an idle agent that never emits another <c>TurnCompleted</c> would otherwise keep it
    /// forever. Bounded oldest-first on insert.</summary>
    public const int MaxOpenTurnsPerAgent = 256;

    /// <summary>
    /// A relayed message is refused once its hop count passes this value. The count is raised by
    /// one on every delivery.
    /// </summary>
    public const int MaxHops = 6;
    /// <summary>
    /// Team messages and delegations are counted together within a sliding one-minute window.
    /// </summary>
    public const int MaxSendsPerMinutePerSender = 20;
    /// <summary>
    /// A broadcast is refused outright when the sender has more than this many teammates.
    /// </summary>
    public const int MaxBroadcastRecipients = 8;

    private readonly CoordinationOptions _coordination = coordination;

    private readonly ConcurrentDictionary<AgentId, Subject<AgentEvent>> _agentEvents = new();
    private readonly ConcurrentDictionary<TeamId, Subject<TeamEvent>> _teamEvents = new();
    private readonly ConcurrentDictionary<AgentId, Subject<ConversationStreamEvent>> _conversationEvents = new();
    private readonly ConcurrentDictionary<AgentId, IDisposable> _agentEventSubscriptions = new();
    private readonly ConcurrentDictionary<AgentId, StreamingMessageBuffer> _streamingBuffers = new();
    /// <summary>SendMessage input id → (agent, root run), so a response or a failed turn can be
    /// attached to that run.</summary>
    private readonly ConcurrentDictionary<string, (AgentId Agent, Guid RootRunId)> _runsByInput = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-team event sequence number, starting at 1.
    /// </summary>
    private readonly ConcurrentDictionary<TeamId, long> _teamSequence = new();

    /// <summary>
    /// Per-member inbound-turn bindings: the input we handed the agent ↔ (the run it belongs to, the
    /// root run of the delegation chain it joined — null when top-level). Bound at every input site
    /// (direct SendMessage, team-message delivery, a delegated task, a task timeout) and resolved
    /// against the agent's <c>TurnCompleted.InReplyTo</c>.
    /// </summary>
    private readonly ConcurrentDictionary<AgentId, List<OpenTurn>> _openTurns = new();
    private readonly Subject<TurnUsageRecord> _usageFeed = new();

    /// <summary>
    /// agent → the identity facts we knew when spawning/updating it, so the conversation feed can
    /// label messages without a DB round-trip per message.
    /// </summary>
    private readonly ConcurrentDictionary<AgentId, AgentIdentity> _identities = new();
    private readonly Subject<(AgentId Agent, ConversationMessage Message)> _conversationFeed = new();

    /// <summary>
    /// Per-sender timestamps of accepted sends within the last minute.
    /// </summary>
    private readonly ConcurrentDictionary<AgentId, Queue<DateTimeOffset>> _sendWindows = new();
    /// <summary>
    /// Tasks delegated to an agent here by another machine, keyed by task id, so only the assignee
    /// can report them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, InboundRemoteTask> _inboundRemoteTasks = new();
    /// <summary>
    /// Tasks this machine's agents delegated and still await, keyed by task id. Each is closed by a
    /// report or by its timeout.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, OpenDelegation> _openTasks = new();

    public async Task<TeamDefinition> CreateTeamAsync(string name, CancellationToken ct)
    {
        var team = TeamDefinition.Create(name);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        db.Teams.Add(new TeamRow
        {
            Id = team.Id.Value,
            Name = team.Name,
            AgentIdsJson = "[]",
            CreatedAt = DateTimeOffset.UtcNow,
        });
        await db.SaveChangesAsync(ct);
        log.LogInformation("Team created {TeamId} {Name}", team.Id, team.Name);
        return team;
    }

    public async Task DeleteTeamAsync(TeamId id, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Teams.FindAsync([id.Value], ct);
        // Deleting an unknown id does nothing and notifies no one.
        if (row is not null)
        {
            db.Teams.Remove(row);
            await db.SaveChangesAsync(ct);
            teams.NotifyTeamDeleted(id);
            log.LogInformation("Team deleted {TeamId}", id);
        }
    }

    public async Task<IReadOnlyList<TeamDefinition>> ListTeamsAsync(CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.Teams.AsNoTracking().ToListAsync(ct);
        return rows.Select(RowToTeam).ToList();
    }

    public async Task<TeamDefinition?> GetTeamAsync(TeamId id, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Teams.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id.Value, ct);
        return row is null ? null : RowToTeam(row);
    }

    private static TeamDefinition RowToTeam(TeamRow r)
    {
        // A stored "null" deserializes to null and is read as an empty roster.
        var ids = System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(r.AgentIdsJson) ?? [];
        return new TeamDefinition(new TeamId(r.Id), r.Name, ids.Select(x => new AgentId(x)).ToList());
    }

    /// <summary>
    /// Every live agent needs its team *name* in <see cref="_identities"/> so its messages can be
    /// labelled. Resolved at spawn/update — never per send.
    /// </summary>
    private async Task RememberIdentityAsync(SingularDbContext db, AgentDefinition definition, CancellationToken ct)
    {
        string? teamName = null;
        if (definition.TeamId is { } teamId)
        {
            teamName = await db.Teams.AsNoTracking()
                .Where(t => t.Id == teamId.Value)
                .Select(t => t.Name)
                .FirstOrDefaultAsync(ct);
        }
        _identities[definition.Id] = new AgentIdentity(definition.Name, definition.TeamId, teamName);
    }

    /// <summary>Rewrites the member lists of the given teams from the agents' own team ids.</summary>
    private static async Task UpdateRostersAsync(SingularDbContext db, CancellationToken ct, params Guid?[] teamIds)
    {
        foreach (var id in teamIds.OfType<Guid>().Distinct())
        {
            if (await db.Teams.FindAsync([id], ct) is not { } team) continue;
            var members = await db.Agents.Where(a => a.TeamId == id).Select(a => a.Id).ToListAsync(ct);
            team.AgentIdsJson = System.Text.Json.JsonSerializer.Serialize(members);
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task<AgentSummary> CreateAgentAsync(AgentDefinition definition, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = new AgentRow
        {
            Id = definition.Id.Value,
            Name = definition.Name,
            AgentType = definition.AgentType,
            TeamId = definition.TeamId?.Value,
            ConfigJson = StoredAgentConfig.Serialize(definition.Config, definition.Runtime),
            CreatedAt = DateTimeOffset.UtcNow,
        };

        db.Agents.Add(row);
        await db.SaveChangesAsync(ct);
        await UpdateRostersAsync(db, ct, row.TeamId);
        // The identity is recorded before spawning, so the agent's first messages are already
        // labelled.
        await RememberIdentityAsync(db, definition, ct);
        log.LogInformation("Agent persisted {AgentId} {AgentType}", definition.Id, definition.AgentType);

        // Add the agent to its team's coordinator before it starts.
        if (definition.TeamId is { } assignedTeamId)
        {
            await teams.NotifyAgentAssignedAsync(assignedTeamId, definition.Id, definition.Name, ct);
            PublishTeamEvent(assignedTeamId, new TeamEventPayload.AgentAdded(definition.Id));
        }

        var agent = await runtime.SpawnAsync(definition, ct);
        // The subscription is made before StartAsync, so events raised while starting reach
        // HandleAgentEvent.
        SubscribeToAgent(agent);
        await agent.StartAsync(ct);

        return ToSummary(agent, row.CreatedAt) with { Name = row.Name, TeamId = definition.TeamId };
    }

    public async Task DeleteAgentAsync(AgentId id, CancellationToken ct)
    {
        var agent = await runtime.GetAsync(id, ct);
        if (agent is not null)
        {
            // A failed stop is only logged. Removal from the runtime and deletion of the row
            // continue anyway.
            try { await agent.StopAsync(ct); }
            catch (Exception ex) { log.LogWarning(ex, "StopAsync failed during delete"); }
            await runtime.RemoveAsync(id, ct);
        }
        if (_agentEventSubscriptions.TryRemove(id, out var sub))
        {
            sub.Dispose();
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Agents.FindAsync([id.Value], ct);
        if (row is not null)
        {
            if (row.TeamId is { } teamId)
            {
                // The coordinator is notified only when a stored row names a team.
                await teams.NotifyAgentRemovedAsync(new TeamId(teamId), id, ct);
                PublishTeamEvent(new TeamId(teamId), new TeamEventPayload.AgentRemoved(id));
            }

            db.Agents.Remove(row);
            await db.SaveChangesAsync(ct);
            await UpdateRostersAsync(db, ct, row.TeamId);
        }
        conversations.Clear(id);
        _identities.TryRemove(id, out _);
        _openTurns.TryRemove(id, out _);
        log.LogInformation("Agent deleted {AgentId}", id);
    }

    public async Task<AgentSummary> UpdateAgentAsync(AgentDefinition definition, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Agents.FindAsync([definition.Id.Value], ct)
                  ?? throw new InvalidOperationException($"Agent {definition.Id} not found");

        var previousTeam = row.TeamId;
        row.Name = definition.Name;
        row.TeamId = definition.TeamId?.Value;
        // Carry over the stored runtime spec so a behaviour edit cannot silently retarget or wipe it.
        var (_, storedRuntime) = StoredAgentConfig.Deserialize(row.ConfigJson);
        row.ConfigJson = StoredAgentConfig.Serialize(definition.Config, storedRuntime);
        await db.SaveChangesAsync(ct);
        await UpdateRostersAsync(db, ct, previousTeam, row.TeamId);
        await RememberIdentityAsync(db, definition, ct);

        // The old coordinator is notified only when the team really changed.
        if (previousTeam is { } oldTeam && oldTeam != definition.TeamId?.Value)
        {
            await teams.NotifyAgentRemovedAsync(new TeamId(oldTeam), definition.Id, ct);
            PublishTeamEvent(new TeamId(oldTeam), new TeamEventPayload.AgentRemoved(definition.Id));
        }
        // This is called even when the team is unchanged. It carries the current name.
        if (definition.TeamId is { } newTeam)
        {
            await teams.NotifyAgentAssignedAsync(newTeam, definition.Id, definition.Name, ct);
            if (previousTeam != newTeam.Value)
                PublishTeamEvent(newTeam, new TeamEventPayload.AgentAdded(definition.Id));
        }

        var live = await runtime.GetAsync(definition.Id, ct);
        // An agent that is not running is removed here and left so — an edit of a stopped agent
        // must not be the thing that brings it back to life.
        var wasStopped = live is { Status: AgentStatus.Stopped or AgentStatus.Errored or AgentStatus.Restarting };
        if (wasStopped)
        {
            await runtime.RemoveAsync(definition.Id, ct);
            if (_agentEventSubscriptions.TryRemove(definition.Id, out var sub))
            {
                sub.Dispose();
            }
            live = null;
        }

        var capabilities = live?.Capabilities ?? new HashSet<string>();
        var status = live?.Status ?? AgentStatus.Stopped;
        return new AgentSummary(definition.Id, row.Name, row.AgentType, status, capabilities, definition.TeamId, row.CreatedAt);
    }

    public async Task<IReadOnlyList<AgentSummary>> ListAgentsAsync(CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var rows = await db.Agents.AsNoTracking().ToListAsync(ct);
        var live = (await runtime.ListAsync(ct)).ToDictionary(a => a.Id);

        // The stored rows decide which agents are listed. A row with no live agent is reported as
        // Stopped with no capabilities.
        return rows.Select(r =>
        {
            live.TryGetValue(new AgentId(r.Id), out var agent);
            return new AgentSummary(
                new AgentId(r.Id),
                r.Name,
                r.AgentType,
                agent?.Status ?? AgentStatus.Stopped,
                agent?.Capabilities ?? new HashSet<string>(),
                r.TeamId.HasValue ? new TeamId(r.TeamId.Value) : null,
                r.CreatedAt);
        }).ToList();
    }

    public async Task<AgentSummary?> GetAgentAsync(AgentId id, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id.Value, ct);
        if (row is null)
        {
            return null;
        }

        var agent = await runtime.GetAsync(id, ct);
        return new AgentSummary(
            id,
            row.Name,
            row.AgentType,
            agent?.Status ?? AgentStatus.Stopped,
            agent?.Capabilities ?? new HashSet<string>(),
            row.TeamId.HasValue ? new TeamId(row.TeamId.Value) : null,
            row.CreatedAt);
    }

    public async Task<AgentSummary> StartAgentAsync(AgentId id, CancellationToken ct)
    {
        var agent = await runtime.GetAsync(id, ct);
        // An agent with a stored row but no runtime object is rebuilt before it is started.
        agent ??= await RestoreAsync(id, ct);
        await agent.StartAsync(ct);
        return await GetAgentAsync(id, ct) ?? throw new InvalidOperationException("agent row missing after start");
    }

    /// <summary>
    /// Recreates an agent's live runtime object from its stored definition — the row outlives the
    /// runtime object.
    /// </summary>
    private async Task<IAgent> RestoreAsync(AgentId id, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id.Value, ct)
                  ?? throw new InvalidOperationException($"Agent {id} not found");

        var (config, runtimeSpec) = StoredAgentConfig.Deserialize(row.ConfigJson);
        var definition = new AgentDefinition(
            id,
            row.Name,
            row.AgentType,
            row.TeamId.HasValue ? new TeamId(row.TeamId.Value) : null,
            config) { Runtime = runtimeSpec };

        await RememberIdentityAsync(db, definition, ct);
        if (definition.TeamId is { } teamId)
        {
            await teams.NotifyAgentAssignedAsync(teamId, id, definition.Name, ct);
        }

        // The agent is spawned and subscribed but not started; StartAgentAsync starts it.
        var agent = await runtime.SpawnAsync(definition, ct);
        SubscribeToAgent(agent);
        log.LogInformation("Agent restored from its stored definition {AgentId} {Name}", id, row.Name);
        return agent;
    }

    public async Task<AgentSummary> StopAgentAsync(AgentId id, CancellationToken ct)
    {
        var agent = await runtime.GetAsync(id, ct)
            ?? throw new InvalidOperationException($"Agent {id} is not registered with runtime");
        await agent.StopAsync(ct);
        return await GetAgentAsync(id, ct) ?? throw new InvalidOperationException("agent row missing after stop");
    }

    public async Task<Guid> SendMessageAsync(AgentId id, string text, IReadOnlyDictionary<string, string>? metadata, CancellationToken ct)
    {
        var live = await runtime.GetAsync(id, ct);
        if (live is null)
        {
            throw new InvalidOperationException($"Agent {id} is not running");
        }
        if (!live.Capabilities.Contains("conversation"))
        {
            throw new InvalidOperationException($"Agent {id} does not declare 'conversation' capability");
        }

        // A send carrying its own run id (metadata "singular.run_id") makes that run the turn's root:
        // everything this agent's turn does — including anything it delegates — attaches there.
        Guid? rootRunId = metadata is not null && metadata.TryGetValue("singular.run_id", out var runIdText) && Guid.TryParse(runIdText, out var rootRun)
            ? rootRun
            : null;
        var userMessage = new ConversationMessage(
            Guid.NewGuid(), id, MessageRole.User,
            text, DateTimeOffset.UtcNow,
            rootRunId is null ? null : new MessageContext(RootRunId: rootRunId));
        // Only a send with a root run is remembered for attaching replies and failures. Every send
        // still gets a turn binding.
        if (rootRunId is { } root)
        {
            _runsByInput[userMessage.MessageId.ToString()] = (id, root);
        }
        // The binding is made before SendAsync so that even an immediate TurnCompleted finds it.
        OpenTurnFor(id, new OpenTurn(userMessage.MessageId.ToString(), RunId: rootRunId, rootRunId, TaskId: null));
        AppendMessage(id, userMessage);

        await live.SendAsync(new AgentInput(text, metadata, userMessage.MessageId), ct);
        return userMessage.MessageId;
    }

    public async Task<IReadOnlyList<TeammateInfo>> ListTeammatesAsync(AgentId requester, CancellationToken ct)
    {
        var team = await teams.ForAgentAsync(requester, ct);
        if (team is null)
        {
            return [];
        }
        return await team.RosterAsync(requester, ct);
    }

    public async Task<Guid> SendToTeammateAsync(
        AgentId from, AgentId to, InterAgentRoutingMode mode, string text,
        string? conversationId, int hopCount, CancellationToken ct)
    {
        if (from == to)
        {
            throw new InvalidOperationException("An agent cannot send a team message to itself");
        }
        // Hop counts up to and including MaxHops are accepted.
        if (hopCount > MaxHops)
        {
            throw new InvalidOperationException(
                $"Relay depth {hopCount} exceeds the cap of {MaxHops}; dropping to break a potential loop");
        }
        // The rate is counted before the team and target are checked, so refused routes also use
        // up the sender's window.
        EnforceSendRate(from);

        var team = await teams.ForAgentAsync(from, ct)
                   ?? throw new InvalidOperationException("Sender and target are not members of the same team (sender is teamless)");
        var senderName = team.NameOf(from) ?? from.ToString();

        switch (mode)
        {
            case InterAgentRoutingMode.Direct:
            {
                if (!team.IsMember(to))
                {
                    throw new InvalidOperationException("Sender and target are not members of the same team");
                }
                return await DeliverAsync(team, from, senderName, to, kind: "direct", text, conversationId, hopCount, ct);
            }
            case InterAgentRoutingMode.Coordinator:
            {
                var coordinator = await ResolveTeamCoordinatorAsync(team, from, ct);
                return await DeliverAsync(team, from, senderName, coordinator, kind: "coordinator", text, conversationId, hopCount, ct);
            }
            case InterAgentRoutingMode.Broadcast:
            {
                var roster = await team.RosterAsync(from, ct);
                // The cap is checked against every other member, whether online or not, before
                // offline and non-conversational teammates are filtered out.
                if (roster.Count > MaxBroadcastRecipients)
                {
                    throw new InvalidOperationException(
                        $"Broadcast denied: team has {roster.Count} other members (cap {MaxBroadcastRecipients}); message them individually");
                }
                var targets = roster
                    .Where(t => t.Status is not (AgentStatus.Errored or AgentStatus.Stopped or AgentStatus.NotStarted or AgentStatus.Restarting))
                    .Where(t => t.Capabilities.Contains("conversation"))
                    .ToList();
                if (targets.Count == 0)
                {
                    throw new InvalidOperationException("Broadcast failed: no reachable teammates");
                }
                // Message ids come from Guid.NewGuid, so Guid.Empty only marks that nothing has
                // been sent yet. The method returns the first recipient's message id.
                var first = Guid.Empty;
                foreach (var t in targets)
                {
                    var sent = await DeliverAsync(team, from, senderName, t.Id, kind: "broadcast", text, conversationId, hopCount, ct);
                    if (first == Guid.Empty)
                    {
                        first = sent;
                    }
                }
                return first;
            }
            default:
                throw new NotSupportedException($"Routing mode '{mode}' is not supported");
        }
    }

    // ---------------------------------------------------- cross-machine team delivery

    public async Task<Guid> DeliverFromRemoteTeammateAsync(
        AgentId from, string senderName, AgentId to, string kind, string text,
        string? conversationId, int hopCount, CancellationToken ct, Guid? taskId = null)
    {
        if (kind != "direct" && kind != "coordinator"
            && kind != "broadcast"
            && kind != "task" && kind != "task_result")
        {
            throw new InvalidOperationException($"A relayed team message cannot be of kind '{kind}'");
        }
        var isTaskKind = kind is "task" or "task_result";
        // Both directions are enforced: a task kind must carry an id, and no other kind may carry
        // one.
        if (isTaskKind != taskId.HasValue)
        {
            throw new InvalidOperationException("A task id goes with a task or its result, and only with those");
        }
        if (from == to)
        {
            throw new InvalidOperationException("An agent cannot send a team message to itself");
        }
        if (hopCount > MaxHops)
        {
            throw new InvalidOperationException(
                $"Relay depth {hopCount} exceeds the cap of {MaxHops}; dropping to break a potential loop");
        }

        // The target is always local to this machine, so the common team-resolution path applies.
        var team = await teams.ForAgentAsync(to, ct)
                   ?? throw new InvalidOperationException("The target is not on a team on this machine");
        if (string.IsNullOrWhiteSpace(senderName))
        {
            senderName = from.ToString();
        }

        if (kind == "task_result")
        {
            var tid = taskId!.Value;
            // Only the assignee may deliver a result for this task, and only to its delegator; a stale,
            // forged or already-reported id has no record and completes nothing.
            if (!_openTasks.TryRemove(tid, out var open))
            {
                throw new InvalidOperationException($"Task {tid} is not open (unknown, already reported, or timed out)");
            }
            if (open.Assignee != from || open.Delegator != to)
            {
                // Not this task's pair — restore the record rather than close someone else's task.
                _openTasks[tid] = open;
                throw new InvalidOperationException($"Task {tid} is assigned to a different agent");
            }
            // Results always go out at hop 0 with no conversation id. The trace is the one
            // recorded when the task was opened, and the delegator's current root is used only
            // when none was recorded. A failed delivery puts the record back, so the task can still
            // be reported or time out.
            Guid deliveredMessageId;
            try
            {
                deliveredMessageId = await DeliverAsync(team, from, senderName, to, kind, text, null, 0, ct,
                    taskId, open.RootRunId ?? ActiveRootRun(to));
            }
            catch
            {
                _openTasks[tid] = open;
                throw;
            }
            // The timer is stopped once the result is delivered. Cancelling is what makes the
            // waiting RunDelegationTimeoutAsync return without acting.
            open.TimeoutCts.Cancel();
            open.TimeoutCts.Dispose();
            PublishTeamEvent(open.TeamId, new TeamEventPayload.TaskCompleted(tid, from, to));
            log.LogInformation("Task {TaskId} completed by {Assignee} on another machine",
                tid, from);
            return deliveredMessageId;
        }
        if (kind == "task")
        {
            var tid = taskId!.Value;
            if (_openTasks.ContainsKey(tid) || _inboundRemoteTasks.ContainsKey(tid))
            {
                // Task ids are minted once per delegation; a repeat is a confused or hostile relay,
                // and accepting it would make one task answerable twice.
                throw new InvalidOperationException($"Task {tid} is already known here");
            }
            // rootRunId is null here, so DeliverAsync falls back to the sender's active root on
            // this machine. hopCount is passed through unchanged.
            var id = await DeliverAsync(team, from, senderName, to, kind, text, null, hopCount, ct,
                taskId, rootRunId: null);
            // Remember who may answer, so a result for this task must come from its assignee rather
            // than from whoever can name its id. Unclaimed tasks age out.
            PruneInboundRemoteTasks();
            // Recorded only after a successful delivery, so a failed delivery leaves no answerable
            // task behind.
            _inboundRemoteTasks[tid] = new InboundRemoteTask(to, from, DateTimeOffset.UtcNow);
            // This host's event stream records a task delegated *here* on someone's behalf.
            PublishTeamEvent(team.TeamId, new TeamEventPayload.TaskDelegated(tid, from, to, text));
            return id;
        }

        return await DeliverAsync(team, from, senderName, to, kind, text, conversationId, hopCount, ct);
    }

    private void PruneInboundRemoteTasks()
    {
        // Inbound records expire after twice the delegation timeout. With a 10-minute timeout, a
        // record received more than 20 minutes ago is dropped without any event. Removing entries
        // while enumerating a ConcurrentDictionary is allowed.
        var stale = DateTimeOffset.UtcNow - 2 * _coordination.DelegationTimeout;
        foreach (var (id, entry) in _inboundRemoteTasks)
        {
            if (entry.ReceivedAt < stale)
            {
                _inboundRemoteTasks.TryRemove(id, out _);
            }
        }
    }

    public bool IsRemoteTask(Guid taskId)
    {
        PruneInboundRemoteTasks();
        return _inboundRemoteTasks.ContainsKey(taskId);
    }

    public async Task<DelegationReceipt> DelegateToRemoteTeammateAsync(
        AgentId from, AgentId to, string task,
        Func<Guid, CancellationToken, Task<Guid>> relay, CancellationToken ct)
    {
        if (from == to)
        {
            throw new InvalidOperationException("The coordinator cannot delegate a task to itself");
        }

        EnforceSendRate(from);

        var team = await teams.ForAgentAsync(from, ct)
                   ?? throw new InvalidOperationException("Delegator is not a member of a team");
        var agent = await runtime.GetAsync(from, ct);
        if (agent is null || !agent.Capabilities.Contains("team.coordinator"))
        {
            throw new InvalidOperationException("Only the team coordinator can delegate tasks; use send_message instead");
        }

        var taskId = Guid.NewGuid();
        var rootRunId = ActiveRootRun(from);
        // Tracked before the relay, timed only once it succeeds; a failed relay takes the record back.
        var open = new OpenDelegation(taskId, team.TeamId, from, to, new CancellationTokenSource(), rootRunId);
        // The record exists before the relay call returns, so a result that comes back during the
        // relay already finds it.
        _openTasks[taskId] = open;

        Guid messageId;
        try
        {
            messageId = await relay(taskId, ct);
        }
        catch
        {
            if (_openTasks.TryRemove(taskId, out var failed))
            {
                failed.TimeoutCts.Dispose();
            }
            throw;
        }

        // The timeout starts only after the relay succeeded, so a relay that throws never leaves a
        // timer running.
        _ = RunDelegationTimeoutAsync(open);

        PublishTeamEvent(team.TeamId, new TeamEventPayload.TaskDelegated(taskId, from, to, task));
        log.LogInformation("Task {TaskId} delegated {From} -> {To} on another machine", taskId, from, to);
        return new DelegationReceipt(taskId, messageId);
    }

    public async Task<Guid> ReportToRemoteDelegatorAsync(
        AgentId from, Guid taskId, string result,
        Func<AgentId, CancellationToken, Task<Guid>> relay, CancellationToken ct)
    {
        // The record is taken out before the relay, so two concurrent reports for one task cannot
        // both relay.
        if (!_inboundRemoteTasks.TryRemove(taskId, out var owed))
        {
            throw new InvalidOperationException($"Task {taskId} is not open (unknown, already reported, or timed out)");
        }
        if (owed.Assignee != from)
        {
            _inboundRemoteTasks[taskId] = owed;
            throw new InvalidOperationException($"Task {taskId} is assigned to a different agent");
        }

        Guid messageId;
        try
        {
            messageId = await relay(owed.Delegator, ct);
        }
        catch
        {
            // Still owed: leaving the record out would orphan both the delegator and this agent's
            // run, with no way to retry. Put it back exactly as it was.
            _inboundRemoteTasks.TryAdd(taskId, owed);
            throw;
        }

        // This host's record of a task delegated *here* closes on the report — it is the only end
        // this host will ever see. (The delegator's record closes on result delivery, above.)
        var team = await teams.ForAgentAsync(from, ct);
        if (team is not null)
        {
            PublishTeamEvent(team.TeamId, new TeamEventPayload.TaskCompleted(taskId, from, owed.Delegator));
        }
        return messageId;
    }

    private async Task<AgentId> ResolveTeamCoordinatorAsync(ITeamCoordinator team, AgentId from, CancellationToken ct)
    {
        // Agents may not target themselves; if from IS the coordinator the LLM should use its
        // own conversation tools instead. Surface a clear error for that case.
        var fromAgent = await runtime.GetAsync(from, ct);
        // A coordinator asking the coordinator is refused before the roster is read.
        if (fromAgent is not null && fromAgent.Capabilities.Contains("team.coordinator"))
        {
            throw new InvalidOperationException("You are this team's coordinator; use send_message or broadcast instead");
        }

        var roster = await team.RosterAsync(from, ct);
        // The first roster member with the capability is the target, even if several have it.
        var coordinator = roster.FirstOrDefault(t => t.Capabilities.Contains("team.coordinator"))
                          ?? throw new InvalidOperationException("This team has no designated coordinator; use send_message or broadcast instead");
        return coordinator.Id;
    }

    private async Task<Guid> DeliverAsync(
        ITeamCoordinator team, AgentId from, string senderName, AgentId to,
        string kind, string text, string? conversationId, int hopCount, CancellationToken ct,
        Guid? taskId = null, Guid? rootRunId = null)
    {
        // Continue the sender's chain so the recipient's turn joins its trace instead of opening a new one.
        rootRunId ??= ActiveRootRun(from);
        var targetName = team.NameOf(to) ?? to.ToString();
        var agent = await runtime.GetAsync(to, ct)
                    ?? throw new InvalidOperationException($"Teammate '{targetName}' is not running");
        // Running but offline agents are refused before anything is recorded.
        if (agent.Status is AgentStatus.Errored or AgentStatus.Stopped or AgentStatus.NotStarted or AgentStatus.Restarting)
        {
            throw new InvalidOperationException($"Teammate '{targetName}' is offline ({agent.Status})");
        }
        if (!agent.Capabilities.Contains("conversation"))
        {
            throw new InvalidOperationException($"Teammate '{targetName}' does not declare 'conversation' capability");
        }

        // The envelope is what the target's model reads as this turn's input, so it names its author
        // and makes clear that a teammate, not the user, is asking.
        var envelope = kind switch
        {
            "coordinator" =>
                $"[team-question from \"{senderName}\" to you as coordinator] {text}\n" +
                $"(Answer with the send_message tool addressed to \"{senderName}\", or delegate to another teammate.)",
            "broadcast" =>
                $"[team-broadcast from \"{senderName}\"] {text}\n" +
                $"(Broadcast to the whole team — do not reply unless it directly concerns your work.)",
            "task" =>
                $"[task from coordinator \"{senderName}\" — task {taskId}] {text}\n" +
                $"(Work on this now. When finished, call report_result with task_id \"{taskId}\" and your result. " +
                $"If you cannot complete it, call report_result with task_id \"{taskId}\" explaining why.)",
            "task_result" =>
                $"[task-result from \"{senderName}\" — task {taskId}] {text}",
            _ =>
                $"[team-message from \"{senderName}\"] {text}\n" +
                $"(Sent by teammate agent \"{senderName}\". Reply with the send_message tool addressed to \"{senderName}\" only if a response is genuinely needed; otherwise continue your work.)",
        };
        var metadata = new Dictionary<string, string>
        {
            ["origin"] = "teammate",
            ["sender_agent_id"] = from.Value.ToString(),
            // kind + hop_count so the receiving ingestor strips the envelope and seeds the next
            // hop's counter — enforcing MaxHops across the agent chain.
            ["kind"] = kind,
            ["hop_count"] = (hopCount + 1).ToString(),
        };
        if (!string.IsNullOrEmpty(conversationId))
        {
            metadata["conversation_id"] = conversationId;
        }
        if (taskId is { } tid)
        {
            metadata["task_id"] = tid.ToString();
        }
        if (rootRunId is { } rootRun)
        {
            metadata["singular.root_run_id"] = rootRun.ToString();
        }

        // The send slot is held until the method returns. It covers recording the message, binding
        // the turn and handing the input to the agent.
        using var slot = await team.AcquireSendSlotAsync(ct);
        var message = new ConversationMessage(
            Guid.NewGuid(), to, MessageRole.User,
            envelope, DateTimeOffset.UtcNow,
            new MessageContext(
                null,
                null,
                null,
                from,
                senderName,
                kind,
                taskId,
                string.IsNullOrEmpty(conversationId) ? null : conversationId,
                text,
                null));
        // The message is recorded and its turn bound before SendAsync, so a turn that completes at
        // once can still be matched.
        AppendMessage(to, message);
        OpenTurnFor(to, new OpenTurn(message.MessageId.ToString(), RunId: null, rootRunId, taskId));

        await agent.SendAsync(
            new AgentInput(envelope, metadata, message.MessageId),
            ct);

        PublishTeamEvent(team.TeamId, new TeamEventPayload.MessageRouted(from, to, kind, message.MessageId));
        log.LogInformation("Team message routed {From} -> {To} kind={Kind} (hop {Hop})",
            from, to, kind, hopCount + 1);
        return message.MessageId;
    }

    public async Task<DelegationReceipt> DelegateTaskAsync(AgentId from, AgentId to, string task, CancellationToken ct)
    {
        if (from == to)
        {
            throw new InvalidOperationException("The coordinator cannot delegate a task to itself");
        }
        EnforceSendRate(from);

        var team = await teams.ForAgentAsync(from, ct)
                   ?? throw new InvalidOperationException("Delegator is not a member of a team");
        if (!team.IsMember(to))
        {
            throw new InvalidOperationException("Assignee is not a member of the delegator's team");
        }
        var agent = await runtime.GetAsync(from, ct);
        if (agent is null || !agent.Capabilities.Contains("team.coordinator"))
        {
            throw new InvalidOperationException("Only the team coordinator can delegate tasks; use send_message instead");
        }

        var taskId = Guid.NewGuid();
        var delegatorName = team.NameOf(from) ?? from.ToString();
        var rootRunId = ActiveRootRun(from);
        // Delivery happens before the record is created. A delivery that throws leaves no open
        // task and no timer.
        var messageId = await DeliverAsync(team, from, delegatorName, to, kind: "task", task, conversationId: null, hopCount: 0, ct, taskId, rootRunId);

        var cts = new CancellationTokenSource();
        var open = new OpenDelegation(taskId, team.TeamId, from, to, cts, rootRunId);
        // From here until the timer starts, the task is already answerable through
        // ReportResultAsync.
        _openTasks[taskId] = open;
        _ = RunDelegationTimeoutAsync(open);

        PublishTeamEvent(team.TeamId, new TeamEventPayload.TaskDelegated(taskId, from, to, task));
        log.LogInformation("Task {TaskId} delegated {From} -> {To}", taskId, from, to);
        return new DelegationReceipt(taskId, messageId);
    }

    public async Task<Guid> ReportResultAsync(AgentId from, Guid taskId, string result, CancellationToken ct)
    {
        // This removes first and puts the record back on a mismatch, the same as the remote path,
        // so a result is accepted at most once.
        if (!_openTasks.TryRemove(taskId, out var open))
        {
            throw new InvalidOperationException($"Task {taskId} is not open (unknown, already reported, or timed out)");
        }
        if (open.Assignee != from)
        {
            _openTasks[taskId] = open;
            throw new InvalidOperationException($"Task {taskId} is assigned to a different agent");
        }
        Guid resultMessageId;
        try
        {
            var team = await teams.GetOrCreateAsync(open.TeamId, ct);
            var assigneeName = team.NameOf(from) ?? from.ToString();
            resultMessageId = await DeliverAsync(
                team, from, assigneeName, open.Delegator,
                kind: "task_result", result, conversationId: null, hopCount: 0, ct, taskId,
                // The report belongs to the same trace as whatever delegated it.
                rootRunId: open.RootRunId ?? ActiveRootRun(from));
        }
        catch
        {
            // Undelivered, the task stays open: the assignee may report again, or it times out.
            _openTasks[taskId] = open;
            throw;
        }
        open.TimeoutCts.Cancel();
        open.TimeoutCts.Dispose();
        PublishTeamEvent(open.TeamId, new TeamEventPayload.TaskCompleted(taskId, from, open.Delegator));
        log.LogInformation("Task {TaskId} completed by {Assignee}", taskId, from);
        return resultMessageId;
    }

    private void EnforceSendRate(AgentId sender)
    {
        var window = _sendWindows.GetOrAdd(sender, _ => new Queue<DateTimeOffset>());
        // The queue is shared by concurrent senders with the same id, so the prune, check and
        // enqueue happen under one lock.
        lock (window)
        {
            var now = DateTimeOffset.UtcNow;
            // A sliding one-minute window per sender. Timestamps older than 60 seconds are dropped
            // before counting. With 20 sends in the first 30 seconds, a 21st send at second 40
            // throws. At second 61 the earliest timestamp has expired, so one more send is
            // allowed. A refused send is never enqueued and does not use up the window.
            while (window.Count > 0 && now - window.Peek() > TimeSpan.FromMinutes(1))
            {
                window.Dequeue();
            }
            if (window.Count >= MaxSendsPerMinutePerSender)
            {
                throw new InvalidOperationException(
                    $"Rate limit: agent {sender} exceeded {MaxSendsPerMinutePerSender} team messages per minute");
            }
            window.Enqueue(now);
        }
    }

    public IObservable<AgentEvent> AgentEvents(AgentId id) => AgentSubject(id).AsObservable();

    public IObservable<TeamEvent> TeamEvents(TeamId id) => TeamSubject(id).AsObservable();

    public IObservable<ConversationStreamEvent> ConversationEvents(AgentId id) => ConversationSubject(id).AsObservable();

    /// <summary>Every recorded message of every agent — the cross-agent conversation feed.</summary>
    public IObservable<(AgentId Agent, ConversationMessage Message)> ConversationFeed => _conversationFeed.AsObservable();

    /// <summary>Every measurable outcome of a turn — supervisor-relevant fields only.</summary>
    public IObservable<TurnUsageRecord> UsageFeed => _usageFeed.AsObservable();

    /// <summary>Snapshot of the agent's conversation, so late-joining clients can hydrate.</summary>
    public Task<IReadOnlyList<ConversationMessage>> GetConversationHistoryAsync(AgentId id, CancellationToken ct)
        => Task.FromResult(conversations.Snapshot(id));

    private void AppendMessage(AgentId id, ConversationMessage message)
    {
        // Label every message against the agent's known identity so threads can be rendered per team.
        message = Label(id, message);
        conversations.Append(id, message);
        ConversationSubject(id).OnNext(new ConversationStreamEvent.FullMessage(message));
        _conversationFeed.OnNext((id, message));
    }

    /// <summary>
    /// Embed the agent's known identity (name + team) onto a message's context.
    /// </summary>
    private ConversationMessage Label(AgentId id, ConversationMessage message)
    {
        // Agents not spawned, updated or restored in this process have no identity, so their
        // messages are stored unlabelled.
        if (!_identities.TryGetValue(id, out var identity))
        {
            return message;
        }
        var current = message.Context ?? new MessageContext();
        return message with
        {
            Context = current with
            {
                AgentName = identity.Name,
                TeamId = identity.TeamId,
                TeamName = identity.TeamName,
            },
        };
    }

    private Subject<AgentEvent> AgentSubject(AgentId id) => _agentEvents.GetOrAdd(id, _ => new Subject<AgentEvent>());
    private Subject<TeamEvent> TeamSubject(TeamId id) => _teamEvents.GetOrAdd(id, _ => new Subject<TeamEvent>());
    private Subject<ConversationStreamEvent> ConversationSubject(AgentId id) => _conversationEvents.GetOrAdd(id, _ => new Subject<ConversationStreamEvent>());

    private void SubscribeToAgent(IAgent agent)
    {
        var sub = agent.Events.Subscribe(
            (AgentEvent ev) => HandleAgentEvent(agent, ev),
            ex => log.LogError(ex, "Agent event stream errored for {AgentId}", agent.Id));
        _agentEventSubscriptions[agent.Id] = sub;
    }

    private void HandleAgentEvent(IAgent agent, AgentEvent ev)
    {
        // Always broadcast the raw event for low-level consumers (status badges, generic log).
        AgentSubject(agent.Id).OnNext(ev);

        // Lifecycle events leave no turn open to reply to — release whatever had not returned when the
        // process died.
        if (ev.Payload is AgentEventPayload.StatusChanged { Current: AgentStatus.Stopped or AgentStatus.Errored or AgentStatus.Restarting })
        {
            _openTurns.TryRemove(agent.Id, out _);
        }

        if (ev.Payload is AgentEventPayload.MessageChunk chunk)
        {
            ConversationSubject(agent.Id).OnNext(new ConversationStreamEvent.Chunk(chunk.MessageId, chunk.Text, chunk.IsFinal));

            var buffers = _streamingBuffers.GetOrAdd(agent.Id, _ => new StreamingMessageBuffer());
            buffers.Append(chunk.MessageId, chunk.Text);

            if (chunk.IsFinal)
            {
                var fullText = buffers.Complete(chunk.MessageId);
                // Chunk ids that are not GUIDs still produce a message, under a fresh id.
                var responseId = Guid.TryParse(chunk.MessageId, out var parsed) ? parsed : Guid.NewGuid();

                // Attach the root run of the input this replies to, so the response lands in that
                // run's trace.
                var inReplyTo = chunk.InReplyTo;
                // Only inputs bound in _runsByInput carry a root run. Any other reply gets a null
                // context and is recorded without a trace.
                var context = inReplyTo is not null && _runsByInput.TryGetValue(inReplyTo, out var origin)
                    ? new MessageContext(RootRunId: origin.RootRunId)
                    : null;
                // A final chunk that names no input drops every run binding this agent holds, not
                // only one.
                if (string.IsNullOrEmpty(chunk.InReplyTo))
                {
                    ForgetRunsFor(agent.Id);
                }

                // An empty reply to a bound input produces no assistant message. A failed turn is
                // recorded through TurnCompleted instead.
                if (context is not null && fullText.Length == 0)
                {
                    return;
                }

                var finalMessage = new ConversationMessage(
                    responseId,
                    agent.Id,
                    MessageRole.Assistant,
                    fullText,
                    ev.Timestamp,
                    context);
                AppendMessage(agent.Id, finalMessage);
            }
        }
        else if (ev.Payload is AgentEventPayload.TurnCompleted completed)
        {
            var turn = CloseTurn(agent.Id, completed.InReplyTo);
            // A turn with no model usage publishes no usage record, but it still closes its
            // binding above.
            if (completed.Usage is { Models.Count: > 0 })
            {
                _identities.TryGetValue(agent.Id, out var identity);
                // The usage id is the id of the bound input, or else InReplyTo. A fresh GUID is
                // used when neither parses.
                var usageId = Guid.TryParse(turn?.InputId ?? completed.InReplyTo, out var u) ? u : Guid.NewGuid();
                _usageFeed.OnNext(new TurnUsageRecord(
                    usageId, agent.Id, identity?.Name, identity?.TeamId, identity?.TeamName,
                    RunId: turn?.RunId, RootRunId: turn?.RootRunId, TaskId: turn?.TaskId,
                    Ok: completed.Ok, At: ev.Timestamp, Usage: completed.Usage));
            }
            // The run binding is removed for every completed turn. A system "run_failed" message
            // is added only when the turn was bound to a run and did not succeed.
            if (_runsByInput.TryRemove(completed.InReplyTo, out var origin) && !completed.Ok)
            {
                // The turn ended without streaming any reply. Still materialize its failure, assigned
                // to the root run the input came from — otherwise the UI can't tell a failure from work
                // in flight.
                var failure = string.IsNullOrWhiteSpace(completed.Failure)
                    ? "The agent's turn failed."
                    : completed.Failure;
                AppendMessage(agent.Id, new ConversationMessage(
                    Guid.NewGuid(),
                    agent.Id,
                    MessageRole.System,
                    failure,
                    ev.Timestamp,
                    new MessageContext(Kind: "run_failed", RootRunId: origin.RootRunId)));
            }
        }
    }

    /// <summary>Bind a delivered input to the agent's next completed turn. Called at every site that
    /// hands an agent an input the orchestrator originates — SendMessage, team-message delivery, a
    /// delegated task, a task timeout — so the turn can be assigned to a run and to the delegation
    /// chain that attached it.</summary>
    private void OpenTurnFor(AgentId agent, OpenTurn turn)
    {
        var open = _openTurns.GetOrAdd(agent, _ => []);
        lock (open)
        {
            open.Add(turn);

            // An input with no response leaves its binding behind, and an idle agent that never
            // completes another turn would otherwise hold it forever — bounded on insert.
            if (open.Count > MaxOpenTurnsPerAgent)
            {
                open.RemoveAt(0);
            }
        }
    }

    /// <summary>Remove and return the binding of the input a completed turn replies to (the oldest one
    /// when the turn names none). Null for a turn nothing bound.</summary>
    private OpenTurn? CloseTurn(AgentId agent, string inReplyTo)
    {
        if (!_openTurns.TryGetValue(agent, out var open))
        {
            return null;
        }
        lock (open)
        {
            // The response names its input; pair with *that* binding rather than whichever happens to
            // be first. The oldest-first assumption holds only until one input produces no turn — a
            // queued message cancelled before it ran, a run failing before the provider answers —
            // after which every turn would attach to the next run.
            var index = string.IsNullOrEmpty(inReplyTo) ? 0 : open.FindIndex(t => t.InputId == inReplyTo);
            if (index < 0 || index >= open.Count)
            {
                // A turn nothing bound leaves the stragglers of a failed input in place for their own
                // turn to close.
                return null;
            }
            var turn = open[index];
            open.RemoveAt(index);
            return turn;
        }
    }

    /// <summary>The root run of the input this agent is currently working under — the one every
    /// delegation chain inherits, which is what makes the whole thing one trace. The first binding is
    /// the input this agent processes, so a chain preserves the root across hops.</summary>
    private Guid? ActiveRootRun(AgentId agent)
    {
        if (!_openTurns.TryGetValue(agent, out var open))
        {
            return null;
        }
        lock (open)
        {
            // The first binding is the input the agent is working on now, so its root run is the
            // one the next hop inherits. With no bindings, or a first binding with no root, the
            // answer is null.
            return open.Count > 0 ? open[0].RootRunId : null;
        }
    }

    private void ForgetRunsFor(AgentId agent)
    {
        foreach (var (input, origin) in _runsByInput)
        {
            if (origin.Agent == agent)
            {
                _runsByInput.TryRemove(input, out _);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Pending timeouts are cancelled first, so none of them fires after the streams below are
        // completed.
        foreach (var open in _openTasks.Values)
        {
            try
            {
                open.TimeoutCts.Cancel();
                open.TimeoutCts.Dispose();
            }
            catch
            {
                // Canceling an already-disposed timeout token is harmless.
            }
        }
        _openTasks.Clear();

        foreach (var sub in _agentEventSubscriptions.Values)
        {
            sub.Dispose();
        }
        _agentEventSubscriptions.Clear();

        foreach (var subject in _agentEvents.Values)
        {
            subject.OnCompleted();
        }
        foreach (var subject in _teamEvents.Values)
        {
            subject.OnCompleted();
        }
        foreach (var subject in _conversationEvents.Values)
        {
            subject.OnCompleted();
        }
        _conversationFeed.OnCompleted();

        // The runtime is disposed last, after every event subscription has been released.
        await runtime.DisposeAsync();
    }

    private static AgentSummary ToSummary(IAgent a, DateTimeOffset createdAt) =>
        new(a.Id, "", a.AgentType, a.Status, a.Capabilities, null, createdAt);

    internal void PublishTeamEvent(TeamId id, TeamEventPayload payload)
    {
        // The first event of a team is numbered 1, and each later event of that team gets the next
        // number.
        var seq = _teamSequence.AddOrUpdate(id, 1, (_, v) => v + 1);
        var @event = new TeamEvent(Guid.NewGuid(), id, seq, DateTimeOffset.UtcNow, payload);
        TeamSubject(id).OnNext(@event);
    }

    /// <summary>
    /// Binds an inbound input to the agent's next completed turn: the run it belongs to, the root run
    /// of the delegation chain it joined, and the task it carries, if any.
    /// </summary>
    private sealed record OpenTurn(
        string InputId,
        Guid? RunId,
        Guid? RootRunId,
        Guid? TaskId);

    /// <summary>An agent's last-known name and team, embedded onto conversation messages so the
    /// supervisor and observer can label rows without a per-message DB join.</summary>
    private sealed record AgentIdentity(
        string Name,
        TeamId? TeamId,
        string? TeamName);

    /// <summary>
    /// A task delegated to an agent here from another machine and not yet reported. It closes on the
    /// report (<c>ReportToRemoteDelegatorAsync</c>) or ages out without raising anything — the
    /// delegator's own timeout covers that.
    /// </summary>
    private sealed record InboundRemoteTask(AgentId Assignee, AgentId Delegator, DateTimeOffset ReceivedAt);

    /// <summary>
    /// One delegated task awaiting its result. TimeoutCts is cancelled and disposed by whichever
    /// side closes the task.
    /// </summary>
    private sealed record OpenDelegation(
        Guid TaskId,
        TeamId TeamId,
        AgentId Delegator,
        AgentId Assignee,
        CancellationTokenSource TimeoutCts,
        Guid? RootRunId = null);

    /// <summary>
    /// Accumulates streamed token deltas per messageId. Used to materialize the final assistant
    /// ConversationMessage.
    /// </summary>
    private sealed class StreamingMessageBuffer
    {
        private readonly Dictionary<string, System.Text.StringBuilder> _byMessageId = new();

        /// <summary>
        /// Used only from one agent's event handler, and keyed by chunk message id. The final chunk
        /// is appended before Complete, so its own text is part of the result.
        /// </summary>
        public void Append(string id, string text)
        {
            if (!_byMessageId.TryGetValue(id, out var sb))
            {
                _byMessageId[id] = sb = new System.Text.StringBuilder();
            }
            sb.Append(text);
        }

        public string Complete(string id)
        {
            // An id with no buffered text completes as an empty string.
            if (!_byMessageId.Remove(id, out var sb))
            {
                return "";
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Runs detached from any caller, started once a delegation is on record. Whichever of this
    /// timer and the report removes the task from _openTasks first closes it; the other finds
    /// nothing and stops. A report cancels the delay, which ends here through
    /// OperationCanceledException.
    /// </summary>
    private async Task RunDelegationTimeoutAsync(OpenDelegation open)
    {
        try
        {
            await Task.Delay(_coordination.DelegationTimeout, open.TimeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled deliberately because the report arrived first.
            return;
        }

        // The delay ran out, but a report may have removed the record at the same moment. Only the
        // side that wins this TryRemove may notify the delegator and publish TaskTimedOut, so each
        // task ends exactly once.
        if (!_openTasks.TryRemove(open.TaskId, out _))
        {
            return;
        }
        open.TimeoutCts.Dispose();
        log.LogWarning("Task {TaskId} timed out (assignee {Assignee})", open.TaskId, open.Assignee);

        // Tell the delegator, in the trace that opened the task, so it can re-delegate or proceed.
        try
        {
            var team = await teams.GetOrCreateAsync(open.TeamId, CancellationToken.None);
            var assigneeName = team.NameOf(open.Assignee) ?? open.Assignee.ToString();
            // The minutes use the "0.#" format: a 10-minute timeout prints "10", and a 90-second
            // one prints "1.5".
            var prompt = $"[task-timeout — task {open.TaskId}] \"{assigneeName}\" did not report a result within {_coordination.DelegationTimeout.TotalMinutes:0.#} minutes. Re-delegate, ask them directly, or proceed without it.";
            // The system message reaches its target as a user turn, so its origin is said the same
            // way an inter-agent envelope says it.
            var metadata = new Dictionary<string, string>
            {
                ["origin"] = "system",
                ["kind"] = "task_timeout",
                ["task_id"] = open.TaskId.ToString(),
            };
            if (open.RootRunId is { } timeoutRoot)
            {
                metadata["singular.root_run_id"] = timeoutRoot.ToString();
            }
            var timeoutMessage = new ConversationMessage(
                Guid.NewGuid(), open.Delegator, MessageRole.System,
                prompt, DateTimeOffset.UtcNow,
                new MessageContext(Kind: "task_timeout", TaskId: open.TaskId));
            AppendMessage(open.Delegator, timeoutMessage);
            // Bound before SendAsync so the delegator's reply turn is charged to the task and to
            // the trace that opened it, even if the turn completes at once.
            OpenTurnFor(open.Delegator, new OpenTurn(timeoutMessage.MessageId.ToString(), RunId: null, open.RootRunId, open.TaskId));

            if (await runtime.GetAsync(open.Delegator, CancellationToken.None) is { Capabilities: var caps } delegatorAgent
                && caps.Contains("conversation"))
            {
                await delegatorAgent.SendAsync(
                    new AgentInput(prompt, metadata, timeoutMessage.MessageId),
                    CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Failed to notify delegator about task {TaskId} timeout", open.TaskId);
        }

        // Published even when notifying the delegator failed, so the team stream always records
        // how the task ended.
        PublishTeamEvent(open.TeamId, new TeamEventPayload.TaskTimedOut(open.TaskId, open.Assignee, open.Delegator));
    }
}
