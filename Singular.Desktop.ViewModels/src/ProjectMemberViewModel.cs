using ReactiveUI;
using Singular.Core.Projects;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// Renders a single ProjectAgent (= one runnable entity in a project team).
/// Pairs the persisted team data with an optional live AgentViewModel.
/// </summary>
public sealed class ProjectMemberViewModel : ReactiveObject
{
    private string _name;
    private string _agentType;
    private string? _model;
    private string _worktreePath;
    private string? _worktreeBranch;
    private AgentViewModel? _liveAgent;

    /// <summary>
    /// liveAgent is null when the member has no running process.
    /// </summary>
    public ProjectMemberViewModel(ProjectAgent data, AgentViewModel? liveAgent)
    {
        Slug = data.Slug;
        _name = data.Name;
        _agentType = data.AgentType;
        _model = data.Model;
        _worktreePath = data.WorktreePath;
        _worktreeBranch = data.WorktreeBranch;
        _liveAgent = liveAgent;
    }

    /// <summary>Canonical identifier; matches the running AgentViewModel's Slug.</summary>
    public string Slug { get; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string AgentType
    {
        get => _agentType;
        set => this.RaiseAndSetIfChanged(ref _agentType, value);
    }

    public string? Model
    {
        get => _model;
        set => this.RaiseAndSetIfChanged(ref _model, value);
    }

    public string WorktreePath
    {
        get => _worktreePath;
        set => this.RaiseAndSetIfChanged(ref _worktreePath, value);
    }

    public string? WorktreeBranch
    {
        get => _worktreeBranch;
        set => this.RaiseAndSetIfChanged(ref _worktreeBranch, value);
    }

    /// <summary>
    /// Live agent (running PTY), or null when this member's process isn't running.
    /// </summary>
    public AgentViewModel? LiveAgent
    {
        get => _liveAgent;
        set
        {
            this.RaiseAndSetIfChanged(ref _liveAgent, value);
            // IsRunning is derived from LiveAgent and has no setter, so bindings learn of its
            // change only through this explicit notification. It is raised even when the value did
            // not change.
            this.RaisePropertyChanged(nameof(IsRunning));
        }
    }

    public bool IsRunning => LiveAgent is not null;
}
