namespace Singular.Desktop.ViewModels.Services;

/// <summary>
/// Local-git helpers the agent-creation dialog uses to resolve its working
/// directory and (optionally) provision an isolated per-agent worktree.
/// Tests substitute a fake; the desktop shell injects
/// <c>Singular.Desktop/Services/GitService.cs</c>.
/// </summary>
public interface IGitService
{
    /// <summary>True if <paramref name="path"/> is the root of a git repository.</summary>
    Task<bool> IsRepoAsync(string path, CancellationToken ct = default);

    /// <summary>Runs <c>git init</c> at <paramref name="path"/> (idempotent).</summary>
    Task InitAsync(string path, CancellationToken ct = default);

    /// <summary>Returns the local branches in <paramref name="path"/>, or empty
    /// when the path is not a repo / has no commits.</summary>
    Task<IReadOnlyList<string>> ListBranchesAsync(string path, CancellationToken ct = default);

    /// <summary>Creates <paramref name="newBranch"/> off <paramref name="sourceBranch"/>
    /// inside <paramref name="repoPath"/> without switching the working tree.</summary>
    Task CreateBranchAsync(string repoPath, string newBranch, string sourceBranch, CancellationToken ct = default);

    /// <summary>
    /// Adds a git worktree at <paramref name="targetPath"/>. With a non-empty
    /// <paramref name="newBranch"/>, creates that branch off <paramref name="baseBranch"/>
    /// inside the worktree (isolated tree + isolated branch). With an empty
    /// <paramref name="newBranch"/>, checks out <paramref name="baseBranch"/> detached
    /// (isolated tree over the single existing branch — the shared-branch choice).
    /// </summary>
    Task AddWorktreeAsync(string repoPath, string targetPath, string newBranch, string baseBranch, CancellationToken ct = default);
}
