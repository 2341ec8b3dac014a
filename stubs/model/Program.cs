// Stand-in model API: a plain local replacement of the model service that the claude CLI calls,
// so the agents can run with no outside network. It serves POST /v1/messages and answers with text
// made from the user's own last message, streamed as server-sent events (message_start,
// content_block_start/delta/stop, message_delta with usage, message_stop) when the request asks
// for a stream, or as one JSON message otherwise. Point the CLI at it with ANTHROPIC_BASE_URL.
// A line `tool: <tool name> <json arguments>` in the user's last message makes it answer with that
// tool call instead (stop_reason tool_use); a short name matches the offered tool whose name ends
// in `__<name>`, as mcp__singular-team__list_teammates. When the last user message carries tool
// results, it answers with their text. The CLI offers MCP tools in the request itself only with
// ENABLE_TOOL_SEARCH=false (else they wait behind its tool search).
// Listens where --urls says (default http://localhost:5199).
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://localhost:5199");
var app = builder.Build();

app.MapPost("/v1/messages", async (HttpContext http) =>
{
    var request = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
    var model = request["model"]?.GetValue<string>() ?? "stand-in";
    var tool = Reply.ToolCall(request);
    var reply = tool is null ? Reply.For(request) : "";
    var usage = new Usage(Reply.CountWords(request["messages"]?.ToJsonString() ?? ""), Reply.CountWords(reply));
    var id = "msg_" + Guid.NewGuid().ToString("N");

    var stopReason = tool is null ? "end_turn" : "tool_use";
    JsonObject ToolBlock(JsonNode input) => new()
    {
        ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N"), ["name"] = tool!.Value.Name, ["input"] = input,
    };

    if (request["stream"]?.GetValue<bool>() != true)
    {
        return Results.Json(new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = new JsonArray(tool is null
                ? new JsonObject { ["type"] = "text", ["text"] = reply }
                : ToolBlock(JsonNode.Parse(tool.Value.Arguments)!)),
            ["stop_reason"] = stopReason, ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = usage.Input, ["output_tokens"] = usage.Output },
        });
    }

    http.Response.ContentType = "text/event-stream";
    http.Response.Headers.CacheControl = "no-cache";
    async Task Send(string type, JsonObject data)
    {
        data["type"] = type;
        await http.Response.WriteAsync($"event: {type}\ndata: {data.ToJsonString()}\n\n");
        await http.Response.Body.FlushAsync();
    }

    await Send("message_start", new JsonObject
    {
        ["message"] = new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = new JsonArray(), ["stop_reason"] = null, ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = usage.Input, ["output_tokens"] = 1 },
        },
    });
    await Send("content_block_start", new JsonObject
    {
        ["index"] = 0,
        ["content_block"] = tool is null ? new JsonObject { ["type"] = "text", ["text"] = "" } : ToolBlock(new JsonObject()),
    });
    // The arguments as one JSON delta; a text reply as one delta per word, so a client sees it
    // arrive in pieces and in order.
    if (tool is not null)
    {
        await Send("content_block_delta", new JsonObject
        {
            ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = tool.Value.Arguments },
        });
    }
    foreach (var piece in Reply.Pieces(reply))
    {
        await Send("content_block_delta", new JsonObject
        {
            ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = piece },
        });
    }
    await Send("content_block_stop", new JsonObject { ["index"] = 0 });
    await Send("message_delta", new JsonObject
    {
        ["delta"] = new JsonObject { ["stop_reason"] = stopReason, ["stop_sequence"] = null },
        ["usage"] = new JsonObject { ["input_tokens"] = usage.Input, ["output_tokens"] = usage.Output },
    });
    await Send("message_stop", new JsonObject());
    return Results.Empty;
});

app.Run();

record Usage(int Input, int Output);

static class Reply
{
    /// <summary>The answer: the text of the tool results the last user message carries, or else the
    /// user's own last message, said back.</summary>
    public static string For(JsonObject request)
    {
        var results = LastUser(request["messages"] as JsonArray)?["content"] is JsonArray blocks
            ? blocks.Where(b => b?["type"]?.GetValue<string>() == "tool_result").Select(b => ContentText(b!["content"])).ToList()
            : [];
        if (results.Count > 0)
            return $"The tool said: {string.Join("\n", results)}";
        var said = LastUserText(request["messages"] as JsonArray);
        return said.Length == 0 ? "I heard nothing." : $"You said: {said}";
    }

    /// <summary>The tool call a `tool: NAME JSON` line of the user's last message asks for; a name
    /// the request offers no tool by is matched against the offered names' `__NAME` ends.</summary>
    public static (string Name, string Arguments)? ToolCall(JsonObject request)
    {
        var line = LastUserText(request["messages"] as JsonArray).Split('\n')
            .Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("tool: ", StringComparison.Ordinal));
        if (line is null)
            return null;
        var parts = line["tool: ".Length..].Split(' ', 2, StringSplitOptions.TrimEntries);
        var offered = (request["tools"] as JsonArray)?.Select(t => t?["name"]?.GetValue<string>() ?? "").ToList() ?? [];
        var name = offered.Contains(parts[0]) ? parts[0] : offered.FirstOrDefault(n => n.EndsWith("__" + parts[0], StringComparison.Ordinal)) ?? parts[0];
        return (name, parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "{}");
    }

    private static JsonNode? LastUser(JsonArray? messages) =>
        messages?.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");

    /// <summary>A tool result's content: a plain string, or its text blocks.</summary>
    private static string ContentText(JsonNode? content) =>
        content is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : string.Join("\n", (content as JsonArray)?.Select(b => b?["text"]?.GetValue<string>()).OfType<string>() ?? []);

    /// <summary>The text of the last user message: a plain string, or its last text block that is
    /// not a reminder the CLI adds on its own.</summary>
    private static string LastUserText(JsonArray? messages)
    {
        var content = LastUser(messages)?["content"];
        if (content is JsonValue value && value.TryGetValue<string>(out var text))
            return text.Trim();
        return (content as JsonArray)?
            .Where(b => b?["type"]?.GetValue<string>() == "text")
            .Select(b => b!["text"]?.GetValue<string>()?.Trim() ?? "")
            .LastOrDefault(t => t.Length > 0 && !t.StartsWith("<system-reminder>", StringComparison.Ordinal)) ?? "";
    }

    /// <summary>The reply cut after each space, so the pieces join back to the whole.</summary>
    public static IEnumerable<string> Pieces(string reply)
    {
        var start = 0;
        for (var i = 0; i < reply.Length; i++)
        {
            if (reply[i] == ' ')
            {
                yield return reply[start..(i + 1)];
                start = i + 1;
            }
        }
        if (start < reply.Length)
            yield return reply[start..];
    }

    public static int CountWords(string text) =>
        Math.Max(1, text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
}
