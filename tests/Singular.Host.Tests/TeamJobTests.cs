/*
 * Builds one three-agent team per host and checks the team tools end to end. A user turn names a
 * tool, the agent's CLI calls it over MCP, and the test checks the reply text together with the
 * team events or the receiving agent's conversation. Trio is cached per LocalHost, so all tests in
 * the collection share lead, ann and bob and their growing conversations, and conversation checks
 * count from what is already there. TeamEventsAsync subscribes before acting, and
 * ConversationAsync polls until the conversation ends on an agent message.
 */
using System.Runtime.CompilerServices;
using Google.Protobuf.WellKnownTypes;
using Singular.Protocol.V1;

namespace Singular.Host.Tests;

/// <summary>A team of three agents on the shared host: a coordinator and two members, made once.</summary>
public sealed record Trio(TeamIdMessage Team, AgentIdMessage Lead, AgentIdMessage Ann, AgentIdMessage Bob)
{
    /// <summary>
    /// Keyed by host reference, it holds the creation task so that concurrent callers await one
    /// creation, and the entry goes away with the host.
    /// </summary>
    private static readonly ConditionalWeakTable<LocalHost, Task<Trio>> Made = new();

    /// <summary>
    /// GetValue runs MakeAsync only on the first call for a host; later callers share that task,
    /// even a failed one.
    /// </summary>
    public static Task<Trio> OfAsync(LocalHost host) => Made.GetValue(host, MakeAsync);

    private static async Task<Trio> MakeAsync(LocalHost host)
    {
        var team = (await host.Client.CreateTeamAsync(new CreateTeamRequest { Name = "trio" })).Team.Id;
        async Task<AgentIdMessage> Agent(string name, string? role)
        {
            var config = new Struct();
            config.Fields["model"] = Value.ForString("stand-in-model");
            // Only the lead gets a role; the tests expect coordinator to show as the
            // team.coordinator capability and to permit delegate_task.
            if (role is not null) config.Fields["role"] = Value.ForString(role);
            return (await host.Client.CreateAgentAsync(new CreateAgentRequest
            {
                Definition = new AgentDefinitionProto { Name = name, AgentType = "claude.code", TeamId = team, Config = config },
            })).Agent.Id;
        }
        // Agents are created one after another in argument order: lead, ann, bob.
        return new Trio(team, await Agent("lead", "coordinator"), await Agent("ann", null), await Agent("bob", null));
    }
}

