using System.Threading.Channels;
using Grpc.Core;
using Singular.Contracts;
using Singular.Protocol;
using Singular.Protocol.V1;

namespace Singular.Agents.Claude;

/// <summary>
/// The Claude agent process the host launches: it connects back on the host's agent socket, says
/// Hello with its launch token and capabilities, then answers each SendMessage by driving one
/// long-lived `claude` CLI session, and exits on Stop or when the host goes away.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        ClaudeAgentArgs parsed;
        try
        {
            parsed = ClaudeAgentArgs.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        // Taken before anything else can launch a child, which must not inherit it.
        var launchToken = LaunchToken.TakeFromEnvironment();
        var agentId = AgentId.Parse(parsed.AgentId);
        using var stop = new CancellationTokenSource();

        using var channel = UdsChannelFactory.Create(parsed.SocketPath);
        using var call = new AgentRuntime.AgentRuntimeClient(channel).Connect();
        long sequence = 0;
        Task Send(AgentEventPayload payload, string? token = null)
        {
            var proto = new AgentEvent(Guid.NewGuid(), agentId, ++sequence, DateTimeOffset.UtcNow, payload).ToProto();
            if (token is not null)
                proto.Hello.LaunchToken = token;
            return call.RequestStream.WriteAsync(proto);
        }

        List<string> capabilities = [Capabilities.Conversation];
        if (string.Equals(parsed.Role, "coordinator", StringComparison.OrdinalIgnoreCase))
            capabilities.Add(Capabilities.TeamCoordinator);
        await Send(new AgentEventPayload.Hello(capabilities, new Dictionary<string, string>()), launchToken);

        // The CLI starts while the host waits for the first message.
        var options = new ClaudeCliOptions(
            parsed.ClaudeExecutable ?? "claude",
            parsed.Model ?? "",
            parsed.SystemPrompt ?? "",
            parsed.RepoDir ?? Environment.CurrentDirectory,
            parsed.McpConfigPath,
            parsed.AllowedTools,
            parsed.DisallowedTools,
            parsed.ExtraAllowedTools,
            parsed.ExtraDisallowedTools,
            parsed.PluginDirectories,
            parsed.PermissionMode);
        var session = ClaudeCliSession.StartAsync(options, stop.Token);

        // Messages are answered one turn at a time, in the order they arrive, while the reader
        // below keeps listening for Stop.
        var inbox = Channel.CreateUnbounded<SendMessageCommand>();
        var turns = Task.Run(async () =>
        {
            await foreach (var message in inbox.Reader.ReadAllAsync(stop.Token))
            {
                // The agent is busy for the length of the turn.
                await Send(new AgentEventPayload.StatusChanged(AgentStatus.Idle, AgentStatus.Running));
                await RunTurnAsync(session, message, Send, stop.Token);
                await Send(new AgentEventPayload.StatusChanged(AgentStatus.Running, AgentStatus.Idle));
            }
        });

        try
        {
            await foreach (var command in call.ResponseStream.ReadAllAsync(stop.Token))
            {
                if (command.CommandCase == HostCommand.CommandOneofCase.SendMessage)
                    inbox.Writer.TryWrite(command.SendMessage);
                else if (command.CommandCase == HostCommand.CommandOneofCase.Stop)
                    break;
            }
        }
        catch (RpcException ex)
        {
            Console.Error.WriteLine($"agent socket closed: {ex.Status.Detail}");
            return 1;
        }
        finally
        {
            inbox.Writer.TryComplete();
            stop.Cancel();
            try { await turns; } catch (Exception) { /* the turn in flight is abandoned */ }
            if (session.IsCompletedSuccessfully)
                await session.Result.DisposeAsync();
        }

        // Ending the event stream, and waiting for the host to end its side, lets the host see a
        // clean end rather than a dropped connection.
        await call.RequestStream.CompleteAsync();
        using var drain = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { while (await call.ResponseStream.MoveNext(drain.Token)) { } }
        catch (RpcException) { /* the host went first */ }
        return 0;
    }

    /// <summary>One turn: the reply's text as chunks of one message, the tool calls it asks for, a
    /// final chunk, then TurnCompleted with the turn's usage. A failure is reported on the turn.</summary>
    private static async Task RunTurnAsync(
        Task<ClaudeCliSession> session,
        SendMessageCommand message,
        Func<AgentEventPayload, string?, Task> send,
        CancellationToken ct)
    {
        var replyId = Guid.NewGuid().ToString();
        var inReplyTo = message.MessageId;
        try
        {
            await (await session).SendAsync(message.Text, async ev =>
            {
                switch (ev)
                {
                    case ClaudeStreamEvent.Text text:
                        await send(new AgentEventPayload.MessageChunk(replyId, text.Chunk, false, inReplyTo), null);
                        break;
                    case ClaudeStreamEvent.ToolUse tool:
                        await send(new AgentEventPayload.ToolCallRequested(tool.Id, tool.Name, tool.InputJson), null);
                        break;
                    case ClaudeStreamEvent.Result result:
                        await send(new AgentEventPayload.MessageChunk(replyId, "", true, inReplyTo), null);
                        await send(new AgentEventPayload.TurnCompleted(inReplyTo, !result.IsError,
                            result.IsError ? result.FinalText : null, result.Usage), null);
                        break;
                }
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await send(new AgentEventPayload.Error("claude.failed", ex.Message, inReplyTo), null);
            await send(new AgentEventPayload.TurnCompleted(inReplyTo, false, ex.Message), null);
        }
    }
}
