using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.Json;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using Singular.Contracts;
using Singular.Core.Orchestration;
using Singular.Core.Projects;
using Singular.Core.Teams;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// Root view model. Holds the observable agent list (a DynamicData SourceCache),
/// the toolbar actions (New Agent / New Project / Refresh / Theme toggle), and the
/// current navigation page. The workspace is its own view model.
/// </summary>
public sealed class MainWindowViewModel : ReactiveObject, IDisposable
{
    private readonly IOrchestrationClient _client;
    private readonly IAgentCatalog _catalog;
    private readonly IThemeService _themeService;
    private readonly IUserSettings _settings;
    private readonly IClaudeCliProbe _claudeProbe;
    private readonly ITeamStore _teamStore;
    private readonly IProjectStore? _projectStore;
    private readonly Func<NewAgentDialogViewModel, Task<AgentDefinition?>> _showNewAgentDialog;
    private readonly Func<NewProjectDialogViewModel, Task<StoredProject?>>? _showNewProjectDialog;
    private readonly IGitService? _gitService;
    private readonly Func<Task<string?>>? _folderPicker;

    private readonly IHubAccess? _hubAccess;
    private readonly SwitchableOrchestrationClient? _switchable;
    private MachineOption _selectedMachine = MachineOption.Local;
    private bool _canSwitchMachines;

    /// <summary>Machine selected in the Settings machine picker.</summary>
    public MachineOption SelectedMachine
    {
        get => _selectedMachine;
        set => this.RaiseAndSetIfChanged(ref _selectedMachine, value);
    }

    /// <summary>True when the switcher is wired, signed-in and at least one
    /// remote machine is online besides Local.</summary>
    public bool CanSwitchMachines
    {
        get => _canSwitchMachines;
        private set => this.RaiseAndSetIfChanged(ref _canSwitchMachines, value);
    }

    /// <summary>Re-list devices: Local plus every ONLINE paired remote.
    /// Called when Settings opens.</summary>
    public async Task RefreshMachinesAsync()
    {
        // Local is always listed first, even when the hub call fails or the user is signed out.
        var options = new List<MachineOption> { MachineOption.Local };
        if (_hubAccess is { IsSignedIn: true })
        {
            try
            {
                // Only online machines are offered. Offline paired machines are left out.
                var machines = await _hubAccess.ListMachinesAsync();
                foreach (var m in machines.Where(m => m.Online))
                    options.Add(new MachineOption(m.Id, m.Name));
            }
            catch { /* offline/unreachable hub → just Local */ }
        }
        // Read before Clear so the match below uses the selection as it stood before the list was
        // rebuilt.
        var selected = SelectedMachine;
        Machines.Clear();
        foreach (var o in options) Machines.Add(o);
        // Needs more than one entry, meaning Local plus at least one online remote.
        CanSwitchMachines = _switchable is not null && _hubAccess is { IsSignedIn: true } && Machines.Count > 1;
        // Keep the current selection if it is still listed; otherwise fall
        // back to Local and re-point the client there.
        var match = selected is null ? null : options.FirstOrDefault(o => o.MachineId == selected.MachineId);
        // When this value differs from the current one, the SelectedMachine subscription fires and
        // starts SwitchMachineAsync as well.
        SelectedMachine = match ?? MachineOption.Local;
        // No match means the selected remote is offline, unlisted or the user is signed out. The
        // client is re-pointed here directly instead of waiting on the subscription.
        if (match is null && _switchable is not null)
        {
            _switchable.SwitchTo(_switchable.Local);
            await RefreshAsync();
        }
    }

    private async Task SwitchMachineAsync(MachineOption option)
    {
        if (_switchable is null) return;
        // Any failure while creating or switching the client lands on Local. Setting
        // SelectedMachine in the catch re-enters this method through the subscription with Local.
        try
        {
            // A null MachineId or a missing hub gives the local client.
            IOrchestrationClient client = option.MachineId is { } id && _hubAccess is not null
                ? _hubAccess.CreateClient(id) : _switchable.Local;
            _switchable.SwitchTo(client);
            await RefreshAsync();
        }
        catch
        {
            // Unreachable hub / relay failed → fall back to Local.
            SelectedMachine = MachineOption.Local;
            _switchable.SwitchTo(_switchable.Local);
            await RefreshAsync();
        }
    }

    public ObservableCollection<MachineOption> Machines { get; } = new();

    private readonly SourceCache<AgentViewModel, AgentId> _agents =
        new(static x => x.Id);
    private readonly SourceCache<ProjectViewModel, string> _projects =
        new(p => p.Slug);
    private readonly CompositeDisposable _subs = new();

