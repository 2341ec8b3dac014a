/*
 * Wraps a StoredProject as a ReactiveUI view model. The slug and creation time become read-only
 * properties. The name, repo path, base branch and worktree mode go into backing fields whose
 * setters raise change notifications only when the value differs. Nothing here writes edits back
 * to the StoredProject.
 */
using System;
using System.Collections.ObjectModel;
using ReactiveUI;
using Singular.Core.Projects;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// One saved project: editable metadata plus its members.
/// </summary>
public sealed class ProjectViewModel : ReactiveObject
{
    private string _name;
    private string _repoPath;
    private string _baseBranch;
    private WorktreeMode _worktreeMode;

    public ProjectViewModel(StoredProject data, System.Collections.Generic.IEnumerable<ProjectMemberViewModel> members)
    {
        Slug = data.Slug;
        CreatedAt = data.CreatedAt;
        _name = data.Name;
        _repoPath = data.RepoPath;
        _baseBranch = data.BaseBranch;
        _worktreeMode = data.WorktreeMode;
        // The collection is filled once from the given sequence, so later changes to that sequence
        // don't show up here.
        Members = new ObservableCollection<ProjectMemberViewModel>(members);
    }

    public string Slug { get; }
    public DateTimeOffset CreatedAt { get; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string RepoPath
    {
        get => _repoPath;
        set => this.RaiseAndSetIfChanged(ref _repoPath, value);
    }

    public string BaseBranch
    {
        get => _baseBranch;
        set => this.RaiseAndSetIfChanged(ref _baseBranch, value);
    }

    public WorktreeMode WorktreeMode
    {
        get => _worktreeMode;
        set => this.RaiseAndSetIfChanged(ref _worktreeMode, value);
    }

    public ObservableCollection<ProjectMemberViewModel> Members { get; }
}
