using Singular.Core.Coordination;
using Singular.Core.Identity;
using Singular.Core.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Singular.Core.Orchestration;

/// <summary>
/// DI registration helpers for the orchestration layer.
/// Mirrors the convention used by EF Core / MediatR / Polly.
/// </summary>
public static class OrchestrationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the orchestrator's own orchestration primitives — a
    /// SQLite-backed <see cref="SingularDbContext"/> factory, the
    /// in-memory conversation store, the local current-user identity,
    /// the turn-policy abstraction, the team coordinators and
    /// the inter-agent bus.
    ///
    /// Single integrator call:
    /// <code>
    ///   services.AddSingularCore("Data Source=singular.db");
    /// </code>
    /// </summary>
    public static IServiceCollection AddSingularCore(
        this IServiceCollection services,
        string sqliteConnectionString)
    {
        // A singleton factory lets singleton services create a fresh, short-lived context per unit
        // of work instead of holding one shared context.
        services.AddDbContextFactory<SingularDbContext>(opts =>
            opts.UseSqlite(sqliteConnectionString),
            ServiceLifetime.Singleton);
        // Conversations live only in process memory, for the container's lifetime.
        services.AddSingleton<IConversationStore, InMemoryConversationStore>();
        services.AddSingleton<ICurrentUser, LocalCurrentUser>();
        services.AddSingleton<ITurnPolicy, FreeForAllTurnPolicy>();

        // Per-team coordinators, held in a singleton registry.
        services.AddSingleton<ITeamCoordinatorRegistry, TeamCoordinatorRegistry>();
        services.AddSingleton(new CoordinationOptions());

        // The bus below casts this registration to Orchestrator, so swapping in another
        // implementation makes resolving IInterAgentBus throw; both resolve the same instance.
        services.AddSingleton<IOrchestrator, Orchestrator>();
        // IInterAgentBus is exposed as a separate registration so consumers
        // can resolve only the narrow surface they need.
        services.AddSingleton<IInterAgentBus>(sp =>
            (Orchestrator)sp.GetRequiredService<IOrchestrator>());

        return services;
    }
}
