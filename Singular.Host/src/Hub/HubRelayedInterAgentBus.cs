using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System.Collections.Concurrent;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Core.Orchestration;
using Singular.Hub.Protocol.V1;
using Singular.Protocol;

namespace Singular.Host.Hub;

/// <summary>
/// Composes local delivery with hub team service: local teammates still go
/// through <see cref="LocalInterAgentBus"/> directly, while any teammate that is
/// not a live local agent is carried by the hub. A live local agent always wins
/// over a remote teammate with the same id.
/// </summary>
public sealed class HubRelayedInterAgentBus : IInterAgentBus
{
    private readonly IInterAgentBus local;
    private readonly IOrchestrator orchestrator;
    private readonly ITeamRelay relay;
    private readonly ILogger<HubRelayedInterAgentBus> log;
    private readonly IRemoteTeamDelivery? remote;

    public HubRelayedInterAgentBus(
        IInterAgentBus local, IOrchestrator orchestrator, ITeamRelay relay, ILogger<HubRelayedInterAgentBus> log)
    {
        this.local = local;
        this.orchestrator = orchestrator;
        this.relay = relay;
        this.log = log;
        // Null when the orchestrator does not implement IRemoteTeamDelivery. Delegations and
        // result reports then always stay local.
        remote = orchestrator as IRemoteTeamDelivery;
    }

    public async Task<IReadOnlyList<TeammateInfo>> ListTeammatesAsync(
        AgentId requester, CancellationToken ct)
    {
        var mates = (await local.ListTeammatesAsync(requester, ct)).ToList();

        foreach (var remoteMate in await RemoteTeammatesAsync(requester, ct))
        {
            // Hub entries whose id is not a GUID are skipped so that one of them cannot fail the
            // whole list.
            if (!Guid.TryParse(remoteMate.AgentId, out var id)) continue;
            if (mates.Any(m => m.Id.Value == id)) continue;   // a local agent is the same agent
            // The hub's status number is cast straight to the local protocol enum, so both sides
            // must number statuses the same way.
            mates.Add(new TeammateInfo(
                new AgentId(id), remoteMate.Name,
                ProtoConverters.ToDomain((Singular.Protocol.V1.AgentStatusProto)remoteMate.Status),
                remoteMate.Capabilities.ToHashSet(StringComparer.Ordinal)));
        }
        return mates;
    }

    public async Task<Guid> SendToTeammateAsync(
        AgentId from, AgentId to, InterAgentRoutingMode mode, string text,
        string? conversationId, int hopCount, CancellationToken ct)
    {
        switch (mode)
        {
            case InterAgentRoutingMode.Direct:
            {
                // Local first: the sender itself or a live local agent.
                if (from == to || await orchestrator.GetAgentAsync(to, ct) is not null)
                    return await local.SendToTeammateAsync(from, to, mode, text, conversationId, hopCount, ct);

                // The hub returns one message id per recipient and a direct send reports the
                // first. RelayAsync throws on an empty roster, so First() always finds an element
                // here.
                var roster = await RelayAsync(from, to.Value, "direct", text, conversationId, hopCount, ct);
                return roster.First();
            }

            case InterAgentRoutingMode.Coordinator:
            {
                var self = await orchestrator.GetAgentAsync(from, ct);
                var mates = await local.ListTeammatesAsync(from, ct);
                // The message stays local if the sender or any local teammate holds
                // "team.coordinator". Otherwise it goes to the hub with no target agent.
                var localCoordinator =
                    (self?.Capabilities.Contains("team.coordinator") ?? false) ||
                    mates.Any(t => t.Capabilities.Contains("team.coordinator"));

                if (localCoordinator)
                    return await local.SendToTeammateAsync(from, to, mode, text, conversationId, hopCount, ct);

                var roster = await RelayAsync(from, null, "coordinator", text, conversationId, hopCount, ct);
                return roster.First();
            }

            case InterAgentRoutingMode.Broadcast:
            {
                Guid? first = null;
                Exception? localFailure = null;
                // A local failure is kept so it can be rethrown if the hub reaches nobody either.
                try { first = await local.SendToTeammateAsync(from, to, mode, text, conversationId, hopCount, ct); }
                catch (InvalidOperationException x) { localFailure = x; }   // no local teammates is normal here

                IReadOnlyList<Guid> remoteIds = Array.Empty<Guid>();
                // The quiet flag swaps the hub's error text for a fixed message. An empty remote
                // roster is common when the team has no hub team, and an unpaired or unreachable
                // hub answers with an RpcException.
                try { remoteIds = await RelayAsync(from, null, "broadcast", text, conversationId, hopCount, ct, quietWhenUnmanaged: true); }
                catch (Exception x) when (x is InvalidOperationException or RpcException && first is not null) { /* got it locally anyway */ }
                catch (Exception x) when (x is InvalidOperationException or RpcException && localFailure is not null) { throw localFailure; }

                // The local message id wins over a hub id when both sends succeed.
                if (first is not null) return first.Value;
                if (remoteIds.Count > 0) return remoteIds[0];
                throw localFailure ?? new InvalidOperationException("Broadcast failed: no reachable teammates");
            }

            default:
                return await local.SendToTeammateAsync(from, to, mode, text, conversationId, hopCount, ct);
        }
    }

