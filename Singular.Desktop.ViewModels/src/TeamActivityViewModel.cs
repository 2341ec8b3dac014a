/*
 * Turns one team's event stream into a newest-first list of display rows. The constructor
 * subscribes on the main-thread scheduler and keeps that subscription in a composite that Dispose
 * releases. Each event is matched by payload type to a kind label and a sentence, with agent names
 * taken from the nameOf callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using Singular.Contracts;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// <summary>One row of the team activity feed: when & what kind & a sentence.</summary>
public sealed record TeamActivityEntryViewModel(DateTimeOffset Timestamp, string Kind, string Description);

/// <summary>
/// A running feed of one team's inter-agent events (routed messages, delegated/completed/timed-out tasks,
/// membership changes, renames), taken from the client's team event stream and capped at <see cref="MaxEntries"/>.
/// Disposing it ends the subscription.
/// </summary>
public sealed class TeamActivityViewModel : ReactiveObject, IDisposable
{
    private const int MaxEntries = 200;

    private readonly Func<AgentId, string> _nameOf;
    private readonly CompositeDisposable _subs = new();

    public TeamActivityViewModel(TeamId teamId, IOrchestrationClient client, Func<AgentId, string> nameOf)
    {
        TeamId = teamId;
        _nameOf = nameOf;
        // Observing on the main thread means Entries only changes on the UI thread. The empty
        // error handler ends the feed quietly on a stream error; without any handler, Rx would
        // rethrow it.
        client.TeamEvents(teamId)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(OnEvent, _ => { })
            .DisposeWith(_subs);
    }

    /// <summary>Newest first.</summary>
    public ObservableCollection<TeamActivityEntryViewModel> Entries { get; } = new();

    public TeamId TeamId { get; }

    private void OnEvent(TeamEvent ev)
    {
        // Payload types not listed map to null and add no row.
        var entry = ev.Payload switch
        {
            TeamEventPayload.MessageRouted m => new TeamActivityEntryViewModel(ev.Timestamp, m.Kind, $"{_nameOf(m.From)} → {_nameOf(m.To)}"),
            TeamEventPayload.TaskDelegated t => new TeamActivityEntryViewModel(ev.Timestamp, "task", $"{_nameOf(t.From)} delegated to {_nameOf(t.To)}: {Trim(t.Task)}"),
            TeamEventPayload.TaskCompleted c => new TeamActivityEntryViewModel(ev.Timestamp, "task ✓", $"{_nameOf(c.Assignee)} reported back to {_nameOf(c.Delegator)}"),
            TeamEventPayload.TaskTimedOut t => new TeamActivityEntryViewModel(ev.Timestamp, "task ⏰", $"{_nameOf(t.Assignee)} timed out on {_nameOf(t.Delegator)}'s task"),
            TeamEventPayload.AgentAdded a => new TeamActivityEntryViewModel(ev.Timestamp, "joined", _nameOf(a.AgentId)),
            TeamEventPayload.AgentRemoved a => new TeamActivityEntryViewModel(ev.Timestamp, "left", _nameOf(a.AgentId)),
            TeamEventPayload.TeamRenamed r => new TeamActivityEntryViewModel(ev.Timestamp, "renamed", r.NewName),
            _ => null,
        };
        if (entry is null) return;
        // New rows go to the front, so trimming from the end drops the oldest. For example, the
        // 201st entry pushes out the last row, leaving 200.
        Entries.Insert(0, entry);
        while (Entries.Count > MaxEntries) Entries.RemoveAt(Entries.Count - 1);
    }

    /// <summary>
    /// Shortens long task text for one row: a 100-character task shows its first 80 characters plus
    /// an ellipsis.
    /// </summary>
    private static string Trim(string text) => text.Length > 80 ? text[..80] + "…" : text;

    public void Dispose() => _subs.Dispose();
}
