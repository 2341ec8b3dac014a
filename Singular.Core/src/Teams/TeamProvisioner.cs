using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Core.Orchestration;

namespace Singular.Core.Teams;

/// <summary>
/// Makes a stored team's members real: one AgentDefinition per member, created if the name
/// is free and updated if it is taken.
///
/// Matching by name is deliberate. Re-authoring a definition changes its content but not its
/// identity, and running this twice has to be idempotent, or re-importing a project would
/// pile up duplicate members.
///
/// A member that cannot be brought up is reported rather than taking the rest of the team
/// down with it.
/// </summary>
public static class TeamProvisioner
{
    /// <summary>
    /// Reads the folder `team export` wrote. Null for a folder without a team.md in it, so a
    /// caller can fall back to the runtime when the answer is null.
    /// </summary>
    public static async Task<StoredTeam?> LoadAsync(
        string folder, ILoggerFactory logs, CancellationToken ct = default)
    {
        // Trimming the trailing separator keeps GetFileName below from returning an empty name, so
        // "~/teams/alpha/" still resolves to the team "alpha".
        var root = Path.GetFullPath(TeamMaterializer.ExpandHome(folder)).TrimEnd(Path.DirectorySeparatorChar);
        if (!File.Exists(Path.Combine(root, "team.md")))
            return null;

        // The store wants the team's parent and the team's name. Taking them back apart here
        // is a straight inverse of Combine.
        var store = new FileSystemTeamStore(
            Path.GetDirectoryName(root)!,
            logs.CreateLogger<FileSystemTeamStore>());
        return await store.GetAsync(Path.GetFileName(root), ct);
    }

    public sealed record Result(
        TeamDefinition Team,
        IReadOnlyList<string> Created,
        IReadOnlyList<string> Started,
        IReadOnlyList<(string Member, string Reason)> Failed,
        IReadOnlyList<string> Unlisted);

    /// <summary>
    /// Running this twice with the same template creates nothing new the second time.
    /// </summary>
    public static async Task<Result> EnsureAsync(
        IOrchestrator orchestrator,
        StoredTeam template,
        ILogger log,
        CancellationToken ct = default)
    {
        // The team row first - its id is what every member has to be stamped with.
        var existing = (await orchestrator.ListTeamsAsync(ct))
            .FirstOrDefault(t => string.Equals(t.Name, template.Name, StringComparison.Ordinal));
        var team = existing ?? await orchestrator.CreateTeamAsync(template.Name, ct);

        // Only agents already stamped with this team's id are candidates for update. An agent with
        // the same name in another team is not touched.
        var agents = (await orchestrator.ListAgentsAsync(ct)).Where(a => a.TeamId == team.Id).ToList();

        var wanted = TeamMaterializer.Materialize(template, team.Id);
        var created = new List<string>();
        var startedNow = new List<string>();
        var failed = new List<(string, string)>();

        foreach (var definition in wanted)
        {
            // Cancellation is checked between members. The catch lets OperationCanceledException
            // through, so a cancelled run throws instead of returning a partial Result.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Names are compared ordinally, so "Writer" and "writer" count as two different
                // members.
                var current = agents.FirstOrDefault(a => string.Equals(a.Name, definition.Name, StringComparison.Ordinal));
                if (current is null)
                {
                    await orchestrator.CreateAgentAsync(definition, ct);
                    created.Add(definition.Name);
                    continue;
                }
                // An update, so the definition's own id is the one it already has - restamp
                // rather than invent a second identity every time this runs.
                await orchestrator.UpdateAgentAsync(definition with { Id = current.Id }, ct);
                // Only stopped, failed or backing-off members are started. A running member keeps
                // running with its updated definition.
                if (current.Status is AgentStatus.Stopped or AgentStatus.Failed or AgentStatus.Backoff)
                {
                    await orchestrator.StartAgentAsync(current.Id, ct);
                    startedNow.Add(definition.Name);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One member that will not come up does not take the rest of the team with it.
                log.LogError(ex, "Team {Team}: could not bring up {Member}", template.Name, definition.Name);
                failed.Add((definition.Name, ex.Message));
            }
        }

        // Checked against the list taken before the loop, so members created in this run never
        // show up here. Extras are only reported and never removed or stopped.
        var unlisted = agents
            .Where(a => wanted.All(w => !string.Equals(w.Name, a.Name, StringComparison.Ordinal)))
            .Select(a => a.Name)
            .ToList();
        if (unlisted.Count > 0)
            log.LogWarning("Team {Team} has agents its template no longer lists: {Agents}. They were left as they are.",
                template.Name, string.Join(", ", unlisted));

        log.LogInformation("Team {Team} ({TeamId}) is up: {Created} created, {Started} started, {Failed} failed",
            template.Name, team.Id, created.Count, startedNow.Count, failed.Count);

        return new Result(team, created, startedNow, failed, unlisted);
    }
}
