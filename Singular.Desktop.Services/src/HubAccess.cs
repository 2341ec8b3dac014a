/*
 * Holds at most one hub session and sends the hub RPCs through it, turning protobuf replies into
 * view-model records. Each RPC method and CreateClient goes through RequireSession, so calls made
 * while signed out throw InvalidOperationException. Each RPC carries the session's auth headers.
 * Machine join requests and tool requests both map to the same JoinRequest record, told apart by
 * JoinRequestKind. SignOut and Dispose release the held session.
 */
using Google.Protobuf.WellKnownTypes;

using Grpc.Core;

using Singular.Desktop.ViewModels.Services;
using Singular.Hub.Protocol.V1;
using Singular.Runtime.Remote;

namespace Singular.Desktop.Services;

/// <summary>
/// Hub credentials and the RPCs that need them (machine list, join and tool requests), held in a
/// <see cref="HubSession"/>.
/// </summary>
public sealed class HubAccess : IHubAccess, IDisposable
{
  private HubSession? _session;

  /// <summary>
  /// IsSignedIn turns false once ExpiresAt passes. The session object itself is kept until SignOut
  /// or a new sign-in replaces it.
  /// </summary>
  public bool IsSignedIn => _session is not null && DateTimeOffset.UtcNow < _session.ExpiresAt;
  public string? SignedInEmail { get; private set; }

  public async Task SignInAsync(string hubUrl, string email, string password, CancellationToken ct)
  {
    // The old session is disposed only after the new sign-in succeeds, so a failed sign-in leaves
    // the previous session and email in place.
    var session = await HubSession.SignInAsync(hubUrl, email, password, ct);
    _session?.Dispose();
    _session = session;
    SignedInEmail = email;
  }

  public void SignOut()
  {
    _session?.Dispose();
    _session = null;
    SignedInEmail = null;
  }

  public async Task<IReadOnlyList<RemoteMachine>> ListMachinesAsync(CancellationToken ct)
  {
    var session = RequireSession();
    var response = await session.Client.ListMachinesAsync(new ListMachinesRequest(), session.AuthHeaders, cancellationToken: ct);
    // Guid.Parse throws on a machine id that is not a GUID, which fails the whole list rather than
    // skipping that entry.
    return response.Machines.Select(m => new RemoteMachine(Guid.Parse(m.MachineId), m.DisplayName, m.Online, m.AgentCount)).ToList();
  }

  public async Task<IReadOnlyList<JoinRequest>> ListJoinRequestsAsync(CancellationToken ct)
  {
    var session = RequireSession();
    var response = await session.Client.ListJoinRequestsAsync(new ListJoinRequestsRequest(), session.AuthHeaders, cancellationToken: ct);
    // Every machine join request gets the same location label, built from the signed-in email.
    var path = "Hub · " + SignedInEmail;
    return response.Requests.Select(r => new JoinRequest(
      Guid.Parse(r.RequestId),
      JoinRequestKind.Machine,
      r.DisplayName,
      path,
      NullIfEmpty(r.Os),
      NullIfEmpty(r.Arch),
      NullIfEmpty(r.Version),
      r.Fingerprint,
      r.CreatedAt.ToDateTimeOffset(),
      r.ExistingMachine,
      null)).ToList();
  }

  public async Task DecideJoinRequestAsync(Guid requestId, bool approve, CancellationToken ct)
  {
    var session = RequireSession();
    await session.Client.DecideJoinRequestAsync(
      new DecideJoinRequestRequest { RequestId = requestId.ToString(), Approve = approve },
      session.AuthHeaders,
      cancellationToken: ct);
  }

  public async Task<IReadOnlyList<JoinRequest>> ListToolRequestsAsync(CancellationToken ct)
  {
    var session = RequireSession();
    var response = await session.Client.ListToolRequestsAsync(new ListToolRequestsRequest(), session.AuthHeaders, cancellationToken: ct);
    // Tool requests reuse JoinRequest. OS and architecture are null, and the version slot carries
    // slug and version joined by a space. The existing-machine flag is false. The last argument
    // lists the grants or a fixed phrase when there are none.
    return response.Requests.Select(r => new JoinRequest(
      Guid.Parse(r.RequestId),
      JoinRequestKind.Tool,
      r.Name,
      r.MachineName + " → library",
      null,
      null,
      r.Slug + " " + r.Version,
      r.Fingerprint,
      r.RequestedAt.ToDateTimeOffset(),
      false,
      r.Grants.Count == 0 ? "no tools beyond the team's" : string.Join(", ", r.Grants))).ToList();
  }

  public async Task DecideToolRequestAsync(Guid requestId, bool approve, CancellationToken ct)
  {
    var session = RequireSession();
    await session.Client.DecideToolRequestAsync(
      new DecideToolRequestRequest { RequestId = requestId.ToString(), Approve = approve },
      session.AuthHeaders,
      cancellationToken: ct);
  }

  /// <summary>
  /// Protobuf string fields read as empty when unset, so empty values are passed on as null.
  /// </summary>
  private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

  /// <summary>An orchestration client for a machine reached through the hub.</summary>
  public IOrchestrationClient CreateClient(Guid machineId) => new RemoteOrchestrationClient(RequireSession(), machineId);

  private HubSession RequireSession() =>
    _session ?? throw new InvalidOperationException("Not signed in to a hub");

  /// <summary>
  /// Releases the session but leaves `_session` and SignedInEmail set.
  /// </summary>
  public void Dispose() => _session?.Dispose();
}