    public MainWindowViewModel(
        IOrchestrationClient client,
        IAgentCatalog catalog,
        IThemeService themeService,
        IUserSettings settings,
        IClaudeCliProbe claudeProbe,
        ITeamStore teamStore,
        Func<NewAgentDialogViewModel, Task<AgentDefinition?>> showNewAgentDialog,
        IGitService? gitService = null,
        Func<Task<string?>>? folderPicker = null,
        IProjectStore? projectStore = null,
        Func<NewProjectDialogViewModel, Task<StoredProject?>>? showNewProjectDialog = null,
        IHubAccess? hubAccess = null,
        ICentralAccess? centralAccess = null)
    {
        _hubAccess = hubAccess;
        // Null unless the injected client is switchable. Then machine switching does nothing and
        // CanSwitchMachines stays false.
        _switchable = client as SwitchableOrchestrationClient;
        _client = client;
        _catalog = catalog;
        _themeService = themeService;
        _settings = settings;
        _claudeProbe = claudeProbe;
        _teamStore = teamStore;
        _projectStore = projectStore;
        _showNewAgentDialog = showNewAgentDialog;
        _showNewProjectDialog = showNewProjectDialog;
        _gitService = gitService;
        _folderPicker = folderPicker;

        // Initial value only. Later changes arrive through ThemeChanges.
        _theme = themeService.Current;

        // Reactive read model, sorted descending by created-at.
        _agents.Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .SortAndBind(out var agentsBound, SortExpressionComparer<AgentViewModel>
                .Descending(x => x.CreatedAt))
            .Subscribe()
            .DisposeWith(_subs);
        Agents = agentsBound;

        // Projects cache, sorted most-recent first — same pattern as agents.
        _projects.Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .SortAndBind(out var projectsBound, SortExpressionComparer<ProjectViewModel>
                .Descending(p => p.CreatedAt))
            .Subscribe()
            .DisposeWith(_subs);
        Projects = projectsBound;

        _themeService.ThemeChanges
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(t => Theme = t)
            .DisposeWith(_subs);

        NewAgentCommand = ReactiveCommand.CreateFromTask(NewAgentAsync);
        NewProjectCommand = ReactiveCommand.CreateFromTask(NewProjectAsync);
        StartAgentCommand = ReactiveCommand.CreateFromTask<AgentViewModel>(a => ChangeAgentAsync(a, _client.StartAgentAsync, "Start"));
        StopAgentCommand = ReactiveCommand.CreateFromTask<AgentViewModel>(a => ChangeAgentAsync(a, _client.StopAgentAsync, "Stop"));
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        ToggleThemeCommand = ReactiveCommand.CreateFromTask(ToggleThemeAsync);
        NavigateCommand = ReactiveCommand.Create<NavPage>(page => CurrentPage = PageFor(page));

        // Must follow the Projects binding and the command creation above, since both are passed
        // in.
        Dashboard = new DashboardViewModel(_claudeProbe, Projects, NewProjectCommand, OpenProjectFromDashboard);
        Workspace = new AgentWorkspaceViewModel(_client, Projects, NewProjectCommand, Agents);
        Teams = new TeamsViewModel(_teamStore, _catalog);
        Central = centralAccess is null ? null : new CentralViewModel(centralAccess, _settings);
        // Null only when neither central nor hub access is supplied.
        Approvals = (centralAccess is null && hubAccess is null) ? null : new ApprovalsViewModel(centralAccess, hubAccess);
        // Central is created first because Settings receives it.
        Settings = new SettingsViewModel(_themeService, ToggleThemeCommand, _settings, hubAccess,
            RefreshMachinesAsync, Central);

        // Machine list + switching (Local is always first). Switching
        // re-points the client and reloads.
        Machines.Add(MachineOption.Local);
        _selectedMachine = MachineOption.Local;
        // WhenAnyValue emits the current value on subscribe, and Skip(1) drops it. The field was
        // set directly above so nothing is switched at construction.
        this.WhenAnyValue(x => x.SelectedMachine)
            .Skip(1)                                  // ignore the initial Local
            .Where(m => m is not null)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(m => _ = SwitchMachineAsync(m!))
            .DisposeWith(_subs);

        // Set through the field. The CurrentPage subscription below still emits once on subscribe,
        // so the selection flags are raised initially.
        _currentPage = Dashboard;

        // Keep IsDashboardSelected / IsWorkspaceSelected computed off the
        // current-page reference so the sidebar nav items light up when
        // CurrentPage changes after construction.
        this.WhenAnyValue(x => x.CurrentPage)
            .Subscribe(page =>
            {
                this.RaisePropertyChanged(nameof(IsDashboardSelected));
                this.RaisePropertyChanged(nameof(IsWorkspaceSelected));
                this.RaisePropertyChanged(nameof(IsTeamsSelected));
                this.RaisePropertyChanged(nameof(IsSettingsSelected));
                this.RaisePropertyChanged(nameof(IsApprovalsSelected));
                this.RaisePropertyChanged(nameof(SelectedNav));
                if (page is SettingsViewModel) _ = RefreshMachinesAsync();
                if (page is ApprovalsViewModel approvals) _ = approvals.RefreshAsync();
            })
            .DisposeWith(_subs);
    }

