/*
 * Edits one team's name, description, notes and member roster through an ITeamStore, keeping a
 * cached copy of the team in _loaded that every save, add, delete and member-editor callback
 * rewrites. LoadAsync must run first: until it finds the team and sets _loaded, save and add do
 * nothing. Member rows flow from a slug-keyed SourceCache through a main-thread binding into
 * Members. Selecting a row disposes the previous MemberEditorViewModel and builds one for that
 * member, whose save callback refreshes both the summary row and the cached team so a later team
 * save keeps the member edits.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;

using DynamicData;
using DynamicData.Binding;

using ReactiveUI;

using Singular.Core.Teams;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// Per-team detail view-model. Owns the team's editable top-level fields
/// (name, description, notes) plus the members roster. Selecting a member
/// in the left list swaps <see cref="Editor"/> to a fresh
/// <see cref="MemberEditorViewModel"/> bound to that member.
/// </summary>
public sealed class TeamDetailViewModel : ReactiveObject, IDisposable
{
    private readonly string _slug;
    private readonly ITeamStore _store;
    private readonly IAgentCatalog _catalog;
    private readonly Action<string>? _onTeamRenamed;

    /// <summary>
    /// Team as last loaded or saved; null until LoadAsync finds the team, and the commands that
    /// need it return early while it is null.
    /// </summary>
    private StoredTeam? _loaded;

    public TeamDetailViewModel(
        string slug,
        ITeamStore store,
        IAgentCatalog catalog,
        Action<string>? onTeamRenamed = null)
    {
        _slug = slug;
        _store = store;
        _catalog = catalog;
        _onTeamRenamed = onTeamRenamed;

        // Cache changes reach Members only after hopping to the main-thread scheduler, so Members
        // can trail a direct edit of _members.
        _members.Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out var members)
            .Subscribe()
            .DisposeWith(_subs);
        Members = members;

        SaveTeamCommand = ReactiveCommand.CreateFromTask(SaveTeamAsync);
        AddMemberCommand = ReactiveCommand.CreateFromTask(AddMemberAsync);
        // Enabled only while a member is selected.
        DeleteSelectedMemberCommand = ReactiveCommand.CreateFromTask(
            DeleteSelectedMemberAsync,
            this.WhenAnyValue(x => x.SelectedMember).Select(m => m is not null));

        // WhenAnyValue also emits the initial null, so the editor starts out null; each later
        // selection change rebuilds it.
        this.WhenAnyValue(x => x.SelectedMember)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(OnSelectedMemberChanged)
            .DisposeWith(_subs);
    }

    public string Slug => _slug;

    public ReadOnlyObservableCollection<MemberSummaryViewModel> Members { get; }

    private string _name = "";
    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

    private string? _description;
    public string? Description { get => _description; set => this.RaiseAndSetIfChanged(ref _description, value); }

    private string _notes = "";
    public string Notes { get => _notes; set => this.RaiseAndSetIfChanged(ref _notes, value); }

    private MemberSummaryViewModel? _selectedMember;
    public MemberSummaryViewModel? SelectedMember { get => _selectedMember; set => this.RaiseAndSetIfChanged(ref _selectedMember, value); }

    private MemberEditorViewModel? _editor;
    public MemberEditorViewModel? Editor { get => _editor; private set => this.RaiseAndSetIfChanged(ref _editor, value); }

    public ReactiveCommand<Unit, Unit> SaveTeamCommand { get; }
    public ReactiveCommand<Unit, Unit> AddMemberCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSelectedMemberCommand { get; }

    public async Task LoadAsync()
    {
        var team = await _store.GetAsync(_slug);
        // An unknown slug leaves the fields at their defaults and _loaded null, which keeps save
        // and add inert.
        if (team is null) return;
        _loaded = team;
        Name = team.Name;
        Description = team.Description;
        Notes = team.Notes;
        // Clear and re-add inside one Edit, so a reload replaces the roster as a single change
        // set.
        _members.Edit(u =>
        {
            u.Clear();
            foreach (var m in team.Members)
                u.AddOrUpdate(new MemberSummaryViewModel(m));
        });
    }

    /// <summary>
    /// Keyed by member slug, so AddOrUpdate with an existing slug replaces that row instead of
    /// adding a second.
    /// </summary>
    private readonly SourceCache<MemberSummaryViewModel, string> _members = new(m => m.Slug);
    private readonly System.Reactive.Disposables.CompositeDisposable _subs = new();

    private async Task SaveTeamAsync()
    {
        if (_loaded is null) return;
        // A blank or whitespace name becomes "Untitled team", a blank description becomes null,
        // and notes are kept untrimmed; members come from _loaded, which already holds edits made
        // through the member editor.
        var updated = _loaded with
        {
            Name = Name.Trim().Length == 0 ? "Untitled team" : Name.Trim(),
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            Notes = Notes,
        };
        await _store.SaveAsync(updated);
        _loaded = updated;
        // Runs only after the store write succeeds; if SaveAsync throws, _loaded and the caller's
        // row are left unchanged.
        _onTeamRenamed?.Invoke(updated.Name);
    }

    private async Task AddMemberAsync()
    {
        if (_loaded is null) return;
        // Takes the first free slug in the order member, member-1, member-2; with member and
        // member-1 taken, the loop yields member-2.
        var existingSlugs = _members.Keys.ToHashSet(StringComparer.Ordinal);
        var newSlug = "member";
        var n = 1;
        while (existingSlugs.Contains(newSlug)) { newSlug = $"member-{n++}"; }
        // Falls back to "claude.code" when the catalog lists no agent types.
        var firstType = _catalog.AvailableTypes.FirstOrDefault()?.AgentType ?? "claude.code";
        var member = new StoredMember(
            Slug: newSlug,
            Name: "New member",
            AgentType: firstType,
            Model: null,
            Tools: Array.Empty<string>(),
            SystemPrompt: "",
            Extra: new Dictionary<string, string>());
        await _store.SaveMemberAsync(_slug, member);
        var summary = new MemberSummaryViewModel(member);
        _members.AddOrUpdate(summary);
        // The new member must be in _loaded before it is selected, because OnSelectedMemberChanged
        // looks it up there with First, which throws on a miss.
        _loaded = _loaded with { Members = (_loaded.Members.Append(member)).ToList() };
        // The bound Members list takes the row on the main-thread scheduler; wait so the list can show it selected.
        await Observable.Return(0).ObserveOn(RxSchedulers.MainThreadScheduler);
        SelectedMember = summary;
    }

    private async Task DeleteSelectedMemberAsync()
    {
        var current = SelectedMember;
        if (current is null || _loaded is null) return;
        // The store delete runs first; if it throws, the row and the cache keep the member.
        await _store.DeleteMemberAsync(_slug, current.Slug);
        _members.Remove(current.Slug);
        _loaded = _loaded with
        {
            Members = _loaded.Members.Where(m => m.Slug != current.Slug).ToList(),
        };
        // Clearing the selection makes OnSelectedMemberChanged dispose the editor and set it to
        // null.
        SelectedMember = null;
    }

    private void OnSelectedMemberChanged(MemberSummaryViewModel? summary)
    {
        // The old editor is disposed before any replacement, including when the selection clears.
        Editor?.Dispose();
        if (summary is null || _loaded is null)
        {
            Editor = null;
            return;
        }
        // Relies on LoadAsync and AddMemberAsync keeping _loaded and the row cache in step, since
        // First throws if the slug is absent.
        var stored = _loaded.Members.First(m => m.Slug == summary.Slug);
        Editor = new MemberEditorViewModel(
            _slug,
            stored,
            _store,
            _catalog,
            saved =>
            {
                // Sync the summary row when the member is renamed / swapped agent type.
                summary.Update(saved);
                // Keep our cached `_loaded` in step with what's on disk so a later
                // team-level Save preserves the per-member edits.
                if (_loaded is null) return;
                // Replaces the member by slug in a fresh list; a saved member no longer in the
                // cache, for example one deleted meanwhile, is ignored.
                var idx = _loaded.Members.ToList().FindIndex(m => m.Slug == saved.Slug);
                if (idx >= 0)
                {
                    var copy = _loaded.Members.ToList();
                    copy[idx] = saved;
                    _loaded = _loaded with { Members = copy };
                }
            });
    }

    /// <summary>
    /// Stops the member binding and the selection subscription, then disposes the current editor.
    /// </summary>
    public void Dispose()
    {
        _subs.Dispose();
        Editor?.Dispose();
    }
}

/// <summary>
/// Compact left-list row for a team-member entry. Holds just enough state
/// to render name + agent kind + drive a foreign-key style selection in
/// the parent detail view-model.
/// </summary>
public sealed class MemberSummaryViewModel : ReactiveObject
{
    public MemberSummaryViewModel(StoredMember m)
    {
        Slug = m.Slug;
        _name = m.Name;
        _agentType = m.AgentType;
    }

    public string Slug { get; }

    private string _name;
    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

    private string _agentType;
    public string AgentType { get => _agentType; set => this.RaiseAndSetIfChanged(ref _agentType, value); }

    /// <summary>
    /// Refreshes only name and agent type; the slug is the cache key and stays fixed.
    /// </summary>
    public void Update(StoredMember m)
    {
        Name = m.Name;
        AgentType = m.AgentType;
    }
}
