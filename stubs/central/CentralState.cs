// Stand-in Central: the state of the stand-in Central service: the one account's sessions, the org's
// tree of hubs and machines, and the pending hub-join requests. In memory, seeded from the settings.
using System.Security.Cryptography;
using System.Text;

namespace Singular.Stubs.Central;

/// <summary>The stand-in's settings (section "Central"): the one account and its org.</summary>
public sealed class CentralSettings
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>False answers the right password with 403, as for an account whose email is not confirmed yet.</summary>
    public bool EmailConfirmed { get; set; } = true;
    public int TokenMinutes { get; set; } = 60;
    public string OrgName { get; set; } = "";
    public List<HubSettings> Hubs { get; set; } = [];
    public List<JoinRequestSettings> JoinRequests { get; set; } = [];
}

public sealed class HubSettings
{
    public string Name { get; set; } = "";
    public bool Reachable { get; set; }
    public bool Revoked { get; set; }
    public int? LastSeenMinutesAgo { get; set; }
    public List<MachineSettings> Machines { get; set; } = [];
    public List<HubSettings> Children { get; set; } = [];
}

public sealed class MachineSettings
{
    public string Name { get; set; } = "";
    public bool Reachable { get; set; }
    public int? LastSeenMinutesAgo { get; set; }
    public int AgentCount { get; set; }
}

/// <summary>A hub asking to join the org.</summary>
public sealed class JoinRequestSettings
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Os { get; set; }
    public string? Arch { get; set; }
    public string? Version { get; set; }
    /// <summary>The account the hub is already registered to; empty for a hub Central doesn't know.</summary>
    public string RegisteredTo { get; set; } = "";
}

public sealed record TokenAnswer(string Token, DateTimeOffset ExpiresAt);
public sealed record SignInResult(TokenAnswer? Token, bool Confirmed);
public sealed record TreeAnswer(string OrgName, List<HubAnswer> Hubs);
public sealed record HubAnswer(Guid HubId, string DisplayName, string Presence, bool Revoked,
    DateTimeOffset? LastSeenAt, List<MachineAnswer> Machines, List<HubAnswer> Children);
public sealed record MachineAnswer(Guid MachineId, string DisplayName, string Presence, DateTimeOffset? LastSeenAt, int AgentCount);
public sealed record JoinRequestAnswer(Guid RequestId, string DisplayName, string Path, string? Os, string? Arch,
    string? Version, string Fingerprint, DateTimeOffset CreatedAt, bool ExistingHub);

