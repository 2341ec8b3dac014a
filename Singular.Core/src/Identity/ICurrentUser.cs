namespace Singular.Core.Identity;

/// <summary>
/// Effective user identity for ownership stamping and queries. Host settings hold the named
/// local user entries; each client (CLI profile, Desktop
/// process) binds its own entry to the <c>SINGULAR_USER</c> environment variable at launch,
/// so two users on one machine are always distinguishable — no operator resolves a process socket.
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// Stamped onto owned records and used to filter queries. Each process's value comes from its
    /// SINGULAR_USER binding.
    /// </summary>
    string UserId { get; }
    string DisplayName { get; }
}
