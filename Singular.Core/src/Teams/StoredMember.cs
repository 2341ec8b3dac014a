namespace Singular.Core.Teams;

/// <summary>
/// A teammate as it sits in a folder - the content of one *.md file, before it has a place
/// in any team.
///
/// TeamMaterializer is the one place that turns a stored member into an agent definition.
/// </summary>
public sealed record StoredMember(
    string Slug,
    string Name,
    string AgentType,
    string Model,
    IReadOnlyList<string> Tools,
    string SystemPrompt,
    IReadOnlyDictionary<string, string> Extra);