public sealed class CentralState
{
    private sealed class Node(string name, bool reachable, bool revoked, DateTimeOffset? lastSeenAt, int agentCount = 0)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; } = name;
        public bool Reachable { get; } = reachable;
        public bool Revoked { get; set; } = revoked;
        public DateTimeOffset? LastSeenAt { get; } = lastSeenAt;
        public int AgentCount { get; } = agentCount;
        public List<Node> Machines { get; } = [];
        public List<Node> Children { get; } = [];
    }

    private sealed record Request(Guid Id, JoinRequestSettings From, string Fingerprint, DateTimeOffset CreatedAt);

    private readonly CentralSettings _settings;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _tokens = new();
    private readonly List<Node> _hubs;
    private readonly Dictionary<Guid, Request> _pending;

    public CentralState(CentralSettings settings, ILogger<CentralState> log)
    {
        _settings = settings;
        _log = log;
        var start = DateTimeOffset.UtcNow;
        DateTimeOffset? Seen(int? minutesAgo) => minutesAgo is { } m ? start.AddMinutes(-m) : null;
        Node Hub(HubSettings h)
        {
            var hub = new Node(h.Name, h.Reachable, h.Revoked, Seen(h.LastSeenMinutesAgo));
            hub.Machines.AddRange(h.Machines.Select(m => new Node(m.Name, m.Reachable, false, Seen(m.LastSeenMinutesAgo), m.AgentCount)));
            hub.Children.AddRange(h.Children.Select(Hub));
            return hub;
        }
        _hubs = settings.Hubs.Select(Hub).ToList();
        // Each request carries its own key; the fingerprint is read off it. Seeded in settings order.
        _pending = settings.JoinRequests
            .Select((r, i) => new Request(Guid.NewGuid(), r, Fingerprint(RandomNumberGenerator.GetBytes(32)), start.AddSeconds(i)))
            .ToDictionary(r => r.Id);
    }

    public SignInResult SignIn(string email, string password)
    {
        if (!string.Equals(email.Trim(), _settings.Email, StringComparison.OrdinalIgnoreCase) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(_settings.Password)))
        {
            _log.LogInformation("Sign-in refused for {Email}", email);
            return new SignInResult(null, true);
        }
        if (!_settings.EmailConfirmed) return new SignInResult(null, false);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_settings.TokenMinutes);
        lock (_gate) _tokens[token] = expiresAt;
        _log.LogInformation("{Email} signed in", _settings.Email);
        return new SignInResult(new TokenAnswer(token, expiresAt), true);
    }

    /// <summary>Whether the request carries a bearer token this Central issued and that has not expired.</summary>
    public bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        lock (_gate) return _tokens.TryGetValue(token, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
    }

    /// <summary>The org's tree; a reachable node was seen just now.</summary>
    public TreeAnswer Tree()
    {
        var now = DateTimeOffset.UtcNow;
        string Presence(Node n) => n.Reachable ? "reachable" : "unreachable";
        HubAnswer Hub(Node h) => new(h.Id, h.Name, Presence(h), h.Revoked, h.Reachable ? now : h.LastSeenAt,
            h.Machines.Select(m => new MachineAnswer(m.Id, m.Name, Presence(m), m.Reachable ? now : m.LastSeenAt, m.AgentCount)).ToList(),
            h.Children.Select(Hub).ToList());
        lock (_gate) return new TreeAnswer(_settings.OrgName, _hubs.Select(Hub).ToList());
    }

    public List<JoinRequestAnswer> PendingRequests()
    {
        lock (_gate)
            return _pending.Values.OrderBy(r => r.CreatedAt).Select(r => new JoinRequestAnswer(
                r.Id, r.From.Name, r.From.Path, r.From.Os, r.From.Arch, r.From.Version, r.Fingerprint, r.CreatedAt,
                ExistingHub: r.From.RegisteredTo.Length > 0)).ToList();
    }

    /// <summary>
    /// 404 when the request is no longer pending; 409 when approving a hub registered to another
    /// account (it stays pending). An approved hub joins the org's tree, or an existing hub of that
    /// name is re-keyed (no longer revoked).
    /// </summary>
    public int Decide(Guid id, bool approve)
    {
        lock (_gate)
        {
            if (!_pending.TryGetValue(id, out var request)) return StatusCodes.Status404NotFound;
            var from = request.From;
            if (approve && from.RegisteredTo.Length > 0 && !string.Equals(from.RegisteredTo, _settings.Email, StringComparison.OrdinalIgnoreCase))
                return StatusCodes.Status409Conflict;
            _pending.Remove(id);
            if (approve)
            {
                if (Flatten(_hubs).FirstOrDefault(h => h.Name == from.Name) is { } known) known.Revoked = false;
                else _hubs.Add(new Node(from.Name, reachable: false, revoked: false, lastSeenAt: null));
            }
            _log.LogInformation("Join request {Id} ({Name}) {Decision}", id, from.Name, approve ? "approved" : "rejected");
            return StatusCodes.Status204NoContent;
        }
    }

    private static IEnumerable<Node> Flatten(IEnumerable<Node> hubs) => hubs.SelectMany(h => Flatten(h.Children).Prepend(h));

    /// <summary>A short code both sides can read out to compare: four groups of four hex digits.</summary>
    private static string Fingerprint(byte[] key)
    {
        var hex = Convert.ToHexString(SHA256.HashData(key))[..16];
        return string.Join('-', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
