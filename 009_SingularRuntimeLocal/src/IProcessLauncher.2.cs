using System.Threading;
using System.Threading.Tasks;

namespace Singular.Runtime.Local;

/// <summary>
/// Turns a launch spec into a running process. The caller owns the returned handle and disposes it.
/// </summary>
public interface IProcessLauncher
{
    Task<IProcessHandle> LaunchAsync(ProcessLaunchSpec spec, CancellationToken ct);
}
