
/*
 * Immutable records passed between services and view models: pending join requests, an
 * organisation's presence tree of nested hubs with their machines, and the availability status of
 * a command-line tool.
 */
namespace Singular.Desktop.ViewModels.Services;

/// <summary>One join request.</summary>
public sealed record JoinRequest(
    Guid Id,
    JoinRequestKind Kind,
    string Name,
    string Path,
    string Os,
    string Arch,
    string Version,
    string Fingerprint,
    DateTimeOffset CreatedAt,
    bool AlreadyKnown,
    string? Detail = null);

/// <summary>
/// Presence tree of an organisation's hubs and machines.
/// </summary>
public sealed record CentralTree(
    string OrgName,
    IReadOnlyList<CentralHubNode> Hubs);

/// <summary>
/// Children holds further hubs of the same type, so the tree can nest to any depth, and each hub
/// lists its own machines.
/// </summary>
public sealed record CentralHubNode(
    Guid Id,
    string Name,
    NodePresence Presence,
    bool Revoked,
    DateTimeOffset? LastSeenAt,
    IReadOnlyList<CentralMachineNode> Machines,
    IReadOnlyList<CentralHubNode> Children);

/// <summary>
/// Machines are leaves of the tree and hold no child nodes.
/// </summary>
public sealed record CentralMachineNode(
    Guid Id,
    string Name,
    NodePresence Presence,
    DateTimeOffset? LastSeenAt,
    int AgentCount);

public sealed record ClaudeCliStatus(
    bool IsAvailable,
    string? Version,
    string? ExecutablePath,
    string? Error);
