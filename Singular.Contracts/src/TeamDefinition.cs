namespace Singular.Contracts;

public sealed record TeamDefinition(TeamId Id, string Name, IReadOnlyList<AgentId> AgentIds)
{
    /// <summary>A fresh id and no members.</summary>
    public static TeamDefinition Create(string name) => new(TeamId.New(), name, []);
}
