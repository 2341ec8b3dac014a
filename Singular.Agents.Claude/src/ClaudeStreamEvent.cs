using Singular.Contracts;

namespace Singular.Agents.Claude;

/// <summary>Abstract event emitted while parsing the Claude Code <c>stream-json</c> output.</summary>
public abstract record ClaudeStreamEvent
{
    /// <summary>Incremental assistant text from a content_block_delta.</summary>
    public sealed record Text(string Chunk) : ClaudeStreamEvent;

    /// <summary>Tool use block (assistant requested a tool call).</summary>
    public sealed record ToolUse(string Id, string Name, string InputJson) : ClaudeStreamEvent;

    /// <summary>
    /// Final result message. <paramref name="Usage"/> carries the per-turn token and cost telemetry.
    /// Null when the stream carried no usage data.
    /// </summary>
    public sealed record Result(bool IsError, string FinalText, TurnUsage? Usage = null) : ClaudeStreamEvent;

    /// <summary>Log entry such as rate-limit notice, init message, or stderr echo.</summary>
    public sealed record Log(string Kind, string Payload) : ClaudeStreamEvent;
}
