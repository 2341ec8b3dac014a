/*
 * Keeps one shared coordinator per team, built on first request from that team's persisted agent
 * rows (id and name) together with the runtime and turn policy. GetOrCreateAsync is the only path
 * that builds a coordinator. ForAgentAsync first looks up the agent's team, and the assign and
 * remove notifications update a cached coordinator's roster in place. Deleting a team only drops
 * its cache entry.
 */
using Microsoft.EntityFrameworkCore;
using Singular.Contracts;
using Singular.Core.Persistence;
using Singular.Runtime.Abstractions;

namespace Singular.Core.Coordination;

/// <summary>
/// Singleton registry of per-team coordinators.
/// Coordinators are created lazily and hydrated from the persisted Agent rows.
/// </summary>
public sealed class TeamCoordinatorRegistry : ITeamCoordinatorRegistry
{
    private readonly IDbContextFactory<SingularDbContext> _dbFactory;
    private readonly IAgentRuntime _runtime;
    private readonly ITurnPolicy _turnPolicy;
    /// <summary>
    /// Caches a Lazy of the hydration task rather than the coordinator, so callers that arrive
    /// while hydration is still running await the same task.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<TeamId, Lazy<Task<ITeamCoordinator>>> _coordinators = new();

    public TeamCoordinatorRegistry(
        IDbContextFactory<SingularDbContext> dbFactory,
        IAgentRuntime runtime,
        ITurnPolicy turnPolicy)
    {
        _dbFactory = dbFactory;
        _runtime = runtime;
        _turnPolicy = turnPolicy;
    }

    /// <summary>
    /// The token never reaches CreateAsync, so one caller cancelling cannot cancel the shared
    /// hydration that other callers of the same team await. A failed hydration is dropped, so the
    /// next call tries again.
    /// </summary>
    public async Task<ITeamCoordinator> GetOrCreateAsync(TeamId team, CancellationToken ct)
    {
        // ExecutionAndPublication lets concurrent first callers for a team share a single
        // CreateAsync run.
        var lazy = _coordinators.GetOrAdd(team, id => new Lazy<Task<ITeamCoordinator>>(
            () => CreateAsync(id), LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await lazy.Value;
        }
        catch
        {
            // Removes the entry only if it still holds this same Lazy, so an entry added after a
            // team deletion or retry is not evicted.
            _coordinators.TryRemove(new KeyValuePair<TeamId, Lazy<Task<ITeamCoordinator>>>(team, lazy));
            throw;
        }
    }

    public async Task<ITeamCoordinator> ForAgentAsync(AgentId agent, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var row = await db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.Id == agent.Value, ct)
                  ?? throw new InvalidOperationException($"Agent {agent} is not registered");
        // An agent with no team yields null, while an unknown agent throws above.
        if (row.TeamId is null) return null;
        return await GetOrCreateAsync(new TeamId(row.TeamId.Value), ct);
    }

    public async Task NotifyAgentAssignedAsync(TeamId team, AgentId agent, string name, CancellationToken ct)
    {
        var coordinator = await GetOrCreateAsync(team, ct);
        coordinator.MemberUpserted(agent, name);
    }

    public async Task NotifyAgentRemovedAsync(TeamId team, AgentId agent, CancellationToken ct)
    {
        // Only an already cached coordinator is told; none is created here, so a later hydration
        // reads membership from the database.
        if (_coordinators.TryGetValue(team, out var lazy))
        {
            var coordinator = await lazy.Value;
            coordinator.MemberRemoved(agent);
        }
    }

    /// <summary>
    /// A later request for this team hydrates a fresh coordinator.
    /// </summary>
    public void NotifyTeamDeleted(TeamId team) => _coordinators.TryRemove(team, out _);

    private async Task<ITeamCoordinator> CreateAsync(TeamId team)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var members = await db.Agents.AsNoTracking()
            .Where(a => a.TeamId == team.Value)
            .Select(a => new { a.Id, a.Name })
            .ToListAsync();
        return new TeamCoordinator(team, _runtime, _turnPolicy,
            members.Select(m => new KeyValuePair<AgentId, string>(new AgentId(m.Id), m.Name)));
    }
}
