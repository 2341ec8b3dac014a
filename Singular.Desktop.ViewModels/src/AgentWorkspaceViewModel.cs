using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using Singular.Contracts;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// Tracks the selected project and member, or one of the machine's agents, and owns the
/// conversation, event log and team activity built for them; each is disposed before it is replaced.
/// </summary>
public sealed class AgentWorkspaceViewModel : ReactiveObject, IDisposable
{
    private readonly IOrchestrationClient _client;
    private ProjectViewModel? _selectedProject;
    private ProjectMemberViewModel? _selectedMember;
    private AgentViewModel? _selectedAgent;
    private AgentViewModel? _openAgent;
    private ConversationViewModel? _conversation;
    private EventLogViewModel? _events;
    private TeamActivityViewModel? _teamActivity;

    // Collected here so disposing the workspace releases its subscriptions.
    private readonly CompositeDisposable _subs = new();
    /// <summary>The open agent's status updates; opening another agent replaces them.</summary>
    private readonly SerialDisposable _statusUpdates = new();

    public AgentWorkspaceViewModel(
        IOrchestrationClient client,
        ReadOnlyObservableCollection<ProjectViewModel> projects,
        ReactiveCommand<Unit, Unit> newProjectCommand,
        ReadOnlyObservableCollection<AgentViewModel> agents)
    {
        _client = client;
        Projects = projects;
        Agents = agents;
        NewProjectCommand = newProjectCommand;

        // A null project, or one with no members, leaves SelectedMember null.
        this.WhenAnyValue(x => x.SelectedProject)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(p =>
            {
                // One click opens the team, not a drill-down.
                SelectedMember = p?.Members.FirstOrDefault();
                OnSelectedProjectChanged(p);
            })
            .DisposeWith(_subs);

        // A member and an agent of the list are never selected together: the one picked last is
        // open, and clearing one leaves the other open.
        this.WhenAnyValue(x => x.SelectedMember)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(m =>
            {
                if (m is not null) SelectedAgent = null;
                if (m is not null || SelectedAgent is null) Open(m?.LiveAgent);
            })
            .DisposeWith(_subs);

        this.WhenAnyValue(x => x.SelectedAgent)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(a =>
            {
                if (a is not null) SelectedMember = null;
                if (a is not null || SelectedMember is null) Open(a);
            })
            .DisposeWith(_subs);
    }

    public ReadOnlyObservableCollection<ProjectViewModel> Projects { get; }

    /// The agents of the machine the client points at.
    public ReadOnlyObservableCollection<AgentViewModel> Agents { get; }

    /// Command passed in for creating a new project.
    public ReactiveCommand<Unit, Unit> NewProjectCommand { get; }

    public ProjectViewModel? SelectedProject
    {
        get => _selectedProject;
        set => this.RaiseAndSetIfChanged(ref _selectedProject, value);
    }

    public ProjectMemberViewModel? SelectedMember
    {
        get => _selectedMember;
        set => this.RaiseAndSetIfChanged(ref _selectedMember, value);
    }

    public AgentViewModel? SelectedAgent
    {
        get => _selectedAgent;
        set => this.RaiseAndSetIfChanged(ref _selectedAgent, value);
    }

    /// The agent whose conversation is open, from the selected member or the agent list.
    public AgentViewModel? OpenAgent
    {
        get => _openAgent;
        private set => this.RaiseAndSetIfChanged(ref _openAgent, value);
    }

    public ConversationViewModel? Conversation
    {
        get => _conversation;
        private set => this.RaiseAndSetIfChanged(ref _conversation, value);
    }

    public EventLogViewModel? Events
    {
        get => _events;
        private set => this.RaiseAndSetIfChanged(ref _events, value);
    }

    /// Activity of the selected project's team.
    public TeamActivityViewModel? TeamActivity
    {
        get => _teamActivity;
        private set => this.RaiseAndSetIfChanged(ref _teamActivity, value);
    }

    private void OnSelectedProjectChanged(ProjectViewModel? project)
    {
        // The previous team's activity is disposed before anything else, so it is never left
        // running when no team is shown.
        TeamActivity?.Dispose();

        if (project is null)
        {
            TeamActivity = null;
            return;
        }

        // Activity events carry agent ids; names are what a human reads.
        var teamId = project.Members.Select(m => m.LiveAgent?.TeamId).FirstOrDefault(t => t is not null);
        if (teamId is null)
        {
            TeamActivity = null;
            return;
        }

        // Each live agent id may sit on only one member, since ToDictionary throws on a duplicate
        // key.
        var names = project.Members
            .Where(m => m.LiveAgent is not null)
            .ToDictionary(m => m.LiveAgent!.Id, m => m.Name);
        TeamActivity = new TeamActivityViewModel(teamId.Value, _client,
            id => names.TryGetValue(id, out var n) ? n : id.ToString()[..8]);
    }

    private void Open(AgentViewModel? agent)
    {
        // Both close before the new ones open; a member without a live agent leaves both null.
        Conversation?.Dispose();
        Events?.Dispose();
        _statusUpdates.Disposable = null;
        OpenAgent = agent;

        var agentId = agent?.Id;
        if (agentId is null)
        {
            Conversation = null;
            Events = null;
            return;
        }

        Conversation = new ConversationViewModel(agentId.Value, _client);
        Events = new EventLogViewModel(agentId.Value, _client);

        // Status changes from the agent's stream are written back so the lists show live status.
        // agent is non-null here because agentId came from it.
        _statusUpdates.Disposable = _client.AgentEvents(agentId.Value)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ev =>
            {
                if (ev.Payload is AgentEventPayload.StatusChanged sc)
                    agent!.Status = sc.Current;
            }, _ => { });
    }

    public void Dispose()
    {
        // Subscriptions go first so no callback arrives while the child view models are being
        // disposed.
        _subs.Dispose();
        _statusUpdates.Dispose();
        Conversation?.Dispose();
        Events?.Dispose();
        TeamActivity?.Dispose();
    }
}
