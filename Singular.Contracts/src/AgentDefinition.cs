/*
 * Immutable agent description holding identity, type, optional team, JSON settings and a runtime
 * spec.
 */
using System.Text.Json;

namespace Singular.Contracts;

public sealed record AgentDefinition(
    AgentId Id,
    string Name,
    string AgentType,
    TeamId? TeamId,
    IReadOnlyDictionary<string, JsonElement> Config)
{
    public AgentRuntimeSpec Runtime { get; init; } = AgentRuntimeSpec.Process;

    /// <summary>
    /// Gives a new id and no team; a null config becomes an empty dictionary.
    /// </summary>
    public static AgentDefinition Create(string name, string agentType, IReadOnlyDictionary<string, JsonElement>? config = null) =>
        new(AgentId.New(), name, agentType, null, config ?? new Dictionary<string, JsonElement>());
}
