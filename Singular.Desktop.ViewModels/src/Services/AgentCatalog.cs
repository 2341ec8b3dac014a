namespace Singular.Desktop.ViewModels.Services;

/// <summary>
/// One selectable model for an agent type.
/// </summary>
/// <param name="Id">Model identifier stored against the team member.</param>
/// <param name="DisplayName">Human-readable label rendered in the picker.</param>
public sealed record ModelEntry(string Id, string DisplayName);

/// <summary>
/// One entry in the agent-type picker, with a per-agent-type list of
/// concrete models.
/// </summary>
/// <param name="AgentType">Identifier of the agent kind (e.g. <c>claude.code</c>).</param>
/// <param name="DisplayName">Human-readable label rendered in the agent-type dropdown.</param>
/// <param name="Description">Optional one-line subtitle.</param>
/// <param name="AvailableModels">Models the user may pick from when this agent type is selected.</param>
public sealed record AgentTypeEntry(
    string AgentType,
    string DisplayName,
    string? Description,
    IReadOnlyList<ModelEntry> AvailableModels)
{
    /// <summary>
    /// Convenience form for an agent type with no models listed.
    /// </summary>
    public AgentTypeEntry(string agentType, string displayName, string? description)
        : this(agentType, displayName, description, Array.Empty<ModelEntry>()) { }
}

/// <summary>
/// Read-only catalogue of agent kinds + their known models.
/// </summary>
public interface IAgentCatalog
{
    /// <summary>The current set of selectable agent kinds, including each one's known model list.</summary>
    IReadOnlyList<AgentTypeEntry> AvailableTypes { get; }
}

/// <summary>
/// Static-list catalogue.
/// </summary>
public sealed class InMemoryAgentCatalog : IAgentCatalog
{
    public InMemoryAgentCatalog(IEnumerable<AgentTypeEntry> types)
    {
        // Enumerates once into an array, so later changes to the source sequence do not appear
        // here.
        AvailableTypes = types.ToArray();
    }

    public IReadOnlyList<AgentTypeEntry> AvailableTypes { get; }
}
