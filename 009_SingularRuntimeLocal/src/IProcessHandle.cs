using System;
using System.Threading;
using System.Threading.Tasks;

namespace Singular.Runtime.Local;

/// <summary>
/// WaitForExitAsync yields the exit code. Output arrives as observable streams, one line at a time.
/// </summary>
public interface IProcessHandle : IAsyncDisposable
{
    int ProcessId { get; }

    Task<int> WaitForExitAsync(CancellationToken ct);

    Task KillAsync();

    bool HasExited { get; }

    IObservable<string> StdoutLines { get; }

    IObservable<string> StderrLines { get; }
}
