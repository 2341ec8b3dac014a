namespace Singular.Runtime.Local;

/// <summary>
/// Everything IProcessLauncher needs to start an agent process: the executable,
/// its arguments, working directory, and environment overrides.  Assembled by
/// the factory from a typed tool/agent configuration.
/// </summary>
public sealed record ProcessLaunchSpec(
    /// <summary>Absolute or relative path to the executable.</summary>
    string ExecutablePath,

    /// <summary>Command-line arguments passed to the executable.</summary>
    IReadOnlyList<string> Arguments,

    /// <summary>Working directory for the process.</summary>
    string WorkingDirectory,

    /// <summary>Optional environment variable overrides (merged on top of inherited env).</summary>
    IReadOnlyDictionary<string, string>? Environment = null)
{
    /// <summary>Returns a new spec with an extra environment variable added.</summary>
    public ProcessLaunchSpec WithVariable(string name, string value)
    {
        // The launcher drops the inherited environment whenever Environment is set, so the base
        // map copied here must already hold every variable the child needs, not just the added
        // one.
        var env = new Dictionary<string, string>(Environment ?? AgentEnvironment.Current()) { [name] = value };
        return this with { Environment = env };
    }
}