    public ReadOnlyObservableCollection<AgentViewModel> Agents { get; }

    public ReadOnlyObservableCollection<ProjectViewModel> Projects { get; }

    public DashboardViewModel Dashboard { get; }

    public AgentWorkspaceViewModel Workspace { get; }

    public TeamsViewModel Teams { get; }

    public SettingsViewModel Settings { get; }

    public CentralViewModel? Central { get; }

    public ApprovalsViewModel? Approvals { get; }

    private object? _currentPage;
    public object? CurrentPage
    {
        get => _currentPage;
        private set => this.RaiseAndSetIfChanged(ref _currentPage, value);
    }

    // Convenience property for sidebar selection binding.
    public NavPage SelectedNav => CurrentPage switch
    {
        DashboardViewModel => NavPage.Dashboard,
        AgentWorkspaceViewModel => NavPage.Workspace,
        TeamsViewModel => NavPage.Teams,
        SettingsViewModel => NavPage.Settings,
        ApprovalsViewModel => NavPage.Approvals,
        _ => NavPage.Dashboard,
    };

    // Drives the conditional sidebar pill — lets the sidebar render the active
    // indicator without an extra converter type.
    public bool IsDashboardSelected => CurrentPage is DashboardViewModel;
    public bool IsWorkspaceSelected => CurrentPage is AgentWorkspaceViewModel;
    public bool IsTeamsSelected => CurrentPage is TeamsViewModel;
    public bool IsSettingsSelected => CurrentPage is SettingsViewModel;
    public bool IsApprovalsSelected => CurrentPage is ApprovalsViewModel;

    private AppTheme _theme;
    public AppTheme Theme
    {
        get => _theme;
        private set => this.RaiseAndSetIfChanged(ref _theme, value);
    }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public ReactiveCommand<Unit, Unit> NewAgentCommand { get; }

    public ReactiveCommand<Unit, Unit> NewProjectCommand { get; }

    public ReactiveCommand<AgentViewModel, Unit> StartAgentCommand { get; }

    public ReactiveCommand<AgentViewModel, Unit> StopAgentCommand { get; }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    public ReactiveCommand<Unit, Unit> ToggleThemeCommand { get; }

    public ReactiveCommand<NavPage, Unit> NavigateCommand { get; }

    /// <summary>Run once on startup: pull agents and projects, detect claude, load teams.</summary>
    public async Task InitializeAsync()
    {
        // Agents must load before projects, because RefreshProjectsAsync joins each member to its
        // live agent through the agent cache. Loading projects first would leave every member
        // without a live agent.
        await RefreshAsync();
        await RefreshProjectsAsync();
        await Dashboard.ProbeClaudeAsync();
        await Teams.InitializeAsync();
    }

    /// <summary>
    /// Unknown values fall back to the dashboard.
    /// </summary>
    private object PageFor(NavPage page) => page switch
    {
        NavPage.Dashboard => Dashboard,
        NavPage.Workspace => Workspace,
        NavPage.Teams => Teams,
        NavPage.Settings => Settings,
        NavPage.Approvals => (object?)Approvals ?? Dashboard,
        _ => Dashboard,
    };

    /// <summary>Dashboard "Open" on a project → jump to its workspace with that project selected.</summary>
    private void OpenProjectFromDashboard(ProjectViewModel vm)
    {
        // The project is selected before the page changes so the workspace opens on it.
        Workspace.SelectedProject = vm;
        CurrentPage = Workspace;
    }

