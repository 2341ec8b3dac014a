/*
 * Exercises the orchestrator end to end over a fresh SQLite file per test, with an in-memory
 * runtime in place of real agents. Each test builds a service provider through AddSingularCore,
 * creates the schema, and then resolves IOrchestrator; the messaging test also casts that same
 * object to IInterAgentBus and IRemoteTeamDelivery. FakeRuntime keeps spawned agents in a
 * dictionary, so a test can check that deleting an agent also removes it from the runtime.
 * FakeAgent takes its capabilities from the role config, so one agent can act as team coordinator.
 */
using System.Reactive.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Singular.Contracts;
using Singular.Core.Coordination;
using Singular.Core.Orchestration;
using Singular.Core.Persistence;
using Singular.Runtime.Abstractions;

namespace Singular.Tests;

public class OrchestratorTests
{
    private static async Task<IOrchestrator> NewOrchestratorAsync(FakeRuntime runtime)
    {
        var services = NewServices(runtime);
        await CreateSchemaAsync(services);
        return services.GetRequiredService<IOrchestrator>();
    }

    private static ServiceProvider NewServices(FakeRuntime runtime)
    {
        // Each provider gets its own database file with a GUID name, so tests never share rows.
        // The folder is created first because SQLite does not create missing directories.
        var db = Path.Combine(Path.GetTempPath(), "singular-tests", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        return new ServiceCollection()
            .AddLogging()
            .AddSingularCore($"Data Source={db}")
            .AddSingleton<IAgentRuntime>(runtime)
            .BuildServiceProvider();
    }

    private static async Task CreateSchemaAsync(ServiceProvider services)
    {
        // The schema comes from EnsureCreatedAsync on a context from the registered factory.
        // NewServices alone leaves the database empty, and the load-failure test relies on that.
        await using var ctx = await services.GetRequiredService<IDbContextFactory<SingularDbContext>>().CreateDbContextAsync();
        await ctx.Database.EnsureCreatedAsync();
    }

    private static async Task<AgentId> SpawnAsync(IOrchestrator orchestrator, string name, TeamId team, string role = "member")
    {
        // FakeAgent reads the role key to decide whether to add the TeamCoordinator capability.
        var config = new Dictionary<string, JsonElement> { ["role"] = JsonSerializer.SerializeToElement(role) };
        // Create takes no team, so TeamId is set with a with-expression. Only the new agent's id
        // is returned.
        return (await orchestrator.CreateAgentAsync(AgentDefinition.Create(name, "claude.code", config) with { TeamId = team }, default)).Id;
    }

    [Fact]
    public async Task Teams_and_agents_are_created_listed_updated_and_deleted_over_sqlite()
    {
        var runtime = new FakeRuntime();
        var orchestrator = await NewOrchestratorAsync(runtime);

        var team = await orchestrator.CreateTeamAsync("Backend", default);
        Assert.Equal("Backend", Assert.Single(await orchestrator.ListTeamsAsync(default)).Name);

        var config = new Dictionary<string, JsonElement> { ["model"] = JsonSerializer.SerializeToElement("sonnet") };
        var definition = AgentDefinition.Create("dev", "claude.code", config) with { TeamId = team.Id };
        // FakeAgent starts Stopped, so a status of Idle shows the orchestrator called StartAsync
        // after spawning.
        var created = await orchestrator.CreateAgentAsync(definition, default);
        Assert.Equal(AgentStatus.Idle, created.Status);
        Assert.Equal(("dev", team.Id), (created.Name, created.TeamId));
        // The team record now lists the agent, so creating an agent with a TeamId also updates the
        // team's membership.
        Assert.Equal([definition.Id], (await orchestrator.GetTeamAsync(team.Id, default))!.AgentIds);

        // The update keeps the definition's Id and TeamId and changes only the name. GetAsync
        // below checks that the team link survived.
        var updated = await orchestrator.UpdateAgentAsync(definition with { Name = "developer" }, default);
        Assert.Equal("developer", updated.Name);
        Assert.Equal("developer", Assert.Single(await orchestrator.ListAgentsAsync(default)).Name);
        Assert.Equal(team.Id, (await orchestrator.GetAgentAsync(definition.Id, default))!.TeamId);

        // Deletion must reach three places: the agent list, the team's AgentIds and the runtime's
        // dictionary all end empty.
        await orchestrator.DeleteAgentAsync(definition.Id, default);
        Assert.Empty(await orchestrator.ListAgentsAsync(default));
        Assert.Empty(Assert.Single(await orchestrator.ListTeamsAsync(default)).AgentIds);
        Assert.Empty(await runtime.ListAsync(default));
        await orchestrator.DeleteTeamAsync(team.Id, default);
        Assert.Empty(await orchestrator.ListTeamsAsync(default));
    }

    [Fact]
    public async Task Unknown_team_and_agent_read_as_null_and_update_fails()
    {
        var orchestrator = await NewOrchestratorAsync(new FakeRuntime());
        // Reading an unknown id returns null rather than throwing. Updating an agent that was
        // never created throws InvalidOperationException.
        Assert.Null(await orchestrator.GetTeamAsync(TeamId.New(), default));
        Assert.Null(await orchestrator.GetAgentAsync(AgentId.New(), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            orchestrator.UpdateAgentAsync(AgentDefinition.Create("ghost", "claude.code"), default));
    }

    [Fact]
    public async Task A_team_whose_first_load_failed_loads_on_the_next_call()
    {
        var services = NewServices(new FakeRuntime());
        var registry = services.GetRequiredService<ITeamCoordinatorRegistry>();
        var team = TeamId.New();
        // No schema yet: the first load fails as a database that is not reachable does.
        await Assert.ThrowsAnyAsync<Exception>(() => registry.GetOrCreateAsync(team, default));

        // With the schema in place, the same registry and team id now succeed, so the failed first
        // load must not have been cached.
        await CreateSchemaAsync(services);
        Assert.Equal(team, (await registry.GetOrCreateAsync(team, default)).TeamId);
    }

    [Fact]
    public async Task A_result_that_cannot_reach_a_stopped_delegator_leaves_the_task_open()
    {
        var orchestrator = await NewOrchestratorAsync(new FakeRuntime());
        // The orchestrator object itself implements the bus and remote-delivery interfaces.
        var bus = (IInterAgentBus)orchestrator;
        var remote = (IRemoteTeamDelivery)orchestrator;
        var team = (await orchestrator.CreateTeamAsync("crew", default)).Id;
        // The coordinator role gives the lead's FakeAgent the TeamCoordinator capability.
        var lead = await SpawnAsync(orchestrator, "lead", team, "coordinator");
        var worker = await SpawnAsync(orchestrator, "worker", team);
        var local = await bus.DelegateTaskAsync(lead, worker, "build it", default);
        // The tester is never spawned here and is treated as a teammate on another team. The send
        // delegate always succeeds with a new Guid.
        var tester = AgentId.New();
        var relayed = await remote.DelegateToRemoteTeammateAsync(lead, tester, "test it", (_, _) => Task.FromResult(Guid.NewGuid()), default);

        // While the delegator is stopped, both a local result and a remote task_result addressed
        // to it throw InvalidOperationException.
        await orchestrator.StopAgentAsync(lead, default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => bus.ReportResultAsync(worker, local.TaskId, "built", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            remote.DeliverFromRemoteTeammateAsync(tester, "tester", lead, "task_result", "tested", null, 0, default, relayed.TaskId));

        // After the restart the same task ids are accepted, which shows that the refused
        // deliveries left both tasks open.
        await orchestrator.StartAgentAsync(lead, default);
        await bus.ReportResultAsync(worker, local.TaskId, "built", default);
        await remote.DeliverFromRemoteTeammateAsync(tester, "tester", lead, "task_result", "tested", null, 0, default, relayed.TaskId);
    }

    private sealed class FakeRuntime : IAgentRuntime
    {
        /// <summary>
        /// Keyed by agent id: SpawnAsync overwrites any entry with the same id, and RemoveAsync is
        /// what the delete test observes through ListAsync.
        /// </summary>
        private readonly Dictionary<AgentId, IAgent> _agents = new();
        /// <summary>
        /// Never emits, so no runtime events reach the orchestrator during these tests.
        /// </summary>
        public IObservable<RuntimeEvent> Events => Observable.Never<RuntimeEvent>();

        public Task<IAgent> SpawnAsync(AgentDefinition definition, CancellationToken ct)
        {
            var agent = new FakeAgent(definition);
            _agents[definition.Id] = agent;
            return Task.FromResult<IAgent>(agent);
        }

        public Task<IReadOnlyList<IAgent>> ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<IAgent>>(_agents.Values.ToList());
        public Task<IAgent?> GetAsync(AgentId id, CancellationToken ct) => Task.FromResult(_agents.GetValueOrDefault(id));
        public Task RemoveAsync(AgentId id, CancellationToken ct) { _agents.Remove(id); return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class FakeAgent(AgentDefinition definition) : IAgent
    {
        public AgentId Id => definition.Id;
        public string AgentType => definition.AgentType;
        /// <summary>
        /// Fixed at construction. A role value of exactly "coordinator" adds TeamCoordinator to
        /// Conversation, while a missing or different role gives Conversation only. GetString
        /// throws if role is not a JSON string.
        /// </summary>
        public IReadOnlySet<string> Capabilities { get; } = definition.Config.TryGetValue("role", out var role) && role.GetString() == "coordinator"
            ? new HashSet<string> { Singular.Contracts.Capabilities.Conversation, Singular.Contracts.Capabilities.TeamCoordinator }
            : new HashSet<string> { Singular.Contracts.Capabilities.Conversation };
        /// <summary>
        /// Only StartAsync and StopAsync change the status, so the value tests see shows which of
        /// the two the orchestrator called last.
        /// </summary>
        public AgentStatus Status { get; private set; } = AgentStatus.Stopped;
        public IObservable<AgentEvent> Events => Observable.Never<AgentEvent>();
        public Task StartAsync(CancellationToken ct) { Status = AgentStatus.Idle; return Task.CompletedTask; }
        public Task StopAsync(CancellationToken ct) { Status = AgentStatus.Stopped; return Task.CompletedTask; }
        /// <summary>
        /// Input is discarded, so messages sent to agents cannot be observed in these tests.
        /// </summary>
        public Task SendAsync(AgentInput input, CancellationToken ct) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
