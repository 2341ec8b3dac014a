/*
 * Starts built test dlls as `dotnet` child processes and drives a running agent over gRPC for
 * tests. ChildProcess gathers stdout and stderr lines into one queue as they arrive, and tests
 * poll that queue to wait for expected output or read the exit code. AgentTurns subscribes to an
 * agent's events, sends one message and joins the reply chunks tied to that message's id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using Singular.Protocol.V1;

namespace Singular.TestKit;

/// <summary>A dll from this build output run with `dotnet`, its console lines kept to wait on.</summary>
public sealed class ChildProcess : IAsyncDisposable
{
    /// <summary>
    /// Output handlers add to this queue on background threads while WaitForLineAsync reads it, so
    /// it must be a concurrent collection.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    private ChildProcess(Process process) => Process = process;

    public Process Process { get; }

    public IEnumerable<string> Lines => _lines;

    public static ChildProcess Start(string dll, IEnumerable<string> args, IReadOnlyDictionary<string, string>? env = null, string? workDir = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir ?? "" };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env ?? new Dictionary<string, string>()) start.Environment[name] = value;
        var child = new ChildProcess(Process.Start(start)!);
        // Both handlers are attached before reading starts so no early line is lost; a null Data
        // only marks the end of a stream and is skipped.
        child.Process.OutputDataReceived += (_, e) => { if (e.Data is not null) child._lines.Enqueue(e.Data); };
        child.Process.ErrorDataReceived += (_, e) => { if (e.Data is not null) child._lines.Enqueue(e.Data); };
        child.Process.BeginOutputReadLine();
        child.Process.BeginErrorReadLine();
        return child;
    }

    /// <summary>Waits until <paramref name="count"/> console lines contain <paramref name="text"/>.</summary>
    public async Task<string> WaitForLineAsync(string text, TimeSpan timeout, int count = 1)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var matches = _lines.Where(l => l.Contains(text, StringComparison.Ordinal)).ToList();
            // With count 2, lines "ready A" and "ready B" both match "ready", and the second one,
            // "ready B", is returned.
            if (matches.Count >= count) return matches[count - 1];
            // The lines are checked before this exit test, so output written just before the
            // process ended still counts.
            if (Process.HasExited) break;
            await Task.Delay(100);
        }
        throw new TimeoutException($"no line with '{text}' (x{count}); the process said:\n{string.Join('\n', _lines)}");
    }

    /// <summary>Waits for the process to end and gives its exit code.</summary>
    public async Task<int> ExitCodeAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        // If the timeout passes first, the cancelled token makes this throw instead of returning
        // an exit code.
        await Process.WaitForExitAsync(cts.Token);
        return Process.ExitCode;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port; it is released when the listener is disposed, so it
        // is only likely to be free when used.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            await Process.WaitForExitAsync();
        }
        Process.Dispose();
    }
}

public static class AgentTurns
{
    /// <summary>One user turn of an agent: the text of its reply to this message.</summary>
    public static async Task<string> ReplyAsync(Orchestration.OrchestrationClient client, AgentIdMessage agent, string text, TimeSpan wait)
    {
        using var timeout = new CancellationTokenSource(wait);
        using var events = client.SubscribeToAgentEvents(new SubscribeAgentEventsRequest { Id = agent }, cancellationToken: timeout.Token);
        // This pause gives the subscription time to start, so early chunks of the reply are not
        // missed.
        await Task.Delay(500);
        var ack = await client.SendMessageToAgentAsync(new SendMessageRequest { AgentId = agent, Text = text });
        var reply = "";
        while (await events.ResponseStream.MoveNext(timeout.Token))
        {
            var ev = events.ResponseStream.Current;
            // Matching on the acknowledged message id leaves out chunks and completions from other
            // turns.
            if (ev.MessageChunk is { } chunk && chunk.InReplyTo == ack.MessageId) reply += chunk.Text;
            if (ev.TurnCompleted is { } turn && turn.InReplyTo == ack.MessageId) break;
        }
        return reply;
    }
}