/// <summary>The team jobs between real agents: each user message asks the stand-in model for one team
/// tool (`tool: NAME JSON`), so the claude CLI calls it on the agent's TeamBridge over MCP and the
/// reply carries the tool's text.</summary>
[Collection("host")]
public sealed class TeamJobTests(LocalHost host)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private Protocol.V1.Orchestration.OrchestrationClient Client => host.Client;

    /// <summary>
    /// Runs a full turn through AgentTurns.ReplyAsync and returns the agent's reply text.
    /// </summary>
    private Task<string> TurnAsync(AgentIdMessage agent, string text) => AgentTurns.ReplyAsync(Client, agent, text, Wait);

    /// <summary>The team's events while <paramref name="act"/> runs, until <paramref name="count"/> have come.</summary>
    private async Task<List<TeamEventProto>> TeamEventsAsync(Trio trio, int count, Func<Task> act)
    {
        using var timeout = new CancellationTokenSource(Wait);
        using var events = Client.SubscribeToTeamEvents(new SubscribeTeamEventsRequest { Id = trio.Team }, cancellationToken: timeout.Token);
        // The delay lets the subscription take effect before act runs; events are then read until
        // count arrive or the timeout cancels.
        await Task.Delay(500);
        await act();
        var seen = new List<TeamEventProto>();
        while (seen.Count < count && await events.ResponseStream.MoveNext(timeout.Token))
            seen.Add(events.ResponseStream.Current);
        return seen;
    }

    /// <summary>An agent's conversation, once it has at least <paramref name="atLeast"/> messages and
    /// the last is the agent's own.</summary>
    private async Task<List<ConversationMessageProto>> ConversationAsync(AgentIdMessage agent, int atLeast)
    {
        // Each attempt opens a new stream with a one second timeout, reads the replay until
        // cancellation ends it, and keeps only full messages; chunks are ignored.
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            using var stream = Client.StreamConversation(new StreamConversationRequest { Id = agent }, cancellationToken: timeout.Token);
            var messages = new List<ConversationMessageProto>();
            try
            {
                while (await stream.ResponseStream.MoveNext(timeout.Token))
                    if (stream.ResponseStream.Current.Message is { } m) messages.Add(m);
            }
            catch (Exception e) when (e is OperationCanceledException or Grpc.Core.RpcException) { }
            // With atLeast 0 an empty conversation returns at once, but one ending in a user
            // message keeps polling. The overall deadline returns whatever has been read.
            if ((messages.Count >= atLeast && (messages.Count == 0 || messages[^1].Role == "agent")) || DateTime.UtcNow > deadline) return messages;
            await Task.Delay(300);
        }
    }

    [Fact]
    public async Task List_teammates_gives_the_other_members_with_status_and_capabilities()
    {
        var trio = await Trio.OfAsync(host);

        // The last line names the tool and its JSON arguments; the reply starts with "The tool
        // said: " followed by the tool's output.
        var reply = await TurnAsync(trio.Ann, "Who is on my team?\ntool: list_teammates {}");

        Assert.StartsWith("The tool said: [", reply);
        // Status may be any letters, while capabilities must match exactly, with team.coordinator
        // only for lead.
        Assert.Matches("\\{\"name\":\"lead\",\"status\":\"[A-Za-z]+\",\"capabilities\":\\[\"conversation\",\"team.coordinator\"\\]\\}", reply);
        Assert.Matches("\\{\"name\":\"bob\",\"status\":\"[A-Za-z]+\",\"capabilities\":\\[\"conversation\"\\]\\}", reply);
        // The caller does not appear among its own teammates.
        Assert.DoesNotContain("\"ann\"", reply);
    }

    [Fact]
    public async Task A_message_to_a_teammate_is_routed_and_answered_as_a_user_turn()
    {
        var trio = await Trio.OfAsync(host);
        // Bob's conversation may already hold earlier messages, so new ones are counted from here.
        var before = (await ConversationAsync(trio.Bob, 0)).Count;
        string reply = "";

        var events = await TeamEventsAsync(trio, 1, async () =>
            reply = await TurnAsync(trio.Ann, "Tell bob.\ntool: send_message {\"to_agent\":\"bob\",\"text\":\"the build is green\"}"));

        Assert.Matches("^The tool said: Delivered to \"bob\" \\(message [0-9a-f-]{36}\\)", reply);
        var routed = events[0].MessageRouted;
        Assert.Equal((trio.Ann.Value, trio.Bob.Value, "direct"), (routed.FromAgentId.Value, routed.ToAgentId.Value, routed.Kind));
        // Waits for two new messages: the routed one as a user turn and bob's reply.
        var bob = (await ConversationAsync(trio.Bob, before + 2))[before..];
        Assert.Equal("user", bob[0].Role);
        // The routed text carries a team-message tag naming the sender.
        Assert.StartsWith("[team-message from \"ann\"] the build is green", bob[0].Text);
        // Bob's reply echoes the whole user text, tag included.
        Assert.Equal(("agent", $"You said: {bob[0].Text}"), (bob[1].Role, bob[1].Text));
    }

    [Fact]
    public async Task A_question_reaches_the_coordinator_and_a_broadcast_every_other_member()
    {
        var trio = await Trio.OfAsync(host);
        var replies = new List<string>();

        // Three events are read: one routing to the coordinator, then one broadcast routing to
        // each other member.
        var events = await TeamEventsAsync(trio, 3, async () =>
        {
            replies.Add(await TurnAsync(trio.Bob, "Ask the lead.\ntool: ask_coordinator {\"question\":\"may I merge?\"}"));
            replies.Add(await TurnAsync(trio.Bob, "Tell everyone.\ntool: broadcast {\"text\":\"lunch at noon\"}"));
        });

        Assert.StartsWith("The tool said: Question routed to the coordinator", replies[0]);
        Assert.StartsWith("The tool said: Broadcast delivered", replies[1]);
        var routed = events.Select(e => (e.MessageRouted.FromAgentId.Value, e.MessageRouted.ToAgentId.Value, e.MessageRouted.Kind)).ToList();
        Assert.Equal((trio.Bob.Value, trio.Lead.Value, "coordinator"), routed[0]);
        // Broadcast deliveries are compared sorted, so their order does not matter.
        Assert.Equal(
            new[] { (trio.Bob.Value, trio.Ann.Value, "broadcast"), (trio.Bob.Value, trio.Lead.Value, "broadcast") }.Order(),
            routed.Skip(1).Order());
    }

    [Fact]
    public async Task A_delegated_task_is_reported_back_to_the_coordinator_and_only_the_coordinator_delegates()
    {
        var trio = await Trio.OfAsync(host);
        string delegated = "";

        // Two events are read, and exactly one of them must be TaskDelegated.
        var events = await TeamEventsAsync(trio, 2, async () =>
            delegated = await TurnAsync(trio.Lead, "Hand it out.\ntool: delegate_task {\"to_agent\":\"ann\",\"task\":\"write the notes\"}"));
        var task = events.Single(e => e.TaskDelegated is not null).TaskDelegated;
        Assert.Equal((trio.Lead.Value, trio.Ann.Value, "write the notes"), (task.FromAgentId.Value, task.ToAgentId.Value, task.TaskText));
        Assert.StartsWith($"The tool said: Task {task.TaskId} delegated to \"ann\"", delegated);

        string reported = "";
        // Ann reports against the task id from the delegation event; doubled braces are literal
        // braces in the interpolated string.
        events = await TeamEventsAsync(trio, 2, async () =>
            reported = await TurnAsync(trio.Ann, $"Done.\ntool: report_result {{\"task_id\":\"{task.TaskId}\",\"result\":\"notes written\"}}"));
        Assert.StartsWith($"The tool said: Result for task {task.TaskId} delivered to the coordinator", reported);
        var completed = events.Single(e => e.TaskCompleted is not null).TaskCompleted;
        Assert.Equal((task.TaskId, trio.Ann.Value, trio.Lead.Value), (completed.TaskId, completed.AssigneeId.Value, completed.DelegatorId.Value));
        var lead = await ConversationAsync(trio.Lead, 1);
        // The result reaches the lead as a user message tagged with the reporter and the task id.
        Assert.Contains(lead, m => m.Role == "user" && m.Text == $"[task-result from \"ann\" — task {task.TaskId}] notes written");

        // Bob has no coordinator role, so the tool refuses and its refusal text becomes the whole
        // reply.
        var refused = await TurnAsync(trio.Bob, "Hand it out.\ntool: delegate_task {\"to_agent\":\"ann\",\"task\":\"x\"}");
        Assert.Equal("The tool said: Only the team coordinator can delegate tasks; use send_message instead", refused);
    }
}
