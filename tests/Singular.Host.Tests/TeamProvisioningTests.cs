/*
 * Checks, through a real host process and its gRPC API, that a team folder passed with --team
 * becomes one team of idle agents, that a member's declared model runs its turns, and that
 * starting again over the same data dir reuses the stored agents instead of adding new ones. A
 * second test loads a folder in process whose two members both claim the coordinator role, and
 * expects materializing it to throw. TeamFolder writes the folder both tests read, and StartAsync
 * starts, queries and disposes one host per call.
 */
using Grpc.Net.Client;
using Microsoft.Extensions.Logging.Abstractions;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Core.Teams;
using Singular.Protocol.V1;

namespace Singular.Host.Tests;

/// <summary>A host started with `--team FOLDER` brings that folder's team up, once.</summary>
[Collection("host")]
public sealed class TeamProvisioningTests(LocalHost host)
{
    /// <summary>FOLDER/team.md and one FOLDER/members/NAME.md per member (frontmatter, then the
    /// system prompt).</summary>
    private static string TeamFolder(string parent, params (string Name, string Fields)[] members)
    {
        // Every team lives in a fixed subfolder named crew, so the caller passes only the parent
        // and the tests assert on that name.
        var folder = Path.Combine(parent, "crew");
        Directory.CreateDirectory(Path.Combine(folder, "members"));
        File.WriteAllText(Path.Combine(folder, "team.md"), "---\nname: crew\n---\nA team of three.\n");
        // A member's extra frontmatter lines go in just before the closing --- marker, so each
        // must end with a newline; an empty string adds no line.
        foreach (var (name, fields) in members)
            File.WriteAllText(Path.Combine(folder, "members", name + ".md"),
                $"---\nname: {name}\nagent_type: claude.code\n{fields}---\nYou are {name}.\n");
        return folder;
    }

    [Fact]
    public async Task A_team_folder_becomes_a_started_team_and_a_second_start_adds_none()
    {
        // The team folder and the host's data dir share this temp directory, so the second start
        // sees the first start's stored agents and one delete removes everything.
        var dataDir = Directory.CreateTempSubdirectory("singular-team-host-").FullName;
        var folder = TeamFolder(dataDir,
            ("lead", "model: stand-in-lead\nrole: coordinator\ntools: [Read]\n"),
            ("ann", "model: stand-in-worker\ntools: [Read, Grep]\n"),
            ("bob", "model: stand-in-worker\n"));
        // Both starts use the same port; the first child is disposed before the second starts,
        // which frees the port again.
        var port = ChildProcess.FreePort();
        // Starts a host and waits for upLine in its output, then checks that there is exactly one
        // team, named crew, and that every agent is idle in it. It runs one turn on lead and
        // disposes the host on return.
        async Task<List<Protocol.V1.AgentSummary>> StartAsync(string upLine)
        {
            await using var child = LocalHost.StartHost(dataDir,
                ["--port", port.ToString(), "--agent-env", "ENABLE_TOOL_SEARCH", "--team", folder], new(host.ModelEnvironment));
            await child.WaitForLineAsync(upLine, TimeSpan.FromSeconds(60));
            using var channel = GrpcChannel.ForAddress($"http://localhost:{port}");
            var client = new Protocol.V1.Orchestration.OrchestrationClient(channel);
            var teams = (await client.ListTeamsAsync(new ListTeamsRequest())).Teams;
            Assert.Equal("crew", Assert.Single(teams).Name);
            var agents = (await client.ListAgentsAsync(new ListAgentsRequest())).Agents.OrderBy(a => a.Name).ToList();
            Assert.All(agents, a => Assert.Equal((teams[0].Id.Value, AgentStatusProto.AgentStatusIdle), (a.TeamId.Value, a.Status)));

            // The member's model is the one its turns run on.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var lead = agents.Single(a => a.Name == "lead").Id;
            using var events = client.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = lead }, cancellationToken: timeout.Token);
            // Gives the subscription time to be in place before the message is sent, so the
            // TurnCompleted event is not missed.
            await Task.Delay(500);
            await client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = lead, Text = "hello" });
            // Reads events until the first one with TurnCompleted set; if the stream ends first,
            // Current has no TurnCompleted and the next line fails, and if the 60 s token fires,
            // MoveNext throws.
            while (await events.ResponseStream.MoveNext(timeout.Token) && events.ResponseStream.Current.TurnCompleted is null) { }
            Assert.Contains(events.ResponseStream.Current.TurnCompleted.Usage.Models, m => m.Model == "stand-in-lead");
            return agents;
        }

        // The first start logs a line about the team, which is matched by its prefix only.
        var first = await StartAsync("Team crew (");
        Assert.Equal(["ann", "bob", "lead"], first.Select(a => a.Name));
        // Only the member declared with role coordinator carries the team.coordinator capability.
        Assert.Equal(["lead"], first.Where(a => a.Capabilities.Contains("team.coordinator")).Select(a => a.Name));

        // On restart the log reports no agents created and three started, and the ids must equal
        // the first run's, so provisioning happened once.
        var second = await StartAsync("0 created, 3 started");
        Assert.Equal(first.Select(a => a.Id.Value), second.Select(a => a.Id.Value));
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public async Task A_team_folder_with_two_coordinators_is_refused()
    {
        var parent = Directory.CreateTempSubdirectory("singular-team-folder-").FullName;
        // The roles coordinator and Coordinator both count, so the folder holds two coordinators.
        var folder = TeamFolder(parent, ("lead", "role: coordinator\n"), ("chief", "role: Coordinator\n"), ("ann", ""));

        // Loading succeeds; the coordinator limit is enforced only when the loaded team is
        // materialized under a new id.
        var team = await TeamProvisioner.LoadAsync(folder, NullLoggerFactory.Instance);

        var error = Assert.Throws<InvalidOperationException>(() => TeamMaterializer.Materialize(team!, TeamId.New()));
        Assert.Contains("declares 2 coordinators; at most one is allowed", error.Message);
        Directory.Delete(parent, recursive: true);
    }
}
