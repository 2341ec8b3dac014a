using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Grpc.Core;
using Grpc.Net.Client;
using Serilog;

namespace Singular.Agents.TeamBridge;

public sealed record TeamBridgeArgs(string AgentId, string SocketPath, string? HubUrl, string? HubDataDir)
{
    /// <summary>
    /// Parses supported teambridge command-line options into a transport configuration value.
    /// </summary>
    /// <param name="args">Command-line arguments excluding the executable name.</param>
    /// <returns>The parsed bridge configuration.</returns>
    public static TeamBridgeArgs Parse(string[] args)
    {
        string? agentId = null;
        string? socketPath = null;
        string? hubUrl = null;
        string? hubDataDir = null;
        for (var i = 0; i < args.Length; i++)
        {
            // Matching is exact and case-sensitive. A repeated option overwrites the earlier one,
            // so the last occurrence wins.
            switch (args[i])
            {
                case "--agent-id":
                    agentId = NextArg(args, ref i);
                    break;
                case "--socket":
                    socketPath = NextArg(args, ref i);
                    break;
                case "--hub-url":
                    hubUrl = NextArg(args, ref i);
                    break;
                case "--hub-data-dir":
                    hubDataDir = NextArg(args, ref i);
                    break;
                default:
                    throw new ArgumentException($"Unknown arg: {args[i]}");
            }
        }

        // Checked only after the whole scan, so option order doesn't matter. Empty-string values
        // still pass.
        if (agentId is null || socketPath is null)
        {
            throw new ArgumentException("Required args: --agent-id GUID --socket PATH");
        }

        return new TeamBridgeArgs(agentId, socketPath, hubUrl, hubDataDir);
    }

    /// <summary>
    /// Reads the option value that follows the current option and advances the parser cursor.
    /// </summary>
    /// <param name="args">Command-line arguments being parsed.</param>
    /// <param name="i">The option index to advance past the value.</param>
    /// <returns>The value for the supplied option.</returns>
    private static string NextArg(string[] args, ref int i)
    {
        if (i + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for {args[i]}");
        }

        // Pre-incrementing the shared cursor makes the loop's own i++ land on the next option. The
        // value is taken verbatim even if it looks like an option: "--socket --hub-url" sets the
        // socket path to "--hub-url".
        return args[++i];
    }
}

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        TeamBridgeArgs parsed;
        try
        {
            parsed = TeamBridgeArgs.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        // stdout carries the MCP stream, so every log line goes to stderr.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(standardErrorFromLevel: Serilog.Events.LogEventLevel.Verbose)
            .CreateLogger();
        try
        {
            using var channel = Singular.Protocol.UdsChannelFactory.Create(parsed.SocketPath);
            var client = new Singular.Protocol.V1.InterAgentBus.InterAgentBusClient(channel);
            using var remoteTools = parsed.HubUrl is not null && parsed.HubDataDir is not null
                ? new HubRemoteTools(parsed.HubUrl, parsed.HubDataDir, Log.Logger)
                : null;
            var server = new McpStdioServer(client, parsed.AgentId, Log.Logger, remoteTools);
            await server.RunAsync(CancellationToken.None);
            return 0;
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }
}
