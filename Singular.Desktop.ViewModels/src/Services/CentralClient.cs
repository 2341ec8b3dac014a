namespace Singular.Desktop.ViewModels.Services;

/// <summary>Whether a join request asks to be accepted into a Hub or a machine into a hub.</summary>
public enum JoinRequestKind
{
    /// <summary>A Hub requesting membership in the central.</summary>
    Hub,
    /// <summary>A machine requesting membership in its hub.</summary>
    Machine,
    /// <summary>A hub member requesting approval to install/use a tool plugin.</summary>
    Tool,
}

/// <summary>
/// Talks to the central node on behalf of the Central desktop view: it signs the user in
/// (storing the JWT) and reads the federated tree and pending join requests.
/// </summary>
public interface ICentralAccess
{
    /// <summary>Whether a central session token is present.</summary>
    bool IsSignedIn { get; }

    /// <summary>The email of the signed-in central user, or <c>null</c>.</summary>
    string? SignedInEmail { get; }

    /// <summary>Signs in to the central node at <paramref name="centralUrl"/> and stores the JWT.</summary>
    Task SignInAsync(string centralUrl, string email, string password, CancellationToken ct = default);

    /// <summary>Forgets the central session.</summary>
    void SignOut();

    /// <summary>The federated tree (hubs, machines, agents) rooted at the central node.</summary>
    Task<CentralTree> GetTreeAsync(CancellationToken ct = default);

    /// <summary>The central's pending join requests.</summary>
    Task<IReadOnlyList<JoinRequest>> ListJoinRequestsAsync(CancellationToken ct = default);

    /// <summary>Approves or declines a join request by id.</summary>
    Task DecideJoinRequestAsync(Guid requestId, bool approve, CancellationToken ct = default);
}

/// <summary>
/// Lists a Hub's machines and issues remote-orchestration clients to them.
/// </summary>
public interface IHubAccess
{
    /// <summary>Whether a Hub session token is present.</summary>
    bool IsSignedIn { get; }

    /// <summary>The email of the signed-in Hub user, or <c>null</c>.</summary>
    string? SignedInEmail { get; }

    /// <summary>Signs in to the Hub at <paramref name="hubUrl"/> and stores the JWT.</summary>
    Task SignInAsync(string hubUrl, string email, string password, CancellationToken ct = default);

    /// <summary>Forgets the Hub session.</summary>
    void SignOut();

    /// <summary>Lists the machines registered with the Hub.</summary>
    Task<IReadOnlyList<RemoteMachine>> ListMachinesAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates an orchestration client for <paramref name="machineId"/>. The caller owns disposal;
    /// pair with <see cref="SwitchableOrchestrationClient.SwitchTo"/> to make it active.
    /// </summary>
    IOrchestrationClient CreateClient(Guid machineId);

    /// <summary>The Hub's pending join requests.</summary>
    Task<IReadOnlyList<JoinRequest>> ListJoinRequestsAsync(CancellationToken ct = default);

    /// <summary>Approves or declines a join request by id.</summary>
    Task DecideJoinRequestAsync(Guid requestId, bool approve, CancellationToken ct = default);

    /// <summary>Lists pending tool-plugin install requests.</summary>
    Task<IReadOnlyList<JoinRequest>> ListToolRequestsAsync(CancellationToken ct = default);

    /// <summary>Approves or declines a tool-plugin install request by id.</summary>
    Task DecideToolRequestAsync(Guid requestId, bool approve, CancellationToken ct = default);
}
