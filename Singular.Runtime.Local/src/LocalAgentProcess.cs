/*
 * Runs one agent as a child process and bridges it to the runtime. StartAsync launches the child
 * with a freshly minted token in its environment, waits for the connection registry to hand back
 * the matching gRPC session, and then routes session events into the Events stream. Status is kept
 * under a lock, and each change is published as a StatusChanged event alongside host-made error
 * events. A background monitor watches for the process exit. The _stopRequested flag lets
 * StopAsync, a connect timeout and the monitor tell a requested shutdown from a crash.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Singular.Contracts;
using Singular.Protocol;
using Singular.Protocol.V1;
using Singular.Runtime.Abstractions;

namespace Singular.Runtime.Local;

/// <summary>
/// A locally launched out-of-proc agent: the OS process plus its gRPC session.
/// Implements <see cref="IAgent"/> — the runtime-abstraction seam — so the
/// Gateway and Hub only ever see the neutral contract.
/// </summary>
public sealed class LocalAgentProcess : IAgent, IAsyncDisposable
{
    private readonly AgentDefinition _definition;
    private readonly ProcessLaunchSpec _launchSpec;
    private readonly IProcessLauncher _launcher;
    private readonly AgentConnectionRegistry _registry;
    private readonly LocalRuntimeOptions _options;
    private readonly ILogger _log;

    private readonly Subject<AgentEvent> _events = new();
    private readonly object _statusLock = new();

    private IProcessHandle? _process;
    private AgentSession? _session;
    private IDisposable? _eventSubscription;
    private IDisposable? _stdoutSubscription;
    private IDisposable? _stderrSubscription;
    private Task? _processMonitor;
    /// <summary>
    /// Replaced wholesale on each Hello rather than mutated, so a reader holding the previous set
    /// never sees it change.
    /// </summary>
    private HashSet<string> _capabilities = new();
    /// <summary>
    /// Volatile because start and stop callers write it while the monitor task and the session
    /// error callback read it.
    /// </summary>
    private volatile bool _stopRequested;
    private AgentStatus _status = AgentStatus.Created;

    public LocalAgentProcess(
        AgentDefinition definition,
        ProcessLaunchSpec launchSpec,
        IProcessLauncher launcher,
        AgentConnectionRegistry registry,
        LocalRuntimeOptions options,
        ILogger log)
    {
        _definition = definition;
        _launchSpec = launchSpec;
        _launcher = launcher;
        _registry = registry;
        _options = options;
        _log = log;
    }

    public AgentId Id => _definition.Id;

    public string AgentType => _definition.AgentType;

    public IReadOnlySet<string> Capabilities => _capabilities;

    public AgentStatus Status
    {
        get { lock (_statusLock) return _status; }
    }

    public IObservable<AgentEvent> Events => _events;

    /// <summary>Launches the process and waits for its gRPC session to connect.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // A running process is already started; one that has exited (a stop, a crash) is launched
        // anew.
        if (_process is { HasExited: false })
        {
            return;
        }
        _stopRequested = false;
        SetStatus(AgentStatus.Initializing);

        // The pending wait is registered before the child exists. The token reaches the child
        // through the launch environment, so the connection the child makes can be matched to this
        // agent.
        var token = LaunchToken.Mint();
        var pending = _registry.Expect(Id, token);

        try
        {
            var spec = _launchSpec.WithVariable(LaunchToken.EnvironmentVariable, token);
            _process = await _launcher.LaunchAsync(spec, ct).ConfigureAwait(false);
            _stderrSubscription = _process.StderrLines.Subscribe(line =>
                _log.LogWarning("Agent {AgentId} stderr: {Line}", Id, line));
            _stdoutSubscription = _process.StdoutLines.Subscribe(line =>
                _log.LogDebug("Agent {AgentId} stdout: {Line}", Id, line));
            _processMonitor = MonitorProcessAsync(_process);
        }
        catch
        {
            // A launch failure also cancels the registry entry, so nothing is left waiting for a
            // connection that cannot come.
            _registry.Cancel(Id, new InvalidOperationException("Failed to launch"));
            SetStatus(AgentStatus.Failed);
            throw;
        }

        try
        {
            // The connect wait ends at ConnectTimeout or when the caller's token is cancelled, and
            // either cancellation is reported as a TimeoutException.
            using var timeout = new CancellationTokenSource(_options.ConnectTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            _session = await pending.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Marking the stop before the kill makes the monitor treat the resulting exit as
            // requested, so no crash event is raised on top of the Failed status.
            _stopRequested = true;
            _registry.Cancel(Id, new TimeoutException("Agent did not connect in time"));
            await KillAsync().ConfigureAwait(false);
            SetStatus(AgentStatus.Failed);
            throw new TimeoutException(
                $"Agent {_definition.Id} did not connect within {_options.ConnectTimeout.TotalSeconds:0}s");
        }

        _eventSubscription = _session.Events.Subscribe(OnAgentEvent, OnAgentEventError);
    }

    /// <summary>
    /// A Hello publishes the StatusChanged to Ready before the Hello itself is forwarded. A
    /// StatusChanged sent by the agent is adopted, and SetStatus also publishes its own
    /// StatusChanged when the value differs, so subscribers can see two.
    /// </summary>
    private void OnAgentEvent(AgentEvent ev)
    {
        // Hello establishes the contractual capability set.
        if (ev.Payload is AgentEventPayload.Hello hello)
        {
            _capabilities = new HashSet<string>(hello.Capabilities, StringComparer.Ordinal);
            SetStatus(AgentStatus.Ready);
        }
        else if (ev.Payload is AgentEventPayload.StatusChanged changed)
        {
            SetStatus(changed.Current);
        }

        _events.OnNext(ev);
    }

    private void OnAgentEventError(Exception ex)
    {
        _log.LogError(ex, "Agent {AgentId} session errored", Id);
        // A session error during a requested stop is expected, so only an unrequested one marks
        // the agent Crashed. Either way, OnError ends the Events stream for every subscriber.
        if (!_stopRequested)
        {
            SetStatus(AgentStatus.Crashed);
        }
        _events.OnError(ex);
    }

    public async Task SendAsync(AgentInput input, CancellationToken ct)
    {
        if (_session is null)
        {
            throw new InvalidOperationException($"Agent {Id} is not connected");
        }

        // The host owns the correlation id; the agent echoes it on accept/reject.
        var command = new HostCommand
        {
            CommandId = Guid.NewGuid().ToString(),
            Timestamp = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            SendMessage = new SendMessageCommand
            {
                MessageId = (input.MessageId ?? Guid.NewGuid()).ToString(),
                Text = input.Text,
            },
        };
        if (input.Metadata is not null)
        {
            foreach (var (key, value) in input.Metadata)
            {
                command.SendMessage.Metadata[key] = value;
            }
        }

        await _session.SendAsync(command, ct).ConfigureAwait(false);
    }

    /// <summary>Cooperative stop, falling back to a kill after the shutdown timeout.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        _stopRequested = true;
        SetStatus(AgentStatus.Stopping);

        if (_session is not null)
        {
            try
            {
                // The stop command is best effort: a failed write to an agent that has already
                // gone is logged, and shutdown continues to the wait below.
                await _session.SendAsync(new HostCommand
                {
                    CommandId = Guid.NewGuid().ToString(),
                    Timestamp = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                    Stop = new StopCommand { Reason = "user" },
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Stop command write failed (agent may have already exited)");
            }
        }

        if (_process is not null)
        {
            // This wait is bounded only by ShutdownTimeout, not the caller's token. When the
            // timeout expires the process tree is killed, and the agent is marked Stopped after
            // the wait or the kill finishes.
            using var timeout = new CancellationTokenSource(_options.ShutdownTimeout);
            try
            {
                await _process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _log.LogWarning("Agent {AgentId} did not exit in {Timeout}s — killing",
                    Id, _options.ShutdownTimeout.TotalSeconds);
                await _process.KillAsync().ConfigureAwait(false);
            }
        }

        SetStatus(AgentStatus.Stopped);
    }

    private async Task MonitorProcessAsync(IProcessHandle p)
    {
        try
        {
            var exitCode = await p.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // An exit after a requested stop is not a crash. Otherwise the status goes to Crashed
            // and an agent.crashed error event carries the exit code, such as "exit code 1".
            if (_stopRequested)
            {
                return;
            }
            _log.LogWarning("Agent {AgentId} exited unexpectedly with code {Code}", Id, exitCode);
            SetStatus(AgentStatus.Crashed);
            _events.OnNext(new AgentEvent(
                Guid.NewGuid(), Id, -1, DateTimeOffset.UtcNow,
                new AgentEventPayload.Error("agent.crashed", $"exit code {exitCode}")));
        }
        catch (Exception ex)
        {
            // Any failure in the monitor is logged here, so it is not left in an unobserved task.
            _log.LogError(ex, "Process monitor for {AgentId} errored", Id);
        }
    }

    private Task KillAsync() => _process?.KillAsync() ?? Task.CompletedTask;

    private void SetStatus(AgentStatus next)
    {
        AgentStatus previous;
        lock (_statusLock)
        {
            // The swap happens under the lock but the event is raised outside it, so subscribers
            // run without holding _statusLock. Setting the same status again publishes nothing.
            previous = _status;
            _status = next;
        }
        if (previous != next)
        {
            _events.OnNext(new AgentEvent(
                Guid.NewGuid(), Id, -1, DateTimeOffset.UtcNow,
                new AgentEventPayload.StatusChanged(previous, next)));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The subscriptions are dropped first, so the kill below produces no further stdout or
        // stderr log lines or forwarded session events.
        _eventSubscription?.Dispose();
        _stdoutSubscription?.Dispose();
        _stderrSubscription?.Dispose();
        if (_process is not null)
        {
            try { await _process.KillAsync().ConfigureAwait(false); } catch { /* ignore */ }
            // The monitor reads the exit code, so it ends before the process is disposed.
            if (_processMonitor is not null) await _processMonitor.ConfigureAwait(false);
            await _process.DisposeAsync().ConfigureAwait(false);
        }
        // The Events stream is completed last, after the monitor has finished and can no longer
        // publish to it.
        _events.OnCompleted();
    }
}
