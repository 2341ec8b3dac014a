using Singular.Hub.Protocol.V1;

namespace Singular.Host.Hub;

/// <summary>
/// Builds the current directory snapshot as a point-in-time read; this interface holds no
/// subscription surface.
/// </summary>
public interface IDirectorySource
{
    /// <summary>
    /// ct cancels the build; each call returns a fresh point-in-time snapshot.
    /// </summary>
    Task<DirectorySnapshot> BuildSnapshotAsync(CancellationToken ct);
}
