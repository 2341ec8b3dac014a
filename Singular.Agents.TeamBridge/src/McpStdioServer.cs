/*
 * Reads JSON-RPC requests one line at a time, answers MCP lifecycle and tool-list methods
 * directly, and turns each tools/call into a hub gRPC request sent on behalf of this bridge's
 * agent. RunAsync parses and dispatches each line, HandleToolCallAsync checks the arguments and
 * calls the hub, and ToolResult, Reply and ReplyError write one compact JSON line per answer to
 * the shared stdout writer. Each request is awaited before the next line is read, so replies come
 * out in request order. Tool failures and hub rejections come back as tool results flagged
 * isError, not as JSON-RPC errors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Grpc.Core;
using Serilog;
using Singular.Protocol.V1;

namespace Singular.Agents.TeamBridge;

/// <summary>
/// MCP server over stdio exposing the teammate tools to the CLI agent.
/// Newline-delimited JSON-RPC 2.0.
/// Tool calls translate into hub gRPC calls authenticated as this bridge's agent.
/// </summary>
public sealed class McpStdioServer
{
    /// <summary>
    /// Every hub call in this class goes through this client.
    /// </summary>
    private readonly InterAgentBus.InterAgentBusClient client;
    /// <summary>
    /// Sent as the caller or sender id in every hub request this class builds.
    /// </summary>
    private readonly string agentId;
    private readonly ILogger log;
    /// <summary>
    /// Optional; when null, tools/list shows only the teammate tools and any other tool name is
    /// answered as unknown.
    /// </summary>
    private readonly HubRemoteTools? remoteTools;
    /// <summary>
    /// Not readonly because the three-argument RunAsync replaces it; Reply and ReplyError write
    /// only here.
    /// </summary>
    private TextWriter stdout;
    /// <summary>
    /// Echoed by initialize when the client sends no protocolVersion.
    /// </summary>
    private const string ProtocolFallback = "2025-06-18";

    public McpStdioServer(InterAgentBus.InterAgentBusClient client, string agentId, ILogger log,
                          HubRemoteTools? remoteTools = null)
    {
        this.client = client;
        this.agentId = agentId;
        this.log = log;
        this.remoteTools = remoteTools;
        // Default writer; RunAsync sets stdout again before it writes any reply.
        this.stdout = Console.Out;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The stdin stream and its reader are disposed once the loop ends, at end of input or on
        // cancellation.
        using var stdin = Console.OpenStandardInput();
        using var reader = new StreamReader(stdin);
        await RunAsync(reader, Console.Out, ct);
    }

    public async Task RunAsync(TextReader reader, TextWriter output, CancellationToken ct)
    {
        // Set before the loop so that every reply in this run goes to the given writer.
        stdout = output;
        // ReadLineAsync returns null at end of input, which ends the loop just as cancellation
        // does.
        while (!ct.IsCancellationRequested && await reader.ReadLineAsync(ct) is { } line)
        {
            // Blank lines are ignored and get no reply.
            if (line.Length == 0) continue;
            JsonObject? msg;
            // A line that fails to parse is logged and skipped without a JSON-RPC error, since no
            // id could be read from it.
            try { msg = JsonNode.Parse(line) as JsonObject; }
            catch { log.Warning("Skipping unparseable stdin line"); continue; }
            // Valid JSON that is not an object, such as an array or a number, gives null from the
            // cast and is dropped without a reply.
            if (msg == null) continue;
            var method = msg["method"]?.GetValue<string>();
            // The id is kept as a raw node so that a numeric or a string id is echoed back in the
            // same form; notifications have none.
            var id = msg["id"];
            log.Debug("MCP request {Method}", method ?? "(none)");

            switch (method)
            {
                // Advertises only the tools capability and agrees to the protocol version the
                // client asked for.
                case "initialize":
                    Reply(id, new JsonObject
                    {
                        ["protocolVersion"] = msg["params"]?["protocolVersion"]?.GetValue<string>() ?? ProtocolFallback,
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = "singular-team", ["version"] = "0.1.0" }
                    });
                    break;
                case "tools/list":
                    // ToolDefinitions builds a new array on each call, so adding remote tools here
                    // never changes later listings; the remote nodes are cloned because a JsonNode
                    // can belong to only one parent.
                    var tools = ToolDefinitions();
                    if (remoteTools is not null)
                        foreach (var remoteTool in remoteTools.ToolDefinitions())
                            tools.Add(remoteTool.DeepClone());
                    Reply(id, new JsonObject { ["tools"] = tools });
                    break;
                case "tools/call":
                    // Awaited inline, so a slow hub call holds back the reading of later lines. If
                    // params is not an object, the tool name is null and the call is answered as
                    // an unknown tool.
                    await HandleToolCallAsync(id, msg["params"] as JsonObject, ct);
                    break;
                case "ping":
                    Reply(id, new JsonObject());
                    break;
                // A notification, so it gets no reply.
                case "notifications/initialized":
                    break;
                default:
                    // -32601 is the JSON-RPC code for method not found. An unknown method without
                    // an id is a notification and is ignored.
                    if (id is not null) ReplyError(id, -32601, $"method not found: {method}");
                    break;
            }
        }
    }

    /// <summary>
    /// Six teammate tool schemas, all of which forbid extra properties; each name must match a case
    /// in HandleToolCallAsync or calls to it fall through to the remote or unknown path.
    /// </summary>
    private static JsonArray ToolDefinitions() =>
    [
        new JsonObject
        {
            ["name"] = "list_teammates",
            ["description"] = "List the other agents in your team: their name, live status, and capabilities. Use this before send_message to see who is available.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject(),
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "send_message",
            ["description"] = "Send a message to a teammate agent by name. Delivery is asynchronous — you get an acceptance ack, not a reply. The teammate sees your message as an incoming team message and may respond later via its own send_message.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["to_agent"] = new JsonObject { ["type"] = "string", ["description"] = "Teammate name exactly as shown by list_teammates" },
                    ["text"] = new JsonObject { ["type"] = "string", ["description"] = "Message body" }
                },
                ["required"] = new JsonArray("to_agent", "text"),
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "ask_coordinator",
            ["description"] = "Route a question to your team's coordinator agent for arbitration, task assignment, or a decision. Asynchronous — the coordinator answers later via a team message. Fails if the team has no designated coordinator (then use send_message or broadcast).",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["question"] = new JsonObject { ["type"] = "string", ["description"] = "The question or decision you need from the coordinator" }
                },
                ["required"] = new JsonArray("question"),
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "broadcast",
            ["description"] = "Send a message to every teammate at once. Use sparingly — each recipient spends a turn reading it. Denied on large teams; offline teammates are skipped.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["text"] = new JsonObject { ["type"] = "string", ["description"] = "Message body" }
                },
                ["required"] = new JsonArray("text"),
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "delegate_task",
            ["description"] = "Coordinator only: assign a tracked task to a teammate. Returns a task_id; the assignee reports back via report_result, and you are notified if they stay silent past the timeout. Non-coordinators should use send_message instead.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["to_agent"] = new JsonObject { ["type"] = "string", ["description"] = "Assignee name exactly as shown by list_teammates" },
                    ["task"] = new JsonObject { ["type"] = "string", ["description"] = "What the assignee should do, self-contained" }
                },
                ["required"] = new JsonArray("to_agent", "task"),
                ["additionalProperties"] = false
            }
        },
        new JsonObject
        {
            ["name"] = "report_result",
            ["description"] = "Report the outcome of a task that was delegated to you (you received it as a [task ...] message with a task_id). Closes the task and routes your result to the coordinator. If you could not complete the task, report that with an explanation.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["task_id"] = new JsonObject { ["type"] = "string", ["description"] = "The task id from the [task ...] message" },
                    ["result"] = new JsonObject { ["type"] = "string", ["description"] = "Your result, or why you could not complete it" }
                },
                ["required"] = new JsonArray("task_id", "result"),
                ["additionalProperties"] = false
            }
        }
    ];

    /// <summary>
    /// Every branch writes exactly one tool result for the given id. Validation failures, unknown
    /// names and exceptions all become results with isError set.
    /// </summary>
    private async Task HandleToolCallAsync(JsonNode? id, JsonObject? @params, CancellationToken ct)
    {
        var name = @params?["name"]?.GetValue<string>();
        var args = @params?["arguments"] as JsonObject;
        try
        {
            switch (name)
            {
                case "list_teammates":
                {
                    var teammates = await client.ListTeammatesAsync(
                        new ListTeammatesRequest { AgentId = new AgentIdMessage { Value = agentId } },
                        cancellationToken: ct);
                    // The roster goes back as JSON text in a single text item. Any "AgentStatus"
                    // text in the status enum name is removed before it is sent.
                    var arr = new JsonArray(teammates.Teammates.Select(t => new JsonObject
                    {
                        ["name"] = t.Name,
                        ["status"] = t.Status.ToString().Replace("AgentStatus", ""),
                        ["capabilities"] = new JsonArray(t.Capabilities.Select(c => (JsonNode)c).ToArray())
                    }).ToArray());
                    ToolResult(id, arr.ToJsonString(), false);
                    break;
                }
                case "send_message":
                {
                    var to = args?["to_agent"]?.GetValue<string>();
                    var text = args?["text"]?.GetValue<string>();
                    // Null, empty and whitespace-only values all count as missing; values that
                    // pass are sent untrimmed.
                    if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(text))
                    { ToolResult(id, "send_message requires non-empty to_agent and text", true); break; }
                    var target = await ResolveTeammateAsync(to, ct);
                    if (target is null)
                    {
                        // On a miss the roster is fetched a second time so the error can list
                        // valid names, for example No teammate named "bob". Teammates: "Alice",
                        // "Carol", or (none) if the roster is empty.
                        var roster = await client.ListTeammatesAsync(
                            new ListTeammatesRequest { AgentId = new AgentIdMessage { Value = agentId } },
                            cancellationToken: ct);
                        var names = string.Join(", ", roster.Teammates.Select(t => $"\"{t.Name}\""));
                        ToolResult(id, $"No teammate named \"{to}\". Teammates: {(names.Length > 0 ? names : "(none)")}", true);
                        break;
                    }
                    // Direct mode addresses the resolved teammate's own agent id.
                    var ack = await client.SendToTeammateAsync(new SendToTeammateRequest
                    {
                        FromAgentId = new AgentIdMessage { Value = agentId },
                        ToAgentId = target.AgentId,
                        Mode = RoutingModeProto.Direct,
                        Text = text
                    }, cancellationToken: ct);
                    // Only the hub's acceptance is reported; the text tells the agent not to wait
                    // for an answer.
                    ToolResult(id, $"Delivered to \"{target.Name}\" (message {ack.MessageId}). No reply is implied.", false);
                    break;
                }
                case "ask_coordinator":
                {
                    var question = args?["question"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(question))
                    { ToolResult(id, "ask_coordinator requires a non-empty question", true); break; }
                    // Routing to the coordinator is selected by Mode Coordinator.
                    var ack = await client.SendToTeammateAsync(new SendToTeammateRequest
                    {
                        FromAgentId = new AgentIdMessage { Value = agentId },
                        ToAgentId = new AgentIdMessage { Value = Guid.Empty.ToString() },
                        Mode = RoutingModeProto.Coordinator,
                        Text = question
                    }, cancellationToken: ct);
                    // A hub refusal, for example when no coordinator can take the question,
                    // arrives as an RpcException and is reported by the handler below.
                    ToolResult(id, $"Question routed to the coordinator (message {ack.MessageId}). The answer arrives asynchronously as a team message.", false);
                    break;
                }
                case "broadcast":
                {
                    var text = args?["text"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(text))
                    { ToolResult(id, "broadcast requires non-empty text", true); break; }
                    // Uses the same empty-GUID target as ask_coordinator, with Broadcast mode
                    // choosing the recipients.
                    var ack = await client.SendToTeammateAsync(new SendToTeammateRequest
                    {
                        FromAgentId = new AgentIdMessage { Value = agentId },
                        ToAgentId = new AgentIdMessage { Value = Guid.Empty.ToString() },
                        Mode = RoutingModeProto.Broadcast,
                        Text = text
                    }, cancellationToken: ct);
                    // A single ack id is returned for the whole fan-out and is shown as a
                    // correlation id.
                    ToolResult(id, $"Broadcast delivered to reachable teammates (correlation {ack.MessageId}).", false);
                    break;
                }
                case "delegate_task":
                {
                    var to = args?["to_agent"]?.GetValue<string>();
                    var task = args?["task"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(task))
                    { ToolResult(id, "delegate_task requires non-empty to_agent and task", true); break; }
                    // Unlike send_message, a failed lookup here does not list the roster.
                    var target = await ResolveTeammateAsync(to, ct);
                    if (target is null)
                    { ToolResult(id, $"No teammate named \"{to}\" — check list_teammates", true); break; }
                    // The bridge does not check the caller's role; a refusal from the hub comes
                    // back as an RpcException.
                    var ack = await client.DelegateTaskAsync(new DelegateTaskRequest
                    {
                        FromAgentId = new AgentIdMessage { Value = agentId },
                        ToAgentId = target.AgentId,
                        TaskText = task
                    }, cancellationToken: ct);
                    ToolResult(id, $"Task {ack.TaskId} delegated to \"{target.Name}\". You'll get their report_result (or a timeout notice) as a team message.", false);
                    break;
                }
                case "report_result":
                {
                    var taskId = args?["task_id"]?.GetValue<string>();
                    var result = args?["result"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(taskId) || string.IsNullOrWhiteSpace(result))
                    { ToolResult(id, "report_result requires non-empty task_id and result", true); break; }
                    // The task id is passed on as given, with no format check.
                    var ack = await client.ReportResultAsync(new ReportResultRequest
                    {
                        FromAgentId = new AgentIdMessage { Value = agentId },
                        TaskId = taskId,
                        ResultText = result
                    }, cancellationToken: ct);
                    ToolResult(id, $"Result for task {taskId} delivered to the coordinator (message {ack.MessageId}).", false);
                    break;
                }
                default:
                {
                    // Not a teammate tool — relayed to the hub's remote tools when it knows the name.
                    if (remoteTools is not null && name is not null && HubRemoteTools.ToolNames.Contains(name))
                    {
                        // The remote handler returns both the text and the error flag, and both
                        // are forwarded unchanged.
                        var (remoteText, remoteError) = await remoteTools.HandleAsync(name, args, ct);
                        ToolResult(id, remoteText, remoteError);
                    }
                    else ToolResult(id, $"unknown tool: {name}", true);
                    break;
                }
            }
        }
        catch (RpcException ex)
        {
            // Capability / permission rejections are expected outcomes, not failures.
            log.Information("Tool {Tool} rejected: {Detail}", name, ex.Status.Detail);
            // The hub's status detail becomes the tool text the agent sees, and it is logged at
            // Information level, not as an error.
            ToolResult(id, ex.Status.Detail, true);
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, is logged as an error and its message is
            // returned as the tool text.
            log.Error(ex, "Tool {Tool} failed", name);
            ToolResult(id, $"tool failed: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Resolve a teammate by name or raw agent id: exact name first, then exact id.
    /// Case-insensitive.
    /// </summary>
    private async Task<TeammateSummary?> ResolveTeammateAsync(string nameOrId, CancellationToken ct)
    {
        // The roster is fetched from the hub on every lookup, with no caching, so the result
        // reflects the hub's current membership.
        var response = await client.ListTeammatesAsync(
            new ListTeammatesRequest { AgentId = new AgentIdMessage { Value = agentId } },
            cancellationToken: ct);
        // A name match wins over an id match: "ALICE" finds the teammate named "alice", and a
        // string that equals some teammate's id finds that teammate only if no teammate has it as
        // a name.
        return response.Teammates.FirstOrDefault(t => string.Equals(t.Name, nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? response.Teammates.FirstOrDefault(t => string.Equals(t.AgentId.Value, nameOrId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the MCP tools/call result shape: one text content item plus the isError flag.
    /// </summary>
    private void ToolResult(JsonNode? id, string text, bool isError) => Reply(id, new JsonObject
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError
    });

    private void Reply(JsonNode? id, JsonObject result)
    {
        // The id node already belongs to the parsed request, so it is cloned before it is attached
        // here; a missing id is written as JSON null.
        var response = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["result"] = result
        };
        // ToJsonString writes compact JSON with any newlines in strings escaped, so each response
        // stays on one line, and the flush makes it visible to the client at once.
        stdout.WriteLine(response.ToJsonString());
        stdout.Flush();
    }

    /// <summary>
    /// Same envelope as Reply but with an error object in place of result; it is used only for
    /// unknown methods that carry an id.
    /// </summary>
    private void ReplyError(JsonNode? id, int code, string message)
    {
        var response = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        };
        stdout.WriteLine(response.ToJsonString());
        stdout.Flush();
    }
}
