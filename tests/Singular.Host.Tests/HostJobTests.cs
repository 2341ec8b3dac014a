/*
 * Drives a running host through its gRPC Orchestration client, covering process start-up and
 * parent watching, team and agent create, read, update and delete, stop and start, conversations,
 * status changes and team event streams. Agents are of type claude.code with model and system
 * prompt in a Struct config, so every turn goes through a real agent process. Tests that read
 * event streams subscribe first, pause half a second so the subscription takes effect, and only
 * then act. Most tests delete the agents they create, so the shared host does not collect them.
 */
using System.Net.Http;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Singular.Protocol.V1;

namespace Singular.Host.Tests;

/// <summary>The host's local jobs, each through the Orchestration API of a real host whose agents
/// are real Claude agent processes driving the claude CLI against the stand-in model.</summary>
[Collection("host")]
public sealed class HostJobTests(LocalHost host)
{
    /// <summary>
    /// One generous bound for every wait on a real agent turn, used both as a cancellation timeout
    /// and for the READY line.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The client of the host fixture shared by the host collection.
    /// </summary>
    private Protocol.V1.Orchestration.OrchestrationClient Client => host.Client;

    /// <summary>
    /// Returns the created team's definition, including the id the host assigned.
    /// </summary>
    private async Task<TeamDefinitionProto> TeamAsync(string name) =>
        (await Client.CreateTeamAsync(new CreateTeamRequest { Name = name })).Team;

    /// <summary>
    /// Builds the config as a protobuf Struct with model and system fields. A null team leaves
    /// TeamId unset, so the agent belongs to no team.
    /// </summary>
    private async Task<Protocol.V1.AgentSummary> AgentAsync(string name, TeamIdMessage? team = null, string model = "stand-in-model")
    {
        var config = new Struct();
        config.Fields["model"] = Value.ForString(model);
        config.Fields["system"] = Value.ForString("Answer briefly.");
        return (await Client.CreateAgentAsync(new CreateAgentRequest
        {
            Definition = new AgentDefinitionProto { Name = name, AgentType = "claude.code", TeamId = team, Config = config },
        })).Agent;
    }

