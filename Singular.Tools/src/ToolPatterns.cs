using System.Text.RegularExpressions;

namespace Singular.Tools;

internal static partial class ToolPatterns
{
    /// <summary>Kebab-case, at most 64 characters, starting with a letter or digit.</summary>
    [GeneratedRegex("^(?=.{1,64}$)[a-z0-9]+(-[a-z0-9]+)*$")]
    public static partial Regex Slug();

    /// <summary>Semver: 1.2.0 or 1.2.0-beta.1.</summary>
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?$")]
    public static partial Regex Version();

    /// <summary>Kebab-case, at most 32 characters.</summary>
    [GeneratedRegex("^(?=.{1,32}$)[a-z0-9]+(-[a-z0-9]+)*$")]
    public static partial Regex Label();

    /// <summary>A program name looked up on PATH, not a path.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]*$")]
    public static partial Regex ExecName();

    /// <summary>An environment variable name: upper-case letters, digits and underscores.</summary>
    [GeneratedRegex("^[A-Z_][A-Z0-9_]*$")]
    public static partial Regex EnvName();

    /// <summary>Kebab-case, at most 48 characters.</summary>
    [GeneratedRegex("^(?=.{1,48}$)[a-z0-9]+(-[a-z0-9]+)*$")]
    public static partial Regex McpServer();

    /// <summary>A relative path of letters, digits, dots, dashes, underscores and slashes.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9._-]+(/[A-Za-z0-9._-]+)*$")]
    public static partial Regex EntryPath();
}
