/*
 * Registers the local agent runtime and its supporting services in a dependency injection
 * container, all as singletons, with options shaped by an optional configure callback.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Singular.Runtime.Abstractions;

namespace Singular.Runtime.Local;

public static class LocalRuntimeServiceCollectionExtensions
{
    public static IServiceCollection AddSingularLocalRuntime(this IServiceCollection services, Action<LocalRuntimeOptions>? configure = null)
    {
        // A null callback leaves every option at its default.
        services.AddOptions<LocalRuntimeOptions>().Configure(o => configure?.Invoke(o));
        // Expose the configured options as a plain instance for services that take LocalRuntimeOptions directly.
        services.AddSingleton<LocalRuntimeOptions>(sp => sp.GetRequiredService<IOptions<LocalRuntimeOptions>>().Value);
        services.AddSingleton<IProcessLauncher, DefaultProcessLauncher>();
        services.AddSingleton<AgentConnectionRegistry>();
        services.AddSingleton<AgentRuntimeService>();
        services.AddSingleton<IAgentSupervisionPolicy, ReportOnlySupervisionPolicy>();
        // No IAgentFactory is registered here, so unless the caller adds some, SpawnAsync throws
        // for every definition.
        services.AddSingleton<IAgentRuntime, LocalAgentRuntime>();
        return services;
    }
}
