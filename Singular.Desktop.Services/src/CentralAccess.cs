/*
 * Signs a desktop user in to a Central server over HTTP, then reads the org tree, lists pending
 * hub join requests and approves or rejects them. SignInAsync builds a fresh HttpClient with the
 * bearer token and only then swaps it in. Every later call goes through RequireSession, so any
 * call made before sign-in throws. A 401 on a later call clears the shared client and email. JSON
 * replies are read into private records and mapped to view-model types.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.Services;

/// <summary>Talks to a Singular Central: the desktop's account session for pairing and the org tree.
/// The session lives only in memory — closing the app signs out, so the password migration rule is respected by having
/// no long-lived token at all.</summary>
public sealed class CentralAccess : ICentralAccess, IDisposable
{
    /// <summary>
    /// Supplied by tests; clients are built with disposeHandler false, so the handler outlives each
    /// client that uses it.
    /// </summary>
    private HttpMessageHandler? _handler;
    private HttpClient? _http;
    /// <summary>
    /// Set only on sign-in; SignOut leaves it, so IsSignedIn also checks the client.
    /// </summary>
    private DateTimeOffset _expiresAt;

    /// <param name="handler">Swapped out by tests to fake Central; null uses the real network.</param>
    public CentralAccess(HttpMessageHandler? handler = null) => _handler = handler;

    /// <summary>
    /// Needs both a live client and an unexpired token, so after SignOut this is false even though
    /// _expiresAt is still in the future.
    /// </summary>
    public bool IsSignedIn => _http is not null && DateTimeOffset.UtcNow < _expiresAt;
    public string? SignedInEmail { get; private set; }

    public async System.Threading.Tasks.Task SignInAsync(string centralUrl, string email, string password, CancellationToken ct)
    {
        // The URL is trimmed first; a relative path or a non-http scheme such as ftp is rejected
        // before any client is built.
        if (!Uri.TryCreate(centralUrl.Trim(), UriKind.Absolute, out var baseAddress) ||
            baseAddress.Scheme is not ("http" or "https"))
            throw new ArgumentException("Central URL must be an http or https address", nameof(centralUrl));

        var http = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
        http.BaseAddress = baseAddress;
        http.Timeout = TimeSpan.FromSeconds(20);
        try
        {
            // A 401 and a 403 get their own messages; any other failing status throws from
            // EnsureSuccessStatusCode.
            var response = await http.PostAsJsonAsync("/api/auth/sign-in", new { email, password }, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("Email or password is wrong, or the account is locked");
            if (response.StatusCode == HttpStatusCode.Forbidden)
                throw new InvalidOperationException("Confirm your email before signing in: open the link Central sent you");
            response.EnsureSuccessStatusCode();

            var token = await response.Content.ReadFromJsonAsync<TokenDto>(ct)
                        ?? throw new InvalidOperationException("Central returned no token");

            // The new client replaces the old one only after a token is read, so a failed sign-in
            // leaves an existing session in place.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
            _http?.Dispose();
            _http = http;
            _expiresAt = token.ExpiresAt;
            SignedInEmail = email;
        }
        catch
        {
            // Disposes the new client on any failure, cancellation included, then rethrows.
            http.Dispose();
            throw;
        }
    }

    public void SignOut()
    {
        _http?.Dispose();
        _http = null;
        SignedInEmail = null;
    }

    public async System.Threading.Tasks.Task<CentralTree> GetTreeAsync(CancellationToken ct)
    {
        // RequireSession only checks that a client exists; an expired token shows up as a 401 that
        // EnsureAuthorized handles.
        var response = await RequireSession().GetAsync("/api/tree", ct);
        EnsureAuthorized(response);
        var tree = await response.Content.ReadFromJsonAsync<TreeDto>(ct)
                   ?? throw new InvalidOperationException("Central returned an empty tree");
        return new CentralTree(tree.OrgName, tree.Hubs.Select(ToHub).ToList());
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<JoinRequest>> ListJoinRequestsAsync(CancellationToken ct)
    {
        var response = await RequireSession().GetAsync("/api/join-requests", ct);
        EnsureAuthorized(response);
        // A null body becomes an empty list instead of an error.
        var requests = await response.Content.ReadFromJsonAsync<List<JoinRequestDto>>(ct) ?? [];
        // Every request is mapped as a hub request with no detail.
        return requests.Select(r => new JoinRequest(
            r.RequestId, JoinRequestKind.Hub, r.DisplayName, r.Path, r.Os, r.Arch, r.Version,
            r.Fingerprint, r.CreatedAt, r.ExistingHub, Detail: null)).ToList();
    }

    public async System.Threading.Tasks.Task DecideJoinRequestAsync(Guid requestId, bool approve, CancellationToken ct)
    {
        // For example, approve true posts to /api/join-requests/{id}/approve with no body.
        var response = await RequireSession().PostAsync(
            $"/api/join-requests/{requestId}/{(approve ? "approve" : "reject")}", content: null, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("That request is no longer pending");
        // A hub already registered to another account cannot be taken over.
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException("That hub is registered to a different account");
        // Runs after the 404 and 409 checks, so those keep their own messages.
        EnsureAuthorized(response);
    }

    private HttpClient RequireSession() =>
        _http ?? throw new InvalidOperationException("Not signed in to Central");

    /// <summary>
    /// A 401 signs out before throwing; other non-success statuses throw from
    /// EnsureSuccessStatusCode.
    /// </summary>
    private void EnsureAuthorized(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The token is in-memory and short-lived; an expired one means sign in again.
            SignOut();
            throw new InvalidOperationException("Central session expired; sign in again");
        }
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Recurses through Children, so the whole hub tree is mapped in one call.
    /// </summary>
    private static CentralHubNode ToHub(HubDto h) => new(
        h.HubId, h.DisplayName, ToPresence(h.Presence), h.Revoked, h.LastSeenAt,
        h.Machines.Select(m => new CentralMachineNode(m.MachineId, m.DisplayName, ToPresence(m.Presence),
                                                      m.LastSeenAt, m.AgentCount)).ToList(),
        h.Children.Select(ToHub).ToList());

    /// <summary>
    /// Matching is exact, so any other value, including "Reachable", maps to Unreachable.
    /// </summary>
    private static NodePresence ToPresence(string presence) => presence switch
    {
        "reachable" => NodePresence.Reachable,
        _ => NodePresence.Unreachable,
    };

    /// <summary>
    /// Disposes only the client; a handler passed in is left for its owner.
    /// </summary>
    public void Dispose() => _http?.Dispose();

    private sealed record TokenDto(string Token, DateTimeOffset ExpiresAt);
    private sealed record TreeDto(string OrgName, List<HubDto> Hubs);
    private sealed record HubDto(Guid HubId, string DisplayName, string Presence, bool Revoked,
        DateTimeOffset? LastSeenAt, List<MachineDto> Machines, List<HubDto> Children);
    private sealed record JoinRequestDto(Guid RequestId, string DisplayName, string Path, string? Os,
        string? Arch, string? Version, string Fingerprint, DateTimeOffset CreatedAt, bool ExistingHub);
    private sealed record MachineDto(Guid MachineId, string DisplayName, string Presence,
        DateTimeOffset? LastSeenAt, int AgentCount);
}
