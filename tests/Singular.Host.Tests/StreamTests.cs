/*
 * Checks the host's gRPC streams, the lease dispatcher and HubOutbox disposal without a live host.
 * An IOrchestrator is built with DispatchProxy from a map of names to delegates, so each test
 * supplies only the members it calls. Any other call throws on the dictionary lookup. Streams
 * write to SlowStream, which throws if a write starts while another is pending, so the service
 * must never overlap writes. Call is a minimal ServerCallContext whose token is never cancelled.
 */
using System.Reactive.Subjects;
using System.Reflection;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Host.Hub;
using Singular.Host.Orchestration;
using Singular.Hub.Protocol.V1;
using Singular.Protocol;
using Singular.Protocol.V1;
using AgentSummary = Singular.Core.Orchestration.AgentSummary;

namespace Singular.Host.Tests;

/// <summary>
/// The host's server streams, the hub link's outbox and its lease grants, each on an orchestrator
/// whose members the test gives.
/// </summary>
public sealed class StreamTests
{
    /// <summary>
    /// One agent id shared by every test in the class.
    /// </summary>
    private static readonly AgentId Agent = AgentId.New();

    [Fact]
    public async Task Events_raised_back_to_back_are_all_written_one_at_a_time()
    {
        var agentEvents = new Subject<AgentEvent>();
        var teamEvents = new Subject<TeamEvent>();
        // AgentEvents and TeamEvents return Subjects that the test pushes into directly.
        var service = new OrchestrationGrpcService(Orchestrator.With(new()
        {
            ["AgentEvents"] = _ => agentEvents,
            ["TeamEvents"] = _ => teamEvents,
        }), NullLogger<OrchestrationGrpcService>.Instance);
        var agentStream = new SlowStream<AgentEventProto>();
        var teamStream = new SlowStream<TeamEventProto>();
        var team = TeamId.New();
        // The streaming calls are not awaited, so they keep running while the test pushes events.
        _ = service.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = Agent.ToProto() }, agentStream, new Call());
        _ = service.SubscribeToTeamEvents(new SubscribeTeamEventsRequest { Id = team.ToProto() }, teamStream, new Call());

        // Both events are pushed synchronously. Each SlowStream write takes 20 ms, so the second
        // event arrives while the first write is still pending.
        foreach (var (from, to) in new[] { (AgentStatus.Idle, AgentStatus.Running), (AgentStatus.Running, AgentStatus.Idle) })
            agentEvents.OnNext(new AgentEvent(Guid.NewGuid(), Agent, 1, DateTimeOffset.UtcNow, new AgentEventPayload.StatusChanged(from, to)));
        for (var seq = 1; seq <= 2; seq++)
            teamEvents.OnNext(new TeamEvent(Guid.NewGuid(), team, seq, DateTimeOffset.UtcNow, new TeamEventPayload.AgentAdded(Agent)));

        await agentStream.Holds(2);
        await teamStream.Holds(2);
        // Push order is kept, Running then Idle.
        Assert.Equal([AgentStatusProto.AgentStatusRunning, AgentStatusProto.AgentStatusIdle], agentStream.Written.Select(e => e.StatusChanged.Current));
    }

    [Fact]
    public async Task A_conversation_streams_a_message_posted_while_its_history_loads_and_back_to_back_chunks()
    {
        // The history load posts a live message and then returns an empty history, so that message
        // reaches the client only if the live feed is already subscribed when history is read.
        var live = new Subject<ConversationStreamEvent>();
        var posted = new ConversationMessage(Guid.NewGuid(), Agent, MessageRole.User, "posted meanwhile", DateTimeOffset.UtcNow);
        var service = new OrchestrationGrpcService(Orchestrator.With(new()
        {
            ["ConversationEvents"] = _ => live,
            ["GetConversationHistoryAsync"] = _ =>
            {
                live.OnNext(new ConversationStreamEvent.FullMessage(posted));
                return Task.FromResult<IReadOnlyList<ConversationMessage>>([]);
            },
        }), NullLogger<OrchestrationGrpcService>.Instance);
        var stream = new SlowStream<ConversationEvent>();
        _ = service.StreamConversation(new StreamConversationRequest { Id = Agent.ToProto() }, stream, new Call());

        live.OnNext(new ConversationStreamEvent.Chunk("reply", "You said", false));
        live.OnNext(new ConversationStreamEvent.Chunk("reply", ": hi", true));

        // Three writes are expected: the posted message, then both chunks in order.
        await stream.Holds(3);
        Assert.Equal("posted meanwhile", stream.Written[0].Message.Text);
        Assert.Equal("You said: hi", string.Concat(stream.Written.Skip(1).Select(e => e.Chunk.Text)));
    }

    [Fact]
    public async Task Two_grants_for_one_agent_at_the_same_time_promise_it_once()
    {
        // GetAgentAsync waits 50 ms before returning an idle agent, so two grants started together
        // are both inside the lookup at once.
        var dispatcher = new OrchestratorRoutedCallDispatcher(Orchestrator.With(new()
        {
            ["GetAgentAsync"] = _ => Task.Delay(50).ContinueWith(_ =>
                (AgentSummary?)new AgentSummary(Agent, "lent", "claude.code", AgentStatus.Idle, new HashSet<string>(), null, DateTimeOffset.UtcNow)),
        }), lendAgents: true);
        // Serializes a GrantLeasePayload for the given lease and dispatches it as GrantLease; the
        // reply bytes parse as a LeaseGrantDecision.
        Task<ByteString> Grant(string lease) => dispatcher.DispatchAsync("GrantLease",
            new GrantLeasePayload { LeaseId = lease, AgentId = Agent.Value.ToString() }.ToByteString(), CancellationToken.None);

        var decisions = (await Task.WhenAll(Grant("lease-1"), Grant("lease-2"))).Select(LeaseGrantDecision.Parser.ParseFrom).ToList();

        // Exactly one grant succeeds, and the other is refused because the agent is already
        // leased.
        Assert.Single(decisions, d => d.Granted);
        Assert.Contains(decisions, d => d.Reason == "agent is already leased");
    }

    [Fact]
    public async Task An_outbox_disposed_during_a_send_lets_the_send_finish()
    {
        // The outbox's constructor delegate hands over a push function, which is kept so the test
        // can push directly; it returns a disposable that does nothing.
        Func<string, Task> push = null!;
        var outbox = new HubOutbox<string>(p => { push = p; return System.Reactive.Disposables.Disposable.Empty; });
        var wire = new TaskCompletionSource();
        // The send stays in flight until wire is completed.
        using var attached = await outbox.AttachAsync(_ => wire.Task);

        // Pushes, disposes the outbox and only then completes the send; the push must still finish
        // and leave nothing pending.
        var pushed = push("hello");
        outbox.Dispose();
        wire.SetResult();

        await pushed;
        Assert.Equal(0, outbox.Pending);
    }

    /// <summary>An orchestrator that answers the members given by name.</summary>
    public class Orchestrator : DispatchProxy
    {
        /// <summary>
        /// Maps member names to handlers; With sets it right after creation.
        /// </summary>
        private Dictionary<string, Func<object?[], object>> _members = null!;

        public static IOrchestrator With(Dictionary<string, Func<object?[], object>> members)
        {
            // Create returns the proxy typed as IOrchestrator, and the cast through object reaches
            // the Orchestrator instance so its map can be set.
            var orchestrator = Create<IOrchestrator, Orchestrator>();
            ((Orchestrator)(object)orchestrator)._members = members;
            return orchestrator;
        }

        /// <summary>
        /// Matches by method name only, so overloads share one handler, and a missing name throws
        /// KeyNotFoundException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => _members[method!.Name](args!);
    }

    /// <summary>A response stream whose writes take a while and that refuses a write while one is pending.</summary>
    private sealed class SlowStream<T> : IServerStreamWriter<T>
    {
        /// <summary>
        /// Holds 1 while a write is in flight; Interlocked.Exchange sets it and reports whether it
        /// was already set.
        /// </summary>
        private int _pending;
        public List<T> Written { get; } = [];
        public WriteOptions? WriteOptions { get; set; }

        public async Task WriteAsync(T message)
        {
            if (Interlocked.Exchange(ref _pending, 1) == 1)
                throw new InvalidOperationException("a write is already pending");
            await Task.Delay(20);
            // Messages are added only after the delay, so Holds counts a message only once its
            // write has finished.
            lock (Written) Written.Add(message);
            // Cleared after the add, so the next write may start only once this one is recorded.
            _pending = 0;
        }

        public async Task Holds(int count)
        {
            // Polls every 10 ms for up to 5 seconds, then asserts the exact count, so extra writes
            // fail the test too.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (Written.Count < count && DateTime.UtcNow < deadline) await Task.Delay(10);
            Assert.Equal(count, Written.Count);
        }
    }

    /// <summary>
    /// Empty strings, no deadline and CancellationToken.None, so a stream ends only when the
    /// service ends it.
    /// </summary>
    private sealed class Call : ServerCallContext
    {
        protected override string MethodCore => "";
        protected override string HostCore => "";
        protected override string PeerCore => "";
        protected override DateTime DeadlineCore => DateTime.MaxValue;
        protected override Metadata RequestHeadersCore { get; } = new();
        protected override CancellationToken CancellationTokenCore => CancellationToken.None;
        protected override Metadata ResponseTrailersCore { get; } = new();
        protected override Status StatusCore { get; set; }
        protected override WriteOptions? WriteOptionsCore { get; set; }
        protected override AuthContext AuthContextCore => null!;
        protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) => null!;
        protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
    }
}
