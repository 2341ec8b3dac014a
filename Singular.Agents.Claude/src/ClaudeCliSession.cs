using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Singular.Agents.Claude;

/// <summary>Manages one long-lived `claude -p` stream-json session.</summary>
public sealed class ClaudeCliSession : IAsyncDisposable
{
    private readonly Process _proc;
    private readonly StreamWriter _stdin;
    /// <summary>
    /// The stdout pump is the only writer and SendAsync, under _turnGate, is the only reader. That
    /// is what makes the single-reader and single-writer flags hold.
    /// </summary>
    private readonly Channel<JsonObject> _events = Channel.CreateUnbounded<JsonObject>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true,
    });
    private readonly StringBuilder _stderr = new();
    /// <summary>
    /// Continuations run asynchronously so that completing this from the pump thread does not run
    /// StartAsync's continuation inline on the reader loop.
    /// </summary>
    private readonly TaskCompletionSource<JsonObject> _initReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _exited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Only one turn runs at a time, so each turn consumes events up to its own result and no
    /// further.
    /// </summary>
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    private readonly ClaudeUsageReader _usage = new();

    private ClaudeCliSession(Process proc, StreamWriter stdin)
    {
        _proc = proc;
        _stdin = stdin;
    }

    public string? SessionId { get; private set; }
    public string? Model { get; private set; }
    public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }

    /// <summary>
    /// The `claude` argv for a session. Extracted from <see cref="StartAsync"/>
    /// so the command can be built without spawning the process. Whenever an MCP
    /// config is given, the team-tool allowlist is added together with
    /// `--strict-mcp-config`, plus the role's own additive tools.
    /// </summary>
    internal static IReadOnlyList<string> BuildCliArguments(ClaudeCliOptions options)
    {
        var args = new List<string>
        {
            "-p",
            "--input-format", "stream-json",
            "--output-format", "stream-json",
            "--verbose",
            "--include-partial-messages",
        };

        // Whitespace-only option values are treated as absent, and neither the flag nor its value
        // is added.
        if (!string.IsNullOrWhiteSpace(options.Model))
        {
            args.Add("--model");
            args.Add(options.Model);
        }
        if (!string.IsNullOrWhiteSpace(options.SystemPrompt))
        {
            args.Add("--append-system-prompt");
            args.Add(options.SystemPrompt);
        }
        if (!string.IsNullOrWhiteSpace(options.McpConfigPath))
        {
            args.Add("--mcp-config");
            args.Add(options.McpConfigPath);
            args.Add("--strict-mcp-config");
        }

        // Allowlist the team's own tools whenever an MCP config is supplied, so
        // they're usable without a prompt; the configured allowed and extra
        // allowed tools are added on top.
        var allowed = (string.IsNullOrWhiteSpace(options.McpConfigPath)
                ? Enumerable.Empty<string>()
                : TeamToolAllowlist)
            .Concat(options.AllowedTools ?? Array.Empty<string>())
            .Concat(options.ExtraAllowedTools ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (allowed.Count > 0)
        {
            args.Add("--allowedTools");
            // All the tools go into one comma-joined argument.
            args.Add(string.Join(',', allowed));
        }
        var disallowed = (options.DisallowedTools ?? Array.Empty<string>())
            .Concat(options.ExtraDisallowedTools ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (disallowed.Count > 0)
        {
            args.Add("--disallowedTools");
            args.Add(string.Join(',', disallowed));
        }
        // An unknown mode throws ArgumentException here. Because StartAsync builds the arguments
        // first, this happens before any process is spawned. For example, " PLAN " is forwarded as
        // "plan".
        if (!string.IsNullOrWhiteSpace(options.PermissionMode))
        {
            args.Add("--permission-mode");
            // Claude's accepted values (acceptEdits, auto, bypassPermissions,
            // default, dontAsk, plan) are camelCase; the given mode is matched
            // case-insensitively and forwarded in its canonical spelling.
            args.Add(CanonicalPermissionMode(options.PermissionMode));
        }
        foreach (var dir in options.PluginDirectories ?? Array.Empty<string>())
        {
            args.Add("--plugin-dir");
            args.Add(dir);
        }

        return args;
    }

    /// <summary>Case-insensitive match against Claude's permission-mode vocabulary.</summary>
    private static string CanonicalPermissionMode(string mode)
        => PermissionModes.FirstOrDefault(m => string.Equals(m, mode.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException(
               $"--permission-mode expects one of {string.Join(", ", PermissionModes)}; got '{mode}'");

    /// <summary>Team tools allowlisted whenever an MCP config is given.</summary>
    private static readonly string[] TeamToolAllowlist =
    [
        "mcp__singular-team__list_teammates",
        "mcp__singular-team__send_message",
        "mcp__singular-team__ask_coordinator",
        "mcp__singular-team__broadcast",
        "mcp__singular-team__find_agent",
        "mcp__singular-team__borrow_agent",
        "mcp__singular-team__message_remote_agent",
        "mcp__singular-team__release_agent",
        "mcp__singular-team__delegate_task",
        "mcp__singular-team__report_result",
    ];

    /// <summary>Claude's accepted `--permission-mode` values.</summary>
    private static readonly string[] PermissionModes =
    [
        "acceptEdits", "auto", "bypassPermissions", "default", "dontAsk", "plan",
    ];

    public static async Task<ClaudeCliSession> StartAsync(ClaudeCliOptions options, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = options.ExecutablePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = options.WorkingDirectory ?? Environment.CurrentDirectory,
        };

        // ArgumentList passes each entry as its own argument, so a system prompt containing spaces
        // or quotes needs no escaping.
        foreach (var arg in BuildCliArguments(options))
            psi.ArgumentList.Add(arg);

        var proc = Process.Start(psi) ?? throw new InvalidOperationException("failed to start claude");
        var session = new ClaudeCliSession(proc, proc.StandardInput);
        // The pump outlives the start: it ends with the process's output, not with this call's token.
        _ = Task.Run(() => session.PumpStdoutAsync(proc, CancellationToken.None));
        var stderrPump = Task.Run(() => session.PumpStderrAsync(proc));

        using var reg = ct.Register(() => session._initReady.TrySetCanceled(ct));
        // Bound the init wait: accept either init OR a short window post-spawn
        // to confirm the process didn't crash.
        await Task.WhenAny(
            session._initReady.Task,
            session._exited.Task,
            Task.Delay(TimeSpan.FromSeconds(3), ct));
        // The end of output is checked rather than the winner, because the pump fails init just
        // after it marks the end and either may win. HasExited is checked as well because the
        // process can die just as the 3-second delay wins the race. The exit code and the rest of
        // stderr are read before DisposeAsync disposes the process, and -1 is reported only when
        // the process is still running two seconds later.
        if (session._exited.Task.IsCompleted || proc.HasExited)
        {
            var exitCode = proc.WaitForExit(2000) ? proc.ExitCode : -1;
            await Task.WhenAny(stderrPump, Task.Delay(TimeSpan.FromSeconds(2)));
            await session.DisposeAsync();
            throw new InvalidOperationException(
                $"claude CLI exited during startup (code {exitCode}). stderr: {session.Stderr.Trim()}");
        }
        // When init is late, the session is returned anyway. SessionId and Model are filled in
        // later by the stdout pump once init arrives.
        if (session._initReady.Task.IsCompletedSuccessfully)
            session.CaptureInit(session._initReady.Task.Result);
        else
            // Observe late faults so unobserved exceptions don't surface after a good start.
            _ = session._initReady.Task.ContinueWith(
                t => _ = t.Exception,
                TaskScheduler.Default);
        return session;
    }

    private void CaptureInit(JsonObject init)
    {
        SessionId = init["session_id"]?.GetValue<string>();
        Model = init["model"]?.GetValue<string>();
        _usage.SessionModel = Model;
    }

    public async Task SendAsync(string text, Func<ClaudeStreamEvent, Task> onEvent, CancellationToken ct)
    {
        await _turnGate.WaitAsync(ct);
        try
        {
            var message = new JsonObject
            {
                ["type"] = "user",
                ["message"] = new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                },
            };
            // stream-json input takes one JSON object per line. The flush is needed because the
            // writer buffers, and the CLI would otherwise never see the message.
            await _stdin.WriteLineAsync(message.ToJsonString().AsMemory(), ct);
            await _stdin.FlushAsync(ct);

            while (!ct.IsCancellationRequested)
            {
                // Events queued before this send, such as init, are drained here as part of the
                // turn.
                var raw = await _events.Reader.ReadAsync(ct);

                if (await DispatchAsync(raw, onEvent, ct, _usage))
                    break;
            }
        }
        finally
        {
            _turnGate.Release();
        }
    }

    internal static async Task<bool> DispatchAsync(
        JsonObject raw,
        Func<ClaudeStreamEvent, Task> onEvent,
        CancellationToken ct,
        ClaudeUsageReader? usage = null)
    {
        var type = raw["type"]?.GetValue<string>();

        switch (type)
        {
            case "stream_event":
            {
                var evt = raw["event"];
                var delta = evt?["delta"];
                // Only text deltas are forwarded. Other partial deltas are ignored, and tool calls
                // come from the full assistant message.
                if (delta?["type"]?.GetValue<string>() == "text_delta")
                {
                    var text = delta["text"]?.GetValue<string>() ?? "";
                    if (text.Length > 0)
                        await onEvent(new ClaudeStreamEvent.Text(text));
                }
                break;
            }

            case "assistant":
                await EmitAssistantBlocks(raw, onEvent, ct);
                break;

            case "result":
            {
                // A missing is_error counts as success.
                var isError = raw["is_error"]?.GetValue<bool>() ?? false;
                var resultText = raw["result"]?.GetValue<string>();
                // Claude reports token usage on this same terminal event.
                await onEvent(new ClaudeStreamEvent.Result(isError, resultText, usage?.Read(raw)));
                // Only a result ends a turn. Every other event type returns false.
                return true;
            }

            // Init and system notices, rate-limit notices and echoed user events are dropped
            // silently. Any other type is surfaced as a Log carrying its raw JSON.
            case "system":
            case "rate_limit_event":
            case "user":
                break;

            default:
                await onEvent(new ClaudeStreamEvent.Log(type ?? "unknown", raw.ToJsonString()));
                break;
        }

        return false;
    }

    internal static JsonObject? ParseLine(string line)
    {
        // Empty, whitespace-only, malformed or non-object lines give null, so one bad line is
        // skipped instead of ending the pump.
        if (line.Length == 0)
            return null;
        try
        {
            return JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task EmitAssistantBlocks(JsonObject raw, Func<ClaudeStreamEvent, Task> onEvent, CancellationToken ct)
    {
        // Awaited by the dispatcher, so the blocks are emitted before the turn's result. An
        // unexpected shape from `claude` (a null where a string is expected, a malformed
        // JsonNode, a tool input that won't serialize) must not crash the agent process.
        try
        {
            var content = raw["message"]?["content"]?.AsArray();
            if (content is null) return;
            foreach (var block in content)
            {
                if (block is null) continue;
                // Text blocks were already streamed as text deltas, so only tool calls are taken
                // from the full assistant message.
                switch (block["type"]?.GetValue<string>())
                {
                    case "tool_use":
                        var id = block["id"]?.GetValue<string>() ?? "";
                        var name = block["name"]?.GetValue<string>() ?? "";
                        // A tool call with no input is reported as "{}".
                        var input = block["input"]?.ToJsonString() ?? "{}";
                        await onEvent(new ClaudeStreamEvent.ToolUse(id, name, input));
                        break;
                }
                // A cancellation exception thrown here is swallowed by the catch below, so it
                // simply stops the remaining blocks.
                ct.ThrowIfCancellationRequested();
            }
        }
        catch
        {
        }
    }

    private async Task PumpStdoutAsync(Process proc, CancellationToken ct)
    {
        try {
            string? line;
            while ((line = await proc.StandardOutput.ReadLineAsync(ct)) is not null)
            {
                var raw = ParseLine(line);
                if (raw is null)
                    continue;

                var type = raw["type"]?.GetValue<string>();
                var subtype = raw["subtype"]?.GetValue<string>();

                // The init event is captured here and also queued. The first turn then reads it
                // and skips it as "system".
                if (type == "system" && subtype == "init")
                {
                    CaptureInit(raw);
                    _initReady.TrySetResult(raw);
                }

                // The unbounded channel never makes this wait. It fails only after the writer is
                // completed, for example by DisposeAsync, and the general catch handles that.
                await _events.Writer.WriteAsync(raw, ct);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _initReady.TrySetException(ex);
            return;
        }
        finally
        {
            // Completing the writer makes a pending ReadAsync in SendAsync throw
            // ChannelClosedException instead of waiting forever after the process ends.
            _events.Writer.TryComplete();
            _exited.TrySetResult();
            // This has no effect if init was already set. It only unblocks a StartAsync that is
            // still waiting.
            _initReady.TrySetException(new InvalidOperationException("claude CLI ended without init"));
        }
    }

    private async Task PumpStderrAsync(Process proc)
    {
        try {
            string? line;
            while ((line = await proc.StandardError.ReadLineAsync()) is not null)
                lock (_stderr) _stderr.AppendLine(line);
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Closing stdin signals end of input so the CLI can exit on its own before the
            // timeout.
            _stdin.Close();
        }
        catch
        {
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _proc.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree also stops any child processes the CLI started.
                _proc.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }

        // The channel is completed here too, in case the pump has not finished yet.
        _events.Writer.TryComplete();
        _proc.Dispose();
    }
}
