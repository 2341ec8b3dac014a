/*
 * Tracks a team's members as id-to-name pairs and answers membership, name and roster queries from
 * them. Members are seeded at construction, then changed by upsert and remove calls that may run
 * alongside readers. A roster lists every member except the requester, asking the runtime for each
 * one's current status and capabilities. Send slots come from the turn policy under this team's
 * id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Singular.Contracts;
using Singular.Runtime.Abstractions;

namespace Singular.Core.Coordination;

public sealed class TeamCoordinator : ITeamCoordinator
{
    private readonly IAgentRuntime _runtime;
    private readonly ITurnPolicy _turnPolicy;
    private readonly ConcurrentDictionary<AgentId, string> _members = new();

    public TeamCoordinator(
        TeamId teamId,
        IAgentRuntime runtime,
        ITurnPolicy turnPolicy,
        IEnumerable<KeyValuePair<AgentId, string>> seedMembers)
    {
        TeamId = teamId;
        _runtime = runtime;
        _turnPolicy = turnPolicy;
        // A repeated id in the seed keeps the last name given.
        foreach (var (id, name) in seedMembers)
            _members[id] = name;
    }

    public TeamId TeamId { get; }

    public bool IsMember(AgentId id) => _members.ContainsKey(id);

    public string? NameOf(AgentId id) => _members.TryGetValue(id, out var n) ? n : null;

    public async Task<IReadOnlyList<TeammateInfo>> RosterAsync(AgentId requester, CancellationToken ct)
    {
        var result = new List<TeammateInfo>(_members.Count);
        foreach (var (id, name) in _members)
        {
            if (id == requester)
                continue;

            // A member the runtime returns null for is listed as Terminated with an empty
            // capability set.
            var agent = await _runtime.GetAsync(id, ct);
            result.Add(new TeammateInfo(
                id,
                name,
                agent?.Status ?? AgentStatus.Terminated,
                agent?.Capabilities ?? new HashSet<string>()));
        }
        return result;
    }

    public Task<IDisposable> AcquireSendSlotAsync(CancellationToken ct)
        => _turnPolicy.AcquireSendSlotAsync(TeamId, ct);

    public void MemberUpserted(AgentId id, string name) => _members[id] = name;

    public void MemberRemoved(AgentId id) => _members.TryRemove(id, out _);
}
