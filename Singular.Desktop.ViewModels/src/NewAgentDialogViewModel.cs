using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ReactiveUI;
using Singular.Contracts;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

public sealed partial class NewAgentDialogViewModel : ReactiveObject
{
    private readonly IGitService? _git;
    private readonly Func<Task<string?>>? _folderPicker;
    private string? _lastSuggestedBranch;
    private AgentTypeEntry? _selectedType;
    private IReadOnlyList<ModelEntry> _availableModels;
    private ModelEntry? _selectedModel;
    /// <summary>
    /// Created once per dialog, so a retried Create after a failure reuses the same agent id.
    /// </summary>
    private readonly AgentId _agentId = AgentId.New();

    public NewAgentDialogViewModel(
        IAgentCatalog catalog,
        IGitService? git = null,
        Func<Task<string?>>? folderPicker = null,
        string? worktreesRoot = null)
    {
        _git = git;
        _folderPicker = folderPicker;
        // Callers may pass an app-specific root; otherwise fall back to the
        // roaming application-data folder.
        WorktreesRoot = worktreesRoot
            ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Singular", "worktrees");
        AvailableTypes = catalog.AvailableTypes;
        // Initialise via the backing fields directly so no change
        // notifications fire before the subscriptions below are in place.
        _selectedType  = AvailableTypes.FirstOrDefault();
        // Empty list, not null, when there is no type, so FirstOrDefault below is safe.
        _availableModels = _selectedType?.AvailableModels ?? [];
        _selectedModel = AvailableModels.FirstOrDefault();

        // When the selected agent type changes, refresh the model list and
        // pick its preferred default so we never submit a model id that
        // belongs to a different adapter family (e.g. claude model on codex).
        this.WhenAnyValue(x => x.SelectedType)
            .Subscribe(t =>
            {
                // WhenAnyValue emits the current value on subscribe, so this also runs once at
                // construction.
                AvailableModels = t?.AvailableModels ?? [];
                // Null when the type offers no models, which keeps Create disabled.
                SelectedModel = AvailableModels.FirstOrDefault();
            });

        // Debounce repo path edits → probe git state.
        this.WhenAnyValue(x => x.RepoPath)
            .Throttle(TimeSpan.FromMilliseconds(150), RxSchedulers.MainThreadScheduler)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async _ => await RefreshRepoStateAsync());

        // Auto-suggest a worktree branch name from the repo branch — but only
        // if the user hasn't typed their own. We track the last auto-suggested
        // value so we can detect "user-overridden".
        this.WhenAnyValue(x => x.SelectedBranch)
            .Subscribe(branch =>
            {
                // Example: SelectedBranch "main" suggests "agent/main"; a blank branch suggests
                // null.
                var suggestion = string.IsNullOrWhiteSpace(branch)
                    ? null
                    : "agent/" + branch;
                // Overwrite only a blank name or one still equal to the last suggestion, so a name
                // the user typed survives later branch changes.
                if (string.IsNullOrWhiteSpace(WorktreeBranchName) ||
                    WorktreeBranchName == _lastSuggestedBranch)
                {
                    WorktreeBranchName = suggestion;
                }
                // Always record the newest suggestion, even when it was not applied, so the next
                // comparison is against it.
                _lastSuggestedBranch = suggestion;
            });

