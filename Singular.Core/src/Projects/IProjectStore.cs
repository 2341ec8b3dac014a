using Singular.Contracts;

namespace Singular.Core.Projects;

/// <summary>
/// Persistence seam for projects. A Project is the
/// stored-profile kind a team instantiates from: one provisioning step (repo check + git
/// worktrees per the declared policy) creates isolated per-member workspaces and returns the
/// ready-to-spawn team shape. Each member then launches inside its own isolated worktree.
/// </summary>
public interface IProjectStore
{
    /// <summary>
    /// Projects are addressed by slug throughout this store.
    /// </summary>
    Task<IReadOnlyList<StoredProject>> ListAsync(CancellationToken ct = default);
    Task<StoredProject?> GetAsync(string slug, CancellationToken ct = default);

    /// <summary>Upsert the project metadata row; PROJECT.md + members/*.md are authoritative.</summary>
    Task SaveAsync(StoredProject project, CancellationToken ct = default);

    /// <summary>
    /// Deletion is by slug, matching GetAsync.
    /// </summary>
    Task DeleteAsync(string slug, CancellationToken ct = default);

    /// <summary>Writes projects/{project}/members/{agent}.md (structured profile, as SaveTeamAsync does).</summary>
    Task SaveAgentAsync(string projectSlug, ProjectAgent agent, CancellationToken ct = default);

    /// <summary>
    /// Counterpart of SaveAgentAsync, addressed by the project slug and the agent slug.
    /// </summary>
    Task DeleteAgentAsync(string projectSlug, string agentSlug, CancellationToken ct = default);
}

/// <summary>
/// How a project's team provisions working directories (per-member isolated
/// workspaces by default; a declared policy may offer shared/explicit modes).
/// </summary>
public enum WorktreeMode
{
    /// <summary>
    /// Every member gets its own <c>singular/{project}/{member}</c> branch and worktree — isolation
    /// by default:
    ///
    /// <code>
    /// ~/worktrees/{repo}/singular-{project}-{member}    ← each member's launch home
    ///   └─ .git     (file) → ../{repo}/.git/worktrees/singular-{member}
    ///   └─ CLAUDE.md                  provenance only — singular writes NO LLM instruction file
    ///   └─ .singular/memory/...       fresh, unique auto-memory store
    ///   └─ .private/...               git-ignored outputs
    /// </code>
    /// </summary>
    PerMember,
    /// <summary>
    /// One worktree at <c>projects/.checkout/{project}</c> shared by every member — for
    /// cooperative members that coordinate on the same files.
    /// </summary>
    Shared,
}
