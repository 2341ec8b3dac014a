using System.Security.Cryptography;
using System.Text;

namespace Singular.Protocol;

/// <summary>The per launch token that is passed back on every call and checked by constant time comparison.</summary>
public static class LaunchToken
{
    /// <summary>The environment variable that carries the token.</summary>
    public const string EnvironmentVariable = "SINGULAR_LAUNCH_TOKEN";

    /// <summary>A new cryptographically random base64 launch token.</summary>
    public static string Mint() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>The launch token from the environment, removing the variable from the environment so a child
    /// process launched later does not inherit it. Returns an empty string when the variable is not set.</summary>
    public static string TakeFromEnvironment()
    {
        // A missing variable yields an empty string rather than null, and Matches treats an empty
        // string as no match.
        var value = Environment.GetEnvironmentVariable(EnvironmentVariable) ?? "";
        // The variable is cleared right after reading, so a second call returns an empty string,
        // which Matches rejects.
        Environment.SetEnvironmentVariable(EnvironmentVariable, null);
        return value;
    }

    /// <summary>True when the expected and presented tokens are equal, compared in constant time; false when
    /// either is empty.</summary>
    public static bool Matches(string expected, string presented)
        => !string.IsNullOrEmpty(expected) && !string.IsNullOrEmpty(presented)
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(presented));
}
