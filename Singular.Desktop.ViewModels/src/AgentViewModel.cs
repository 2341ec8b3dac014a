/*
 * Holds one agent's summary for binding. Id, type and creation time are fixed at construction,
 * while Update rewrites team, name, status and capabilities, and name, status and capabilities
 * raise change notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using Singular.Contracts;
using Singular.Core.Orchestration;

namespace Singular.Desktop.ViewModels;

public sealed class AgentViewModel : ReactiveObject
{
    private string _name;
    private AgentStatus _status;
    private IReadOnlyList<string> _capabilities;

    public AgentViewModel(AgentSummary s)
    {
        Id = s.Id;
        AgentType = s.AgentType;
        _name = s.Name;
        _status = s.Status;
        _capabilities = s.Capabilities.ToArray();
        CreatedAt = s.CreatedAt;
        TeamId = s.TeamId;
    }

    public AgentId Id { get; }

    public string AgentType { get; }

    public DateTimeOffset CreatedAt { get; }

    /// The agent's current team; refreshed along with the rest of the summary.
    public TeamId? TeamId { get; private set; }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public AgentStatus Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public IReadOnlyList<string> Capabilities
    {
        get => _capabilities;
        set => this.RaiseAndSetIfChanged(ref _capabilities, value);
    }

    public void Update(AgentSummary s)
    {
        // TeamId has a plain private setter, so changing it raises no notification.
        TeamId = s.TeamId;
        Name = s.Name;
        Status = s.Status;
        // A fresh array is a new reference each time, so this raises a Capabilities change on
        // every Update even when the list is unchanged.
        Capabilities = s.Capabilities.ToArray();
    }
}
