using Singular.Contracts;

namespace Singular.Runtime.Local;

/// <summary>
/// Generic configuration for the LOCAL agent runtime.
/// </summary>
public sealed class LocalRuntimeOptions
{
    /// <summary>The AgentRuntimeService listen socket. Keep it SHORT: the path goes into a struct sockaddr_un with a ~104-byte kernel
    /// limit. Null ⇒ compute the default from the data directory.</summary>
    public string? AgentSocketPath { get; set; }

    /// <summary>Root under which per-agent working directories are created. Defaults to a folder in the user's application data
    /// directory.</summary>
    public string DataDirectory { get; set; } = DefaultDataDir();

    /// <summary>How long to wait for the agent process to connect back.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Grace period for a clean shutdown before escalating.</summary>
    public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Optional per-runtime executable overrides, for runtimes whose CLI lives somewhere unusual.</summary>
    public Dictionary<string, AgentExecutableSpec> Executables { get; } = new();

    /// <summary>The team-bridge executable + its argv prefix (e.g. {node, "/path/server.mjs"}).</summary>
    public AgentExecutableSpec? TeamBridge { get; set; }

    /// <summary>Environment variable names passed through to agents.</summary>
    public IReadOnlyList<string> AgentEnvironmentPassthrough { get; set; } = Array.Empty<string>();

    /// <summary>The tool library used to materialize an agent's typed tool plan at spawn. Null ⇒ no library is used.</summary>
    public IToolLibrary? ToolLibrary { get; set; }

    /// <summary>Optional host environment variables (name → value).</summary>
    public IReadOnlyDictionary<string, string>? HostEnvironment { get; set; }

    /// <summary>
    /// An explicit path wins. Otherwise the path follows DataDirectory, so moving the data
    /// directory also moves the default socket.
    /// </summary>
    public string ResolveSocketPath() => AgentSocketPath ?? AgentSocket.DefaultPath(DataDirectory);

    private static string DefaultDataDir()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Singular", "runtime");
        // This runs as a property initializer, so every new options instance creates this
        // directory on disk, even when DataDirectory is overwritten afterwards. An existing
        // directory is left as is.
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>Where a runtime's CLI lives on this host and what it supports.</summary>
public sealed record AgentExecutableSpec(
    string ExecutablePath,
    IReadOnlyList<string>? ExtraArgs = null,
    bool SupportsMcpConfig = false,
    bool SupportsToolPermissions = false,
    IReadOnlyList<string>? EnvironmentPassthrough = null);
