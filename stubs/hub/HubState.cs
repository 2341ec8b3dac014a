// Stand-in hub: the state of the stand-in hub server (machines, sessions, join and tool requests,
// the tool library, leases). In memory; the paired machines go to Hub:StateFile when one is set.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Grpc.Core;
using Singular.Hub.Protocol.V1;

namespace Singular.Stubs.Hub;

/// <summary>The stand-in's settings (section "Hub"): the one account and the one join code.</summary>
public sealed class HubSettings
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string JoinCode { get; set; } = "";
    /// <summary>Where paired machines are kept across restarts; empty keeps them in memory only.</summary>
    public string StateFile { get; set; } = "";
}

/// <summary>A paired machine as the hub knows it.</summary>
public sealed class Machine(string id, string displayName, string credential)
{
    public string Id { get; } = id;
    public string DisplayName { get; set; } = displayName;
    public string Credential { get; set; } = credential;
    public DateTimeOffset? LastSeenAt { get; set; }
    public DirectorySnapshot Directory { get; set; } = new();
    public IReadOnlyList<string> ToolLabels { get; set; } = [];
    public MachineLink? Link { get; set; }
    public long Heartbeats { get; set; }
    /// <summary>The host's last report of which library tools it applied, and why not the others.</summary>
    public LibraryState? LibraryState { get; set; }
    public ConcurrentQueue<ConversationPush> Conversations { get; } = new();
    public ConcurrentQueue<UsagePush> Usage { get; } = new();
}

public sealed class JoinRequest
{
    public required JoinRequestInfo Info { get; init; }
    public required string Secret { get; init; }
    public string State { get; set; } = "pending";
    public string Credential { get; set; } = "";
}

public sealed class ToolRequest
{
    public required ToolRequestInfo Info { get; init; }
    public required string Secret { get; init; }
    public required string ManifestJson { get; init; }
    public required byte[] Bundle { get; init; }
    public required string Digest { get; init; }
    public string State { get; set; } = "pending";
}

public sealed record LibraryEntry(string Slug, string Version, string Digest, string ManifestJson, IReadOnlyList<string> Labels, byte[] Bundle);

public sealed record Lease(LeaseHandle Handle);

public sealed class HubState(HubSettings settings, ILogger<HubState> log)
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);
    public static readonly TimeSpan RequestLifetime = TimeSpan.FromDays(1);

    private readonly ConcurrentDictionary<string, Machine> _machines = Load(settings.StateFile);
    /// <summary>Bearer token → (expiry, the machine it was issued to or null for the account).</summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset ExpiresAt, string? MachineId)> _tokens = new();

    public HubSettings Settings => settings;
    public ILogger Log => log;
    public ConcurrentDictionary<string, JoinRequest> JoinRequests { get; } = new();
    public ConcurrentDictionary<string, ToolRequest> ToolRequests { get; } = new();
    public ConcurrentDictionary<string, LibraryEntry> Library { get; } = new();
    public ConcurrentDictionary<string, Lease> Leases { get; } = new();

    public IEnumerable<Machine> Machines => _machines.Values;

    public Machine? FindMachine(string machineId) => _machines.GetValueOrDefault(machineId);

    /// <summary>The machine whose id and credential match, or null.</summary>
    public Machine? Authenticate(string machineId, string credential) =>
        _machines.TryGetValue(machineId, out var m) && credential.Length > 0 && FixedEquals(m.Credential, credential) ? m : null;

    /// <summary>Like <see cref="Authenticate"/>, but refuses the call.</summary>
    public Machine RequireMachine(string machineId, string credential) =>
        Authenticate(machineId, credential)
        ?? throw new RpcException(new Status(StatusCode.Unauthenticated, "unknown machine or credential"));

    /// <summary>Registers (or re-keys) a machine and returns its new credential.</summary>
    public string Pair(string machineId, string displayName)
    {
        var credential = NewSecret();
        _machines.AddOrUpdate(machineId,
            _ => new Machine(machineId, displayName, credential),
            (_, m) => { m.Credential = credential; m.DisplayName = displayName; return m; });
        Save();
        log.LogInformation("Machine {MachineId} ({Name}) paired", machineId, displayName);
        return credential;
    }

    public (string Token, DateTimeOffset ExpiresAt) IssueToken(string? machineId)
    {
        var token = NewSecret();
        var expiresAt = DateTimeOffset.UtcNow + TokenLifetime;
        _tokens[token] = (expiresAt, machineId);
        return (token, expiresAt);
    }

    /// <summary>Checks the call's bearer token; returns the machine id it was issued to (null for the account).</summary>
    public string? RequireBearer(ServerCallContext context)
    {
        var header = context.RequestHeaders.GetValue("authorization") ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!_tokens.TryGetValue(token, out var entry) || entry.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "sign in to the hub first"));
        return entry.MachineId;
    }

    /// <summary>The live link of a machine, or the error a caller gets when there is none.</summary>
    public MachineLink RequireLink(string machineId)
    {
        var machine = FindMachine(machineId) ?? throw new RpcException(new Status(StatusCode.NotFound, $"unknown machine {machineId}"));
        return machine.Link ?? throw new RpcException(new Status(StatusCode.Unavailable, $"machine {machine.DisplayName} is offline"));
    }

    /// <summary>The library tools a machine gets: those carrying one of the labels it wears.</summary>
    public LibrarySnapshot LibraryFor(Machine machine)
    {
        var snapshot = new LibrarySnapshot();
        foreach (var tool in Library.Values.Where(t => t.Labels.Intersect(machine.ToolLabels).Any()))
            snapshot.Tools.Add(new LibraryTool { Slug = tool.Slug, Version = tool.Version, Digest = tool.Digest, ManifestJson = tool.ManifestJson });
        return snapshot;
    }

    /// <summary>Agents of other online machines that share the agent's team name.</summary>
    public IEnumerable<(Machine Machine, DirectoryAgentEntry Agent)> RemoteTeammates(Machine machine, string agentId)
    {
        var self = machine.Directory.Agents.FirstOrDefault(a => a.AgentId == agentId);
        if (self is null || self.TeamName.Length == 0) return [];
        return Machines.Where(m => m != machine && m.Link is not null)
            .SelectMany(m => m.Directory.Agents.Where(a => a.TeamName == self.TeamName).Select(a => (m, a)));
    }

    public static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    /// <summary>A short code both sides can read out to compare: four groups of four hex digits.</summary>
    public static string Fingerprint(string text)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
        return string.Join('-', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private static bool FixedEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private sealed record StoredMachine(string MachineId, string DisplayName, string Credential);

    private static ConcurrentDictionary<string, Machine> Load(string path)
    {
        var machines = new ConcurrentDictionary<string, Machine>();
        if (path.Length > 0 && File.Exists(path))
            foreach (var m in JsonSerializer.Deserialize<List<StoredMachine>>(File.ReadAllText(path)) ?? [])
                machines[m.MachineId] = new Machine(m.MachineId, m.DisplayName, m.Credential);
        return machines;
    }

    private readonly object _saveGate = new();

    private void Save()
    {
        if (settings.StateFile.Length == 0) return;
        lock (_saveGate)
            File.WriteAllText(settings.StateFile, JsonSerializer.Serialize(
                _machines.Values.Select(m => new StoredMachine(m.Id, m.DisplayName, m.Credential)).ToList()));
    }
}
