namespace Singular.Desktop.ViewModels.Services;

/// <summary>
/// The set of agent runtime types a client can create. Backs the "New agent" runtime-type selector
/// so the caller picks from a menu instead of typing a plugin id. Like <see cref="IClaudeCliProbe"/>,
/// it is a local environment check decoupled from the networked orchestration client.
/// </summary>
public interface IAgentCatalog
{
    /// <summary>The creatable types.</summary>
    IReadOnlyList<AgentTypeEntry> AvailableTypes { get; }
}
