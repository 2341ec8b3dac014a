/*
 * Starts child processes with stdout and stderr redirected, and wraps each one in a handle that
 * republishes output lines as observables. DefaultProcessLauncher builds the start info from a
 * ProcessLaunchSpec, starts the process, and calls BeginReading before returning the handle, so
 * lines flow as soon as the launch completes. The handle completes both line streams once
 * WaitForExitAsync sees the exit. KillAsync and DisposeAsync both end the whole process tree.
 */
using System.Diagnostics;
using System.Reactive.Subjects;

namespace Singular.Runtime.Local;

/// <summary>A running child process as seen by the runtime.</summary>
public interface IProcessHandle : IAsyncDisposable
{
    int ProcessId { get; }

    bool HasExited { get; }

    /// <summary>Lines the child wrote to stdout, as they arrive.</summary>
    IObservable<string> StdoutLines { get; }

    /// <summary>Lines the child wrote to stderr, as they arrive.</summary>
    IObservable<string> StderrLines { get; }

    /// <summary>Resolves when the child process exits, yielding its exit code.</summary>
    Task<int> WaitForExitAsync(CancellationToken ct);

    /// <summary>Terminates the child process (and its subtree).</summary>
    Task KillAsync();
}

/// <summary>Abstraction over starting out-of-proc agent processes.</summary>
public interface IProcessLauncher
{
    /// <summary>Starts a process from the given launch specification.</summary>
    Task<IProcessHandle> LaunchAsync(ProcessLaunchSpec spec, CancellationToken ct);
}

/// <summary>Default implementation backed by <see cref="System.Diagnostics.Process"/>.</summary>
public sealed class DefaultProcessLauncher : IProcessLauncher
{
    public Task<IProcessHandle> LaunchAsync(ProcessLaunchSpec spec, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = spec.ExecutablePath,
            WorkingDirectory = spec.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in spec.Arguments)
        {
            psi.ArgumentList.Add(arg);
        }
        if (spec.Environment is not null)
        {
            // When the spec carries an environment, the inherited variables are cleared first, so
            // the child sees only the spec's entries. A null Environment leaves the inherited
            // environment untouched.
            psi.Environment.Clear();
            foreach (var (name, value) in spec.Environment)
            {
                psi.Environment[name] = value;
            }
        }

        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // A false return from Start is turned into an exception, so a returned handle always wraps
        // a started process.
        if (!proc.Start())
        {
            throw new InvalidOperationException($"Failed to start {spec.ExecutablePath}");
        }

        var handle = new ProcessHandle(proc);
        handle.BeginReading();
        return Task.FromResult<IProcessHandle>(handle);
    }
}

internal sealed class ProcessHandle : IProcessHandle
{
    private readonly Process _proc;
    /// <summary>
    /// Plain subjects keep no history, so a subscriber sees only the lines that arrive after it
    /// subscribes.
    /// </summary>
    private readonly Subject<string> _stdout = new();
    private readonly Subject<string> _stderr = new();

    public ProcessHandle(Process proc) => _proc = proc;

    public int ProcessId => _proc.Id;

    public bool HasExited => _proc.HasExited;

    public IObservable<string> StdoutLines => _stdout;

    public IObservable<string> StderrLines => _stderr;

    public void BeginReading()
    {
        // A null Data marks the end of the stream rather than a line, so it is dropped instead of
        // forwarded.
        _proc.OutputDataReceived += (_, e) => { if (e.Data is not null) _stdout.OnNext(e.Data); };
        _proc.ErrorDataReceived += (_, e) => { if (e.Data is not null) _stderr.OnNext(e.Data); };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
    }

    public async Task<int> WaitForExitAsync(CancellationToken ct)
    {
        await _proc.WaitForExitAsync(ct).ConfigureAwait(false);
        // The line streams are completed only here, after the exit is observed, so subscribers
        // stay open on a handle whose exit is never awaited.
        _stdout.OnCompleted();
        _stderr.OnCompleted();
        return _proc.ExitCode;
    }

    public Task KillAsync()
    {
        if (!_proc.HasExited)
        {
            // HasExited can turn true between the check and the Kill call, so the exception from
            // killing a process that is already gone is swallowed.
            try { _proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal kills a still-running process tree before releasing the Process object, so
        // disposing a handle also ends a live child.
        try { if (!_proc.HasExited) _proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
        _proc.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