    private async Task RefreshAsync()
    {
        try
        {
            var snapshot = await _client.ListAgentsAsync();
            _agents.Edit(u =>
            {
                var seen = new HashSet<AgentId>();
                foreach (var summary in snapshot)
                {
                    seen.Add(summary.Id);
                    // Existing agents are updated in place so their view model identity, and any
                    // bindings to it, survive a refresh.
                    if (_agents.Lookup(summary.Id) is { HasValue: true } existing)
                    {
                        existing.Value.Update(summary);
                    }
                    else
                    {
                        u.AddOrUpdate(new AgentViewModel(summary));
                    }
                }
                // Drop anything that's gone.
                foreach (var key in _agents.Keys.Except(seen).ToList())
                {
                    u.Remove(key);
                }
            });
            StatusMessage = $"Connected. {snapshot.Count} agent(s).";
        }
        catch (Exception ex)
        {
            // On failure the cache keeps whatever it held before.
            StatusMessage = $"Refresh failed: {ex.Message}";
        }
    }

    private async Task RefreshProjectsAsync()
    {
        // Without a store the project list always stays empty.
        if (_projectStore is null) return;
        try
        {
            var stored = await _projectStore.ListAsync();
            _projects.Edit(u =>
            {
                // Ordinal matches the default string key equality the cache uses for slugs.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in stored)
                {
                    seen.Add(p.Slug);
                    // Build the member viewmodels, joining each member to its
                    // live agent if it has an id and the agent is in the cache.
                    var members = p.Team.Agents.Select(a =>
                    {
                        AgentViewModel? live = null;
                        // Members with no live id, or whose agent is not in the cache, get a null
                        // live agent.
                        if (a.LiveAgentId is { } liveId &&
                            _agents.Lookup(new AgentId(liveId)) is { HasValue: true } hit)
                        {
                            live = hit.Value;
                        }
                        return new ProjectMemberViewModel(a, live);
                    }).ToList();

                    if (_projects.Lookup(p.Slug) is { HasValue: true } existing)
                    {
                        // The existing view model and its Members collection are kept and refilled
                        // so bound views keep their reference. CreatedAt is not touched, so the
                        // sort position stays.
                        existing.Value.Members.Clear();
                        foreach (var m in members) existing.Value.Members.Add(m);
                        existing.Value.Name = p.Name;
                        existing.Value.RepoPath = p.RepoPath;
                        existing.Value.BaseBranch = p.BaseBranch;
                        existing.Value.WorktreeMode = p.WorktreeMode;
                    }
                    else
                    {
                        u.AddOrUpdate(new ProjectViewModel(p, members));
                    }
                }
                // Drop projects that are no longer in the store.
                foreach (var slug in _projects.Keys.Except(seen, StringComparer.Ordinal).ToList())
                {
                    u.Remove(slug);
                }
            });
        }
        catch (Exception ex)
        {
            StatusMessage = $"Project refresh failed: {ex.Message}";
        }
    }

    private async Task NewProjectAsync()
    {
        if (_projectStore is null || _showNewProjectDialog is null)
        {
            StatusMessage = "Projects aren't wired up in this build.";
            return;
        }

        var dialog = new NewProjectDialogViewModel(_teamStore, _projectStore, _catalog, _gitService, _folderPicker);
        // Initialized before the dialog is shown.
        await dialog.InitializeAsync();
        var project = await _showNewProjectDialog(dialog);
        // Null means the dialog was cancelled, so nothing is spawned.
        if (project is null) return;

        StatusMessage = $"Spawning {project.Team.Agents.Count} agent(s)…";

        // Create ONE team for this project so a team-wide dispatch reaches all
        // the project's agents. Best-effort: if team creation fails, the
        // agents still get spawned teamless.
        TeamId? runtimeTeam = null;
        string? failure = null;
        try
        {
            runtimeTeam = (await _client.CreateTeamAsync(project.Name)).Id;
        }
        catch (Exception ex)
        {
            StatusMessage = failure = $"Team creation failed ({ex.Message}); spawning teamless.";
        }

        // Spawn one runtime agent per team member, persist the live id back to
        // the project file, and register it in the local cache.
        foreach (var member in project.Team.Agents)
        {
            try
            {
                // Keys with empty values are left out of the config entirely rather than stored as
                // empty strings.
                var config = new System.Collections.Generic.Dictionary<string, JsonElement>();
                AddString(config, "model", member.Model);
                AddString(config, "system", member.SystemPrompt);
                // Point every agent at its working directory — this is what
                // links each agent to the project checkout.
                AddString(config, "workdir", member.WorktreePath);
                // Separate worktrees on a shared repo → a branch per agent so
                // their work is visibly isolated.
                AddString(config, "git_branch", member.WorktreeBranch);
                AddStrings(config, "tools", member.Tools);

                // Example: project "Shop" with member "Reviewer" gives "Shop / Reviewer".
                var def = new AgentDefinition(
                    Id: AgentId.New(),
                    Name: project.Name + " / " + member.Name,
                    AgentType: member.AgentType,
                    TeamId: runtimeTeam,
                    Config: config);
                // Order matters: spawn, then cache, then persist the live id. If the save fails,
                // the agent runs and is cached, but the project file keeps no live id, so later
                // refreshes show that member with no live agent.
                var summary = await _client.CreateAgentAsync(def);
                _agents.AddOrUpdate(new AgentViewModel(summary));

                var updated = member with { LiveAgentId = summary.Id.Value };
                // Non-null here because the method returns early when the store is missing.
                await _projectStore!.SaveAgentAsync(project.Slug, updated);
            }
            catch (Exception ex)
            {
                // Don't fail the whole project creation because one agent
                // couldn't spawn — surface it in the status bar and continue.
                StatusMessage = failure = "Failed to spawn " + member.Name + ": " + ex.Message;
            }
        }

        // Reloads from the store so the newly saved live ids are joined to the agents just added
        // to the cache.
        await RefreshProjectsAsync();

        // Open the new project in the Workspace page.
        // The bound Projects list takes the new row on the main-thread scheduler, which posts its work:
        // wait for the work queued so far, so the row is there to select.
        await Observable.Return(0).ObserveOn(RxSchedulers.MainThreadScheduler);
        var vm = Projects.FirstOrDefault(p => p.Slug == project.Slug);
        if (vm is not null) Workspace.SelectedProject = vm;
        // A failure on the way stays shown; without one every member spawned, so the count is the
        // team size.
        StatusMessage = failure ?? $"Project '{project.Name}' created ({project.Team.Agents.Count} agents).";
        CurrentPage = Workspace;
    }

