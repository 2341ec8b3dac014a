namespace Singular.Runtime.Local;

/// <summary>The Unix socket the host listens on for its agents (AgentRuntimeService).</summary>
public static class AgentSocket
{
    public const string FileName = "agents.sock";

    /// <summary>The default socket path for a data directory.</summary>
    public static string DefaultPath(string dataDirectory) => Path.Combine(dataDirectory, FileName);

    /// <summary>Makes the socket path ready to bind: its folder exists and a stale socket file left by
    /// an earlier run is removed.</summary>
    public static void Prepare(string socketPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(socketPath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        if (File.Exists(socketPath))
            File.Delete(socketPath);
    }
}
