namespace Singular.Core.Projects;

/// <summary>A project record as persisted in its project.md.</summary>
public sealed record StoredProject(
    string Slug,
    string Name,
    DateTimeOffset CreatedAt,
    string RepoPath,
    string BaseBranch,
    WorktreeMode WorktreeMode,
    string? SharedWorktreePath,
    string? Notes,
    ProjectTeam Team);