    // Delegation keeps the task id stable across machines, so the worker's
    // completion report is recognised as belonging to a task this hub holds.
    public async Task<DelegationReceipt> DelegateTaskAsync(
        AgentId from, AgentId to, string task, CancellationToken ct)
    {
        // This uses the same local test as a direct send: the sender itself, or a live local
        // agent.
        var isLocal = from == to || await orchestrator.GetAgentAsync(to, ct) is not null;
        if (isLocal || remote is null)
            return await local.DelegateTaskAsync(from, to, task, ct);

        // The remote delivery picks the task id and passes it in. The hub message carries that id
        // so the worker's report can be matched back.
        return await remote.DelegateToRemoteTeammateAsync(
            from, to, task,
            async (taskId, c) =>
            {
                // Task messages travel with no conversation and a hop count of 0.
                var roster = await RelayAsync(
                    from, to.Value, "task", task, null, 0, c, taskId: taskId);
                return roster.First();
            }, ct);
    }

    public async Task<Guid> ReportResultAsync(
        AgentId from, Guid taskId, string result, CancellationToken ct)
    {
        // Only tasks the remote delivery knows as remote go back through the hub. Every other task
        // id is reported locally.
        if (remote is null || !remote.IsRemoteTask(taskId))
            return await local.ReportResultAsync(from, taskId, result, ct);

        return await remote.ReportToRemoteDelegatorAsync(
            from, taskId, result,
            async (delegator, c) =>
            {
                var roster = await RelayAsync(
                    from, delegator.Value, "task_result", result, null, 0, c, taskId: taskId);
                return roster.First();
            }, ct);
    }

    private async Task<IReadOnlyList<ManagedTeammate>> RemoteTeammatesAsync(
        AgentId requester, CancellationToken ct)
    {
        try
        {
            return await relay.ListTeammatesAsync(requester.Value, ct);
        }
        catch (RpcException x)
        {
            // Unpaired is normal, and an unreachable hub is reported the same
            // way. No remote teammates either way.
            log.LogDebug("No remote teammates for {Agent}: {Status} {Detail}",
                requester, x.StatusCode, x.Status.Detail);
            return Array.Empty<ManagedTeammate>();
        }
    }

    private async Task<IReadOnlyList<Guid>> RelayAsync(
        AgentId from, Guid? to, string kind, string text,
        string? conversationId, int hopCount, CancellationToken ct,
        bool quietWhenUnmanaged = false, Guid? taskId = null)
    {
        // The rate check runs before the hub call, so attempts that then fail at the hub still use
        // up budget.
        EnforceRelayRate(from);
        var roster = await relay.RelayAsync(
            from.Value, to, kind, text, conversationId, hopCount, ct, taskId);
        if (roster.MessageIds.Count == 0)
        {
            // An empty roster usually means the caller's team has no hub team,
            // which is not actionable noise.
            if (quietWhenUnmanaged)
                throw new InvalidOperationException("No remote teammates on the hub team");
            // The hub's response carries no error text, so the reason given is this one.
            throw new InvalidOperationException(
                "No remote teammates matched — pair this machine and add the agent to a hub team");
        }
        // Guid.Parse throws FormatException if the hub returns an id that is not a GUID.
        return roster.MessageIds.Select(Guid.Parse).ToList();
    }

    /// <summary>
    /// A broken agent that messages remote teammates in a loop would flood the
    /// hub, so each sender is throttled.
    /// </summary>
    private readonly ConcurrentDictionary<AgentId, Queue<DateTimeOffset>> _relayWindows = new();

    private const int RelayBudget = 20;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    private void EnforceRelayRate(AgentId from)
    {
        var now = DateTimeOffset.UtcNow;
        // Queue is not thread-safe, so every access happens under its lock. Entries are never
        // removed from the dictionary, so one queue stays for each sender ever seen.
        var window = _relayWindows.GetOrAdd(from, _ => new Queue<DateTimeOffset>());

        lock (window)
        {
            // This is a sliding window. An entry exactly 60 s old still counts, because the test
            // is strictly greater than. Example: 20 sends at t=0 mean a send at t=30 s throws, and
            // sends succeed again after t=60 s.
            while (window.Count > 0 && now - window.Peek() > Window)
                window.Dequeue();

            // A rejected attempt is not enqueued, so retrying does not push back the time the
            // budget frees up.
            if (window.Count >= RelayBudget)
                throw new InvalidOperationException(
                    $"Rate limit: at most {RelayBudget} team messages per minute through the hub");

            window.Enqueue(now);
        }
    }
}