    /// <summary>
    /// Copy a string-valued config key onto a runtime agent's Config.
    /// Skipped when the value is empty or whitespace.
    /// </summary>
    private static void AddString(
        System.Collections.Generic.Dictionary<string, JsonElement> cfg,
        string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Serializing first turns the value into a quoted, escaped JSON string literal, so parsing
        // it yields a string element rather than raw text. For example C:\repo becomes "C:\\repo".
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
        // Clone is required because the element otherwise points into the JsonDocument that the
        // using disposes when the method returns.
        cfg[key] = doc.RootElement.Clone();
    }

    /// <summary>JSON-array config key (e.g. the per-agent tools allowlist).</summary>
    private static void AddStrings(
        System.Collections.Generic.Dictionary<string, JsonElement> cfg,
        string key, IReadOnlyList<string> values)
    {
        // An empty list leaves the key out. For example ["read","write"] is stored as a JSON array
        // of two strings.
        if (values.Count == 0) return;
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(values));
        cfg[key] = doc.RootElement.Clone();
    }

    private async Task NewAgentAsync()
    {
        var dialog = new NewAgentDialogViewModel(_catalog, _gitService, _folderPicker);
        var def = await _showNewAgentDialog(dialog);
        // Null means cancelled.
        if (def is null) return;

        try
        {
            var summary = await _client.CreateAgentAsync(def);
            _agents.AddOrUpdate(new AgentViewModel(summary));
            // The page switches only when creation succeeded, with the agent open once the bound
            // list has it.
            await Observable.Return(0).ObserveOn(RxSchedulers.MainThreadScheduler);
            Workspace.SelectedAgent = Agents.FirstOrDefault(a => a.Id == summary.Id);
            CurrentPage = Workspace;
            StatusMessage = $"Created {summary.Name}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Create failed: {ex.Message}";
        }
    }

    private async Task ChangeAgentAsync(AgentViewModel agent, Func<AgentId, CancellationToken, Task<AgentSummary>> change, string verb)
    {
        try
        {
            agent.Update(await change(agent.Id, default));
            StatusMessage = $"{agent.Name} is {agent.Status}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"{verb} failed: {ex.Message}";
        }
    }

    /// <summary>Theme change: apply immediately and persist to the user settings.</summary>
    private async Task ToggleThemeAsync()
    {
        _themeService.Toggle();
        // Read after Toggle so the new theme is persisted. The Theme property itself updates
        // through the ThemeChanges subscription.
        _settings.Theme = _themeService.Current;
        await _settings.SaveAsync();
    }

    public void Dispose()
    {
        // Subscriptions go first so no main-thread callbacks run against disposed child view
        // models.
        _subs.Dispose();
        Dashboard.Dispose();
        Workspace.Dispose();
    }
}
