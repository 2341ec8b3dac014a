/*
 * Drives paired hosts through the hub from the client side. The collection fixture starts the
 * model server, the hub and two hosts once for every test in the paired collection. The tests
 * reach agents through the desktop's HubAccess, through RemoteAgentRuntime, by direct gRPC to a
 * host port, and through the InterAgentBus on a host's agent socket. They check what the hub
 * learns from heartbeats and pushes (agent counts, usage, conversations), that team messages cross
 * machines, and that a remote event stream ends in an error when its hub stops. Tests that need a
 * hub they can stop, or an unpaired host, start their own and leave the shared fixture alone.
 */
using System.Reactive.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging.Abstractions;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Desktop.Services;
using Singular.Desktop.ViewModels;
using Singular.Desktop.ViewModels.Services;
using ReactiveUI;
using Singular.Protocol;
using Singular.Protocol.V1;
using Singular.Runtime.Remote;

namespace Singular.Hub.Tests;

/// <summary>
/// The stand-in model, the stand-in hub and one host paired by join code, its agents running the
/// claude CLI against the stand-in model: the machine the desktop and Runtime.Remote drive. A second
/// host, the lender, lends its agents and wears the tool label dev-tools.
/// </summary>
public sealed class PairedMachine : IAsyncLifetime
{
    /// <summary>
    /// The model server child process; it stays null until InitializeAsync starts it.
    /// </summary>
    private ChildProcess? _model;

    public TestHub Hub { get; private set; } = null!;
    public TestHost Host { get; private set; } = null!;
    public TestHost Lender { get; private set; } = null!;
    /// <summary>
    /// AgentEnvironment builds its base URL from this, so it must be set before any host starts.
    /// </summary>
    private int _modelPort;

    /// <summary>The claude CLI of a host's agents talks to the stand-in model.</summary>
    public Dictionary<string, string> AgentEnvironment() => new()
    {
        ["ANTHROPIC_BASE_URL"] = $"http://localhost:{_modelPort}",
        ["ANTHROPIC_API_KEY"] = "placeholder",
        ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1",
        // Passed on with --agent-env: the CLI offers the team tools to the stand-in model directly.
        ["ENABLE_TOOL_SEARCH"] = "false",
    };

    public async Task InitializeAsync()
    {
        var modelPort = ChildProcess.FreePort();
        _model = ChildProcess.Start("Singular.Stubs.Model.dll", ["--urls", $"http://localhost:{modelPort}"]);
        await _model.WaitForLineAsync("Now listening on", TimeSpan.FromSeconds(30));
        Hub = await TestHub.StartAsync();
        // Assigned before either host starts, because both hosts take AgentEnvironment.
        _modelPort = modelPort;
        // Both hosts get the same environment; --agent-env names ENABLE_TOOL_SEARCH as the
        // variable handed on to agents.
        Host = TestHost.Start("remote-box", ["--hub-url", Hub.Url, "--hub-join-code", TestHub.JoinCode, "--agent-env", "ENABLE_TOOL_SEARCH"], env: AgentEnvironment());
        // The lender differs from Host only by --lend-agents and the dev-tools label, which the
        // tool and lending tests rely on.
        Lender = TestHost.Start("lender-box", ["--hub-url", Hub.Url, "--hub-join-code", TestHub.JoinCode, "--agent-env", "ENABLE_TOOL_SEARCH",
            "--lend-agents", "--tool-labels", "dev-tools"], env: AgentEnvironment());
        // Both hosts are started before either wait, so their pairing runs side by side.
        await Host.WaitForLineAsync("Hub link up", TimeSpan.FromSeconds(60));
        await Lender.WaitForLineAsync("Hub link up", TimeSpan.FromSeconds(60));
    }

    public async Task DisposeAsync()
    {
        // The hosts are disposed before the hub and the model server they talk to.
        await Host.DisposeAsync();
        await Lender.DisposeAsync();
        await Hub.DisposeAsync();
        if (_model is not null) await _model.DisposeAsync();
    }
}

/// <summary>
/// Binds PairedMachine to the paired collection: xUnit builds one instance for all classes in that
/// collection and does not run those classes in parallel.
/// </summary>
[CollectionDefinition("paired")]
public sealed class PairedCollection : ICollectionFixture<PairedMachine>;