        // WorktreePath is computed, so nothing raises its change on its own; re-raise it when
        // these inputs change so the preview stays current.
        this.WhenAnyValue(x => x.WorktreeBranchName, x => x.UseWorktree)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(WorktreePath)));

        ChooseRepoCommand = ReactiveCommand.CreateFromTask(ChooseRepoAsync);

        // Enabled only when the last probe reported the folder is not a repo.
        var canInitialize = this.WhenAnyValue(
            x => x.RepoPath,
            x => x.IsRepo,
            (p, r) => !string.IsNullOrWhiteSpace(p) && r == false);
        InitializeRepoCommand = ReactiveCommand.CreateFromTask(InitializeRepoAsync, canInitialize);

        // Inline new-branch flow — toggle IsCreatingBranch to swap the row
        // layout, then run `git branch <name> <source>` on confirm.
        StartCreateBranchCommand = ReactiveCommand.Create(() =>
        {
            // Clear first so text from an earlier cancelled attempt does not reappear.
            NewBranchName = null;
            IsCreatingBranch = true;
        });
        CancelCreateBranchCommand = ReactiveCommand.Create(() =>
        {
            IsCreatingBranch = false;
            NewBranchName = null;
        });
        // A branch can be created only in a probed repo and only with a non-blank name.
        var canConfirmBranch = this.WhenAnyValue(
            x => x.NewBranchName,
            x => x.IsRepo,
            (n, r) => r && !string.IsNullOrWhiteSpace(n));
        ConfirmCreateBranchCommand = ReactiveCommand.CreateFromTask(
            ConfirmCreateBranchAsync, canConfirmBranch);

        // Create needs a name, type and model. With no repo path the agent has no workdir. With a
        // path, the probe must have found a repo, and a worktree also needs a non-blank branch
        // name.
        var canCreate = this.WhenAnyValue(
            x => x.Name,
            x => x.SelectedType,
            x => x.SelectedModel,
            x => x.RepoPath,
            x => x.IsRepo,
            x => x.SelectedBranch,
            x => x.UseWorktree,
            x => x.WorktreeBranchName,
            (n, t, m, rp, r, b, w, wb) =>
                !string.IsNullOrWhiteSpace(n) && t is not null && m is not null &&
                (string.IsNullOrEmpty(rp) || (r && (!w || !string.IsNullOrWhiteSpace(wb)))));
        CreateCommand = ReactiveCommand.CreateFromTask<AgentDefinition>(BuildAsync, canCreate);
        CancelCommand = ReactiveCommand.Create(static () => { });

        // Surface failures from BuildAsync in the status line instead of
        // letting them reach the default exception handler.
        CreateCommand.ThrownExceptions
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(ex => StatusMessage = "Create failed: " + ex.Message);
    }

    public IReadOnlyList<AgentTypeEntry> AvailableTypes { get; }

    /// <summary>
    /// Where we'd put a new worktree of this agent if the user ticks the box.
    /// Exposed read-only so the form can show a preview before Create.
    /// Defaults to a <c>Singular\worktrees</c> folder under the roaming
    /// application-data directory unless the caller supplies a root.
    /// </summary>
    public string WorktreesRoot { get; }

    public string Name
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "";

    public AgentTypeEntry? SelectedType
    {
        get => _selectedType;
        set => this.RaiseAndSetIfChanged(ref _selectedType, value);
    }

    /// <summary>Models offered by the currently-selected agent type.</summary>
    public IReadOnlyList<ModelEntry> AvailableModels
    {
        get => _availableModels;
        private set => this.RaiseAndSetIfChanged(ref _availableModels, value);
    }

    public ModelEntry? SelectedModel
    {
        get => _selectedModel;
        set => this.RaiseAndSetIfChanged(ref _selectedModel, value);
    }

    /// <summary>
    /// Optional override of the selected provider's default system prompt.
    /// Empty / whitespace → leave the adapter's default in place. Forwarded as
    /// <c>"system"</c> in the agent definition's config.
    /// </summary>
    public string? SystemPrompt
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Picked directory — may or may not be a git repo.</summary>
    public string? RepoPath
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool IsRepo
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public IReadOnlyList<string> AvailableBranches
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    } = [];

    public string? SelectedBranch
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public bool UseWorktree
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = true;

    public string? WorktreeBranchName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Status line surfaced in the dialog — populated when the user takes an
    /// action that doesn't immediately close the dialog (Initialize, etc.) or
    /// when a command fails.
    /// </summary>
    public string? StatusMessage
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string WorktreePath =>
        System.IO.Path.Combine(WorktreesRoot, AgentFolderName());

    public ReactiveCommand<Unit, Unit> ChooseRepoCommand { get; }

    /// <summary>
    /// Runs <c>git init</c> (or its IGitService equivalent) on RepoPath and
    /// re-probes. Disabled while RepoPath is empty or already a git repo.
    /// </summary>
    public ReactiveCommand<Unit, Unit> InitializeRepoCommand { get; }

    /// <summary>
    /// Toggles the inline new-branch sub-form. Opens an empty text box; on
    /// confirm the branch is created off <c>SelectedBranch</c>.
    /// </summary>
    public ReactiveCommand<Unit, Unit> StartCreateBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> ConfirmCreateBranchCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCreateBranchCommand { get; }

    public ReactiveCommand<Unit, AgentDefinition> CreateCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>True while the user is typing a new branch name inline; the
    /// View uses this to swap the branch row between combo-box and text-box.</summary>
    public bool IsCreatingBranch
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>Name the user typed for the new branch (no refs/heads/ prefix).</summary>
    public string? NewBranchName
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Example: "  My Agent!! " becomes "my-agent"; blank input gives "".
    /// </summary>
    private static string Slug(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Lowercase, replace every non-letter/digit with '-', collapse runs.
        var slug = new string(raw.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        return slug.Trim('-');
    }

    private async Task ChooseRepoAsync()
    {
        if (_folderPicker is null) return;
        var path = await _folderPicker();
        if (!string.IsNullOrEmpty(path))
            RepoPath = path;
    }

    /// <summary>
    /// Creates the new branch off <see cref="SelectedBranch"/> (if any) and
    /// refreshes the branch list. On success the new branch becomes the
    /// SelectedBranch so the worktree-create flow naturally branches off it.
    /// </summary>
    private async Task ConfirmCreateBranchAsync()
    {
        if (_git is null || string.IsNullOrWhiteSpace(RepoPath) || string.IsNullOrWhiteSpace(NewBranchName))
        {
            return;
        }
        // Trim so surrounding spaces never reach git.
        var newName = NewBranchName.Trim();
        // Capture the source before the refresh below, which resets SelectedBranch to main, master
        // or the first branch.
        var source = SelectedBranch;
        try
        {
            await _git.CreateBranchAsync(RepoPath, newName, source);
            StatusMessage = source is null ? "Created branch " + newName : "Created branch " + newName + " off " + source;
            IsCreatingBranch = false;
            NewBranchName = null;
            await RefreshRepoStateAsync();
            // Auto-select the new branch.
            SelectedBranch = AvailableBranches.FirstOrDefault(b => b == newName) ?? SelectedBranch;
        }
        catch (Exception ex)
        {
            StatusMessage = "git branch failed: " + ex.Message;
        }
    }

    private async Task InitializeRepoAsync()
    {
        if (_git is null || string.IsNullOrWhiteSpace(RepoPath))
        {
            return;
        }
        try
        {
            await _git.InitAsync(RepoPath);
            StatusMessage = "Initialized empty git repo in " + RepoPath;
            await RefreshRepoStateAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "git init failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs 150 ms after the last RepoPath edit, including the initial null value, and again after
    /// init or branch creation.
    /// </summary>
    private async Task RefreshRepoStateAsync()
    {
        if (_git is null || string.IsNullOrWhiteSpace(RepoPath) || !System.IO.Directory.Exists(RepoPath))
        {
            // Clearing SelectedBranch also clears an auto-suggested worktree branch name, but not
            // one the user typed.
            IsRepo = false;
            AvailableBranches = [];
            SelectedBranch = null;
            return;
        }
        // A probe that finishes after the path changed again leaves the state to the newer one.
        var path = RepoPath;
        try
        {
            var isRepo = await _git.IsRepoAsync(path);
            if (path != RepoPath) return;
            IsRepo = isRepo;
            if (IsRepo)
            {
                var branches = await _git.ListBranchesAsync(path);
                if (path != RepoPath) return;
                AvailableBranches = branches;
                // Prefer main or master, else the first branch; an empty list leaves the selection
                // null.
                SelectedBranch = branches.FirstOrDefault(b => b is "main" or "master")
                                 ?? branches.FirstOrDefault();
            }
            else
            {
                AvailableBranches = [];
                SelectedBranch = null;
            }
        }
        catch (Exception ex)
        {
            // A git probe failure shouldn't kill the dialog. Surface the
            // message and default to "not a repo" so Create can still run
            // with the user's path.
            StatusMessage = "git probe failed: " + ex.Message;
            // Branch list and selection keep their previous values here.
            IsRepo = false;
        }
    }

    private async Task<AgentDefinition> BuildAsync()
    {
        // Keys written: "system", "model", "git_branch" and "workdir", each as a JSON string.
        var cfg = new Dictionary<string, JsonElement>();
        if (!string.IsNullOrWhiteSpace(SystemPrompt)) AddString("system", SystemPrompt!);
        if (SelectedModel is not null) AddString("model", SelectedModel.Id);

        string? workdir = null;
        if (!string.IsNullOrWhiteSpace(RepoPath) && IsRepo)
        {
            // Without a git service a worktree cannot be made, so the repo folder itself becomes
            // the workdir.
            if (UseWorktree && _git is not null)
            {
                // Worktree path lives under WorktreesRoot.
                var target = WorktreePath;
                // Create the parent folder so adding the worktree has somewhere to go.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                // canCreate guarantees a non-blank name whenever a repo path is set and
                // UseWorktree is on.
                var newBranch = WorktreeBranchName!.Trim();
                // The new branch starts from SelectedBranch. If this throws, cfg gets no workdir
                // and the exception reaches ThrownExceptions, which sets StatusMessage.
                await _git.AddWorktreeAsync(RepoPath!, target, newBranch, SelectedBranch);
                workdir = target;
                AddString("git_branch", newBranch);
            }
            else
            {
                workdir = RepoPath;
                // Record the branch only if one is selected; the agent then works in the repo on
                // that branch.
                if (!string.IsNullOrWhiteSpace(SelectedBranch)) AddString("git_branch", SelectedBranch!);
            }
        }

        // Always record the resolved workdir — when omitted the adapter falls
        // back to its own cwd, which is a different directory when Singular is
        // launched from an installed location rather than the repo root.
        if (workdir is not null) AddString("workdir", workdir);

        return new AgentDefinition(
            Id: _agentId,
            Name: Name.Trim(),
            AgentType: SelectedType!.AgentType,
            TeamId: null,
            Config: cfg);

        void AddString(string key, string value)
        {
            // Clone so the element outlives the parsed document.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
            cfg[key] = doc.RootElement.Clone();
        }
    }
}
