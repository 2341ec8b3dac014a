namespace Singular.Desktop.ViewModels;

public sealed partial class NewAgentDialogViewModel
{
    /// <summary>
    /// Folder of this agent's worktree under <see cref="WorktreesRoot"/>: the worktree branch name as a
    /// slug plus the dialog's agent id, e.g. "agent/main" gives "agent-main-" plus 8 hex chars. It
    /// follows the inputs that re-raise <see cref="WorktreePath"/>, and a retried Create keeps it.
    /// </summary>
    private string AgentFolderName()
    {
        var slug = Slug(WorktreeBranchName ?? "");
        return (slug.Length == 0 ? "agent" : slug) + "-" + _agentId.Value.ToString("N")[..8];
    }
}