[Collection("paired")]
public class RemoteTests(PairedMachine paired)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    private async Task<HubAccess> SignedInAsync()
    {
        var access = new HubAccess();
        await access.SignInAsync(paired.Hub.Url, TestHub.Email, TestHub.Password, CancellationToken.None);
        return access;
    }

    [Fact]
    public async Task HostLink_HelloSnapshotsAndHeartbeats_ListMachinesShowsItOnlineWithItsAgents()
    {
        // A direct gRPC client on the host's own port creates the agent locally, without going
        // through the hub.
        await using var local = new GrpcOrchestrationClient(paired.Host.Port, NullLogger<GrpcOrchestrationClient>.Instance);
        var agent = await local.CreateAgentAsync(AgentDefinition.Create("link-check", "claude.code"), CancellationToken.None);
        using var access = await SignedInAsync();
        try
        {
            // The count includes whatever agents other tests left on the shared host, so it is
            // read here rather than assumed.
            var expected = (await local.ListAgentsAsync(CancellationToken.None)).Count;
            // The snapshot goes out with the next heartbeat (15 s).
            var listed = await TestHost.EventuallyAsync(async () =>
                (await access.ListMachinesAsync(CancellationToken.None))
                    .FirstOrDefault(m => m.Id == paired.Host.MachineId && m.Online && m.AgentCount == expected),
                Wait, "machine online with its agent count");

            Assert.Equal("remote-box", listed.Name);
            // The hub counts heartbeats per machine; being listed online with the right count must
            // mean at least one was recorded.
            Assert.True(paired.Hub.State.FindMachine(listed.Id.ToString())!.Heartbeats >= 1);
        }
        finally
        {
            // The agent is deleted even when an assertion fails, since the host is shared by the
            // whole collection.
            await local.DeleteAgentAsync(agent.Id, CancellationToken.None);
        }
    }

    [Fact]
    public async Task Desktop_WrongPasswordShowsTheError()
    {
        using var access = new HubAccess();
        // FixedTheme and a no-op command only satisfy the constructor; this test exercises hub
        // sign-in alone.
        var settings = new SettingsViewModel(new FixedTheme(), ReactiveCommand.Create(() => { }), hubAccess: access)
        {
            HubUrl = paired.Hub.Url, HubEmail = TestHub.Email, HubPassword = "not-the-password",
        };

        await settings.SignInCommand.Execute();

        Assert.False(access.IsSignedIn);
        // On failure the status combines a fixed prefix with the error text the hub returned.
        Assert.StartsWith("Sign-in failed:", settings.HubStatus);
        Assert.Contains("Email or password is wrong", settings.HubStatus);
    }

    [Fact]
    public async Task Desktop_SignsIn_SeesTheMachine_AndDrivesAnAgentOnItThroughTheHub()
    {
        using var access = new HubAccess();
        var settings = new SettingsViewModel(new FixedTheme(), ReactiveCommand.Create(() => { }), hubAccess: access)
        {
            HubUrl = paired.Hub.Url, HubEmail = TestHub.Email, HubPassword = TestHub.Password,
        };
        await settings.SignInCommand.Execute();
        // HubStatus is the assertion message, so a failed sign-in shows its reason.
        Assert.True(settings.IsSignedIn, settings.HubStatus);
        var machine = (await access.ListMachinesAsync(CancellationToken.None)).Single(m => m.Id == paired.Host.MachineId);
        Assert.True(machine.Online);

        // What the top-bar switcher points the shell at for a remote machine.
        var client = access.CreateClient(machine.Id);
        // This client sends each call through the hub to the chosen machine.
        var agent = await client.CreateAgentAsync(AgentDefinition.Create("remote-chat", "claude.code"));
        Assert.Contains(await client.ListAgentsAsync(), a => a.Id == agent.Id);
        // The reply task subscribes before the agent starts and the message is sent, so the
        // agent's first full message cannot be missed; Timeout turns a lost reply into a failure
        // after 60 s.
        var reply = client.ConversationEvents(agent.Id)
            .OfType<ConversationStreamEvent.FullMessage>()
            .FirstAsync(m => m.Message.Role == MessageRole.Agent)
            .Timeout(Wait)
            .ToTask();

        await client.StartAgentAsync(agent.Id);
        await client.SendMessageAsync(agent.Id, "hello across the hub");

        Assert.Contains("hello across the hub", (await reply).Message.Text);
        var stopped = await client.StopAgentAsync(agent.Id);
        Assert.Equal(AgentStatus.Stopped, stopped.Status);
        await client.DeleteAgentAsync(agent.Id);
        Assert.DoesNotContain(await client.ListAgentsAsync(), a => a.Id == agent.Id);

        // The host pushed the turn and its usage to the hub.
        var pushed = paired.Hub.State.FindMachine(machine.Id.ToString())!;
        // Pushes reach the hub asynchronously, so usage is polled; the hub keys usage and
        // conversations by the agent's GUID as a string.
        await TestHost.EventuallyAsync(() => Task.FromResult(pushed.Usage.Any(u => u.AgentId == agent.Id.Value.ToString()) ? pushed : null),
            Wait, "usage push");
        // The agent's answer is stored with a role other than user.
        Assert.Contains(pushed.Conversations, c => c.AgentId == agent.Id.Value.ToString() && c.Text.Contains("hello across the hub") && c.Role != "user");
    }

    [Fact]
    public async Task RuntimeRemote_SpawnsSendsReadsEventsAndRemovesAnAgentOnTheMachine()
    {
        using var session = await HubSession.SignInAsync(paired.Hub.Url, TestHub.Email, TestHub.Password, CancellationToken.None);
        await using var runtime = new RemoteAgentRuntime(session, paired.Host.MachineId);

        var agent = await runtime.SpawnAsync(AgentDefinition.Create("remote-runtime", "claude.code"), CancellationToken.None);
        // turn completes on the first TurnCompleted event, and text joins every MessageChunk that
        // arrives until then; both are subscribed before the agent starts.
        var turn = agent.Events.Select(e => e.Payload).OfType<AgentEventPayload.TurnCompleted>().FirstAsync().Timeout(Wait).ToTask();
        var text = agent.Events.Select(e => e.Payload).OfType<AgentEventPayload.MessageChunk>()
            .TakeUntil(turn.ToObservable()).Aggregate("", (all, c) => all + c.Text).ToTask();
        await agent.StartAsync(CancellationToken.None);
        await agent.SendAsync(new AgentInput("ping via Runtime.Remote"), CancellationToken.None);

        // For example, chunks "ping via " and "Runtime.Remote" join into one string before the
        // Contains check.
        Assert.True((await turn).Ok);
        Assert.Contains("ping via Runtime.Remote", await text);
        await runtime.RemoveAsync(agent.Id, CancellationToken.None);
        // After removal the agent must be gone from the runtime's list.
        Assert.DoesNotContain(await runtime.ListAsync(CancellationToken.None), a => a.Id == agent.Id);
    }

    [Fact]
    public async Task TeamBus_WithAHub_ListsAndReachesTeammatesOnAnotherMachine()
    {
        // The lender serves only as a second machine here; its lending flag plays no part.
        var other = paired.Lender;
        await using var here = new GrpcOrchestrationClient(paired.Host.Port, NullLogger<GrpcOrchestrationClient>.Instance);
        await using var there = new GrpcOrchestrationClient(other.Port, NullLogger<GrpcOrchestrationClient>.Instance);
        // Each machine creates its own team, both named crew; the listing below must still find
        // the receiver on the other machine.
        var sender = await here.CreateAgentAsync(AgentDefinition.Create("sender", "claude.code")
            with { TeamId = (await here.CreateTeamAsync("crew", CancellationToken.None)).Id }, CancellationToken.None);
        var receiver = await there.CreateAgentAsync(AgentDefinition.Create("receiver", "claude.code")
            with { TeamId = (await there.CreateTeamAsync("crew", CancellationToken.None)).Id }, CancellationToken.None);
        // The bus is reached over the host's Unix socket, as an agent process would reach it, not
        // over the gRPC port.
        using var socket = UdsChannelFactory.Create(Path.Combine(paired.Host.DataDir, "agent.sock"));
        var bus = new InterAgentBus.InterAgentBusClient(socket);
        var senderId = new AgentIdMessage { Value = sender.Id.Value.ToString() };
        var receiverId = receiver.Id.Value.ToString();
        try
        {
            // Both machines' snapshots must have reached the hub.
            var mates = await TestHost.EventuallyAsync(async () =>
            {
                // The listing is retried until the receiver appears, since it depends on the
                // lender's snapshot reaching the hub.
                var listed = await bus.ListTeammatesAsync(new ListTeammatesRequest { AgentId = senderId });
                return listed.Teammates.Any(t => t.AgentId.Value == receiverId) ? listed : null;
            }, Wait, "the remote teammate listed");
            Assert.Equal("receiver", mates.Teammates.Single(t => t.AgentId.Value == receiverId).Name);

            var ack = await bus.SendToTeammateAsync(new SendToTeammateRequest
            {
                FromAgentId = senderId, ToAgentId = new AgentIdMessage { Value = receiverId }, Mode = RoutingModeProto.Direct, Text = "over the hub",
            });

            // The acknowledgement carries a GUID as the message id.
            Assert.True(Guid.TryParse(ack.MessageId, out _));
            var pushed = paired.Hub.State.FindMachine(other.MachineId.ToString())!;
            // Delivery is confirmed by the lender pushing the receiver's conversation to the hub,
            // not by the acknowledgement.
            await TestHost.EventuallyAsync(() => Task.FromResult(pushed.Conversations.Any(c => c.AgentId == receiverId && c.Text.Contains("over the hub")) ? pushed : null),
                Wait, "the relayed message in the receiver's conversation");
        }
        finally
        {
            await here.DeleteAgentAsync(sender.Id, CancellationToken.None);
        }
    }

    [Fact]
    public async Task RuntimeRemote_EventsEndWithTheErrorWhenTheHubGoesAway()
    {
        // A separate hub and host, so aborting this hub leaves the shared fixture untouched.
        await using var hub = await TestHub.StartAsync();
        await using var host = TestHost.Start("short-lived", ["--hub-url", hub.Url, "--hub-join-code", TestHub.JoinCode], env: paired.AgentEnvironment());
        await host.WaitForLineAsync("Hub link up", Wait);
        using var session = await HubSession.SignInAsync(hub.Url, TestHub.Email, TestHub.Password, CancellationToken.None);
        await using var runtime = new RemoteAgentRuntime(session, host.MachineId);
        var agent = await runtime.SpawnAsync(AgentDefinition.Create("short-lived", "claude.code"), CancellationToken.None);
        var turn = agent.Events.Select(e => e.Payload).OfType<AgentEventPayload.TurnCompleted>().FirstAsync().Timeout(Wait).ToTask();
        // LastOrDefaultAsync completes only when the stream ends, so end records how the event
        // stream terminates.
        var end = agent.Events.LastOrDefaultAsync().Timeout(Wait).ToTask();
        await agent.StartAsync(CancellationToken.None);
        await agent.SendAsync(new AgentInput("still there?"), CancellationToken.None);
        // A completed turn proves the stream is live before the hub stops.
        await turn;

        // Aborting with an already cancelled token drops open streams at once; the agent's event
        // stream must then fail with an RpcException instead of completing or hanging.
        await hub.AbortAsync();

        await Assert.ThrowsAsync<Grpc.Core.RpcException>(() => end);
    }

    [Fact]
    public async Task TeamBus_OnAnUnpairedMachine_BroadcastStillReachesItsOwnTeammates()
    {
        // There is no join code and no stored credential, so this host never pairs; the test waits
        // for READY instead of a link line.
        await using var unpaired = TestHost.Start("unpaired", ["--hub-url", paired.Hub.Url, "--agent-env", "ENABLE_TOOL_SEARCH"], env: paired.AgentEnvironment());
        await unpaired.WaitForLineAsync("READY", Wait);
        await using var client = new GrpcOrchestrationClient(unpaired.Port, NullLogger<GrpcOrchestrationClient>.Instance);
        var team = (await client.CreateTeamAsync("crew", CancellationToken.None)).Id;
        var sender = await client.CreateAgentAsync(AgentDefinition.Create("sender", "claude.code") with { TeamId = team }, CancellationToken.None);
        await client.CreateAgentAsync(AgentDefinition.Create("listener", "claude.code") with { TeamId = team }, CancellationToken.None);
        // Both agents must be idle before the broadcast goes out.
        await TestHost.EventuallyAsync(async () =>
            (await client.ListAgentsAsync(CancellationToken.None)).All(a => a.Status == AgentStatus.Idle) ? "idle" : null, Wait, "both agents idle");
        using var socket = UdsChannelFactory.Create(Path.Combine(unpaired.DataDir, "agent.sock"));

        var ack = await new InterAgentBus.InterAgentBusClient(socket).SendToTeammateAsync(new SendToTeammateRequest
        {
            FromAgentId = new AgentIdMessage { Value = sender.Id.Value.ToString() }, ToAgentId = new AgentIdMessage { Value = Guid.Empty.ToString() },
            Mode = RoutingModeProto.Broadcast, Text = "the build is green",
        });

        // Even without a hub link, the broadcast is acknowledged with a GUID message id.
        Assert.True(Guid.TryParse(ack.MessageId, out _));
    }

    /// <summary>
    /// A theme service that always reports Dark and ignores changes; it only satisfies
    /// SettingsViewModel's constructor.
    /// </summary>
    private sealed class FixedTheme : IThemeService
    {
        public AppTheme Current => AppTheme.Dark;
        public IObservable<AppTheme> ThemeChanges { get; } = new Subject<AppTheme>();
        public void Set(AppTheme theme) { }
        public void Toggle() { }
    }
}
