using System.Collections;
using System.Text.RegularExpressions;

namespace Singular.Runtime.Local;

/// <summary>
/// The environment an agent process starts with. The child never inherits the host's whole
/// environment: it gets the platform baseline it cannot run without (PATH, HOME, ...), then the
/// names the executable, the host and the agent's tools pass through, each only when the host has it.
/// A name ending in <c>*</c> passes every variable with that prefix.
/// </summary>
public static partial class AgentEnvironment
{
    /// <summary>Variables every process needs to find programs, its home, temp space and locale.</summary>
    private static readonly string[] Baseline =
    [
        "PATH", "HOME", "USER", "LOGNAME", "SHELL", "LANG", "LC_*", "TERM", "TMPDIR", "TZ", "DOTNET_ROOT",
        "SystemRoot", "SystemDrive", "windir", "ComSpec", "PATHEXT", "USERPROFILE", "USERNAME", "APPDATA",
        "LOCALAPPDATA", "ProgramData", "ProgramFiles", "TEMP", "TMP", "HOMEDRIVE", "HOMEPATH",
    ];

    /// <summary>Splits a comma-separated list of variable names (or prefixes ending in <c>*</c>);
    /// throws naming <paramref name="source"/> when an entry is not a variable name.</summary>
    public static IReadOnlyList<string> ParseList(string? value, string source)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<string>();
        var names = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var name in names)
        {
            if (!NamePattern().IsMatch(name))
                throw new ArgumentException($"{source}: '{name}' is not an environment variable name (NAME or PREFIX*)");
        }
        return names.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>This process's environment.</summary>
    public static IReadOnlyDictionary<string, string> Current()
    {
        var env = new Dictionary<string, string>(Comparer);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            env[(string)entry.Key] = (string?)entry.Value ?? "";
        return env;
    }

    /// <summary>The child's whole environment: the baseline plus every passthrough list, taken from
    /// <paramref name="host"/>.</summary>
    public static IReadOnlyDictionary<string, string> Build(
        IReadOnlyDictionary<string, string> host,
        params IReadOnlyList<string>?[] passthrough)
    {
        var patterns = Baseline.Concat(passthrough.SelectMany(list => list ?? Array.Empty<string>())).ToList();
        var env = new Dictionary<string, string>(Comparer);
        foreach (var (name, value) in host)
        {
            if (patterns.Any(p => Matches(p, name)))
                env[name] = value;
        }
        return env;
    }

    private static bool Matches(string pattern, string name) => pattern.EndsWith('*')
        ? name.StartsWith(pattern[..^1], ComparisonType)
        : string.Equals(pattern, name, ComparisonType);

    private static StringComparison ComparisonType => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static StringComparer Comparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*\*?$")]
    private static partial Regex NamePattern();
}
