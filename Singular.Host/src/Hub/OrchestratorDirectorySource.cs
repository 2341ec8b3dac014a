using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Hub.Protocol.V1;
using Singular.Protocol;

namespace Singular.Host.Hub;

/// <summary>
/// Derives the hub's view of this machine — its live agents and teams — from the
/// orchestrator, on demand. No cached state to go stale.
/// </summary>
public sealed class OrchestratorDirectorySource : IDirectorySource
{
    private readonly IOrchestrator orchestrator;
    private readonly bool lendAgents;

    public OrchestratorDirectorySource(IOrchestrator orchestrator, bool lendAgents = false)
    {
        this.orchestrator = orchestrator;
        this.lendAgents = lendAgents;
    }

    public async Task<DirectorySnapshot> BuildSnapshotAsync(CancellationToken ct)
    {
        // The snapshot is rebuilt from the orchestrator on every call.
        var agents = await orchestrator.ListAgentsAsync(ct);

        // Teams are listed only when some agent belongs to one; a machine whose
        // agents have no team needs no team map at all.
        var teams = agents.Any(a => a.TeamId.HasValue)
            ? (await orchestrator.ListTeamsAsync(ct)).ToDictionary(t => t.Id, t => t.Name)
            : new Dictionary<TeamId, string>();

        var snapshot = new DirectorySnapshot();
        snapshot.Agents.AddRange(agents.Select(a =>
        {
            // Status is sent as the enum's integer, so local and protocol numbering must agree.
            // CurrentLoad is always sent as 0.
            var entry = new DirectoryAgentEntry
            {
                AgentId = a.Id.Value.ToString(),
                Name = a.Name,
                AgentType = a.AgentType,
                Presence = new AgentPresenceProto { Status = (int)a.Status, CurrentLoad = 0 },
                Lendable = lendAgents,
            };
            // Capabilities are sorted so that the same set always produces the same snapshot.
            entry.Capabilities.AddRange(a.Capabilities.Order());
            if (a.TeamId is { } teamId)
            {
                entry.TeamId = teamId.Value.ToString();
                // A team id missing from the team list gets an empty name instead of failing. This
                // can happen if the team changed between the two orchestrator calls.
                entry.TeamName = teams.GetValueOrDefault(teamId) ?? "";
            }
            return entry;
        }));

        return snapshot;
    }
}
