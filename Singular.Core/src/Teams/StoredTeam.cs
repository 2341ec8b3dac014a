namespace Singular.Core.Teams;

/// <summary>
/// Team record as it lives on disk.
/// </summary>
public sealed record StoredTeam(
    string Slug,
    string Name,
    string? Description,
    string Notes,
    IReadOnlyList<StoredMember> Members);
