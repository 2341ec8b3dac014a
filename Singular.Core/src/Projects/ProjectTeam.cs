namespace Singular.Core.Projects;

/// <summary>
/// A project's team — the named bundle of agents living under a project.
/// Persisted as project.md (team frontmatter + lead notes) and members/&lt;slug&gt;.md.
/// </summary>
/// <param name="Name">Team name — e.g. a GitHub repo name or a
/// browsed folder name; falls back to the folder name when blank.</param>
/// <param name="Description">
/// The project's purpose, isolated from the lead-facing <see cref="Notes"/>. Null when
/// unset (old records, or imported team folders — the store doesn't persist this yet).
/// </param>
/// <param name="Notes">
/// Coordination notes stored as the body of project.md, given to the Claude Code team lead
/// via the team context block. Each project keeps its own project.md, so this is all project-scoped.
/// </param>
/// <param name="Agents">The agents on this project's team.</param>
public sealed record ProjectTeam(
    string Name,
    string? Description,
    string? Notes,
    IReadOnlyList<ProjectAgent> Agents);
