/*
 * Collects a project name, a team template, a repository path and a base branch, then creates git
 * worktrees for the chosen members and saves the resulting project. InitializeAsync loads the
 * teams and selects one. Each SelectedTeam change rebuilds the editable Members drafts. Each
 * RepoPath change, after a 150 ms pause, re-probes git and refreshes IsRepo, AvailableBranches and
 * SelectedBranch. Those values, along with Name, decide when CreateCommand is enabled. BuildAsync
 * then adds either one shared worktree or one worktree per included draft, maps the drafts to
 * ProjectAgent records and saves a StoredProject; failures from git operations and from Create
 * surface as StatusMessage text.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using Singular.Core.Projects;
using Singular.Core.Teams;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// Dialog VM for instantiating a project from a named team template.
/// Lists available teams, lets the user
/// pick one, populates the editable roster, accepts a name + repo path,
/// writes one worktree per included member, and saves a StoredProject on
/// confirmation.
/// </summary>
public sealed class NewProjectDialogViewModel : ReactiveObject
{
    private readonly ITeamStore _teamStore;
    private readonly IProjectStore _projectStore;
    private readonly IAgentCatalog _catalog;
    /// <summary>
    /// Optional collaborators. Without _git, the repo probe always reports IsRepo false, which
    /// keeps CreateCommand disabled, and the init, branch and worktree steps return early. Without
    /// _folderPicker, ChooseRepoCommand does nothing.
    /// </summary>
    private readonly IGitService? _git;
    private readonly Func<Task<string?>>? _folderPicker;
    /// <summary>
    /// Parent directory for every worktree this dialog adds. When the caller passes nothing, it is
    /// the Singular\worktrees folder under the user's ApplicationData.
    /// </summary>
    private readonly string _worktreesRoot;

    private string _name = "";
    private StoredTeam? _selectedTeam;
    private IReadOnlyList<StoredTeam> _availableTeams = Array.Empty<StoredTeam>();
    private readonly ObservableCollection<ProjectMemberDraftViewModel> _members;
    /// <summary>
    /// PerMember is the initial mode, so each included draft gets its own worktree and branch
    /// unless the user switches to Shared.
    /// </summary>
    private WorktreeMode _worktreeMode = WorktreeMode.PerMember;
    private string? _sharedBranchName;
    private string? _repoPath;
    private bool _isRepo;
    private IReadOnlyList<string> _availableBranches = Array.Empty<string>();
    private string? _selectedBranch;
    private bool _isCreatingBranch;
    private string? _newBranchName;
    /// <summary>
    /// User-facing outcome text for git init, probe, branch creation and Create failures; each
    /// message replaces the previous one.
    /// </summary>
    private string? _statusMessage;

    // Track the worktree path we mint per member so the saved StoredProject
    // can reference each. Keyed by member Slug.
    private readonly Dictionary<string, string> _draftPaths = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds the RepoPath and SelectedTeam subscriptions so they share one disposal point.
    /// </summary>
    private readonly System.Reactive.Disposables.CompositeDisposable _subs = new();

    /// <summary>
    /// Every command and reactive subscription is wired here. The defaults above are resolved
    /// before any subscription fires, because WhenAnyValue emits the current value immediately on
    /// subscribe.
    /// </summary>
    public NewProjectDialogViewModel(
        ITeamStore teamStore,
        IProjectStore projectStore,
        IAgentCatalog catalog,
        IGitService? git = null,
        Func<Task<string?>>? folderPicker = null,
        string? worktreesRoot = null)
    {
        _teamStore = teamStore;
        _projectStore = projectStore;
        _catalog = catalog;
        _git = git;
        _folderPicker = folderPicker;
        _worktreesRoot = worktreesRoot
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Singular", "worktrees");
        _members = new ObservableCollection<ProjectMemberDraftViewModel>();

        // Watch RepoPath (debounced) and re-probe whether it's a git repo
        // and what branches it has. Populates IsRepo + AvailableBranches.
        this.WhenAnyValue(x => x.RepoPath)
            .Throttle(TimeSpan.FromMilliseconds(150), RxSchedulers.MainThreadScheduler)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await RefreshRepoStateAsync())
            .DisposeWith(_subs);

        // When the user picks a team, rebuild the roster from its members'
        // enabled tools + per-member model/system-prompt seeds. Each member
        // gets a per-draft branch name (default agent/<slug>) used when
        // worktrees are created in PerMember mode.
        this.WhenAnyValue(x => x.SelectedTeam)
            .Subscribe(RebuildRosterFromTeam)
            .DisposeWith(_subs);

        // Choosing a folder only assigns RepoPath; the throttled RepoPath subscription then runs
        // the git probe.
        ChooseRepoCommand = ReactiveCommand.CreateFromTask(ChooseRepoAsync);
        // Offered only for a non-blank path that the probe did not recognise as a repository.
        InitializeRepoCommand = ReactiveCommand.CreateFromTask(
            InitializeRepoAsync,
            this.WhenAnyValue(x => x.RepoPath, x => x.IsRepo,
                (p, r) => !string.IsNullOrWhiteSpace(p) && !r));

        // Clears any leftover name before the input opens, so a cancelled earlier attempt does not
        // prefill it.
        StartCreateBranchCommand = ReactiveCommand.Create(() =>
        {
            NewBranchName = null;
            IsCreatingBranch = true;
        });

        CancelCreateBranchCommand = ReactiveCommand.Create(() =>
        {
            IsCreatingBranch = false;
            NewBranchName = null;
        });

        // Enabled only once a repository is confirmed and a non-blank branch name has been typed.
        ConfirmCreateBranchCommand = ReactiveCommand.CreateFromTask(
            ConfirmCreateBranchAsync,
            this.WhenAnyValue(x => x.NewBranchName, x => x.IsRepo,
                (n, r) => r && !string.IsNullOrWhiteSpace(n)));

        ToggleMemberExpandedCommand = ReactiveCommand.Create<ProjectMemberDraftViewModel>(m => m.IsExpanded = !m.IsExpanded);
        // Removing a draft drops it from the roster entirely. A draft that stays but has
        // IsIncluded false is also skipped by BuildAsync.
        RemoveMemberCommand = ReactiveCommand.Create<ProjectMemberDraftViewModel>(m => _members.Remove(m));

        // Create needs a non-blank Name and RepoPath, a confirmed repository and a selected base
        // branch. A repository with no listed branches therefore leaves Create disabled.
        CreateCommand = ReactiveCommand.CreateFromTask(
            BuildAsync,
            this.WhenAnyValue(x => x.Name,
                              x => x.RepoPath,
                              x => x.IsRepo,
                              x => x.SelectedBranch,
                              (n, rp, r, b) =>
                                  !string.IsNullOrWhiteSpace(n) &&
                                  !string.IsNullOrWhiteSpace(rp) &&
                                  r &&
                                  !string.IsNullOrWhiteSpace(b)));

        // The command has no body; any effect, such as closing the dialog, comes from whoever
        // observes its execution.
        CancelCommand = ReactiveCommand.Create(() => { });

        // Exceptions from BuildAsync, including the no-included-member error, become a status
        // message on the main thread instead of propagating to the caller.
        CreateCommand.ThrownExceptions
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ex => StatusMessage = $"Create failed: {ex.Message}");
    }

    // --------------------------------------------------------------
    // Lifecycle
    // --------------------------------------------------------------

    /// <summary>
    /// Async initial load. Call after construction (and after subscribing
    /// events you care about). Loads teams from the store and pre-selects
    /// "starter."
    /// </summary>
    public async Task InitializeAsync()
    {
        var teams = await _teamStore.ListAsync();
        AvailableTeams = teams;
        // Prefers the team whose slug is "starter" and otherwise takes the first team. An empty
        // list gives null, which clears the roster through the SelectedTeam subscription.
        SelectedTeam = teams.FirstOrDefault(t => t.Slug == "starter") ?? teams.FirstOrDefault();
    }

    // --------------------------------------------------------------
    // State surface
    // --------------------------------------------------------------

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public IReadOnlyList<StoredTeam> AvailableTeams
    {
        get => _availableTeams;
        private set => this.RaiseAndSetIfChanged(ref _availableTeams, value);
    }

    public StoredTeam? SelectedTeam
    {
        get => _selectedTeam;
        set => this.RaiseAndSetIfChanged(ref _selectedTeam, value);
    }

    public ObservableCollection<ProjectMemberDraftViewModel> Members => _members;

    public WorktreeMode WorktreeMode
    {
        get => _worktreeMode;
        set
        {
            // The two bool projections are raised by hand because they are computed from
            // _worktreeMode and have no backing fields of their own.
            this.RaiseAndSetIfChanged(ref _worktreeMode, value);
            this.RaisePropertyChanged(nameof(IsPerMemberMode));
            this.RaisePropertyChanged(nameof(IsSharedMode));
        }
    }

    public bool IsPerMemberMode
    {
        get => _worktreeMode == WorktreeMode.PerMember;
        // Setting false is ignored, so when a radio button unchecks itself only the newly checked
        // one changes the mode.
        set { if (value) WorktreeMode = WorktreeMode.PerMember; }
    }

    public bool IsSharedMode
    {
        get => _worktreeMode == WorktreeMode.Shared;
        set { if (value) WorktreeMode = WorktreeMode.Shared; }
    }

    public string? SharedBranchName
    {
        get => _sharedBranchName;
        set => this.RaiseAndSetIfChanged(ref _sharedBranchName, value);
    }

    public string? RepoPath
    {
        get => _repoPath;
        // Each change feeds the throttled probe. For example, typing five characters within 150 ms
        // of each other triggers a single probe of the final path.
        set => this.RaiseAndSetIfChanged(ref _repoPath, value);
    }

    /// <summary>True when the selected RepoPath is a real git work tree.</summary>
    public bool IsRepo
    {
        get => _isRepo;
        private set => this.RaiseAndSetIfChanged(ref _isRepo, value);
    }

    public IReadOnlyList<string> AvailableBranches
    {
        get => _availableBranches;
        private set => this.RaiseAndSetIfChanged(ref _availableBranches, value);
    }

    public string? SelectedBranch
    {
        get => _selectedBranch;
        set => this.RaiseAndSetIfChanged(ref _selectedBranch, value);
    }

    public bool IsCreatingBranch
    {
        get => _isCreatingBranch;
        private set => this.RaiseAndSetIfChanged(ref _isCreatingBranch, value);
    }

    public string? NewBranchName
    {
        get => _newBranchName;
        set => this.RaiseAndSetIfChanged(ref _newBranchName, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    // --------------------------------------------------------------
    // Commands
    // --------------------------------------------------------------

    public ReactiveCommand<Unit, Unit> ChooseRepoCommand { get; }
    public ReactiveCommand<Unit, Unit> InitializeRepoCommand { get; }
    public ReactiveCommand<Unit, Unit> StartCreateBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> ConfirmCreateBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCreateBranchCommand { get; }
    public ReactiveCommand<ProjectMemberDraftViewModel, Unit> ToggleMemberExpandedCommand { get; }
    public ReactiveCommand<ProjectMemberDraftViewModel, Unit> RemoveMemberCommand { get; }
    public ReactiveCommand<Unit, StoredProject> CreateCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Always clears the roster first, so a null team leaves it empty. The catalog lookup falls
    /// back to the first available agent type when none matches the member's AgentType. For
    /// example, a member of an unknown type still gets the first type's model list, and an empty
    /// catalog gives an empty list.
    /// </summary>
    private void RebuildRosterFromTeam(StoredTeam? team)
    {
        _members.Clear();
        if (team is null) return;

        // One draft per team member, NOT per agent type. Each member
        // carries its own slug + name + agentType, so a team with
        // 2 codex instances produces 2 drafts, not 1.
        foreach (var seed in team.Members)
        {
            var matchedType = _catalog.AvailableTypes.FirstOrDefault(t => t.AgentType == seed.AgentType)
                              ?? _catalog.AvailableTypes.FirstOrDefault();
            var models = matchedType?.AvailableModels ?? Array.Empty<ModelEntry>();
            _members.Add(new ProjectMemberDraftViewModel(seed, models));
        }
    }

    // --------------------------------------------------------------
    // Repo / branch probes
    // --------------------------------------------------------------

    private async Task ChooseRepoAsync()
    {
        if (_folderPicker is null) return;
        var picked = await _folderPicker();
        // A cancelled picker returns null or empty, and RepoPath keeps its previous value.
        if (!string.IsNullOrEmpty(picked))
        {
            RepoPath = picked;
        }
    }

    private async Task InitializeRepoAsync()
    {
        if (_git is null || string.IsNullOrWhiteSpace(RepoPath)) return;
        try
        {
            await _git.InitAsync(RepoPath);
            StatusMessage = $"Initialized empty git repo in {RepoPath}";
            // Refreshes immediately because RepoPath has not changed, so the throttled
            // subscription would not fire again after init.
            await RefreshRepoStateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"git init failed: {ex.Message}";
        }
    }

    private async Task RefreshRepoStateAsync()
    {
        // Resets the probe results when there is no git service, the path is blank or the
        // directory does not exist, without calling git.
        if (_git is null || string.IsNullOrWhiteSpace(RepoPath) || !Directory.Exists(RepoPath))
        {
            IsRepo = false;
            AvailableBranches = Array.Empty<string>();
            SelectedBranch = null;
            return;
        }

        try
        {
            IsRepo = await _git.IsRepoAsync(RepoPath);
            if (IsRepo)
            {
                var branches = await _git.ListBranchesAsync(RepoPath);
                AvailableBranches = branches;
                // Prefers a branch literally named main or master, otherwise the first listed
                // branch. An empty list leaves the selection null.
                SelectedBranch = branches.FirstOrDefault(b => b is "main" or "master")
                                 ?? branches.FirstOrDefault();
            }
            else
            {
                AvailableBranches = Array.Empty<string>();
                SelectedBranch = null;
            }
        }
        catch (Exception ex)
        {
            // On failure only IsRepo is reset; the previously listed branches and the selection
            // keep their values.
            StatusMessage = $"git probe failed: {ex.Message}";
            IsRepo = false;
        }
    }

    private async Task ConfirmCreateBranchAsync()
    {
        if (_git is null || string.IsNullOrWhiteSpace(RepoPath) || string.IsNullOrWhiteSpace(NewBranchName)) return;
        // The name is trimmed, so " feat " becomes the branch "feat".
        var name = NewBranchName!.Trim();
        // The source is captured before the refresh below, because that refresh resets
        // SelectedBranch to main, master or the first branch.
        var source = SelectedBranch;
        try
        {
            await _git.CreateBranchAsync(RepoPath, name, source);
            StatusMessage = source is null
                ? $"Created branch {name}"
                : $"Created branch {name} off {source}";
            IsCreatingBranch = false;
            NewBranchName = null;
            await RefreshRepoStateAsync();
            // Selects the new branch once it appears in the refreshed list; if it is absent, the
            // selection made by the refresh stays.
            SelectedBranch = AvailableBranches.FirstOrDefault(b => b == name) ?? SelectedBranch;
        }
        catch (Exception ex)
        {
            StatusMessage = $"git branch failed: {ex.Message}";
        }
    }

    // --------------------------------------------------------------
    // Build
    // --------------------------------------------------------------

    private async Task<StoredProject> BuildAsync()
    {
        // The slug comes from Name and is made unique against the slugs of saved projects.
        var projectSlug = UniqueSlug(ITeamStore.Slugify(Name));
        // The first 8 hex digits of a new GUID (the "N" format has no hyphens). They keep
        // directories distinct when the same slugs are built again.
        var shortId = Guid.NewGuid().ToString("N")[..8];

        // Shared-mode worktree is minted up front so the StoredMember
        // creation loop can write the same WorktreePath onto every member.
        string? sharedWorktreePath = null;
        string? sharedBranch = null;
        if (WorktreeMode == WorktreeMode.Shared)
        {
            sharedBranch = string.IsNullOrWhiteSpace(SharedBranchName)
                ? $"agent/{projectSlug}"
                : SharedBranchName!.Trim();
            // For example, slug "demo" with shortId "1a2b3c4d" gives <root>/demo-1a2b3c4d.
            sharedWorktreePath = Path.Combine(_worktreesRoot, $"{projectSlug}-{shortId}");
        }

        // Write a worktree per included member, capture the actual path/branch.
        var included = Members.Where(m => m.IsIncluded).ToList();
        // This check runs before any git work, so a roster with nothing included adds no
        // worktrees.
        if (included.Count == 0)
            throw new InvalidOperationException("The project needs at least one included member.");

        // Skip filesystem + git work when no repo was chosen; members
        // just have empty WorktreePath + Branch.
        if (_git is not null && !string.IsNullOrWhiteSpace(RepoPath))
        {
            if (WorktreeMode == WorktreeMode.Shared)
            {
                // The parent here is _worktreesRoot; it is created so the worktree add does not
                // fail on a missing root.
                Directory.CreateDirectory(Path.GetDirectoryName(sharedWorktreePath!)!);
                await _git.AddWorktreeAsync(RepoPath, sharedWorktreePath!, sharedBranch!, SelectedBranch);
            }
            else
            {
                foreach (var m in included)
                {
                    // For example, member "reviewer" in project "demo" with shortId "1a2b3c4d"
                    // gives <root>/demo-reviewer-1a2b3c4d.
                    var target = Path.Combine(_worktreesRoot, $"{projectSlug}-{m.Slug}-{shortId}");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // A blank per-member branch falls back to agent/<slug>. The chosen value is
                    // written back to the draft so the mapping below records the branch that was
                    // actually used.
                    var branch = string.IsNullOrWhiteSpace(m.WorktreeBranch)
                        ? $"agent/{m.Slug}"
                        : m.WorktreeBranch!.Trim();
                    await _git.AddWorktreeAsync(RepoPath!, target, branch, SelectedBranch);
                    m.WorktreeBranch = branch;
                    // The path is recorded by member slug and read back when the ProjectAgent
                    // records are built.
                    _draftPaths[m.Slug] = target;
                }
            }
        }

        // In Shared mode every agent gets the same path and branch. In PerMember mode each agent
        // takes its recorded path, or "" when none was recorded, plus the draft's branch.
        var agents = included
            .Select(m => new ProjectAgent(
                Slug: m.Slug,
                Name: m.Name,
                AgentType: m.AgentType,
                Model: m.SelectedModel?.Id,
                Tools: m.Tools,
                SystemPrompt: m.SystemPrompt,
                WorktreePath: WorktreeMode == WorktreeMode.Shared
                    ? (sharedWorktreePath ?? "")
                    : (_draftPaths.TryGetValue(m.Slug, out var p) ? p : ""),
                WorktreeBranch: WorktreeMode == WorktreeMode.Shared
                    ? (sharedBranch ?? "")
                    : m.WorktreeBranch,
                null,
                new Dictionary<string, string>()))
            .ToList();

        // When no team is selected, the trimmed project name doubles as the team name.
        var projectTeam = new ProjectTeam(
            Name: SelectedTeam?.Name ?? Name.Trim(),
            Description: SelectedTeam?.Description,
            Notes: SelectedTeam?.Notes ?? "",
            Agents: agents);

        // SharedWorktreePath stays null in PerMember mode; CreatedAt is stamped in UTC.
        var project = new StoredProject(
            Slug: projectSlug,
            Name: Name.Trim(),
            CreatedAt: DateTimeOffset.UtcNow,
            RepoPath: RepoPath,
            BaseBranch: SelectedBranch,
            WorktreeMode: WorktreeMode,
            SharedWorktreePath: sharedWorktreePath,
            Notes: "",
            Team: projectTeam);

        // Saving comes after all worktrees are added; the saved project is also CreateCommand's
        // output value.
        await _projectStore.SaveAsync(project);
        return project;
    }

    /// <summary>
    /// Blocks on the store's project list and then appends -2, -3 and so on. For example, if "demo"
    /// and "demo-2" exist, the result is "demo-3". The comparison is ordinal, so "Demo" does not
    /// clash with "demo".
    /// </summary>
    private string UniqueSlug(string desired)
    {
        var existing = _projectStore.ListAsync().GetAwaiter().GetResult()
            .Select(p => p.Slug).ToHashSet(StringComparer.Ordinal);
        if (!existing.Contains(desired)) return desired;
        for (int i = 2; ; i++)
        {
            var candidate = $"{desired}-{i}";
            if (!existing.Contains(candidate)) return candidate;
        }
    }
}

/// <summary>
/// One row of the editable roster inside <see cref="NewProjectDialogViewModel"/>.
/// Pre-populated from the selected team's members but lets the user remove
/// rows or change the model before committing.
/// </summary>
public sealed class ProjectMemberDraftViewModel : ReactiveObject
{
    private string _name;
    private ModelEntry? _selectedModel;
    private string _systemPrompt;
    private string? _worktreeBranch;
    /// <summary>
    /// Drafts start included, so a freshly selected team is built in full unless the user opts
    /// members out.
    /// </summary>
    private bool _isIncluded = true;
    private bool _isExpanded = false;

    public ProjectMemberDraftViewModel(StoredMember seed, IReadOnlyList<ModelEntry> availableModels)
    {
        Slug = seed.Slug;
        _name = seed.Name;
        // Per-member agent type. Two codex members
        // in the same team get drafts with different AgentType values.
        AgentType = seed.AgentType;
        Tools = seed.Tools;
        AvailableModels = availableModels;
        // Picks the model whose Id matches the seed's model, falling back to the first available
        // model. With no models at all, SelectedModel is null and the saved Model is null.
        _selectedModel = availableModels.FirstOrDefault(m => m.Id == seed.Model)
                         ?? availableModels.FirstOrDefault();
        _systemPrompt = seed.SystemPrompt;
        // Default branch suffix is derived from the member's slug.
        _worktreeBranch = $"agent/{seed.Slug}";
    }

    /// <summary>The member's canonical identifier (= StoredMember.Slug).</summary>
    public string Slug { get; }

    /// <summary>The seed member's AgentType — fixed at construction.</summary>
    public string AgentType { get; }

    /// <summary>The seed member's enabled tools — fixed at construction.</summary>
    public IReadOnlyList<string> Tools { get; }

    /// <summary>Models the underlying runtime exposes; sourced from the catalog at seed time.</summary>
    public IReadOnlyList<ModelEntry> AvailableModels { get; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public ModelEntry? SelectedModel
    {
        get => _selectedModel;
        set => this.RaiseAndSetIfChanged(ref _selectedModel, value);
    }

    public string SystemPrompt
    {
        get => _systemPrompt;
        set => this.RaiseAndSetIfChanged(ref _systemPrompt, value);
    }

    /// <summary>
    /// Branch name to create for THIS member's worktree when the project
    /// uses WorktreeMode.PerMember. Defaults to "agent/" + slug; the user
    /// can edit per-member. Ignored in WorktreeMode.Shared.
    /// </summary>
    public string? WorktreeBranch
    {
        get => _worktreeBranch;
        set => this.RaiseAndSetIfChanged(ref _worktreeBranch, value);
    }

    /// <summary>Set false to exclude this agent from the resulting project team.</summary>
    public bool IsIncluded
    {
        get => _isIncluded;
        set => this.RaiseAndSetIfChanged(ref _isIncluded, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }
}
