/*
 * Builds an immutable tree for the connections view from a hub snapshot. Each hub recurses into
 * its child hubs and then its machines. Each node's detail line is derived from revocation,
 * presence, reachable counts or how long ago the node was last seen. Every node in one tree
 * measures age against the same "now" passed in by the caller.
 */
using Singular.Desktop.ViewModels.Services;
namespace Singular.Desktop.ViewModels;
/// <summary>A row in the nested connections list: a hub or a machine.</summary>
public sealed class NodeViewModel
{
    private NodeViewModel(NodeKind kind, Guid id, string name, NodePresence presence,
        string detail, IReadOnlyList<NodeViewModel> children)
    {
        Kind = kind; Id = id; Name = name; Presence = presence; Detail = detail; Children = children;
    }

    public NodeKind Kind { get; }
    public Guid Id { get; }
    public string Name { get; }
    public NodePresence Presence { get; }
    public bool IsReachable => Presence == NodePresence.Reachable;
    /// <summary>Secondary line: "2 machines reachable", "3 agents", "last seen 4m ago".</summary>
    public string Detail { get; }
    public IReadOnlyList<NodeViewModel> Children { get; }

    public static NodeViewModel FromHub(CentralHubNode hub, DateTimeOffset now)
    {
        // Child hubs come before machines in each hub's children list.
        var children = hub.Children.Select(c => FromHub(c, now))
            .Concat(hub.Machines.Select(m => FromMachine(m, now))).ToList();
        // Revocation wins over presence. A reachable hub counts only its own reachable machines,
        // not those under child hubs, so 3 machines with 1 reachable gives "1 machine reachable".
        var detail = hub.Revoked ? "revoked"
            : hub.Presence == NodePresence.Reachable
                ? Plural(hub.Machines.Count(m => m.Presence == NodePresence.Reachable), "machine") + " reachable"
                : LastSeen(hub.LastSeenAt, now);
        return new NodeViewModel(NodeKind.Hub, hub.Id, hub.Name, hub.Presence, detail, children);
    }

    private static NodeViewModel FromMachine(CentralMachineNode machine, DateTimeOffset now)
    {
        var detail = machine.Presence == NodePresence.Reachable
            ? Plural(machine.AgentCount, "agent")
            : LastSeen(machine.LastSeenAt, now);
        // Machines are always leaves with an empty children list.
        return new NodeViewModel(NodeKind.Machine, machine.Id, machine.Name, machine.Presence, detail, []);
    }

    public static string LastSeen(DateTimeOffset? at, DateTimeOffset now)
    {
        // A null timestamp means the node was never seen.
        if (at is not { } t) return "never seen";
        var delta = now - t;
        // A timestamp in the future gives a negative delta, which also reads as "just now".
        if (delta < TimeSpan.FromMinutes(1)) return "last seen just now";
        // The values are truncated, not rounded: 90 seconds gives "1m", 59m59s gives "59m", and 25
        // hours falls through to "1d".
        if (delta < TimeSpan.FromHours(1)) return $"last seen {(int)delta.TotalMinutes}m ago";
        if (delta < TimeSpan.FromDays(1)) return $"last seen {(int)delta.TotalHours}h ago";
        return $"last seen {(int)delta.TotalDays}d ago";
    }

    /// <summary>
    /// Only exactly 1 takes the singular form, so 0 gives "0 agents".
    /// </summary>
    private static string Plural(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
}
