/*
 * Gathers pending join and tool requests from whichever of the Central and hub services is signed
 * in, lists them oldest first, and routes each item's approve or reject back to the service for
 * that kind of request. RefreshAsync rebuilds the list and gathers per-source errors into Status.
 * DecideAsync is handed to every JoinRequestViewModel; it removes the item on success or writes
 * the error onto that item. Either service may be null, in which case it is not queried, and
 * deciding a request routed to it does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.ViewModels;

/// Everything awaiting someone's yes on one surface.
public sealed class ApprovalsViewModel : ReactiveObject
{
    private readonly ICentralAccess? _central;
    private readonly IHubAccess? _hub;
    private int _pendingCount;
    public ObservableCollection<JoinRequestViewModel> Requests { get; } = new();
    private string _status = "";

    public ApprovalsViewModel(ICentralAccess? central, IHubAccess? hub)
    {
        _central = central;
        _hub = hub;
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
    }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    public int PendingCount
    {
        get => _pendingCount;
        private set => this.RaiseAndSetIfChanged(ref _pendingCount, value);
    }

    public string Status
    {
        get => _status;
        private set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    /// <summary>
    /// Computed, so bindings only see a new value when RefreshAsync raises its change. It is true
    /// when each service is either absent or not signed in.
    /// </summary>
    public bool NothingSignedIn => _central?.IsSignedIn != true && _hub?.IsSignedIn != true;

    public async Task RefreshAsync()
    {
        // Both surfaces are asked independently — one being down must not blank the other.
        var all = new List<JoinRequest>();
        var problems = new List<string>();

        // The pattern checks for null and for being signed in in one test.
        if (_central is { IsSignedIn: true })
        {
            try { all.AddRange(await _central.ListJoinRequestsAsync()); }
            catch (Exception ex) { problems.Add("Central: " + Compact(ex.Message)); }
        }
        if (_hub is { IsSignedIn: true })
        {
            try { all.AddRange(await _hub.ListJoinRequestsAsync()); }
            catch (Exception ex) { problems.Add("Hub: " + Compact(ex.Message)); }
            // Tool requests are fetched in their own try, so a failure here keeps the hub join
            // requests already added.
            try { all.AddRange(await _hub.ListToolRequestsAsync()); }
            catch (Exception ex) { problems.Add("Hub tools: " + Compact(ex.Message)); }
        }

        // The list is rebuilt only after every fetch has finished. Earlier item view models, and
        // any Error text on them, are dropped.
        Requests.Clear();
        foreach (var r in all.OrderBy(r => r.CreatedAt))
            Requests.Add(new JoinRequestViewModel(r, DecideAsync));

        PendingCount = Requests.Count;
        // Example: "Central: timeout · Hub tools: not found". The string is empty when every fetch
        // succeeded.
        Status = string.Join(" · ", problems);
        this.RaisePropertyChanged(nameof(NothingSignedIn));
    }

    private async Task DecideAsync(JoinRequestViewModel item, bool approve)
    {
        try
        {
            // Hub-kind requests are decided through Central, Tool-kind through the hub's tool
            // endpoint, and any other kind through the hub's join endpoint.
            switch (item.Request.Kind)
            {
                case JoinRequestKind.Hub:
                    // Returning here leaves the item listed with no error shown.
                    if (_central is null) return;
                    await _central.DecideJoinRequestAsync(item.Request.Id, approve);
                    break;
                case JoinRequestKind.Tool:
                    if (_hub is null) return;
                    await _hub.DecideToolRequestAsync(item.Request.Id, approve);
                    break;
                default:
                    if (_hub is null) return;
                    await _hub.DecideJoinRequestAsync(item.Request.Id, approve);
                    break;
            }
            // The item is only removed once the service call has returned. If the call throws, the
            // item stays and its Error is set.
            Requests.Remove(item);
            PendingCount = Requests.Count;
            Status = "";
        }
        catch (Exception ex)
        {
            item.Error = Compact(ex.Message);
        }
    }

    /// <summary>
    /// A 130-character message becomes its first 120 characters plus an ellipsis. Shorter messages
    /// pass through unchanged.
    /// </summary>
    private static string Compact(string message) =>
        message.Length > 120 ? message[..120] + "…" : message;
}

/// One approval waiting on a decision.
public sealed class JoinRequestViewModel : ReactiveObject
{
    /// <summary>
    /// decide is the owner's callback. Both commands pass this item, with true for approve and
    /// false for reject.
    /// </summary>
    public JoinRequestViewModel(JoinRequest request, Func<JoinRequestViewModel, bool, Task> decide)
    {
        Request = request;
        ApproveCommand = ReactiveCommand.CreateFromTask(() => decide(this, true));
        RejectCommand = ReactiveCommand.CreateFromTask(() => decide(this, false));
    }

    public JoinRequest Request { get; }

    public string Name => Request.Name;
    public string Path => Request.Path;
    public string Fingerprint => Request.Fingerprint;

    public string KindLabel => Request.Kind switch
    {
        JoinRequestKind.Hub => "child hub",
        JoinRequestKind.Tool => "tool",
        _ => "machine",
    };

    public string Detail => Request.Detail ?? "";

    /// <summary>
    /// Blank parts are skipped. For example, Os "linux", an empty Arch and Version "1.2" give
    /// "linux · 1.2".
    /// </summary>
    public string Platform => string.Join(" · ",
        new[] { Request.Os, Request.Arch, Request.Version }.Where(p => !string.IsNullOrWhiteSpace(p)));

    public bool AlreadyKnown => Request.AlreadyKnown;

    public ReactiveCommand<Unit, Unit> ApproveCommand { get; }
    public ReactiveCommand<Unit, Unit> RejectCommand { get; }

    private string _error = "";
    public string Error
    {
        get => _error;
        set => this.RaiseAndSetIfChanged(ref _error, value);
    }
}
