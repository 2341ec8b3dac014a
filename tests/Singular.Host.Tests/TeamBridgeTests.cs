/*
 * Runs the TeamBridge McpStdioServer in memory against the shared host's InterAgentBus client,
 * feeding JSON-RPC lines through a reader and parsing each output line as one JSON object. Other
 * tests call the bus directly to check that a non-GUID agent id is refused and that team messages
 * are limited per sender within a minute.
 */
using System.Text.Json.Nodes;
using Grpc.Core;
using Singular.Agents.TeamBridge;
using Singular.Protocol.V1;

namespace Singular.Host.Tests;

/// <summary>The TeamBridge's MCP server, with its InterAgentBus client on the shared host's socket, and
/// the bus service's refusals.</summary>
[Collection("host")]
public sealed class TeamBridgeTests(LocalHost host)
{
    /// <summary>The bridge's answers, one per request line, after it has read them all to the end.</summary>
    private async Task<List<JsonObject>> McpAsync(string agentId, params string[] requests)
    {
        var output = new StringWriter();
        var server = new McpStdioServer(host.Bus, agentId, Serilog.Core.Logger.None);
        await server.RunAsync(new StringReader(string.Join('\n', requests)), output, CancellationToken.None);
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => (JsonObject)JsonNode.Parse(l)!).ToList();
    }

    [Fact]
    public async Task The_bridge_speaks_mcp_initialize_tools_list_tools_call_and_unknown_methods()
    {
        // The shared trio gives list_teammates a team to report, with ann as the caller.
        var trio = await Trio.OfAsync(host);

        // Five requests go in; the notification has no id, so it gets no reply.
        var replies = await McpAsync(trio.Ann.Value,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"list_teammates","arguments":{}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"resources/list"}""");

        // Four replies come back, in request order, one per id.
        Assert.Equal([1, 2, 3, 4], replies.Select(r => r["id"]!.GetValue<int>()));
        // The server echoes the protocol version the client asked for.
        Assert.Equal("2025-06-18", replies[0]["result"]!["protocolVersion"]!.GetValue<string>());
        Assert.Equal("singular-team", replies[0]["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        Assert.Equal(
            ["list_teammates", "send_message", "ask_coordinator", "broadcast", "delegate_task", "report_result"],
            replies[1]["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()));
        var call = replies[2]["result"]!;
        Assert.False(call["isError"]!.GetValue<bool>());
        // The tool result is a JSON array serialized into the first content item's text; ann is
        // left out, and the names are sorted so their order does not matter.
        var teammates = JsonNode.Parse(call["content"]![0]!["text"]!.GetValue<string>())!.AsArray();
        Assert.Equal(["bob", "lead"], teammates.Select(t => t!["name"]!.GetValue<string>()).Order());
        // -32601 is the JSON-RPC method-not-found code, and the message names the method.
        Assert.Equal(-32601, replies[3]["error"]!["code"]!.GetValue<int>());
        Assert.Contains("resources/list", replies[3]["error"]!["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task An_agent_id_that_is_not_a_guid_is_an_invalid_argument()
    {
        // The bus refuses a plain name in place of a GUID with InvalidArgument.
        var error = await Assert.ThrowsAsync<RpcException>(() => host.Bus.ListTeammatesAsync(
            new ListTeammatesRequest { AgentId = new AgentIdMessage { Value = "ann" } }).ResponseAsync);

        Assert.Equal((StatusCode.InvalidArgument, "agent_id must be a GUID"), (error.StatusCode, error.Status.Detail));
    }

    [Fact]
    public async Task A_sender_gets_twenty_team_messages_a_minute_and_other_senders_keep_theirs()
    {
        // Each request comes from the given sender and goes to a new random recipient, so sends
        // never share a recipient.
        SendToTeammateRequest From(Guid sender) => new()
        {
            FromAgentId = new AgentIdMessage { Value = sender.ToString() },
            ToAgentId = new AgentIdMessage { Value = Guid.NewGuid().ToString() },
            Mode = RoutingModeProto.Direct,
            Text = "hi",
        };
        var sender = Guid.NewGuid();
        async Task<string> Refusal(Guid from) =>
            (await Assert.ThrowsAsync<RpcException>(() => host.Bus.SendToTeammateAsync(From(from)).ResponseAsync)).Status.Detail;

        // A teamless sender is refused each time, and each refused send still counts.
        for (var i = 0; i < 20; i++)
            Assert.DoesNotContain("Rate limit", await Refusal(sender));

        // The 21st send from the same sender hits the limit of 20 per minute.
        Assert.StartsWith($"Rate limit: agent {sender} exceeded 20 team messages per minute", await Refusal(sender));
        // A new sender still gets its own allowance, so the count is kept per sender.
        Assert.DoesNotContain("Rate limit", await Refusal(Guid.NewGuid()));
    }
}
