using Singular.Contracts;

namespace Singular.Runtime.Abstractions;

/// <summary>
/// Selects a factory by agent type and runtime kind; RuntimeKind is "process" unless overridden.
/// </summary>
public interface IAgentFactory
{
    /// <summary>
    /// The agent type this factory builds.
    /// </summary>
    string AgentType { get; }

    /// <summary>
    /// The runtime kind this factory builds into (defaults to "process").
    /// </summary>
    string RuntimeKind => "process";

    bool CanCreate(AgentDefinition definition);

    Task<IAgent> CreateAsync(AgentDefinition definition, CancellationToken ct);
}
