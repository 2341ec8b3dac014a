using System.Reactive.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Core.Persistence;
using Singular.Runtime.Abstractions;

namespace Singular.Tests;

public class OrchestratorTests
{
    private static async Task<IOrchestrator> NewOrchestratorAsync(FakeRuntime runtime)
    {
        var db = Path.Combine(Path.GetTempPath(), "singular-tests", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingularCore($"Data Source={db}")
            .AddSingleton<IAgentRuntime>(runtime)
            .BuildServiceProvider();
        await using (var ctx = await services.GetRequiredService<IDbContextFactory<SingularDbContext>>().CreateDbContextAsync())
        {
            await ctx.Database.EnsureCreatedAsync();
        }
        return services.GetRequiredService<IOrchestrator>();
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
        var created = await orchestrator.CreateAgentAsync(definition, default);
        Assert.Equal(AgentStatus.Idle, created.Status);
        Assert.Equal([definition.Id], (await orchestrator.GetTeamAsync(team.Id, default))!.AgentIds);

        var updated = await orchestrator.UpdateAgentAsync(definition with { Name = "developer" }, default);
        Assert.Equal("developer", updated.Name);
        Assert.Equal("developer", Assert.Single(await orchestrator.ListAgentsAsync(default)).Name);
        Assert.Equal(team.Id, (await orchestrator.GetAgentAsync(definition.Id, default))!.TeamId);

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
        Assert.Null(await orchestrator.GetTeamAsync(TeamId.New(), default));
        Assert.Null(await orchestrator.GetAgentAsync(AgentId.New(), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            orchestrator.UpdateAgentAsync(AgentDefinition.Create("ghost", "claude.code"), default));
    }

    private sealed class FakeRuntime : IAgentRuntime
    {
        private readonly Dictionary<AgentId, IAgent> _agents = new();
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
        public IReadOnlySet<string> Capabilities { get; } = new HashSet<string> { Singular.Contracts.Capabilities.Conversation };
        public AgentStatus Status { get; private set; } = AgentStatus.Stopped;
        public IObservable<AgentEvent> Events => Observable.Never<AgentEvent>();
        public Task StartAsync(CancellationToken ct) { Status = AgentStatus.Idle; return Task.CompletedTask; }
        public Task StopAsync(CancellationToken ct) { Status = AgentStatus.Stopped; return Task.CompletedTask; }
        public Task SendAsync(AgentInput input, CancellationToken ct) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