    [Fact]
    public async Task Host_is_ready_serves_healthz_and_exits_with_its_parent()
    {
        // Starts a separate host process with its own data directory rather than using the shared
        // fixture, because this test kills that host's parent.
        var dataDir = Directory.CreateTempSubdirectory("singular-host-parent-").FullName;
        // A sleep process acts as a parent the test can kill at will; its id is passed as
        // --parent-pid.
        using var parent = System.Diagnostics.Process.Start("sleep", "120");
        // Free ports are taken for both gRPC and health, but only the health port is kept, to
        // check the READY line and to query healthz.
        var healthPort = ChildProcess.FreePort();
        await using var child = LocalHost.StartHost(dataDir,
            ["--port", ChildProcess.FreePort().ToString(), "--health-port", healthPort.ToString(), "--parent-pid", parent.Id.ToString()],
            new Dictionary<string, string>());

        // Readiness is a READY line on the child's output that names the health port and the
        // agents.sock socket.
        var ready = await child.WaitForLineAsync("READY", Wait);
        Assert.Contains($"healthPort={healthPort}", ready);
        Assert.Contains("agents.sock", ready);
        using var http = new HttpClient();
        // healthz must answer over plain HTTP with JSON containing ok set to true.
        Assert.Contains("\"ok\":true", await http.GetStringAsync($"http://localhost:{healthPort}/healthz"));

        // Killing the parent must make the child exit by itself with code 0 within 30 seconds; the
        // data directory is removed only after that exit.
        parent.Kill();
        Assert.Equal(0, await child.ExitCodeAsync(TimeSpan.FromSeconds(30)));
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public async Task Teams_are_created_listed_got_and_deleted()
    {
        // A full round trip: the new team appears in the list and by id, and after deletion
        // GetTeam fails with NotFound.
        var team = await TeamAsync("alpha");

        Assert.Contains((await Client.ListTeamsAsync(new ListTeamsRequest())).Teams, t => t.Id.Value == team.Id.Value && t.Name == "alpha");
        Assert.Equal("alpha", (await Client.GetTeamAsync(new GetTeamRequest { Id = team.Id })).Team.Name);

        await Client.DeleteTeamAsync(new DeleteTeamRequest { Id = team.Id });
        // Awaiting ResponseAsync inside ThrowsAsync lets the RpcException surface there.
        var gone = await Assert.ThrowsAsync<RpcException>(() => Client.GetTeamAsync(new GetTeamRequest { Id = team.Id }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task Agents_are_created_listed_got_updated_and_deleted()
    {
        var team = await TeamAsync("crud");
        var agent = await AgentAsync("writer", team.Id);
        // A new agent starts idle and advertises the conversation capability.
        Assert.Equal(AgentStatusProto.AgentStatusIdle, agent.Status);
        Assert.Contains("conversation", agent.Capabilities);
        Assert.Equal(("writer", team.Id.Value), (agent.Name, agent.TeamId.Value));

        Assert.Contains((await Client.ListAgentsAsync(new ListAgentsRequest())).Agents, a => a.Id.Value == agent.Id.Value);
        var got = (await Client.GetAgentAsync(new GetAgentRequest { Id = agent.Id })).Agent;
        Assert.Equal(("writer", team.Id.Value), (got.Name, got.TeamId.Value));

        // The update sends a whole definition without Config; only the name change is checked
        // afterwards.
        await Client.UpdateAgentAsync(new UpdateAgentRequest
        {
            Definition = new AgentDefinitionProto { Id = agent.Id, Name = "editor", AgentType = "claude.code", TeamId = team.Id },
        });
        Assert.Equal("editor", (await Client.GetAgentAsync(new GetAgentRequest { Id = agent.Id })).Agent.Name);

        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = agent.Id });
        var gone = await Assert.ThrowsAsync<RpcException>(() => Client.GetAgentAsync(new GetAgentRequest { Id = agent.Id }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task An_agent_stops_refuses_messages_and_starts_again()
    {
        var agent = await AgentAsync("restartable");
        // Status is read from ListAgents rather than GetAgent, so the list view must also reflect
        // stop and start.
        async Task<AgentStatusProto> Listed() =>
            (await Client.ListAgentsAsync(new ListAgentsRequest())).Agents.Single(a => a.Id.Value == agent.Id.Value).Status;

        Assert.Equal(AgentStatusProto.AgentStatusStopped, (await Client.StopAgentAsync(new StopAgentRequest { Id = agent.Id })).Agent.Status);
        Assert.Equal(AgentStatusProto.AgentStatusStopped, await Listed());
        // A stopped agent must refuse the message; any RpcException status is accepted.
        await Assert.ThrowsAsync<RpcException>(() =>
            Client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = agent.Id, Text = "anyone?" }).ResponseAsync);

        Assert.Equal(AgentStatusProto.AgentStatusIdle, (await Client.StartAgentAsync(new StartAgentRequest { Id = agent.Id })).Agent.Status);
        Assert.Equal(AgentStatusProto.AgentStatusIdle, await Listed());

        // Its events still reach the host after the restart.
        using var timeout = new CancellationTokenSource(Wait);
        using var events = Client.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = agent.Id }, cancellationToken: timeout.Token);
        await Task.Delay(500);
        await Client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = agent.Id, Text = "back again" });
        // Skips events until a TurnCompleted arrives; if the stream ends first, reading
        // TurnCompleted below throws and fails the test.
        while (await events.ResponseStream.MoveNext(timeout.Token) && events.ResponseStream.Current.TurnCompleted is null) { }
        Assert.True(events.ResponseStream.Current.TurnCompleted.Ok);
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = agent.Id });
    }

    [Fact]
    public async Task A_conversation_streams_each_reply_once_in_order_with_usage()
    {
        // The model is named explicitly so that the usage check can match it.
        var agent = await AgentAsync("talker", model: "stand-in-model");
        using var timeout = new CancellationTokenSource(Wait);
        using var events = Client.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = agent.Id }, cancellationToken: timeout.Token);
        await Task.Delay(500); // the subscription is in place before the message goes

        // The reply echoes the text after "You said: " and arrives as MessageChunk events before
        // TurnCompleted.
        await Client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = agent.Id, Text = "first words" });
        var chunks = new List<string>();
        TurnCompletedPayload? completed = null;
        while (completed is null && await events.ResponseStream.MoveNext(timeout.Token))
        {
            var ev = events.ResponseStream.Current;
            // Final chunks are skipped, so the reply is built from non-final chunk text alone.
            if (ev.MessageChunk is { IsFinal: false } chunk) chunks.Add(chunk.Text);
            if (ev.TurnCompleted is { } turn) completed = turn;
        }
        Assert.Equal("You said: first words", string.Concat(chunks));
        Assert.True(completed!.Ok);
        // Usage is reported per model, and the named model must show output tokens.
        Assert.Contains(completed.Usage.Models, m => m.Model == "stand-in-model" && m.OutputTokens > 0);

        // The conversation so far comes first, then the second reply as it streams.
        using var conversation = Client.StreamConversation(new StreamConversationRequest { Id = agent.Id }, cancellationToken: timeout.Token);
        var seen = new List<ConversationEvent>();
        // Next asserts that another event exists, records it in seen and returns it, so seen[^1]
        // always holds the latest event.
        async Task<ConversationEvent> Next()
        {
            Assert.True(await conversation.ResponseStream.MoveNext(timeout.Token));
            seen.Add(conversation.ResponseStream.Current);
            return conversation.ResponseStream.Current;
        }
        // History replays as full messages, first the user's text and then the agent's reply.
        Assert.Equal(("user", "first words"), ((await Next()).Message.Role, seen[^1].Message.Text));
        Assert.Equal(("agent", "You said: first words"), ((await Next()).Message.Role, seen[^1].Message.Text));

        await Client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = agent.Id, Text = "second words" });
        // The new user message arrives as a full message; the reply then arrives as Chunk events.
        Assert.Equal("second words", (await Next()).Message.Text);
        var streamed = "";
        // The loop stops at the first non-chunk event, which must be the full agent message
        // matching the streamed text.
        while ((await Next()).KindCase == ConversationEvent.KindOneofCase.Chunk)
            streamed += seen[^1].Chunk.Text;
        Assert.Equal("You said: second words", streamed);
        Assert.Equal(("agent", "You said: second words"), (seen[^1].Message.Role, seen[^1].Message.Text));
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = agent.Id });
    }

    [Fact]
    public async Task An_agent_is_running_during_each_turn_and_idle_after_it()
    {
        var agent = await AgentAsync("busy");
        using var timeout = new CancellationTokenSource(Wait);
        using var events = Client.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = agent.Id }, cancellationToken: timeout.Token);
        await Task.Delay(500);

        // A status is recorded only when it differs from the last one recorded, so repeats count
        // once; two turns must give Running, Idle, Running, Idle.
        var statuses = new List<AgentStatusProto>();
        foreach (var text in new[] { "one", "two" })
        {
            await Client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = agent.Id, Text = text });
            var turnDone = false;
            while (await events.ResponseStream.MoveNext(timeout.Token))
            {
                var ev = events.ResponseStream.Current;
                // turnDone resets for each message, and the inner loop leaves only on an Idle
                // status seen at or after TurnCompleted, so an earlier Idle does not end the turn.
                turnDone |= ev.TurnCompleted is not null;
                if (ev.StatusChanged is not { } changed) continue;
                if (statuses.LastOrDefault() != changed.Current) statuses.Add(changed.Current);
                if (turnDone && changed.Current == AgentStatusProto.AgentStatusIdle) break;
            }
        }
        Assert.Equal([AgentStatusProto.AgentStatusRunning, AgentStatusProto.AgentStatusIdle,
            AgentStatusProto.AgentStatusRunning, AgentStatusProto.AgentStatusIdle], statuses);
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = agent.Id });
    }

    [Fact]
    public async Task A_team_event_stream_shows_agents_joining_and_leaving_it()
    {
        // The roster team is watched, and elsewhere is where agents move from and to.
        var team = await TeamAsync("roster");
        var other = await TeamAsync("elsewhere");
        using var timeout = new CancellationTokenSource(Wait);
        using var events = Client.SubscribeToTeamEvents(new SubscribeTeamEventsRequest { Id = team.Id }, cancellationToken: timeout.Token);
        await Task.Delay(500);
        Task MoveAsync(Protocol.V1.AgentSummary agent, string name, TeamIdMessage to) => Client.UpdateAgentAsync(new UpdateAgentRequest
        {
            Definition = new AgentDefinitionProto { Id = agent.Id, Name = name, AgentType = "claude.code", TeamId = to },
        }).ResponseAsync;

        // Expected changes in order: joiner is created in roster (added), mover is moved in
        // (added), the rename has no event, joiner moves out (removed) and mover is deleted
        // (removed).
        var created = await AgentAsync("joiner", team.Id);
        var moved = await AgentAsync("mover", other.Id);
        await MoveAsync(moved, "mover", team.Id);
        await MoveAsync(moved, "renamed", team.Id);   // staying in the team is no roster change
        await MoveAsync(created, "joiner", other.Id);
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = moved.Id });

        var seen = new List<(TeamEventProto.PayloadOneofCase, string)>();
        // Exactly four events are read, so an extra event from the rename would shift the order
        // and fail the comparison.
        while (seen.Count < 4 && await events.ResponseStream.MoveNext(timeout.Token))
        {
            var ev = events.ResponseStream.Current;
            // Events other than AgentAdded or AgentRemoved would record an empty id.
            seen.Add((ev.PayloadCase, (ev.AgentAdded?.AgentId ?? ev.AgentRemoved?.AgentId)?.Value ?? ""));
        }
        Assert.Equal([(TeamEventProto.PayloadOneofCase.AgentAdded, created.Id.Value), (TeamEventProto.PayloadOneofCase.AgentAdded, moved.Id.Value),
            (TeamEventProto.PayloadOneofCase.AgentRemoved, created.Id.Value), (TeamEventProto.PayloadOneofCase.AgentRemoved, moved.Id.Value)], seen);
        // The moved agent is already deleted, so only the joiner is left to remove.
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = created.Id });
    }

    [Fact]
    public async Task A_team_event_stream_shows_a_message_routed_between_its_agents()
    {
        var team = await TeamAsync("routers");
        var sender = await AgentAsync("sender", team.Id);
        var receiver = await AgentAsync("receiver", team.Id);
        using var timeout = new CancellationTokenSource(Wait);
        using var events = Client.SubscribeToTeamEvents(new SubscribeTeamEventsRequest { Id = team.Id }, cancellationToken: timeout.Token);
        await Task.Delay(500);

        // Sends on the InterAgentBus client as if from sender; the ack's MessageId must equal the
        // id in the routed team event.
        var ack = await host.Bus.SendToTeammateAsync(new SendToTeammateRequest
        {
            FromAgentId = sender.Id, ToAgentId = receiver.Id, Mode = RoutingModeProto.Direct, Text = "hello teammate",
        });

        // The routing must be the first team event, and Direct mode shows as the kind direct.
        Assert.True(await events.ResponseStream.MoveNext(timeout.Token));
        var routed = events.ResponseStream.Current.MessageRouted;
        Assert.Equal((sender.Id.Value, receiver.Id.Value, "direct", ack.MessageId),
            (routed.FromAgentId.Value, routed.ToAgentId.Value, routed.Kind, routed.MessageId));
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = sender.Id });
        await Client.DeleteAgentAsync(new DeleteAgentRequest { Id = receiver.Id });
    }
}
