// Stand-in model API: a plain local replacement of the model service that the claude CLI calls,
// so the agents can run with no outside network. It serves POST /v1/messages and answers with text
// made from the user's own last message, streamed as server-sent events (message_start,
// content_block_start/delta/stop, message_delta with usage, message_stop) when the request asks
// for a stream, or as one JSON message otherwise. Point the CLI at it with ANTHROPIC_BASE_URL.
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
    var reply = Reply.For(request);
    var usage = new Usage(Reply.CountWords(request["messages"]?.ToJsonString() ?? ""), Reply.CountWords(reply));
    var id = "msg_" + Guid.NewGuid().ToString("N");

    if (request["stream"]?.GetValue<bool>() != true)
    {
        return Results.Json(new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = reply }),
            ["stop_reason"] = "end_turn", ["stop_sequence"] = null,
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
        ["index"] = 0, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" },
    });
    // One delta per word, so a client sees the reply arrive in pieces and in order.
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
        ["delta"] = new JsonObject { ["stop_reason"] = "end_turn", ["stop_sequence"] = null },
        ["usage"] = new JsonObject { ["input_tokens"] = usage.Input, ["output_tokens"] = usage.Output },
    });
    await Send("message_stop", new JsonObject());
    return Results.Empty;
});

app.Run();

record Usage(int Input, int Output);

static class Reply
{
    /// <summary>The answer: the user's own last message, said back.</summary>
    public static string For(JsonObject request)
    {
        var said = LastUserText(request["messages"] as JsonArray);
        return said.Length == 0 ? "I heard nothing." : $"You said: {said}";
    }

    /// <summary>The text of the last user message: a plain string, or its last text block that is
    /// not a reminder the CLI adds on its own.</summary>
    private static string LastUserText(JsonArray? messages)
    {
        var last = messages?.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
        var content = last?["content"];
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
