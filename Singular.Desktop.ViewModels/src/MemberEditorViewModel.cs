/*
 * Edits one stored team member through bindable properties, while a last-saved snapshot stays
 * untouched until a save succeeds. A WhenAnyValue subscription recomputes IsDirty by comparing the
 * edited fields with that snapshot, and IsDirty gates both commands. Saving normalizes the fields
 * into a copy of the snapshot and writes it through the team store. It then replaces the snapshot
 * and passes the copy to the save callback. Reverting reloads the snapshot into the fields, and
 * LoadFrom must run before the subscription is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables.Fluent;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Singular.Core.Teams;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>
/// Binds to a <see cref="StoredMember"/>. Edits mutate the view model only;
/// the Save command persists via the team store and signals the parent so
/// the UI can update instantly.
/// </summary>
public sealed class MemberEditorViewModel : ReactiveObject, System.IDisposable
{
    private readonly string _teamSlug;
    private readonly ITeamStore _store;
    private readonly System.Action<StoredMember> _onSaved;
    /// <summary>
    /// The dirty comparison and Revert both read this last-saved state, and only a successful save
    /// replaces it.
    /// </summary>
    private StoredMember _snapshot;
    private readonly System.Reactive.Disposables.CompositeDisposable _subs = new();

    private string _name = "";
    private AgentTypeEntry? _selectedAgentType;
    private string? _model;
    private string _toolsText = "";
    private string _systemPrompt = "";
    private bool _isDirty;
    private string? _status;

    public MemberEditorViewModel(
        string teamSlug,
        StoredMember member,
        ITeamStore store,
        IAgentCatalog catalog,
        System.Action<StoredMember> onSaved)
    {
        _teamSlug = teamSlug;
        _store = store;
        _onSaved = onSaved;
        _snapshot = member;

        AvailableAgentTypes = catalog.AvailableTypes;

        // Populate initial values without tripping the dirty flag.
        LoadFrom(member);

        // Wire dirty-tracking after the initial load so it's not immediately dirty.
        this.WhenAnyValue(
                x => x.Name, x => x.SelectedAgentType, x => x.Model, x => x.ToolsText, x => x.SystemPrompt)
            .Subscribe(_ => IsDirty = !MatchesSnapshot())
            .DisposeWith(_subs);

        // Both commands are enabled only while IsDirty is true, and ReactiveCommand also keeps
        // SaveCommand disabled while a save is running. WhenAnyValue above emits once on
        // subscribe, so IsDirty has already been computed from the loaded values by this point.
        SaveCommand    = ReactiveCommand.CreateFromTask(SaveAsync, this.WhenAnyValue(x => x.IsDirty));
        RevertCommand  = ReactiveCommand.Create(Revert, this.WhenAnyValue(x => x.IsDirty));
    }

    public string Slug => _snapshot.Slug;

    /// <summary>Choices for the agent type combo box.</summary>
    public IReadOnlyList<AgentTypeEntry> AvailableAgentTypes { get; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    /// <summary>Selected entry from <see cref="AvailableAgentTypes"/>.</summary>
    public AgentTypeEntry? SelectedAgentType
    {
        get => _selectedAgentType;
        set => this.RaiseAndSetIfChanged(ref _selectedAgentType, value);
    }

    public string? Model
    {
        get => _model;
        set => this.RaiseAndSetIfChanged(ref _model, value);
    }

    public string ToolsText
    {
        get => _toolsText;
        set => this.RaiseAndSetIfChanged(ref _toolsText, value);
    }

    public string SystemPrompt
    {
        get => _systemPrompt;
        set => this.RaiseAndSetIfChanged(ref _systemPrompt, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set => this.RaiseAndSetIfChanged(ref _isDirty, value);
    }

    public string? Status
    {
        get => _status;
        private set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> RevertCommand { get; }

    private void LoadFrom(StoredMember m)
    {
        _name          = m.Name;
        // If the stored agent type is not in the catalog, the first entry is chosen, or null for
        // an empty catalog. That mismatch with the stored type makes the editor dirty from the
        // start.
        _selectedAgentType = AvailableAgentTypes.FirstOrDefault(t => t.AgentType == m.AgentType)
                             ?? (AvailableAgentTypes.Count > 0 ? AvailableAgentTypes[0] : null);
        _model         = m.Model;
        // Tools are shown joined with ", ", so ["read", "write"] becomes "read, write".
        // MatchesSnapshot rebuilds the same string to compare against.
        _toolsText     = string.Join(", ", m.Tools);
        _systemPrompt  = m.SystemPrompt;
        // Backing fields are set directly so no setter runs, then every property is raised
        // together. During Revert those notifications rerun the dirty check, which now finds a
        // match.
        _isDirty       = false;
        this.RaisePropertyChanged(nameof(Name));
        this.RaisePropertyChanged(nameof(SelectedAgentType));
        this.RaisePropertyChanged(nameof(Model));
        this.RaisePropertyChanged(nameof(ToolsText));
        this.RaisePropertyChanged(nameof(SystemPrompt));
        this.RaisePropertyChanged(nameof(IsDirty));
    }

    private bool MatchesSnapshot()
    {
        // A null agent type and a null model both count as empty text.
        var currentAgentType = SelectedAgentType?.AgentType ?? "";
        var modelMatch       = (Model ?? "") == (_snapshot.Model ?? "");
        // Tools compare as text, not as parsed lists, so "read,write" differs from a snapshot of
        // "read, write" even though saving either yields the same tools.
        var toolsMatch       = string.Equals(ToolsText.Trim(), string.Join(", ", _snapshot.Tools), System.StringComparison.Ordinal);
        return Name          == _snapshot.Name
            && currentAgentType == _snapshot.AgentType
            && modelMatch
            && toolsMatch
            && SystemPrompt  == _snapshot.SystemPrompt;
    }

    private async Task SaveAsync()
    {
        // Empty and whitespace entries are dropped and the rest are trimmed, so " read , ,write"
        // becomes ["read", "write"].
        var tools = ToolsText.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        var agentType = SelectedAgentType?.AgentType ?? _snapshot.AgentType;
        // Captures the edited values before the await so they can be compared with whatever the
        // fields hold once the store returns.
        var saving = (Name, SelectedAgentType, Model, ToolsText, SystemPrompt);
        // A blank name falls back to the slug and a blank model is stored as null. Other text is
        // trimmed, while the system prompt is kept as typed.
        var updated = _snapshot with
        {
            Name         = string.IsNullOrWhiteSpace(Name) ? _snapshot.Slug : Name.Trim(),
            AgentType    = agentType,
            Model        = string.IsNullOrWhiteSpace(Model) ? null : Model.Trim(),
            Tools        = tools,
            SystemPrompt = SystemPrompt
        };
        try
        {
            await _store.SaveMemberAsync(_teamSlug, updated, CancellationToken.None);
            _snapshot    = updated;
            // Set explicitly because the dirty subscription won't fire; an edit made while the
            // store was saving keeps the editor dirty.
            IsDirty      = saving != (Name, SelectedAgentType, Model, ToolsText, SystemPrompt);
            Status       = $"Saved at {System.DateTimeOffset.Now:HH:mm:ss}.";
            // Runs only after the store write succeeds, and receives the same copy now held as the
            // snapshot.
            _onSaved(updated);
        }
        catch (System.Exception ex)
        {
            // On failure the snapshot and IsDirty stay as they were, so the edits remain and Save
            // stays enabled.
            Status = $"Save failed: {ex.Message}";
        }
    }

    private void Revert()
    {
        LoadFrom(_snapshot);
        Status = "Reverted to last saved.";
    }

    /// <summary>
    /// Ends the dirty-tracking subscription.
    /// </summary>
    public void Dispose() => _subs.Dispose();
}
