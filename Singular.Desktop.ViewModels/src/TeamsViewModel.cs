/*
 * Lists the teams held by an ITeamStore and hosts one TeamDetailViewModel for whichever team is
 * selected. InitializeAsync or RefreshCommand fills a slug-keyed SourceCache whose changes reach
 * the bound Teams collection on the main-thread scheduler. Selecting a team disposes the previous
 * detail, creates a new one and starts its load without awaiting it, and the detail reports saved
 * names back to the matching row. Store failures in refresh, create, delete and detail load are
 * caught and shown in StatusMessage instead of being thrown.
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
/// Team-authoring screen view-model. The station owns a flat list of teams
/// plus a single "selected team" slot; the detail panel on the right follows
/// selection.
/// </summary>
public sealed class TeamsViewModel : ReactiveObject, IDisposable
{
    private readonly ITeamStore _store;
    private readonly IAgentCatalog _catalog;

    public TeamsViewModel(ITeamStore store, IAgentCatalog catalog)
    {
        _store = store;
        _catalog = catalog;

        // Teams is updated on the main-thread scheduler, so it can trail a direct edit of _teams.
        _teams.Connect()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out var teams)
            .Subscribe()
            .DisposeWith(_subs);
        Teams = teams;

        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        NewTeamCommand = ReactiveCommand.CreateFromTask(NewTeamAsync);
        // Enabled only while a team is selected.
        DeleteSelectedTeamCommand = ReactiveCommand.CreateFromTask(
            DeleteSelectedTeamAsync,
            this.WhenAnyValue(x => x.SelectedTeam).Select(t => t is not null));

        // Emits the initial null and every later selection; each value replaces Detail.
        this.WhenAnyValue(x => x.SelectedTeam)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(OnSelectedTeamChanged)
            .DisposeWith(_subs);
    }

    public ReadOnlyObservableCollection<TeamSummaryViewModel> Teams { get; }

    private TeamSummaryViewModel? _selectedTeam;
    public TeamSummaryViewModel? SelectedTeam
    {
        get => _selectedTeam;
        set => this.RaiseAndSetIfChanged(ref _selectedTeam, value);
    }

    private TeamDetailViewModel? _detail;
    public TeamDetailViewModel? Detail
    {
        get => _detail;
        private set => this.RaiseAndSetIfChanged(ref _detail, value);
    }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> NewTeamCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSelectedTeamCommand { get; }

    public async Task InitializeAsync()
    {
        await RefreshAsync();
    }

    private readonly SourceCache<TeamSummaryViewModel, string> _teams = new(t => t.Slug);
    private readonly System.Reactive.Disposables.CompositeDisposable _subs = new();

    private async Task RefreshAsync()
    {
        try
        {
            var list = await _store.ListAsync();
            // Reconciles the cache with the store: existing rows are updated in place so the same
            // objects, including SelectedTeam, survive, new slugs are added and missing ones
            // removed; with rows {a, b} and a store list {b, c}, b is updated, c added and a
            // removed.
            _teams.Edit(u =>
            {
                var keep = new HashSet<string>(StringComparer.Ordinal);
                foreach (var team in list)
                {
                    keep.Add(team.Slug);
                    if (_teams.Lookup(team.Slug).HasValue) _teams.Lookup(team.Slug).Value!.Update(team);
                    else u.AddOrUpdate(new TeamSummaryViewModel(team));
                }
                // ToList copies the stale keys before any are removed.
                foreach (var k in _teams.Keys.Except(keep, StringComparer.Ordinal).ToList())
                    u.Remove(k);
            });
            // The count comes from the store list, for example "3 team(s).".
            StatusMessage = $"{list.Count} team(s).";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Load failed: {ex.Message}";
        }
    }

    private async Task NewTeamAsync()
    {
        var baseSlug = "untitled";
        var slug = baseSlug;
        var n = 1;
        // Tries untitled, then untitled-1, untitled-2 until no cached row has that slug.
        while (_teams.Lookup(slug).HasValue) { slug = $"{baseSlug}-{n++}"; }

        var team = new StoredTeam(
            Slug: slug,
            Name: "Untitled team",
            Description: null,
            Notes: "",
            Members: Array.Empty<StoredMember>());

        try
        {
            await _store.SaveAsync(team);
            // The row is added only after the store save succeeds.
            _teams.AddOrUpdate(new TeamSummaryViewModel(team));
            // The bound Teams list takes the row on the main-thread scheduler; wait so the list can show it selected.
            await Observable.Return(0).ObserveOn(RxSchedulers.MainThreadScheduler);
            // The lookup finds the row added just above.
            SelectedTeam = _teams.Lookup(slug).Value;
            StatusMessage = $"Created {team.Name}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Create failed: {ex.Message}";
        }
    }

    private async Task DeleteSelectedTeamAsync()
    {
        var current = SelectedTeam;
        if (current is null) return;
        try
        {
            // The row is removed only after the store delete succeeds; on failure the team stays
            // listed and selected.
            await _store.DeleteTeamAsync(current.Slug);
            _teams.Remove(current.Slug);
            // Clearing the selection makes OnSelectedTeamChanged dispose the detail.
            SelectedTeam = null;
            StatusMessage = $"Deleted {current.Name}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
        }
    }

    private void OnSelectedTeamChanged(TeamSummaryViewModel? team)
    {
        // The old detail is disposed before a replacement is created, including when the selection
        // clears.
        Detail?.Dispose();
        if (team is null)
        {
            Detail = null;
            return;
        }
        // The rename callback changes only the row's name; its member count keeps the value from
        // the last refresh.
        Detail = new TeamDetailViewModel(team.Slug, _store, _catalog, renamedTo =>
        {
            // Keep the left-list summary synced when the user renames the team in
            // the detail's Save flow.
            team.Update(renamedTo);
        });
        // Not awaited, so the detail shows default fields until the load finishes; a failed load is
        // reported.
        _ = LoadDetail(Detail);

        // Catches load errors so the discarded task ends in a status message instead of an
        // unobserved fault.
        async Task LoadDetail(TeamDetailViewModel detail)
        {
            try { await detail.LoadAsync(); }
            catch (Exception ex) { StatusMessage = $"Load failed: {ex.Message}"; }
        }
    }

    /// <summary>
    /// Stops the team binding and the selection subscription, then disposes the current detail.
    /// </summary>
    public void Dispose()
    {
        _subs.Dispose();
        Detail?.Dispose();
    }
}

/// <summary>
/// Compact left-list row for a team. Holds just the slug + a refreshable
/// display string + member count so the list re-renders cheaply when a
/// team's detail view-model commits a rename.
/// </summary>
public sealed class TeamSummaryViewModel : ReactiveObject
{
    public TeamSummaryViewModel(StoredTeam t)
    {
        Slug = t.Slug;
        _name = t.Name;
        _memberCount = t.Members.Count;
    }

    public string Slug { get; }

    private string _name;
    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

    private int _memberCount;
    public int MemberCount { get => _memberCount; set => this.RaiseAndSetIfChanged(ref _memberCount, value); }

    /// <summary>
    /// Used by refresh to copy both the name and the member count from the stored team.
    /// </summary>
    public void Update(StoredTeam t)
    {
        Name = t.Name;
        MemberCount = t.Members.Count;
    }

    /// <summary>
    /// Changes only the name; MemberCount keeps its last value.
    /// </summary>
    internal void Update(string newName)
    {
        Name = newName;
    }
}
