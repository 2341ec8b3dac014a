using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using Singular.Contracts;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

public sealed class EventLogViewModel : ReactiveObject, IDisposable
{
    private readonly SourceList<EventEntryViewModel> _source = new();
    private readonly CompositeDisposable _subs = new();

    public EventLogViewModel(AgentId agentId, IOrchestrationClient client)
    {
        // Entries change only on the main-thread scheduler, which keeps the bound view on the UI
        // thread.
        _source.Connect().ObserveOn(RxSchedulers.MainThreadScheduler).Bind(out var entries).Subscribe().DisposeWith(_subs);
        Entries = entries;
        // Events are appended in arrival order and never removed. Disposing ends the subscription,
        // and a stream that fails just ends the list.
        client.AgentEvents(agentId).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(ev => _source.Add(EventEntryViewModel.From(ev)), _ => { }).DisposeWith(_subs);
    }

    public ReadOnlyObservableCollection<EventEntryViewModel> Entries { get; }

    public void Dispose() => _subs.Dispose();
}
