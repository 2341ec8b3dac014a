using Singular.Core.Identity;

namespace Singular.Core.Identity;

public sealed class LocalCurrentUser : ICurrentUser
{
    /// <summary>
    /// The id is this process's SINGULAR_USER binding, and "local" where it has none; the display
    /// name is the account's.
    /// </summary>
    public string UserId => System.Environment.GetEnvironmentVariable("SINGULAR_USER") is { Length: > 0 } user ? user : "local";
    public string DisplayName => System.Environment.UserName;
}
