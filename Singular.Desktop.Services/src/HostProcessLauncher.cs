/*
 * Runs the host as a child process on a loopback port chosen at startup, sends its stdout and
 * stderr to debug logs, and returns once a TCP connection to that port succeeds. StartAsync finds
 * the host dll and, if present, the Claude agent dll. It looks beside the running assembly first
 * and then up the directory tree. It prefers the native launcher next to the host dll over
 * `dotnet`. StopAsync kills the whole process tree and waits briefly, and DisposeAsync calls it
 * before releasing the Process. Before StartAsync runs, `_process` is null and StopAsync does
 * nothing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Microsoft.Extensions.Logging;

namespace Singular.Desktop.Services;

/// <summary>Manages the Singular.Host subprocess.</summary>
public sealed class HostProcessLauncher : IAsyncDisposable
{
  private readonly ILogger<HostProcessLauncher> _log;
  private Process? _process;

  public HostProcessLauncher(ILogger<HostProcessLauncher> log)
  {
    _log = log;
  }

  public int Port { get; private set; }

  public async Task StartAsync(CancellationToken ct)
  {
    // The port is picked before launch so the same number reaches the child through `--port` and
    // is used by the readiness probe below.
    Port = FreePort();

    var dll = FindHostDll() ?? throw new InvalidOperationException("Singular.Host.dll not found next to or above Desktop binary");
    var claudeDll = FindClaudeDll();

    // Prefer the host's generated apphost: launch it directly rather than through `dotnet`.
    var apphost = FindApphost(dll);
    var startInfo = new ProcessStartInfo
    {
      FileName = apphost ?? "dotnet",
      UseShellExecute = false,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      CreateNoWindow = true,
    };
    // Through `dotnet`, the dll path must come before the host's own arguments. The apphost needs
    // no dll argument.
    if (apphost == null)
      startInfo.ArgumentList.Add(dll);
    startInfo.ArgumentList.Add("--port");
    startInfo.ArgumentList.Add(Port.ToString());
    startInfo.ArgumentList.Add("--parent-pid");
    startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
    if (claudeDll != null)
    {
      startInfo.ArgumentList.Add("--claude-dll");
      startInfo.ArgumentList.Add(claudeDll);
    }

    _process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
    // A null Data marks the end of the stream, so it is skipped rather than logged as an empty
    // line.
    _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _log.LogDebug("[host] {Line}", e.Data); };
    _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _log.LogDebug("[host.err] {Line}", e.Data); };

    if (!_process.Start())
      throw new InvalidOperationException("Failed to start Singular.Host");

    // Asynchronous reading can only begin after Start. It keeps both redirected pipes drained
    // while the host runs.
    _process.BeginOutputReadLine();
    _process.BeginErrorReadLine();

    // Poll until Host is listening, for up to 15s.
    var deadline = DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(15));
    // Each pass opens a fresh TcpClient. A refused connection throws, is caught, and waits 150 ms,
    // so attempts repeat until the 15-second deadline. If `ct` is cancelled, Task.Delay throws and
    // the cancellation leaves the method.
    while (DateTimeOffset.UtcNow < deadline)
    {
      try
      {
        using var probe = new TcpClient();
        await probe.ConnectAsync("127.0.0.1", Port, ct);
        if (probe.Connected) return;
      }
      catch
      {
        await Task.Delay(150, ct);
      }
    }

    throw new TimeoutException($"Singular.Host did not become ready on port {Port} within 15s");
  }

  public async Task StopAsync()
  {
    // Returns at once when StartAsync never created a process or the host has already exited.
    if (_process is null || _process.HasExited) return;
    try
    {
      // The whole tree is killed so processes the host started also end. The wait is capped at 3
      // seconds, and a timeout or kill failure is only logged, so StopAsync does not throw.
      _process.Kill(entireProcessTree: true);
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
      await _process.WaitForExitAsync(timeout.Token);
    }
    catch (Exception ex)
    {
      _log.LogDebug(ex, "StopAsync");
    }
  }

  public async ValueTask DisposeAsync()
  {
    await StopAsync();
    _process?.Dispose();
  }

  private static int FreePort()
  {
    // Binding to port 0 makes the OS assign a free loopback port. The listener is stopped right
    // away so the host can bind that port itself.
    using var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }

  /// <summary>Find the host's generated apphost (native launcher) beside the dll, if it emitted one.</summary>
  private static string? FindApphost(string dll)
  {
    // On Windows the candidate is `Singular.Host.exe`. Elsewhere a null extension strips it, so
    // `/app/Singular.Host.dll` becomes `/app/Singular.Host`. A candidate equal to the dll means
    // nothing changed.
    var candidate = Path.ChangeExtension(dll, OperatingSystem.IsWindows() ? ".exe" : null);
    if (candidate is null || string.Equals(candidate, dll, StringComparison.Ordinal)) return null;
    return File.Exists(candidate) ? candidate : null;
  }

  private static string? FindHostDll() => FindDll("Singular.Host.dll");

  private static string? FindClaudeDll() => FindDll("Singular.Agents.Claude.dll");

  /// <summary>
  /// Find a dll for the child processes the Desktop launches. When the executing assembly's
  /// directory holds none, walk up to six directory levels and probe the matching
  /// `<name>/bin/Debug/net10.0/` output.
  /// </summary>
  private static string? FindDll(string name)
  {
    var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;

    var direct = Path.Combine(exeDir, name);
    if (File.Exists(direct)) return direct;

    var dir = new DirectoryInfo(exeDir);
    // Depth 0 is the executable's own directory, and the loop ends after six levels or at the
    // root. From `X/Singular.Desktop/bin/Debug/net10.0`, depth 4 reaches `X` and probes
    // `X/Singular.Host/bin/Debug/net10.0/Singular.Host.dll`.
    for (var depth = 0; depth < 6 && dir is not null; depth++, dir = dir.Parent)
    {
      var candidate = Path.Combine(dir.FullName, Path.GetFileNameWithoutExtension(name), "bin", "Debug", "net10.0", name);
      if (File.Exists(candidate)) return candidate;
    }
    return null;
  }
}
