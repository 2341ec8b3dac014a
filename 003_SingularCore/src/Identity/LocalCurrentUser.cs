using Singular.Core.Identity;

namespace Singular.Core.Identity;

public sealed class LocalCurrentUser : ICurrentUser
{
    /// <summary>
    /// The id is the same "local" on every machine and account; only the display name varies.
    /// </summary>
    public string UserId => "local";
    public string DisplayName => System.Environment.UserName;
}
